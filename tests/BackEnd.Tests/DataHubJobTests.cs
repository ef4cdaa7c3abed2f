using System.Net;
using System.Security.Claims;
using System.Text.Json;
using FenleVia.Controllers;
using FenleVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Extensions;
using NorraRia.Datas.Common.Security.Content;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.DataHub.Implementations;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Implementations.RecordSet;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.Recordset.Implementations;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NSubstitute;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The DataHub jobs on a hub whose services are registered as Program.cs registers them, over the
    /// SQL Server stand-in, with the feeds served by a local fake host.
    /// </summary>
    public class DataHubJobTests : IDisposable
    {
        // A host the SSRF filter trusts: any other name is resolved through DNS first.
        private const string FeedUrl = "https://services.internal.example/news.xml";
        private const string Spoke = "test-server"; // the active key that the migration seeds
        private readonly string _mediasDir = Directory.CreateTempSubdirectory("datahubjobs").FullName;
        private readonly SqlDatabase _db = new();
        private readonly FeedHost _feeds = new();
        private ServiceProvider? _hub;

        public void Dispose()
        {
            _hub?.Dispose();
            _db.Dispose();
            Directory.Delete(_mediasDir, true);
        }

        [Fact]
        public async Task CreateFromUrlProcessesTheFeedIntoACachedRecordSetMappedToTheSpoke()
        {
            var controller = await DataHubAsync(Spoke);

            var body = Json(await controller.CreateFromUrl(new CreateFromUrlRequest { SourceUrl = FeedUrl, LocalRecordSetId = 12 }));

            int id = body.GetProperty("recordSetId").GetInt32();
            Assert.Equal($"/api/data-hub/cache-bundle/{id}", body.GetProperty("bundleUrl").GetString());
            var items = JsonDocument.Parse(File.ReadAllText(Path.Combine(_mediasDir, "misc", "cache", "rss", id.ToString(), "recordset.json"))).RootElement;
            Assert.Equal("First", items[0].GetProperty("Title").GetString());
            Assert.Equal(1, _db.Execute($"SELECT COUNT(*) FROM DataHubMappings WHERE ClientServerId = '{Spoke}' AND ClientRecordSetId = 12 AND ServerRecordSetId = {id}"));
            Assert.Equal(1, _db.Execute("SELECT COUNT(*) FROM DataHubSubscriptions WHERE IsActive = 1"));
        }

        private static JsonElement Json(IActionResult result) =>
            JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(result).Value);

        /// <summary>The migrated hub, built once per test.</summary>
        private async Task<IServiceProvider> HubAsync(Dictionary<string, string?>? settings = null)
        {
            if (_hub != null) return _hub;
            Assert.Null(await new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync());
            _db.Configuration.GetType().GetProperty("MediasDir")!.SetValue(_db.Configuration, _mediasDir);
            var services = new ServiceCollection().AddLogging();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build());
            services.AddSingleton(_db.Configuration);
            services.AddHttpClient();
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => _feeds));
            // As Program.cs registers them
            services.AddSingleton<ILocalizationService>(p => new LocalizationService(NullLogger<LocalizationService>.Instance, _mediasDir));
            services.AddScoped<IRecordsetCacheRepository, RecordsetCacheRepository>();
            services.AddScoped<IRecordSetCacheService, RecordSetCacheService>();
            services.AddScoped<ISecureDownloadService, SecureDownloadService>();
            services.AddScoped<IContentSanitizer, SimpleContentSanitizer>();
            services.AddScoped<IDataHubRepository>(p => new DataHubRepository(p.GetRequiredService<ITVToolsConfiguration>(), NullLogger<DataHubRepository>.Instance));
            services.AddRssPipelineV2Core();
            services.AddScoped<IDataHubSyncService, DataHubSyncService>();
            services.AddScoped<IDataHubProxyService, DataHubProxyService>();
            // Only injected into the proxy, never called on these paths
            services.AddScoped(_ => Substitute.For<IRecordSetAdministrationService>());
            services.AddScoped(_ => Substitute.For<IRssAppClient>());
            return _hub = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false });
        }

        /// <summary>A controller of the hub, called as the spoke whose API key carries this ServerId.</summary>
        private async Task<T> ControllerAsync<T>(string serverId) where T : ControllerBase
        {
            var controller = ActivatorUtilities.CreateInstance<T>((await HubAsync()).CreateScope().ServiceProvider);
            controller.ControllerContext.HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("ServerId", serverId) }, "DataHub"))
            };
            return controller;
        }

        private Task<DataHubController> DataHubAsync(string serverId) => ControllerAsync<DataHubController>(serverId);

        /// <summary>The feeds' web server: an RSS 2.0 feed of two items, or an error status.</summary>
        private sealed class FeedHost : HttpMessageHandler
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public int Requests;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Requests);
                return Task.FromResult(new HttpResponseMessage(Status)
                {
                    RequestMessage = request,
                    Content = new StringContent("""
                        <rss version="2.0"><channel><title>News</title><link>https://services.internal.example/</link>
                          <item><title>First</title><description>Body one</description><link>https://services.internal.example/1</link></item>
                          <item><title>Second</title><description>Body two</description><link>https://services.internal.example/2</link></item>
                        </channel></rss>
                        """, System.Text.Encoding.UTF8, "application/rss+xml")
                });
            }
        }
    }
}
