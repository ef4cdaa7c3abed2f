/*
 * Every test here shares one Host instance through xUnit's class fixture, so the folders, the
 * token and the database it sets up are made once for the whole class. Nothing here removes what a
 * test creates, which is why each test uses its own names, such as "promo", "news" and "refused".
 * Host gives ProgramHost settings that turn on the diagnostic explorer with a two-row cap, DROP
 * blocked and only ScheduledTasks whitelisted. InitializeAsync then builds the folder tree through
 * the media repository before any test runs. Most tests call the program over HTTP; two resolve
 * registered services from a scope instead.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Databases.Booking.Implementations;
using NorraRia.Datas.Databases.Booking.Interfaces;
using NorraRia.Datas.Databases.Buildings.Implementations;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Models.Users;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The admin jobs through the running program: custom databases, playlists and their records,
    /// and the diagnostic SQL explorer, on a databases' root with the folders "Affiches" and
    /// "Guichet" under it.
    /// </summary>
    public class AdminJobTests : IClassFixture<AdminJobTests.Host>
    {
        /// <summary>
        /// The fixture's settings and folders are the ground every test relies on, so changing them
        /// changes what the tests assert.
        /// </summary>
        public class Host : ProgramHost, IAsyncLifetime
        {
            /// <summary>
            /// The explorer test sends eight queries in all (five refused, three run), under the
            /// hourly cap of 10 set here; its RowCount checks of 2 come from MaxRowsPerQuery.
            /// </summary>
            public Host() : base(new()
            {
                ["DiagnosticFeatures:LegacyExplorer:Enabled"] = "true",
                ["DiagnosticFeatures:LegacyExplorer:MaxQueriesPerHour"] = "10",
                ["DiagnosticFeatures:LegacyExplorer:MaxRowsPerQuery"] = "2",
                ["DiagnosticFeatures:LegacyExplorer:BlockedKeywords:0"] = "DROP",
                ["DiagnosticFeatures:LegacyExplorer:WhitelistedTables:0"] = "ScheduledTasks",
            }) { }

            /// <summary>
            /// These hold the compteur ids of the two folders made in InitializeAsync; tests pass
            /// them as ParentId and as a user's starting database level.
            /// </summary>
            public int Affiches, Guichet;
            /// <summary>A user whose databases start at Affiches.</summary>
            public string Token = "";

            /// <summary>
            /// xUnit runs this after the constructor and before the class's tests. The root is
            /// created first because its compteur becomes the level of both child folders, which is
            /// what places them under it.
            /// </summary>
            public async Task InitializeAsync()
            {
                var items = Get<IMediaItemRepository>(out var scope);
                using (scope)
                {
                    // The root has an empty name and level 0; Affiches and Guichet are siblings
                    // under it, so a user starting at one does not reach the other.
                    int root = (await items.CreateAsync(new MediaItems { type = 5, level = 0, dirType = 1, name = "", title = "Databases" }))!.compteur;
                    Affiches = (await items.CreateAsync(new MediaItems { type = 5, level = root, dirType = 1, name = "Affiches", title = "Affiches" }))!.compteur;
                    Guichet = (await items.CreateAsync(new MediaItems { type = 5, level = root, dirType = 1, name = "Guichet", title = "Guichet" }))!.compteur;
                }
                // Ada's databases start at Affiches, so the tests that create under Affiches with
                // this token are inside her folders.
                Token = await UserAsync("ada", Affiches);
            }

            /// <summary>Bit 1 of webAccessRights opens the databases.</summary>
            public Task<string> UserAsync(string name, int databases) =>
                TokenAsync(new TVTUser { Name = name, email = name + "@example.org", webAccessRights = 2, startingLevelDatabase = databases });

            /// <summary>
            /// Nothing is torn down, so the records and files made by the tests remain.
            /// </summary>
            public Task DisposeAsync() => Task.CompletedTask;
        }

        private readonly Host _host;
        public AdminJobTests(Host host) => _host = host;

        /// <summary>
        /// The body is read as text before the status check, so a failing assertion shows both the
        /// status and the body; parsing happens only once the status matches.
        /// </summary>
        private static async Task<JsonElement> Json(HttpResponseMessage response, HttpStatusCode expected)
        {
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == expected, $"{response.StatusCode}: {body}");
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Builds a record body with a single field, Titre; the record list gives each field back
        /// as an object with a Value property.
        /// </summary>
        private static object Titre(string value) => new { Values = new Dictionary<string, string> { ["Titre"] = value } };

        /// <summary>
        /// The playlist's master database is expected to start empty, so the first record posted
        /// gets id 1 and tvtorder 1.
        /// </summary>
        [Fact]
        public async Task APlaylistMadeFromTheShippedTemplateTakesRecords()
        {
            var client = _host.Client(_host.Token);

            var playlist = await Json(await client.PostAsJsonAsync("/Playlist", new { ParentId = _host.Affiches, Name = "promo" }), HttpStatusCode.Created);
            int masterDb = playlist.GetProperty("MasterDbId").GetInt32();
            await Json(await client.PostAsJsonAsync($"/Playlist/{masterDb}/Data/Records", Titre("Slide 1")), HttpStatusCode.Created);

            var record = Assert.Single((await Json(await client.GetAsync($"/Playlist/{masterDb}/Data/Records"), HttpStatusCode.OK)).GetProperty("Records").EnumerateArray());
            Assert.Equal((1, 1, "Slide 1"), (record.GetProperty("id").GetInt32(), record.GetProperty("tvtorder").GetInt32(), record.GetProperty("Titre").GetProperty("Value").GetString()));
            // The playlist folder's masterDb.xml stores the master database id in var4; its path
            // follows the folder chain Databases/Affiches/promo.
            var file = new myXML().loadMyXML(Path.Combine(ProgramHost.MediasDir, "misc", "Databases", "Affiches", "promo", "masterDb.xml"));
            Assert.Equal(masterDb.ToString(), file.var4);
            // A name with a folder part is refused, so no playlist folder is made outside its parent.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/Playlist", new { ParentId = _host.Affiches, Name = "../promo" })).StatusCode);
        }

        /// <summary>
        /// Records a, b and c are posted in that order, so c is record 3; moving it up swaps it
        /// with b, giving the order a, c, b.
        /// </summary>
        [Fact]
        public async Task ARecordMovedUpInADatabaseIsListedAtItsNewPlace()
        {
            var client = _host.Client(_host.Token);
            var database = await Json(await client.PostAsJsonAsync("/Database", new { ParentId = _host.Affiches, Name = "news", Title = "News" }), HttpStatusCode.Created);
            int id = database.GetProperty("DatabaseId").GetInt32();
            // The database name comes back with ".xml" added to the "news" that was posted.
            Assert.Equal("news.xml", database.GetProperty("Name").GetString());
            foreach (var title in new[] { "a", "b", "c" })
                await Json(await client.PostAsJsonAsync($"/Database/{id}/Data/Records", Titre(title)), HttpStatusCode.Created);

            await Json(await client.PostAsJsonAsync($"/Database/{id}/Data/Records/3/Move", new { Direction = "up" }), HttpStatusCode.OK);

            var records = (await Json(await client.GetAsync($"/Database/{id}/Data/Records"), HttpStatusCode.OK)).GetProperty("Records");
            Assert.Equal(new[] { "a", "c", "b" }, records.EnumerateArray().Select(r => r.GetProperty("Titre").GetProperty("Value").GetString()));
        }

        [Fact]
        public async Task ADatabaseIsRefusedOutsideTheUsersFoldersAndUnderAnUnknownParent()
        {
            // Bob's databases start at Guichet, which is a sibling of Affiches, so Affiches lies
            // outside his folders.
            var client = _host.Client(await _host.UserAsync("bob", _host.Guichet));

            // The first request is refused with 403 because its parent is outside the user's
            // folders; the second gets 404 because parent 99999 does not exist.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/Database", new { ParentId = _host.Affiches, Name = "refused" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/Database", new { ParentId = 99999, Name = "refused" })).StatusCode);
            // Neither refused attempt may leave a row behind; "refused.xml" is the name such a row
            // would carry, following the ".xml" suffix seen in the news test.
            Assert.Equal(0, _host.Database.Execute("SELECT COUNT(*) FROM MediaItems WHERE name = 'refused.xml'"));
        }

        [Fact]
        public async Task APrivateRecordSetIsStoredForItsMediaRootAndAFeaturedOneIsListed()
        {
            // Nothing calls these through the service's interface yet: the registered class is used as it is.
            var admin = (NorraRia.Datas.Common.Services.Implementations.RecordSet.ImprovedRecordSetAdministrationService)
                _host.Get<NorraRia.Datas.Common.Services.Interfaces.IRecordSetAdministrationService>(out var scope);
            using var _ = scope;

            // The 7 passed here is the media root that the next two asserts check: access is
            // granted for 7 and not for 8, and listing by root 7 finds only this set. A fresh
            // temporary directory is used on every run.
            var created = await admin.CreatePrivateRecordSetAsync("Agence", $"https://{ProgramHost.FeedHost}/agence.xml", "RSS", 7, Directory.CreateTempSubdirectory("mediaroot").FullName, 1);

            Assert.True(created.Success, created.ErrorMessage);
            Assert.Equal((true, false), (await admin.CanUserAccessRecordSetAsync(7, created.RecordSetId), await admin.CanUserAccessRecordSetAsync(8, created.RecordSetId)));
            Assert.Equal("Agence", Assert.Single(await admin.GetRecordSetsByMediaRootAsync(7)).Title);
            // This record set is created straight through the cache repository rather than the
            // administration service, and then marked as featured.
            int open = await scope.ServiceProvider.GetRequiredService<NorraRia.Datas.Databases.Recordset.Interfaces.IRecordsetCacheRepository>().CreateRecordSetAsync($"https://{ProgramHost.FeedHost}/open.xml", "", "RSS", 15);
            Assert.True(await admin.SetFeaturedAsync(open, true, 1, 1));
            Assert.Contains(await admin.GetFeaturedRecordSetsAsync(), r => r.Id == open);
        }

        [Fact]
        public async Task TheExplorerRunsOnlySelectsOnWhitelistedTablesAndAuditsTheRest()
        {
            // This client has no user token; the request is authenticated only by the
            // X-DataHub-API-Key header added below.
            var client = _host.Client();
            client.DefaultRequestHeaders.Add("X-DataHub-API-Key", await _host.DataHubKeyAsync("support", "Admin"));

            // A table listed after a whitelisted one, or a whitelisted name in another database, is not whitelisted.
            foreach (var query in new[] { "DELETE FROM ScheduledTasks", "SELECT * FROM Users", "SELECT Id FROM ScheduledTasks; DROP TABLE Users",
                "SELECT * FROM ScheduledTasks s, Users", "SELECT * FROM master.dbo.ScheduledTasks" })
                Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/diagnostic/query", new { Query = query })).StatusCode);
            // Each of the five refused queries must leave one failed audit row with this message;
            // this test is the only one in the class that uses the explorer, so no other rows
            // match.
            Assert.Equal(5, _host.Database.Execute("SELECT COUNT(*) FROM ResearchAuditLog WHERE Success = 0 AND ErrorMessage = 'Malicious query blocked'"));

            // A query that passes the rules runs with TOP MaxRowsPerQuery.
            var result = await Json(await client.PostAsJsonAsync("/api/diagnostic/query", new { Query = " SELECT TaskName FROM [dbo].[ScheduledTasks]" }), HttpStatusCode.OK);
            // A RowCount of 2 equals MaxRowsPerQuery, so the test needs ScheduledTasks to hold at
            // least two rows. The leading space and the bracketed [dbo] name must still pass the
            // whitelist.
            Assert.Equal((2, "TaskName"), (result.GetProperty("RowCount").GetInt32(), result.GetProperty("Columns")[0].GetString()));
            // A name holding the letters of TOP is no TOP clause, and the TOP of a DISTINCT query follows DISTINCT.
            foreach (var query in new[] { "SELECT TaskName AS Laptop FROM ScheduledTasks", "SELECT DISTINCT TaskName FROM ScheduledTasks" })
                Assert.Equal(2, (await Json(await client.PostAsJsonAsync("/api/diagnostic/query", new { Query = query }), HttpStatusCode.OK)).GetProperty("RowCount").GetInt32());
        }

        [Fact]
        public async Task ABookingElementSavedWithItsBuildingComesBackWithRoomsFloorsAndTheRoomSensor()
        {
            // Nothing calls these repositories through their interfaces yet: the registered classes are used as they are.
            var bookings = (TVTBookingEltRepository)_host.Get<ITVTBookingEltRepository>(out var scope);
            using var _ = scope;
            var hq = new Batiment { name = "Siege", Rooms = { new Room { name = "Salle A", capacity = 8 } } };
            // The first save stores the element, the building and the room, and gives them their
            // ids.
            var element = new TVTBookingElt { filename = "hq.xml", Batiments = { hq } };
            await bookings.UpdateCompleteAsync(element, 1);
            // The second save adds what needs the building's id: a floor and the room's presence sensor.
            hq.Floors.Add(new Floor { name = "RDC" });
            // The sensor points at the room through the room id assigned by the first save, which
            // is why it is added only after that save.
            hq.capteurs.Add(new capteur { name = "PIR", roomID = hq.Rooms[0].id, ctype = 0, Flags = 2 });
            await bookings.UpdateCompleteAsync(element, 1);

            // Exactly one booking element must be listed for these arguments, which holds because
            // no other test in the class saves one.
            Assert.Equal("hq.xml", Assert.Single(await bookings.GetTVTRoomBookingEltsAsync(1, 0)).filename);
            // The building is read back through its own repository using the element id set by the
            // first save, so the rooms, floors and sensor link are loaded from storage rather than
            // from the objects in memory.
            var read = Assert.Single(await ((BatimentRepository)scope.ServiceProvider.GetService(typeof(IBatimentRepository))!).GetBatimentsAsync(element.idBElt));
            var room = Assert.Single(read.Rooms);
            Assert.Equal(("Siege", "Salle A", 8), (read.name, room.name, room.capacity));
            // The link is checked in both directions: the room records the sensor's id as
            // idCapteur and the element's id as idBElt.
            Assert.Equal((hq.capteurs[0].id, element.idBElt), (room.idCapteur, room.idBElt));
            Assert.Equal("RDC", Assert.Single(read.Floors).name);
        }
    }
}
