/*
 * Runs the DataHub jobs end to end: a hub ProgramHost listening on a loopback port, spokes that
 * call its routes with their own DataHub keys, and feeds served by the host's FeedServer. Most
 * tests use a spoke HttpClient from the hub, create a source with create-from-url, then check the
 * answer and the hub's DataHubMappings and DataHubSubscriptions rows. One test starts a full Spoke
 * host in client mode and runs its record set update task against the hub. Two more classes check
 * the periodic sync cycle on its own hub and the health check failing when a DataHub table is
 * dropped. Each test uses its own spoke server id, so rows on the shared hub do not collide.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.Scheduling;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The DataHub jobs through the program: spokes call the hub's routes with their own DataHub
    /// keys, the feeds come from a FeedServer.
    /// </summary>
    public class DataHubJobTests : IClassFixture<DataHubJobTests.Hub>
    {
        /// <summary>The hub, on a loopback port too, so a spoke's DataHubClient reaches it over HTTP; its
        /// URL check allows the feeds' port.</summary>
        public sealed class Hub : ProgramHost
        {
            /// <summary>
            /// RSS fetching is on, and ports 443 and the feed port pass the URL check; onKestrel
            /// makes the hub listen on a real socket.
            /// </summary>
            public Hub() : base(new()
            {
                ["RssApp:Enabled"] = "true", ["RecordSetCache:Security:AllowedPorts:0"] = "443", ["RecordSetCache:Security:AllowedPorts:1"] = FeedPort
            }, onKestrel: true) { }
        }

        /// <summary>
        /// Appended to the feed host in _url, so feed URLs carry a port that the hub's check
        /// allows.
        /// </summary>
        private const string FeedPort = "15420";

        /// <summary>A spoke in client mode, its medias apart from the hub's.</summary>
        private sealed class Spoke : ProgramHost
        {
            /// <summary>
            /// Client mode: the spoke knows the hub's address and its key, and RSS fetching is on.
            /// </summary>
            public Spoke(string central, string key) : base(new()
            {
                ["DataHub:IsDataHubServer"] = "false", ["DataHub:CentralServerUrl"] = central, ["DataHub:ApiKey"] = key, ["RssApp:Enabled"] = "true"
            })
            {
                // A medias folder of its own, so the spoke's cache files do not mix with the
                // hub's.
                Configuration.MediasDir = Directory.CreateDirectory(Path.Combine(RunDir, "spoke-medias")).FullName;
                // A spoke runs no migration at start: its tables come from the program's own.
                Get<IUpdateDatabaseStructure>(out var scope).UpdateDatabaseDefinitionSQLAsync().Wait();
                scope.Dispose();
                // All scheduled tasks are switched off, so only a task the test starts runs.
                Database.Execute("UPDATE ScheduledTasks SET IsEnabled = 0");
            }
        }

        /// <summary>
        /// Two items; tests check that the first item's title is "First".
        /// </summary>
        private const string Feed = """
            <rss version="2.0"><channel><title>News</title><link>https://news.example/</link>
              <item><title>First</title><description>Body one</description><link>https://news.example/1</link></item>
              <item><title>Second</title><description>Body two</description><link>https://news.example/2</link></item>
            </channel></rss>
            """;

        private readonly Hub _hub;
        /// <summary>
        /// A new name for each test instance, so tests on the shared hub serve and fetch separate
        /// feeds.
        /// </summary>
        private readonly string _path = Guid.NewGuid().ToString("N") + ".xml";
        private readonly string _url;

        public DataHubJobTests(Hub hub)
        {
            _hub = hub;
            // FeedUrl gives the URL without a port; the feed port is put after the host name.
            _url = FeedUrl(_hub, _path, Feed).Replace(ProgramHost.FeedHost, ProgramHost.FeedHost + ":" + FeedPort);
        }

        [Fact]
        public async Task TwoSpokesShareOneSourceEachWithItsOwnMappingAndDownloadItsBundle()
        {
            // spoke-a creates the source first; spoke-b then asks twice for the same URL and gets
            // the same hub record set each time.
            int id = await CreateAsync(await SpokeAsync("spoke-a"), 12);
            var b = await SpokeAsync("spoke-b");

            Assert.Equal(id, await CreateAsync(b, 5));
            Assert.Equal(id, await CreateAsync(b, 5));

            // The repeated call made no second row: exactly one mapping for spoke-b's local record
            // set 5 with one active subscription.
            Assert.Equal(1, _hub.Database.Execute($"SELECT COUNT(*) FROM DataHubMappings m JOIN DataHubSubscriptions s ON s.MappingId = m.Id AND s.ServerId = 'spoke-b' AND s.IsActive = 1 WHERE m.ClientServerId = 'spoke-b' AND m.ClientRecordSetId = 5 AND m.ServerRecordSetId = {id}"));
            // The bundle is a zip holding recordset.json, whose first item is the feed's first.
            var bundle = await b.GetAsync($"/api/data-hub/cache-bundle/{id}");
            Assert.Equal("application/zip", bundle.Content.Headers.ContentType?.MediaType);
            using var zip = new ZipArchive(await bundle.Content.ReadAsStreamAsync());
            using var json = JsonDocument.Parse(zip.GetEntry("recordset.json")!.Open());
            Assert.Equal("First", json.RootElement[0].GetProperty("Title").GetString());
        }

        [Fact]
        public async Task ASourceWhoseFirstFetchFailedIsFetchedOnTheNextCall()
        {
            // The feed answers 503 for the first fetch, which makes create-from-url answer 500
            // with PROCESSING_ERROR.
            _hub.Feeds.Serve(_path, "busy", "text/plain", 503);
            var spoke = await SpokeAsync("spoke-c");
            var failed = await spoke.PostAsJsonAsync("/api/data-hub/create-from-url", new { SourceUrl = _url, LocalRecordSetId = 7 });
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("PROCESSING_ERROR", await failed.Content.ReadAsStringAsync());
            // With the feed served again, the next call fetches it and succeeds.
            _hub.Feeds.Serve(_path, Feed);

            int id = await CreateAsync(spoke, 7);

            Assert.Equal(HttpStatusCode.OK, (await spoke.GetAsync($"/api/data-hub/cache-bundle/{id}")).StatusCode);
        }

        [Fact]
        public async Task RecordSetByUrlFindsTheSpokesOwnSourceAndReleaseAnswersSuccess()
        {
            var spoke = await SpokeAsync("spoke-d");
            int id = await CreateAsync(spoke, 12);

            // spoke-d finds its own record set by URL; spoke-e, which has no mapping for it, gets
            // 404.
            var found = await spoke.GetFromJsonAsync<JsonElement>($"/api/data-hub/recordset-by-url?url={Uri.EscapeDataString(_url)}");
            Assert.Equal(id, found.GetProperty("recordSetId").GetInt32());
            var other = await SpokeAsync("spoke-e");
            Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/data-hub/recordset-by-url?url={Uri.EscapeDataString(_url)}")).StatusCode);
            // DeleteAsync sends no body, so the DELETE with a JSON body goes through SendAsync.
            var release = await spoke.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/data-hub/release")
            {
                Content = JsonContent.Create(new { SourceUrl = _url, LocalRecordSetId = 12 })
            });
            Assert.True((await release.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task SyncOfAMappingFetchesItsSourceAgainAndFailsAnUnknownOne()
        {
            var spoke = await SpokeAsync("spoke-f");
            await CreateAsync(spoke, 12);
            // The lowest mapping id of that spoke.
            int mapping = MappingOf("spoke-f");

            // A forced sync sets LastSyncedAt; a mapping id that does not exist answers 400.
            Assert.Equal(HttpStatusCode.OK, (await spoke.PostAsync($"/api/data-hub/sync/mapping/{mapping}?force=true", null)).StatusCode);
            Assert.IsType<DateTime>(_hub.Database.Execute($"SELECT LastSyncedAt FROM DataHubMappings WHERE Id = {mapping}"));
            Assert.Equal(HttpStatusCode.BadRequest, (await spoke.PostAsync("/api/data-hub/sync/mapping/999999", null)).StatusCode);
        }

        [Fact]
        public async Task CleanupDeletesALongUnusedMappingWithoutSubscriberAndLogsIt()
        {
            var spoke = await SpokeAsync("spoke-h");
            await CreateAsync(spoke, 12);
            int unused = MappingOf("spoke-h");
            // The mapping is made 40 days unused and its subscription inactive, so a cleanup over
            // 30 days deletes it.
            _hub.Database.Execute($"UPDATE DataHubMappings SET LastAccessedAt = DATEADD(DAY, -40, GETUTCDATE()) WHERE Id = {unused}");
            _hub.Database.Execute($"UPDATE DataHubSubscriptions SET IsActive = 0 WHERE MappingId = {unused}");

            // The cleanup returns the count of mappings it deleted, here one.
            Assert.Equal(1, await (await spoke.PostAsync("/api/data-hub/sync/cleanup?days=30", null)).Content.ReadFromJsonAsync<int>());

            Assert.Equal(0, _hub.Database.Execute($"SELECT COUNT(*) FROM DataHubMappings WHERE Id = {unused}"));
            // The deletion is logged with the mapping's id.
            Assert.Equal(1, _hub.Database.Execute($"SELECT COUNT(*) FROM DataHubCleanupLog WHERE MappingId = {unused}"));
        }

        [Fact]
        public async Task ASpokeTakesItsSocialRecordSetFromTheHub()
        {
            const string url = "https://www.instagram.com/acme/";
            // A full spoke host whose key has the read level.
            using var spoke = new Spoke(_hub.Address, await _hub.DataHubKeyAsync("spoke-i", "read"));
            // A local record set for a social profile URL, of type RSSAPP.
            int local = await spoke.Get<IRecordsetCacheRepository>(out var scope).CreateRecordSetAsync(url, "", "RSSAPP", 15);
            scope.Dispose();
            // LastFetch is set two hours back before the update task runs.
            spoke.Database.Execute("UPDATE RecordSetCache SET LastFetch = DATEADD(HOUR, -2, GETDATE())");
            var scheduler = spoke.Services.GetRequiredService<ITaskSchedulerService>();
            var update = (await scheduler.GetAllTasksAsync()).First(t => t.TaskType == TaskType.RecordSetUpdate);

            // The task is started at once; the loop then waits up to 300 times 100 ms while there
            // is no execution or it is still running.
            Assert.True(await scheduler.ExecuteTaskNowAsync(update.Id));

            for (int i = 0; i < 300 && (await scheduler.GetTaskExecutionsAsync(update.Id)).FirstOrDefault()?.Status is null or TaskExecutionStatus.Running; i++)
                await Task.Delay(100);
            // The spoke got a mapping on the hub, no failure was counted, and recordset.json in
            // its own medias folder holds the hub's items.
            Assert.Equal(1, _hub.Database.Execute($"SELECT COUNT(*) FROM DataHubMappings WHERE ClientServerId = 'spoke-i' AND ClientRecordSetId = {local}"));
            Assert.Equal(0, spoke.Database.Execute($"SELECT ConsecutiveFailures FROM RecordSetCache WHERE Id = {local}"));
            var items = JsonDocument.Parse(File.ReadAllText(Path.Combine(spoke.Configuration.MediasDir, "misc", "cache", "rss", local.ToString(), "recordset.json"))).RootElement;
            Assert.Equal(("acme: post 1", "Post 1 of acme on instagram.com", url + "posts/1"),
                (items[0].GetProperty("Title").GetString(), items[0].GetProperty("Description").GetString(), items[0].GetProperty("Link").GetString()));
            Assert.Equal(("instagram.com", "acme"), (items[0].GetProperty("Category").GetString(), items[0].GetProperty("Rights").GetString()));
        }

        /// <summary>Serves the feed on the host's internet; returns its URL there.</summary>
        internal static string FeedUrl(ProgramHost host, string path, string feed)
        {
            // The feed is served on the host's FeedServer, reached as the feed host over https.
            host.Feeds.Serve(path, feed);
            return $"https://{ProgramHost.FeedHost}/{path}";
        }

        /// <summary>create-from-url for the feed; returns the hub's RecordSet id.</summary>
        internal static async Task<int> CreateAsync(HttpClient spoke, string url, int localId)
        {
            // The response body is the message of a failed assert, so a refusal shows its reason.
            var response = await spoke.PostAsJsonAsync("/api/data-hub/create-from-url", new { SourceUrl = url, LocalRecordSetId = localId });
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return JsonDocument.Parse(body).RootElement.GetProperty("recordSetId").GetInt32();
        }

        private Task<HttpClient> SpokeAsync(string serverId) => _hub.SpokeAsync(serverId);

        private Task<int> CreateAsync(HttpClient spoke, int localId) => CreateAsync(spoke, _url, localId);

        /// <summary>
        /// Execute returns an object, so the MIN(Id) result is cast to int.
        /// </summary>
        private int MappingOf(string serverId) => (int)_hub.Database.Execute($"SELECT MIN(Id) FROM DataHubMappings WHERE ClientServerId = '{serverId}'")!;
    }

    /// <summary>The hub's periodic sync, on, with a short wait before its first cycle.</summary>
    public class DataHubSyncCycleTests : IClassFixture<DataHubSyncCycleTests.SyncingHub>
    {
        public sealed class SyncingHub : ProgramHost
        {
            /// <summary>
            /// Sync on, with its first cycle after 5 seconds.
            /// </summary>
            public SyncingHub() : base(new() { ["DataHub:Sync:Enabled"] = "true", ["DataHub:Sync:InitialDelaySeconds"] = "5" }) { }
        }

        private readonly SyncingHub _hub;
        public DataHubSyncCycleTests(SyncingHub hub) => _hub = hub;

        [Fact]
        public async Task TheCycleSyncsTheMappingsAndTheStatusAndDebugTellIt()
        {
            string url = DataHubJobTests.FeedUrl(_hub, "cycle.xml", "<rss version=\"2.0\"><channel><title>News</title><item><title>First</title></item></channel></rss>");
            var spoke = await _hub.SpokeAsync("spoke-a");
            int id = await DataHubJobTests.CreateAsync(spoke, url, 12);
            // This class has its own hub, so the table holds just this mapping, not yet synced.
            Assert.IsType<DBNull>(_hub.Database.Execute("SELECT LastSyncedAt FROM DataHubMappings"));

            var status = await spoke.GetFromJsonAsync<JsonElement>("/api/data-hub/sync/status");
            // Polls the status up to 200 times, 100 ms apart, until the first cycle sets
            // LastSyncTime.
            for (int i = 0; i < 200 && status.GetProperty("LastSyncTime").ValueKind == JsonValueKind.Null; i++, await Task.Delay(100))
                status = await spoke.GetFromJsonAsync<JsonElement>("/api/data-hub/sync/status");

            Assert.Equal((JsonValueKind.String, 1), (status.GetProperty("LastSyncTime").ValueKind, status.GetProperty("ActiveMappings").GetInt32()));
            Assert.IsType<DateTime>(_hub.Database.Execute("SELECT LastSyncedAt FROM DataHubMappings"));
            // The debug route for that mapping names the cache folder misc/cache/rss/{id} under
            // the medias folder.
            var debug = await spoke.GetFromJsonAsync<JsonElement>($"/api/data-hub/sync/mapping/{_hub.Database.Execute("SELECT Id FROM DataHubMappings")}/debug");
            Assert.Equal(Path.Combine(ProgramHost.MediasDir, "misc", "cache", "rss", id.ToString()), debug.GetProperty("cacheDirectory").GetString());
        }
    }

    public class DataHubHealthTests : IClassFixture<ProgramHost>
    {
        private readonly ProgramHost _host;
        public DataHubHealthTests(ProgramHost host) => _host = host;

        [Fact]
        public async Task HealthIsUnhealthyWhenADataHubTableIsMissing()
        {
            var client = _host.Client();
            // Healthy first, so the later failure comes from the dropped table alone.
            Assert.Equal("Healthy", await client.GetStringAsync("/health"));
            _host.Database.Execute("DROP TABLE DataHubSubscriptions");

            var health = await client.GetAsync("/health");

            // With DataHubSubscriptions gone the check answers 503 with "Unhealthy".
            Assert.Equal((HttpStatusCode.ServiceUnavailable, "Unhealthy"), (health.StatusCode, await health.Content.ReadAsStringAsync()));
        }
    }
}
