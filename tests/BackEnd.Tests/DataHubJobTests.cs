using System.Net;
using System.Security.Claims;
using System.Text.Json;
using FenleVia.Controllers;
using FenleVia.HealthChecks;
using FenleVia.Services;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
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
using NorraRia.Models.DataHub;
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

        public void Dispose() { _hub?.Dispose(); _db.Dispose(); Directory.Delete(_mediasDir, true); }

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

            // Asked again, the hub refreshes the same RecordSet from the feed.
            int fetched = _feeds.Requests;
            Assert.Equal(id, Json(await controller.CreateFromUrl(new CreateFromUrlRequest { SourceUrl = FeedUrl, LocalRecordSetId = 12 })).GetProperty("recordSetId").GetInt32());
            Assert.Equal(fetched + 1, _feeds.Requests);
        }

        [Fact]
        public async Task AFeedThatCannotBeFetchedIsAProcessingErrorAndMapsNothing()
        {
            _feeds.Status = HttpStatusCode.NotFound;

            var result = Assert.IsType<ObjectResult>(await (await DataHubAsync(Spoke)).CreateFromUrl(new CreateFromUrlRequest { SourceUrl = FeedUrl, LocalRecordSetId = 12 }));

            Assert.Equal(500, result.StatusCode);
            Assert.Equal("PROCESSING_ERROR", JsonSerializer.SerializeToElement(result.Value).GetProperty("errorCode").GetString());
            Assert.Equal(0, _db.Execute("SELECT COUNT(*) FROM DataHubMappings"));
        }

        [Fact]
        public async Task RecordSetByUrlFindsTheSpokesOwnMappingButNotAnotherSpokes()
        {
            int id = await RegisterAsync();

            Assert.Equal(id, Json(await (await DataHubAsync(Spoke)).GetRecordSetByUrl(FeedUrl)).GetProperty("recordSetId").GetInt32());
            // Another spoke's lookup maps the RecordSet to it, and still answers 404.
            Assert.IsType<NotFoundObjectResult>(await (await DataHubAsync("other-server")).GetRecordSetByUrl(FeedUrl));
            Assert.Equal(1, _db.Execute($"SELECT COUNT(*) FROM DataHubMappings WHERE ClientServerId = 'other-server' AND ServerRecordSetId = {id}"));
        }

        [Fact]
        public async Task ReleaseAnswersSuccessAndLeavesTheMappingInPlace()
        {
            await RegisterAsync();

            var body = Json(await (await DataHubAsync(Spoke)).ReleaseRecordSet(new ReleaseRequest { SourceUrl = FeedUrl, LocalRecordSetId = 12 }));

            Assert.True(body.GetProperty("success").GetBoolean());
            Assert.Equal(1, _db.Execute("SELECT COUNT(*) FROM DataHubMappings"));
        }

        [Fact]
        public async Task SyncFetchesTheFeedAgainForOneMappingOrAllAndFailsAnUnknownMapping()
        {
            await RegisterAsync();
            int mapping = MappingId();
            var sync = await ControllerAsync<DataHubSyncController>(Spoke);
            int fetched = _feeds.Requests;

            Assert.IsType<OkObjectResult>(await sync.SyncMapping(mapping, force: true));
            Assert.IsType<DateTime>(_db.Execute("SELECT LastSyncedAt FROM DataHubMappings"));
            Assert.Equal(1, Assert.IsType<OkObjectResult>(await sync.SyncAllMappings(default)).Value);
            Assert.Equal(fetched + 2, _feeds.Requests);
            Assert.IsType<BadRequestObjectResult>(await sync.SyncMapping(mapping + 1));
        }

        [Fact]
        public async Task StatusHistoryAndDebugDescribeTheMappingsAndTheLastSync()
        {
            await RegisterAsync();
            int mapping = MappingId();
            var sync = await ControllerAsync<DataHubSyncController>(Spoke);
            await sync.SyncAllMappings(default);

            var status = Assert.IsType<SyncStatus>(Assert.IsType<OkObjectResult>(await sync.GetSyncStatus()).Value);
            Assert.Equal((false, 1, 0, "Idle", true),
                (status.IsRunning, status.ActiveMappings, status.FailedSync, status.CurrentOperation, status.LastSyncTime.HasValue));
            var history = Assert.IsType<List<DataHubActivity>>(Assert.IsType<OkObjectResult>(await sync.GetSyncHistory(10)).Value);
            Assert.Contains(history, a => a.ActivityType == "Mapping" && a.MappingId == mapping);
            Assert.Equal(mapping, Json(await sync.GetMappingDebugInfo(mapping)).GetProperty("activeSubscriptions")[0].GetInt32());
            Assert.IsType<NotFoundObjectResult>(await sync.GetMappingDebugInfo(mapping + 1));
        }

        [Fact]
        public async Task CleanupDeletesLongUnusedMappingsWithoutAnActiveSubscriptionAndLogsThem()
        {
            await RegisterAsync();
            await RegisterAsync(FeedUrl + "?page=2", 13);
            int unused = MappingId();
            _db.Execute("UPDATE DataHubMappings SET LastAccessedAt = DATEADD(DAY, -40, GETUTCDATE())");
            _db.Execute($"UPDATE DataHubSubscriptions SET IsActive = 0 WHERE MappingId = {unused}");

            var cleaned = Assert.IsType<OkObjectResult>(await (await ControllerAsync<DataHubSyncController>(Spoke)).CleanupInactiveMappings(30));

            Assert.Equal(1, cleaned.Value);
            Assert.Equal(0, _db.Execute($"SELECT COUNT(*) FROM DataHubMappings WHERE Id = {unused}"));
            Assert.Equal(1, _db.Execute("SELECT COUNT(*) FROM DataHubMappings"));
            Assert.Equal(unused, _db.Execute("SELECT MappingId FROM DataHubCleanupLog"));
        }

        [Fact]
        public async Task TheHostedServiceRunsASyncCycleWhenSyncIsEnabled()
        {
            await HubAsync(new() { ["DataHub:Sync:Enabled"] = "true", ["DataHub:Sync:InitialDelaySeconds"] = "0" });
            await RegisterAsync();
            var service = ActivatorUtilities.CreateInstance<DataHubSyncHostedService>(_hub!);
            Assert.IsType<DBNull>(_db.Execute("SELECT LastSyncedAt FROM DataHubMappings"));

            await service.StartAsync(default);
            for (int i = 0; i < 100 && _db.Execute("SELECT LastSyncedAt FROM DataHubMappings") is DBNull; i++)
                await Task.Delay(100);
            await service.StopAsync(default);

            Assert.IsType<DateTime>(_db.Execute("SELECT LastSyncedAt FROM DataHubMappings"));
        }

        [Fact]
        public async Task ReadinessIsHealthyWithSubscribedMappingsAndDegradedWhenNoKeyIsActive()
        {
            await RegisterAsync();
            var ready = new HealthCheckMiddleware(_ => Task.CompletedTask,
                Options.Create(new HealthCheckOptions { Predicate = check => check.Tags.Contains("ready") }), _hub!.GetRequiredService<HealthCheckService>());

            Assert.Equal((200, "Healthy"), await CheckAsync(ready));
            _db.Execute("UPDATE DataHubApiKeys SET IsActive = 0");
            Assert.Equal((200, "Degraded"), await CheckAsync(ready));
        }

        private static async Task<(int, string)> CheckAsync(HealthCheckMiddleware health)
        {
            var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
            await health.InvokeAsync(context);
            return (context.Response.StatusCode, System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
        }

        /// <summary>Registers the feed for the spoke through create-from-url; returns the hub's RecordSet id.</summary>
        private async Task<int> RegisterAsync(string url = FeedUrl, int localId = 12) =>
            Json(await (await DataHubAsync(Spoke)).CreateFromUrl(new CreateFromUrlRequest { SourceUrl = url, LocalRecordSetId = localId }))
                .GetProperty("recordSetId").GetInt32();

        private int MappingId() => (int)_db.Execute("SELECT MIN(Id) FROM DataHubMappings")!;

        private static JsonElement Json(IActionResult result) =>
            JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(result).Value);

        /// <summary>The migrated hub, built once per test.</summary>
        private async Task<IServiceProvider> HubAsync(Dictionary<string, string?>? settings = null)
        {
            if (_hub != null) return _hub;
            Assert.Null(await new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync());
            ((SqlDatabase.TestConfiguration)_db.Configuration).MediasDir = _mediasDir;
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
            services.AddHealthChecks().AddCheck<DataHubHealthCheck>("datahub", tags: new[] { "datahub", "ready" });
            return _hub = services.BuildServiceProvider();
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
