using System.Net;
using System.Text.Json.Nodes;
using FenleVia.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Extensions;
using NorraRia.Datas.Common.Security.Content;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Implementations.RecordSet;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Common.Services.Shared;
using NorraRia.Datas.Common.Services.Translation;
using NorraRia.Datas.Configuration;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Implementations;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.RSS.Implementations;
using NorraRia.Datas.Databases.RSS.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NSubstitute;
using TVTools.Plugins.Interfaces;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The RSS/RecordSet pipeline as Program.cs registers it, over the stand-in database, a temporary
    /// MediasDir and a fake web (feed host, media host, RSS.app).
    /// </summary>
    public sealed class RecordSetJobTests : IDisposable
    {
        private const string Feed = """
            <rss version="2.0"><channel><title>News</title>
              <item><title>First</title><description>Body one</description><link>https://tvtools.local/1</link>
                <enclosure url="https://tvtools.local/img/a.jpg" type="image/jpeg" length="3"/></item>
              <item><title>Second</title><description>Body two</description><link>https://tvtools.local/2</link></item>
            </channel></rss>
            """;

        private readonly SqlDatabase _db = new();
        private readonly string _mediasDir = Directory.CreateTempSubdirectory("medias").FullName;
        private readonly Web _web = new();
        private readonly ITVToolsConfiguration _config = Substitute.For<ITVToolsConfiguration>();

        public RecordSetJobTests()
        {
            _config.ConnectionString.Returns(_db.Configuration.ConnectionString);
            _config.MediasDir.Returns(_mediasDir);
            new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync().Wait();
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_mediasDir, true);
        }

        [Fact]
        public async Task AFeedBecomesARecordSetWithItsMediaDownloadedAndRewritten()
        {
            _web.Answer("https://tvtools.local/news.xml", Feed);
            _web.Answer("https://tvtools.local/img/a.jpg", "jpg");
            var services = Services();
            int id = await services.GetRequiredService<IRecordsetCacheRepository>().CreateRecordSetAsync("https://tvtools.local/news.xml", "", "RSS", null);

            var result = await services.GetRequiredService<IRssOrchestrator>().ProcessRssFeedAsync("https://tvtools.local/news.xml", id);

            Assert.True(result.Success, result.Message);
            var dir = Path.Combine(_mediasDir, "misc", "cache", "rss", id.ToString());
            Assert.Equal(Feed, File.ReadAllText(Path.Combine(dir, "source.xml")));
            Assert.Equal(2, System.Xml.Linq.XDocument.Load(Path.Combine(dir, "recordset.xml")).Descendants("Item").Count());
            var items = Json(dir, "recordset.json").AsArray();
            Assert.Equal(new[] { "First", "Second" }, items.Select(i => (string?)i!["Title"]));
            var enclosure = (string)items[0]!["Enclosure"]!;
            Assert.StartsWith($"TVTCloud:Medias/misc/cache/rss/{id}/media_", enclosure);
            Assert.Equal("jpg", File.ReadAllText(Path.Combine(dir, enclosure.Split('/').Last())));
            Assert.Equal(2, (int)Json(dir, "metadata.json")["itemCount"]!);
            Assert.IsType<DateTime>(_db.Execute($"SELECT LastFetch FROM RecordSetCache WHERE Id = {id}"));

            // A refresh keeps the downloaded media rather than fetching it again
            Assert.True((await services.GetRequiredService<IRssOrchestrator>().ProcessRssFeedAsync("https://tvtools.local/news.xml", id)).Success);
            Assert.Single(_web.Requests, r => r.Url.EndsWith("a.jpg"));
        }

        [Fact]
        public async Task AnHtmlPageInsteadOfAFeedFailsAndWritesNoRecordSet()
        {
            _web.Answer("https://tvtools.local/news", "<!DOCTYPE html><html><body>Home</body></html>");
            var services = Services();
            int id = await services.GetRequiredService<IRecordsetCacheRepository>().CreateRecordSetAsync("https://tvtools.local/news", "", "RSS", null);

            var result = await services.GetRequiredService<IRssOrchestrator>().ProcessRssFeedAsync("https://tvtools.local/news", id);

            Assert.False(result.Success);
            Assert.Contains("HTML", result.Message);
            Assert.False(File.Exists(Path.Combine(_mediasDir, "misc", "cache", "rss", id.ToString(), "recordset.json")));
        }

        [Fact]
        public async Task APostTransformationPluginEnrichesTheItemsThatArePersisted()
        {
            _web.Answer("https://tvtools.local/news.xml", Feed);
            var plugin = Substitute.For<IRssUniversalPlugin>();
            plugin.IsEnabled.Returns(true);
            plugin.SupportedStages.Returns(ProcessingStage.PostTransformation);
            plugin.CanProcess(Arg.Any<object>(), Arg.Any<UniversalPluginContext>()).Returns(true);
            plugin.ProcessAsync(Arg.Any<object>(), Arg.Any<UniversalPluginContext>()).Returns(call =>
            {
                foreach (var item in call.Arg<UniversalPluginContext>().Items)
                {
                    item.Fields["description"] = "Summary of " + item.Title;
                    item.Fields["plugin_score"] = item.Title.Length;
                }
                return PluginResult.CreateSuccess(null!);
            });
            var services = Services(extra: s => s.AddScoped(_ => plugin));
            int id = await services.GetRequiredService<IRecordsetCacheRepository>().CreateRecordSetAsync("https://tvtools.local/news.xml", "", "RSS", null);

            Assert.True((await services.GetRequiredService<IRssOrchestrator>().ProcessRssFeedAsync("https://tvtools.local/news.xml", id)).Success);

            var items = Json(Path.Combine(_mediasDir, "misc", "cache", "rss", id.ToString()), "recordset.json").AsArray();
            Assert.Equal(new[] { "Summary of First", "Summary of Second" }, items.Select(i => (string?)i!["Description"]));
            Assert.Equal(new[] { "5", "6" }, items.Select(i => (string?)i!["Plugin_score"]));
        }

        [Fact]
        public async Task ASocialPageBecomesAnRssAppFeedRecordSet()
        {
            const string page = "https://www.instagram.com/acme/";
            _web.Answer("https://rss.app/api/v1/feeds?limit=100&offset=0", """{"data":[],"total":0}""");
            _web.Answer("https://rss.app/api/v1/feeds", """{"id":"f1","title":"Acme","source_url":"https://www.instagram.com/acme/","rss_feed_url":"https://rss.app/feeds/f1.xml"}""");
            _web.Answer("https://rss.app/feeds/f1.xml", Feed.Replace("<title>News</title>", "<title>Acme on Instagram</title>"));
            var services = Services(new() { ["RssApp:Enabled"] = "true", ["RssApp:BaseUrl"] = "", ["RssApp:ApiKey"] = "key", ["RssApp:ApiSecret"] = "secret" });
            int id = await services.GetRequiredService<IRecordsetCacheRepository>().CreateRecordSetAsync(page, "", "RSS", null);

            var result = await services.GetRequiredService<IRssOrchestrator>().ProcessRssFeedAsync(page, id);

            Assert.True(result.Success, result.Message);
            var dir = Path.Combine(_mediasDir, "misc", "cache", "rss", id.ToString());
            Assert.Equal(2, Json(dir, "recordset.json").AsArray().Count);
            Assert.Equal("f1", (string?)Json(dir, "metadata.json")["RssApp"]!["FeedId"]);
            Assert.Equal("RSSAPP", _db.Execute($"SELECT SourceType FROM RecordSetCache WHERE Id = {id}"));
            Assert.Equal("Acme on Instagram", _db.Execute($"SELECT Title FROM RecordSetCache WHERE Id = {id}"));
            Assert.DoesNotContain(_web.Requests, r => r.Url.Contains("instagram.com"));
            var api = _web.Requests.Where(r => r.Url.StartsWith("https://rss.app/api/")).ToList();
            Assert.All(api, r => Assert.Equal("Bearer key:secret", r.Authorization));
            // The distributed limiter spaces the RSS.app calls by its 1.1 s slot
            Assert.True(api[1].At - api[0].At >= TimeSpan.FromMilliseconds(1000));
        }

        private static JsonNode Json(string dir, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, file)))!;

        /// <summary>The RSS pipeline's registrations from Program.cs over its appsettings.json, every HTTP client reaching the fake web.</summary>
        private ServiceProvider Services(Dictionary<string, string?>? settings = null, Action<IServiceCollection>? extra = null)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "002_NorraRia", "appsettings.json")))
                root = Path.GetDirectoryName(root)!;
            var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(root, "002_NorraRia", "appsettings.json"))
                .AddInMemoryCollection(settings ?? new()).Build();
            var services = new ServiceCollection().AddLogging()
                .AddSingleton<IConfiguration>(configuration)
                .AddSingleton(_config);
            services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => _web));
            services.AddScoped<IRecordsetCacheRepository, RecordsetCacheRepository>();
            services.AddScoped<IRecordSetCacheService, RecordSetCacheService>();
            services.AddScoped<ISecureDownloadService, SecureDownloadService>();
            services.AddScoped<IRssImageExtractor, RssImageExtractor>();
            services.AddScoped<IXmlOrchestrator, XmlOrchestrator>();
            services.AddScoped<IJsonOrchestrator, JsonOrchestrator>();
            services.AddScoped<IRecordSetProcessorService, RecordSetProcessorServiceV2>();
            services.Configure<SecurityConfiguration>(configuration.GetSection("RecordSetCache:Security"));
            services.AddHttpClient("SecureDownload");
            services.AddScoped<ITVToolsDataTransformer, TVToolsDataTransformer>();
            services.AddSingleton<IMediaConfiguration, MediaConfiguration>();
            services.AddScoped<IMediaPathService, MediaPathService>();
            services.AddScoped<IDataParserService, DataParserService>();
            services.Configure<AIProvidersConfiguration>(configuration.GetSection("AIProviders"));
            services.Configure<TranslationConfiguration>(configuration.GetSection("Translation"));
            services.AddHttpClient<ClaudeTranslationProvider>();
            services.AddScoped<ITranslationCacheService, TranslationCacheService>();
            services.AddScoped<ClaudeTranslationProvider>();
            services.AddScoped<ITranslationService, TranslationService>();
            services.AddScoped<TranslationStep>();
            services.AddScoped<IRssUniversalPlugin, WebContentEnricherUniversalPlugin>();
            services.AddScoped<IRssAppRateLimiterRepository, RssAppRateLimiterRepository>();
            services.AddScoped<DistributedRssAppRateLimiter>();
            services.AddHttpClient("RssAppClient", client => client.BaseAddress = new Uri("https://rss.app/api/v1/"));
            services.AddScoped<IRssAppClient, RssAppClient>();
            services.AddScoped<IRssUniversalPlugin, RssAppIntegrationPlugin>();
            services.AddScoped<IRecordSetAdministrationService, ImprovedRecordSetAdministrationService>();
            services.AddScoped<IRecordSetPathService, RecordSetPathService>();
            services.AddRssPipelineV2Core();
            services.AddScoped<IContentSanitizer, SimpleContentSanitizer>();
            services.Configure<NorraRia.Datas.Common.Services.RssApp.Models.RssAppSettings>(configuration.GetSection("RssApp"));
            services.AddSingleton<ILocalizationService>(new LocalizationService(NullLogger<LocalizationService>.Instance, _mediasDir));
            extra?.Invoke(services);
            return services.BuildServiceProvider();
        }

        /// <summary>Answers the URLs it was given, 404 for the others, and keeps what was asked.</summary>
        private sealed class Web : HttpMessageHandler
        {
            private readonly Dictionary<string, string> _answers = new();
            public List<(string Url, string? Authorization, DateTime At)> Requests { get; } = new();

            public void Answer(string url, string content) => _answers[url] = content;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var url = request.RequestUri!.AbsoluteUri;
                lock (Requests)
                    Requests.Add((url, request.Headers.Authorization?.ToString(), DateTime.UtcNow));
                return Task.FromResult(_answers.TryGetValue(url, out var content)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(content), RequestMessage = request }
                    : new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            }
        }
    }
}
