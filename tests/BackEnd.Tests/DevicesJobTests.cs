/*
 * Runs the device jobs end to end against one shared ProgramHost. Each test adds devices through
 * the devices repository, places them on a schedule level and writes player reports of a chosen
 * age. It then calls the HTTP routes with a freshly signed-in client and checks the JSON answer.
 * Rows stay in the databases across tests, so assertions key on the ids each test creates. Scoped
 * services come from _host.Get with their scope, and every scope must be disposed after its last
 * use.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Common.Services.DeviceInfo.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Databases.Devices.Implementations;
using NorraRia.Datas.Databases.Devices.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;
using NorraRia.Models.Scheduling;
using NorraRia.Models.Users;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The devices jobs through the program's routes, over the main and devices databases that
    /// its migration at start has built.
    /// </summary>
    public class DevicesJobTests : IClassFixture<ProgramHost>
    {
        /// <summary>
        /// One host per class through the xUnit fixture, so every test here reads and writes the
        /// same databases.
        /// </summary>
        private readonly ProgramHost _host;
        public DevicesJobTests(ProgramHost host) => _host = host;

        /// <summary>
        /// Each call signs in a new admin (Admin = 1) whose name ends with the first 8 of the
        /// Guid's 32 hex digits, so two calls never reuse a user name.
        /// </summary>
        private async Task<HttpClient> SignedIn() =>
            _host.Client(await _host.TokenAsync(new TVTUser { Name = "tech" + Guid.NewGuid().ToString("N")[..8], email = "tech@corp.example", Admin = 1 }));

        /// <summary>
        /// Inserts a company-1 device named after its argument and puts it on the given schedule
        /// level; returns the new device id.
        /// </summary>
        private async Task<int> AddDevice(string name, int level)
        {
            // The repository lives only as long as this scope, which the using block below
            // disposes once the insert and level update are done.
            var devices = _host.Get<IDeviceRepository>(out var scope);
            using (scope)
            {
                // The machine code is the name plus a suffix, so "live" becomes "live-code"; type
                // 2 is also the DeviceType the state reports carry.
                int id = await devices.InsertAsync(new Device { Name = name, MachineCode = name + "-code", Type = 2, CompanyId = 1 });
                // The level name "Hall" set here is what the details route later returns as
                // scheduleLevel.
                Assert.True(await devices.UpdateScheduleLevelAsync(id, level, "Hall"));
                return id;
            }
        }

        /// <summary>The top of the levels that company 1's users see, and a level of another company.</summary>
        private async Task<(int Own, int Foreign)> Levels()
        {
            // Own is the compteur of the first level in company 1's hierarchy as seen by an empty
            // user. Foreign is a new root level (parent 0) of company 2. The tuple is built left
            // to right, so the hierarchy is read before the foreign level exists.
            var levels = _host.Get<IScheduleLevelsService>(out var scope);
            using (scope)
                return ((await levels.GetUserScheduleLevelsHierarchyAsync(1, new TVTUser())).First().compteur,
                    await scope.ServiceProvider.GetRequiredService<IScheduleLevelRepository>().AddSubLevelAsync(2, 0, "Other company", "", 0));
        }

        /// <summary>A player's last report, seconds ago, as the device state service saves it.</summary>
        private async Task Report(int id, int secondsAgo, string? error = null)
        {
            // LastUpdateTime is now minus the given age: 5 gives a report five seconds old, 120
            // one two minutes old; a null error leaves ErrorState empty.
            var states = _host.Get<IDeviceStateRepository>(out var scope);
            using (scope)
                Assert.True(await states.UpdateDeviceStateAsync(new DeviceState
                {
                    DeviceId = id, CompanyId = 1, LastUpdateTime = DateTime.UtcNow.AddSeconds(-secondsAgo), ErrorState = error, Extra = { DeviceType = 2 }
                }));
        }

        /// <summary>
        /// Repeats the key for each id, so [3, 4] gives "ids=3&amp;ids=4", which the route binds as
        /// a list.
        /// </summary>
        private static string Ids(IEnumerable<int> ids) => string.Join("&", ids.Select(id => "ids=" + id));

        /// <summary>
        /// A 5 s report is Green and a 120 s one Orange; an error or no report at all is Red.
        /// </summary>
        [Fact]
        public async Task DevicesAreGreenOrangeOrRedByTheirLastReportAndUnknownIdsAreListed()
        {
            var (level, other) = await Levels();
            int live = await AddDevice("live", level), slow = await AddDevice("slow", level), broken = await AddDevice("broken", level), silent = await AddDevice("silent", level);
            int foreign = await AddDevice("foreign", other);
            await Report(live, 5);
            await Report(slow, 120);
            await Report(broken, 5, "Crash");
            await Report(foreign, 5);

            // Seven ids are sent: four own devices, one on company 2's level, one that does not
            // exist and 0.
            var body = await (await SignedIn()).GetFromJsonAsync<JsonElement>("/api/DeviceState/GetDeviceStateFromDeviceIds?" + Ids([live, slow, broken, silent, foreign, 99999, 0]));

            // ToDictionary throws on a repeated id, so this also checks that each device appears
            // once.
            var states = body.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("DeviceId").GetInt32());
            Assert.Equal(("Green", 2), (states[live].GetProperty("Status").GetString(), states[live].GetProperty("DeviceType").GetInt32()));
            Assert.Equal("Orange", states[slow].GetProperty("Status").GetString());
            Assert.Equal("Erreur: Crash", states[broken].GetProperty("StatusReason").GetString());
            Assert.Equal("Diffuseur non connecté", states[silent].GetProperty("StatusReason").GetString());
            var summary = body.GetProperty("summary");
            // Traced: total 4 (live, slow, broken, silent), green 1, orange 1, red 2 (broken,
            // silent), notFound 2 (foreign, 99999). Id 0 is neither counted nor listed as missing.
            Assert.Equal((4, 1, 1, 2, 2), (summary.GetProperty("total").GetInt32(), summary.GetProperty("green").GetInt32(),
                summary.GetProperty("orange").GetInt32(), summary.GetProperty("red").GetInt32(), summary.GetProperty("notFound").GetInt32()));
            // A device on another company's level is answered as unknown.
            Assert.Equal(new[] { foreign, 99999 }, body.GetProperty("missingIds").EnumerateArray().Select(id => id.GetInt32()));
        }

        /// <summary>
        /// Without a token the route answers 401; 101 ids to the state route or 51 to the details
        /// route answer 400.
        /// </summary>
        [Fact]
        public async Task DeviceStatesAreRefusedWithoutASignedInUserOrWithTooManyIds()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client().GetAsync("/api/DeviceState/GetDeviceStateFromDeviceIds?ids=1")).StatusCode);
            var client = await SignedIn();
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/DeviceState/GetDeviceStateFromDeviceIds?" + Ids(Enumerable.Range(1, 101)))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/DeviceState/GetDeviceDetails?" + Ids(Enumerable.Range(1, 51)))).StatusCode);
        }

        /// <summary>
        /// The details route returns only the devices on the user's levels. Each one carries its
        /// level name and online flag, plus its state, or null if the device never reported.
        /// </summary>
        [Fact]
        public async Task DeviceDetailsJoinTheComputerRowAndItsState()
        {
            var (level, other) = await Levels();
            int live = await AddDevice("live", level), silent = await AddDevice("silent", level), foreign = await AddDevice("foreign", other);
            await Report(live, 5);

            var body = await (await SignedIn()).GetFromJsonAsync<JsonElement>("/api/DeviceState/GetDeviceDetails?" + Ids([live, silent, foreign]));

            var devices = body.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("id").GetInt32());
            // Sorting the keys makes the check ignore the answer's order; the foreign device is
            // left out instead of being reported as missing.
            Assert.Equal(new[] { live, silent }, devices.Keys.Order());
            Assert.Equal(("live", level, "Hall"), (devices[live].GetProperty("name").GetString(), devices[live].GetProperty("level").GetInt32(),
                devices[live].GetProperty("scheduleLevel").GetString()));
            Assert.True(devices[live].GetProperty("isOnline").GetBoolean());
            Assert.Equal(live, devices[live].GetProperty("state").GetProperty("DeviceId").GetInt32());
            Assert.False(devices[silent].GetProperty("isOnline").GetBoolean());
            Assert.Equal(JsonValueKind.Null, devices[silent].GetProperty("state").ValueKind);
        }

        /// <summary>
        /// Builds a schedule path Master Level &gt; Paris &gt; Hall and a media folder path
        /// Databases &gt; Paris &gt; Hall. The route matches the playlist's path below Databases to
        /// the schedule level with the same names and returns that level's devices.
        /// </summary>
        [Fact]
        public async Task APlaylistLeadsToTheDevicesOfTheScheduleLevelOfTheSamePath()
        {
            // This scope serves both the level and media repositories and is disposed explicitly
            // once the tree is built.
            var levels = _host.Get<IScheduleLevelRepository>(out var scope);
            int master = await levels.AddSubLevelAsync(1, 0, "Master Level", "", 0);
            int hall = await levels.AddSubLevelAsync(1, await levels.AddSubLevelAsync(1, master, "Paris", "", 0), "Hall", "", 0);
            var media = scope.ServiceProvider.GetRequiredService<IMediaItemRepository>();
            // Creates a type-5 folder (dirType 1) under the given parent and returns its compteur;
            // the ! accepts the repository's nullable result.
            async Task<int> Folder(int parent, string name) =>
                (await media.CreateAsync(new MediaItems { type = 5, level = parent, name = name, title = name, dirType = 1 }))!.compteur;
            int databases = await Folder(0, "Databases");
            int playlist = await Folder(await Folder(databases, "Paris"), "Hall");
            int orphan = await Folder(databases, "Lyon");
            scope.Dispose();
            int player = await AddDevice("hall player", hall);
            await AddDevice("elsewhere", master);
            // 100 s is past the Green age, so the player is expected Orange.
            await Report(player, 100);
            var client = await SignedIn();

            var body = await client.GetFromJsonAsync<JsonElement>("/Playlist/GetDeviceStateFromPlaylistId?playlistId=" + playlist);

            Assert.Equal((@"Paris\Hall", hall), (body.GetProperty("PlaylistPath").GetString(), body.GetProperty("ScheduleLevelId").GetInt32()));
            var device = Assert.Single(body.GetProperty("Devices").EnumerateArray());
            Assert.Equal((player, "Orange"), (device.GetProperty("DeviceId").GetInt32(), device.GetProperty("Status").GetString()));
            // An id not created here and a folder whose path has no schedule level (Lyon) both
            // answer 404.
            foreach (int unknown in new[] { playlist + 100, orphan })
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Playlist/GetDeviceStateFromPlaylistId?playlistId=" + unknown)).StatusCode);
        }

        /// <summary>
        /// The company's commands are found by the devices they target, not by the command id: a
        /// command whose own id equals the player's id but targets another device is not returned.
        /// </summary>
        [Fact]
        public async Task ACompanysRemoteCommandsAreThoseAimedAtItsDevices()
        {
            int player = await AddDevice("commanded", 4);
            await Report(player, 5);
            var commands = _host.Get<IPPCCommandRepository>(out var scope);
            using (scope)
            {
                // An admin session's command to the player, and another session's whose id is the player's id.
                int session = player + 700000;
                // PPCState holds parallel lists (ids, idsEtat, idsMess), one entry per target
                // device; the 700000 offset keeps the session id apart from the player's id.
                Assert.True(await commands.InsertOrUpdatePPCCommandAsync(new PPCState { id = session, ids = { player }, idsEtat = { 0 }, idsMess = { "" } }.ToPPCCommand()));
                Assert.True(await commands.InsertOrUpdatePPCCommandAsync(new PPCState { id = player, ids = { 999999 }, idsEtat = { 0 }, idsMess = { "" } }.ToPPCCommand()));

                Assert.Equal(new[] { session }, (await commands.GetPPCCommandsByCompanyAsync(1)).Select(c => c.PPCID));
            }
        }

        /// <summary>
        /// Validating a pending code creates a company-1 device with the registration's machine
        /// code at the chosen level and uses the code up. Cleanup then deletes only the expired
        /// code.
        /// </summary>
        [Fact]
        public async Task APlayerShowingItsCodeIsCreatedAtTheChosenLevelAndItsCodeIsUsedUp()
        {
            var devices = _host.Get<IDeviceRepository>(out var scope);
            // The code generated with the default lifetime is listed as pending.
            string code = (await devices.GenerateRegistrationCodeAsync("M-42", "10.0.0.9", 2, 0, "", ""))!;
            // With the extra -1 argument the code is not listed as pending and cannot be
            // validated.
            string stale = (await devices.GenerateRegistrationCodeAsync("M-43", "10.0.0.8", 2, 0, "", "", -1))!;
            var client = await SignedIn();
            // Posts the code with a device name and level 4 and returns the JSON answer whether or
            // not it succeeded.
            async Task<JsonElement> Validate(string registrationCode) => await (await client.PostAsJsonAsync("/DeviceRegistration/Validate",
                new { RegistrationCode = registrationCode, DeviceName = "Hall player", ScheduleLevelId = 4 })).Content.ReadFromJsonAsync<JsonElement>();

            var pending = await client.GetFromJsonAsync<JsonElement>("/DeviceRegistration/Pending");
            Assert.Equal(code, Assert.Single(pending.GetProperty("registrations").EnumerateArray()).GetProperty("registrationCode").GetString());

            var validated = await Validate(code);
            Assert.True(validated.GetProperty("success").GetBoolean());
            // FindByIdsAsync must return exactly the device the answer's deviceId names.
            var device = Assert.Single(await devices.FindByIdsAsync(new List<int> { validated.GetProperty("deviceId").GetInt32() }));
            Assert.Equal(("Hall player", "M-42", 4, 1), (device.Name, device.MachineCode, device.Level, device.CompanyId));
            // After validation no registration is pending, so the used code has left the pending
            // list.
            Assert.Equal(0, (await client.GetFromJsonAsync<JsonElement>("/DeviceRegistration/Pending")).GetProperty("count").GetInt32());

            // A used or expired code creates nothing; the clean-up removes only the expired one.
            foreach (string used in new[] { code, stale })
                Assert.False((await Validate(used)).GetProperty("success").GetBoolean());
            // After cleanup the used code still exists and only the expired one is gone.
            Assert.True((await client.PostAsync("/DeviceRegistration/Cleanup", null)).IsSuccessStatusCode);
            Assert.Equal((true, false), (await devices.DoesRegistrationCodeExistAsync(code), await devices.DoesRegistrationCodeExistAsync(stale)));
            // The devices repository was used up to here, so its scope is closed last.
            scope.Dispose();
        }

        /// <summary>
        /// The player's answer file is a copy of the existing 1.json, renamed to the new device id
        /// so the task finds an answer for it.
        /// </summary>
        [Fact]
        public async Task DeviceInfoUpdateAsksTheOnlinePlayersThroughTheLegacyServiceAndStoresTheirInfoAndConfigurationFiles()
        {
            // A player known to the devices database, online in the main one, that answers at the legacy service.
            int id = await AddDevice("lobby", 4);
            string players = Path.Combine(_host.Outside.DataDir, "legacy", "players");
            File.WriteAllText(Path.Combine(players, id + ".json"), File.ReadAllText(Path.Combine(players, "1.json")));
            // Nothing calls ComputerRepository through its interface yet: the registered class is used as it is.
            var computers = (ComputerRepository)_host.Get<IComputerRepository>(out var scope);
            // The computer row links to the device through compteurLANVORIX = id and is given
            // state 3.
            await computers.AddComputerAsync(new TVTComputer { company_ID = 1, PCName = "lobby", machineCode = "lobby-code", type = 2, Level = 4, compteurLANVORIX = id, state = 3 });
            var crypto = _host.Services.GetRequiredService<ICryptoService>();
            // Both server options are set through the program's ICryptoService before the task
            // runs.
            _host.Configuration.Options.serverCompany = crypto.EncryptString("standin");
            _host.Configuration.Options.serverPassword = crypto.EncryptString("standin");

            // Runs the DeviceInfoUpdate task through the scheduling test helper and returns its
            // run record.
            var run = await ScheduleTests.RunAsync(_host, TaskType.DeviceInfoUpdate);

            Assert.Equal((TaskExecutionStatus.Success, 1), (run.Status, run.ItemsProcessed));
            // Param1 stores the player's info as numbered "n,value" fields separated by ¤; only
            // the first four are checked.
            Assert.StartsWith("1,2.048¤2,StandIn¤3,3840x2160¤4,standin-box¤", (await computers.GetComputerByCompteurLANVORIXAsync(id))!.Param1);
            Assert.Equal(2, _host.Database.Execute("SELECT COUNT(*) FROM ComputersConfigIndex WHERE ConfigType IN ('IniFile', 'License')"));

            // Asked again with the same answers, the player stores no file twice.
            await scope.ServiceProvider.GetRequiredService<IDeviceInfoUpdateService>().UpdateDevicesInfoAsync([id], forceUpdate: true);
            // A forced second update with identical answers leaves the config index at two rows
            // and two cached files named device_{id}_*.
            Assert.Equal(2, _host.Database.Execute("SELECT COUNT(*) FROM ComputersConfigIndex"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ProgramHost.MediasDir, "misc", "cache", "deviceconfigs"), $"device_{id}_*", SearchOption.AllDirectories).Length);
            scope.Dispose();
        }
    }
}
