/*
 * Drives the RSS/RecordSet pipeline through the hosted program. Each test posts a source URL to
 * the DataHub create-from-url route as a spoke, then reads back what the program wrote: the files
 * in the run's shared medias cache, or its repository rows. The PluginHost fixture first compiles
 * a small plugin assembly from source text into the run's plugins folder. It then starts a
 * ProgramHost with external plugins and RSS.app turned on, so the hub loads those plugins when it
 * starts. xUnit builds that one host for the whole class, and each test makes its spoke client
 * lazily on first use.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The RSS/RecordSet pipeline through the program, run by create-from-url as a spoke calls it, on
    /// a hub that loads the external plugins of Plugins:PluginsPath.
    /// </summary>
    public class RecordSetJobTests : IClassFixture<RecordSetJobTests.PluginHost>
    {
        /// <summary>
        /// Shared by every test of the class through IClassFixture, so the program and its plugins
        /// start once for the class.
        /// </summary>
        public class PluginHost : ProgramHost
        {
            /// <summary>
            /// Static, so the compile runs once per process, and the folder already exists when the
            /// constructor passes its path to the base constructor's settings.
            /// </summary>
            private static readonly string PluginsDir = Compile();

            /// <summary>
            /// These keys are merged over ProgramHost's own defaults, where the caller's keys win.
            /// They reach Program.Main as host configuration before the host is built, so plugin
            /// loading at start sees them.
            /// </summary>
            public PluginHost() : base(new() { ["Plugins:EnableExternalPlugins"] = "true", ["Plugins:PluginsPath"] = PluginsDir, ["RssApp:Enabled"] = "true" }) { }

            /// <summary>An outside plugin assembly, built against the contract into the run's plugins folder.</summary>
            private static string Compile()
            {
                // Under RunDir, the one run folder every host of the process shares.
                // CreateDirectory does nothing if the folder is already there.
                string dir = Path.Combine(RunDir, "plugins");
                Directory.CreateDirectory(dir);
                // Compiles against every assembly on the test process's trusted platform list, so
                // the types the plugin source names resolve against the same assemblies the test
                // process runs with.
                var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
                // The plugin source is compiled as a library and emitted as PagePlugins.dll in the
                // plugins folder. Emit reports compile errors in its result rather than throwing,
                // hence the check below.
                var emitted = CSharpCompilation.Create("PagePlugins", new[] { CSharpSyntaxTree.ParseText(Plugins) }, references,
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(Path.Combine(dir, "PagePlugins.dll"));
                // On failure, the compiler diagnostics, one per line, become the assertion
                // message. A contract change then fails here as a compile error, instead of later
                // as a plugin that never ran.
                Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
                return dir;
            }
        }

        /// <summary>
        /// A PreProcessing plugin that gives the feed of plugin.example's pages (an HTML page for .html)
        /// and a PostTransformation plugin that rewrites their items' descriptions and adds a column.
        /// </summary>
        private const string Plugins = """
            using System; using System.Collections.Generic; using System.Threading.Tasks; using TVTools.Plugins.Interfaces;
            public abstract class PagePlugin : IRssUniversalPlugin
            {
                public string PluginId => GetType().Name; public string Name => PluginId; public string Description => "";
                public string Version => "1.0"; public string Author => ""; public int Priority => 0; public bool IsEnabled { get; set; } = true;
                public abstract ProcessingStage SupportedStages { get; }
                public string[] Tags => new string[0]; public string ConfigurationSchema => "{}";
                public PluginCapabilities GetCapabilities() => new PluginCapabilities();
                public bool CanProcess(object input, UniversalPluginContext context) => context.FeedUrl.StartsWith("https://plugin.example/");
                public abstract Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context);
                public Task InitializeAsync(Dictionary<string, object> configuration = null) => Task.CompletedTask;
                public Task DisposeAsync() => Task.CompletedTask;
            }
            public class FeedPlugin : PagePlugin
            {
                public override ProcessingStage SupportedStages => ProcessingStage.PreProcessing;
                public override Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context)
                {
                    context.ProcessedXml = context.FeedUrl.EndsWith(".html") ? "<!DOCTYPE html><html><body>Home</body></html>"
                        : "<rss version=\"2.0\"><channel><title>News</title>"
                        + "<item><title>First</title><description>Body one</description><link>https://plugin.example/1</link></item>"
                        + "<item><title>Second</title><description>Body two</description><link>https://plugin.example/2</link></item></channel></rss>";
                    return Task.FromResult(PluginResult.CreateSuccess(context.ProcessedXml));
                }
            }
            public class SummaryPlugin : PagePlugin
            {
                public override ProcessingStage SupportedStages => ProcessingStage.PostTransformation;
                public override Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context)
                {
                    foreach (var item in context.Items)
                    {
                        item.Fields["description"] = "Summary of " + item.Title;
                        item.Fields["plugin_score"] = item.Title.Length;
                    }
                    return Task.FromResult(PluginResult.CreateSuccess(context.Items));
                }
            }
            """;

        private readonly PluginHost _host;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own spoke
        /// id and DataHub key, made on the first call.
        /// </summary>
        private HttpClient? _spoke;

        public RecordSetJobTests(PluginHost host) => _host = host;

        [Fact]
        public async Task AnExternalPreProcessingPluginGivesTheFeedOfItsPageAndItsItemsArePersistedAsThePluginsRewroteThem()
        {
            int id = await CreateAsync("https://plugin.example/news");

            // The returned id names the RecordSet's folder under the medias cache.
            string dir = CacheDir(id);
            var items = Json(dir, "recordset.json").AsArray();
            Assert.Equal(new[] { "First", "Second" }, items.Select(i => (string?)i!["Title"]));
            // The titles come from FeedPlugin unchanged. The descriptions are SummaryPlugin's
            // rewrite, not the feed's "Body one" and "Body two".
            Assert.Equal(new[] { "Summary of First", "Summary of Second" }, items.Select(i => (string?)i!["Description"]));
            // The added column is Title.Length: "First" gives 5 and "Second" gives 6. Here it is
            // read back as a string under the key Plugin_score.
            Assert.Equal(new[] { "5", "6" }, items.Select(i => (string?)i!["Plugin_score"]));
            // The XML form and metadata.json's itemCount agree with the two items of the JSON.
            Assert.Equal(2, XDocument.Load(Path.Combine(dir, "recordset.xml")).Descendants("Item").Count());
            Assert.Equal(2, (int)Json(dir, "metadata.json")["itemCount"]!);
        }

        [Fact]
        public async Task ARecordSetWhoseMetadataAsksForTranslationIsRefreshedTranslatedWithThePluginsEditKept()
        {
            // Both calls use the same page, so the second call refreshes this RecordSet rather
            // than making a new one.
            const string page = "https://plugin.example/translated";
            int id = await CreateAsync(page);
            var metadata = Json(CacheDir(id), "metadata.json");
            // Editing metadata.json on disk turns translation on, from en to fr, for this
            // RecordSet's next refresh.
            metadata["Translation"] = new JsonObject { ["EnableTranslation"] = true, ["SourceLanguage"] = "en", ["TargetLanguage"] = "fr" };
            File.WriteAllText(Path.Combine(CacheDir(id), "metadata.json"), metadata.ToJsonString());

            // Getting the same id back shows the call was a refresh of the existing set.
            Assert.Equal(id, await CreateAsync(page));

            var items = Json(CacheDir(id), "recordset.json").AsArray();
            Assert.Equal(new[] { "[fr] First", "[fr] Second" }, items.Select(i => (string?)i!["Title"]));
            // The translated description is "Summary of …", so the translation was applied to
            // SummaryPlugin's output, and the plugin's edit was kept.
            Assert.Equal(new[] { "[fr] Summary of First", "[fr] Summary of Second" }, items.Select(i => (string?)i!["Description"]));
            Directory.Delete(CacheDir(id), true); // the run's medias folder is shared with the other hosts
        }

        [Fact]
        public async Task ASocialPageBecomesAnRssAppFeedRecordSet()
        {
            int id = await CreateAsync("https://www.instagram.com/acme/");

            Assert.NotEmpty(Json(CacheDir(id), "recordset.json").AsArray());
            // metadata.json records the RSS.app feed id behind the RecordSet.
            Assert.False(string.IsNullOrEmpty((string?)Json(CacheDir(id), "metadata.json")["RssApp"]!["FeedId"]));
            // Get hands back the scope it made. Disposing that scope after the awaited call
            // releases the repository.
            var recordSets = _host.Get<IRecordsetCacheRepository>(out var scope);
            using (scope)
                Assert.Equal("RSSAPP", (await recordSets.GetRecordSetByIdAsync(id)).SourceType);
        }

        [Fact]
        public async Task AnHtmlPageInsteadOfAFeedIsAProcessingError()
        {
            // The .html ending makes FeedPlugin return an HTML page instead of a feed.
            var response = await CreateFromUrlAsync("https://plugin.example/home.html");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The error body names HTML, telling this failure apart from other 500s.
            Assert.Contains("HTML", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AFeedAnsweringAnErrorStatusIsAFailedDownload()
        {
            // Resolved from the program's own container, so the request goes through the program's
            // HTTP setup, where FeedHost is sent to this host's Feeds server.
            var http = _host.Get<NorraRia.Datas.Common.Security.Http.ISecureHttpClient>(out var scope);
            using (scope)
            {
                // The Feeds server answers this path with 404.
                var answer = await http.GetAsync($"https://{ProgramHost.FeedHost}/gone.xml");

                Assert.False(answer.Success);
                // The client does not throw on the failed status; it reports the status code in
                // the result's Metadata.
                Assert.Equal(404, answer.Metadata["status_code"]);
            }
        }

        /// <summary>The spoke calling create-from-url.</summary>
        private async Task<HttpClient> SpokeAsync() => _spoke ??= await _host.SpokeAsync("spoke-" + Guid.NewGuid().ToString("N")[..8]);

        /// <summary>
        /// Posts directly and returns the raw response, for tests that expect a failing status.
        /// LocalRecordSetId 12 is the same value CreateAsync passes.
        /// </summary>
        private async Task<HttpResponseMessage> CreateFromUrlAsync(string url) =>
            await (await SpokeAsync()).PostAsJsonAsync("/FenleVia/api/data-hub/create-from-url", new { SourceUrl = url, LocalRecordSetId = 12 });

        /// <summary>Creates (or refreshes) the RecordSet of the source through create-from-url; returns its id.</summary>
        private async Task<int> CreateAsync(string url) => await DataHubJobTests.CreateAsync(await SpokeAsync(), url, 12);

        /// <summary>
        /// The cache layout is medias/misc/cache/rss/{id}, inside the run's shared folder.
        /// </summary>
        private static string CacheDir(int id) => Path.Combine(ProgramHost.MediasDir, "misc", "cache", "rss", id.ToString());

        /// <summary>
        /// Parses one JSON file of a cache folder. The null-forgiving operator turns a file holding
        /// JSON null into a failure at first use.
        /// </summary>
        private static JsonNode Json(string dir, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, file)))!;
    }
}
