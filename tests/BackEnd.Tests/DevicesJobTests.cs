using System.Security.Claims;
using System.Text.Json;
using FenleVia.Controllers.Device;
using FenleVia.Controllers.Playlist;
using FenleVia.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Medias.Interfaces;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias.Implementations;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.DeviceInfo.Implementations;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using NorraRia.Datas.Databases.Medias.Implementations;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Implementations;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Datas.DatabasesDevices.Implementations;
using NorraRia.Models.Devices;
using NorraRia.Models.Users;
using NSubstitute;
using QuaviZo.sources;
using TVToolsDeviceApi.Controllers;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The devices jobs, run from their controllers or services over the real repositories on the
    /// stand-in's main and devices databases, both built by the program's own structure updates.
    /// </summary>
    public class DevicesJobTests : IAsyncLifetime
    {
        private readonly SqlDatabase _db = new SqlDatabase();
        private readonly DeviceRepository _devices;
        private readonly DeviceStateRepository _states;
        private readonly TVTUserRepository _users;

        public DevicesJobTests()
        {
            _devices = new DeviceRepository(_db.Configuration, NullLogger<DeviceRepository>.Instance);
            _states = new DeviceStateRepository(_db.Configuration, NullLogger<DeviceStateRepository>.Instance);
            _users = new TVTUserRepository(_db.Configuration, NullLogger<TVTUserRepository>.Instance);
        }

        public async Task InitializeAsync()
        {
            Assert.Null(await new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance, Logs()).UpdateDatabaseDefinitionSQLAsync());
            Assert.True(await new UpdateDatabaseDevicesStructure(_db.Configuration, NullLogger<UpdateDatabaseDevicesStructure>.Instance).UpdateDatabaseDefinitionSQLAsync());
        }

        public Task DisposeAsync()
        {
            _db.Dispose();
            return Task.CompletedTask;
        }

        private LogsRepository Logs() => new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance);

        /// <summary>The calling user as the JWT middleware leaves him; none when signedIn is false.</summary>
        private async Task<ViewBagService> ViewBag(bool signedIn = true)
        {
            var user = new TVTUser { Name = "mcurie" + signedIn, email = "marie@example.org", Admin = 1 };
            Assert.True(await _users.AddUserAsync(user, 1));
            var identity = signedIn ? new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Compteur.ToString())], "Bearer") : new ClaimsIdentity();
            // HttpContextAccessor keeps its context in an AsyncLocal, which would not outlive this method.
            var accessor = Substitute.For<IHttpContextAccessor>();
            accessor.HttpContext.Returns(new DefaultHttpContext { User = new ClaimsPrincipal(identity) });
            return new ViewBagService(accessor, _users, _db.Configuration);
        }

        private async Task<int> AddDevice(string name, int level)
        {
            int id = await _devices.InsertAsync(new Device { Name = name, MachineCode = name + "-code", Type = 2, CompanyId = 1 });
            Assert.True(await _devices.UpdateScheduleLevelAsync(id, level, "Hall"));
            return id;
        }

        /// <summary>A player's last report, seconds ago, as the device state service saves it.</summary>
        private async Task Report(int id, int secondsAgo, string? error = null) =>
            Assert.True(await _states.UpdateDeviceStateAsync(new DeviceState
            {
                DeviceId = id, CompanyId = 1, LastUpdateTime = DateTime.UtcNow.AddSeconds(-secondsAgo), ErrorState = error, Extra = { DeviceType = 2 }
            }));

        private static JsonElement Body(IActionResult result) => JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(result).Value);

        private DeviceStateController StateController(IViewBagService viewBag) =>
            new DeviceStateController(viewBag, NullLogger<DeviceStateController>.Instance, _devices, _states);

        [Fact]
        public async Task DevicesAreGreenOrangeOrRedByTheirLastReportAndUnknownIdsAreListed()
        {
            int live = await AddDevice("live", 4), slow = await AddDevice("slow", 4), broken = await AddDevice("broken", 4), silent = await AddDevice("silent", 4);
            await Report(live, 5);
            await Report(slow, 120);
            await Report(broken, 5, "Crash");
            var controller = StateController(await ViewBag());

            var body = Body(await controller.GetDeviceStateFromDeviceIds(new List<int> { live, slow, broken, silent, 999, 0 }));

            var states = body.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("DeviceId").GetInt32());
            Assert.Equal(("Green", 2), (states[live].GetProperty("Status").GetString(), states[live].GetProperty("DeviceType").GetInt32()));
            Assert.Equal("Orange", states[slow].GetProperty("Status").GetString());
            Assert.Equal("Erreur: Crash", states[broken].GetProperty("StatusReason").GetString());
            Assert.Equal("Diffuseur non connecté", states[silent].GetProperty("StatusReason").GetString());
            var summary = body.GetProperty("summary");
            Assert.Equal((4, 1, 1, 2, 1), (summary.GetProperty("total").GetInt32(), summary.GetProperty("green").GetInt32(),
                summary.GetProperty("orange").GetInt32(), summary.GetProperty("red").GetInt32(), summary.GetProperty("notFound").GetInt32()));
            Assert.Equal(999, body.GetProperty("missingIds")[0].GetInt32());
        }

        [Fact]
        public async Task DeviceStatesAreRefusedWithoutASignedInUserOrWithTooManyIds()
        {
            Assert.IsType<UnauthorizedObjectResult>(await StateController(await ViewBag(signedIn: false)).GetDeviceStateFromDeviceIds(new List<int> { 1 }));
            var controller = StateController(await ViewBag());
            Assert.IsType<BadRequestObjectResult>(await controller.GetDeviceStateFromDeviceIds(Enumerable.Range(1, 101).ToList()));
            Assert.IsType<BadRequestObjectResult>(await controller.GetDeviceDetails(Enumerable.Range(1, 51).ToList()));
        }

        [Fact]
        public async Task DeviceDetailsJoinTheComputerRowAndItsState()
        {
            int live = await AddDevice("live", 4), silent = await AddDevice("silent", 4);
            await Report(live, 5);

            var body = Body(await StateController(await ViewBag()).GetDeviceDetails(new List<int> { live, silent }));

            var devices = body.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("id").GetInt32());
            Assert.Equal(("live", 4, "Hall"), (devices[live].GetProperty("name").GetString(), devices[live].GetProperty("level").GetInt32(),
                devices[live].GetProperty("scheduleLevel").GetString()));
            Assert.True(devices[live].GetProperty("isOnline").GetBoolean());
            Assert.Equal(live, devices[live].GetProperty("state").GetProperty("DeviceId").GetInt32());
            Assert.False(devices[silent].GetProperty("isOnline").GetBoolean());
            Assert.Equal(JsonValueKind.Null, devices[silent].GetProperty("state").ValueKind);
        }

        [Fact]
        public async Task APlaylistLeadsToTheDevicesOfTheScheduleLevelOfTheSamePath()
        {
            var levels = new ScheduleLevelRepository(_db.Configuration, NullLogger<ScheduleLevelRepository>.Instance, Logs());
            int master = await levels.AddSubLevelAsync(1, 0, "Master Level", "", 0);
            int hall = await levels.AddSubLevelAsync(1, await levels.AddSubLevelAsync(1, master, "Paris", "", 0), "Hall", "", 0);
            var media = new MediaItemRepository(_db.Configuration, NullLogger<MediaItemRepository>.Instance, Logs());
            async Task<int> Folder(int parent, string name) =>
                (await media.CreateAsync(new MediaItems { type = 5, level = parent, name = name, title = name, dirType = 1 }))!.compteur;
            int playlist = await Folder(await Folder(await Folder(0, "Databases"), "Paris"), "Hall");
            int orphan = await Folder(await Folder(0, "Databases"), "Lyon");
            int player = await AddDevice("hall player", hall);
            await AddDevice("elsewhere", master);
            await Report(player, 100);
            var mediaService = new MediaService(media, Substitute.For<IJournalModifRepository>(), Substitute.For<IMediaItemDatabaseRepository>(), _db.Configuration,
                _users, Substitute.For<IThumbnailService>(), Substitute.For<IMediaInfoService>(), Substitute.For<ICacheService>(),
                Substitute.For<IMediaLibraryService>(), NullLogger<MediaService>.Instance);
            var controller = new PlaylistController(await ViewBag(), NullLogger<PlaylistController>.Instance, mediaService,
                new ScheduleLevelsService(levels), _devices, _states, Substitute.For<ITvtDatabaseService>());

            var response = Assert.IsType<DeviceStateResponse>(Assert.IsType<OkObjectResult>(await controller.GetDeviceStateFromPlaylistId(playlist)).Value);

            Assert.Equal((@"Paris\Hall", hall), (response.PlaylistPath, response.ScheduleLevelId));
            Assert.Equal((player, "Orange"), (Assert.Single(response.Devices).DeviceId, response.Devices[0].Status));
            Assert.IsType<NotFoundObjectResult>(await controller.GetDeviceStateFromPlaylistId(playlist + 100));
            Assert.IsType<NotFoundObjectResult>(await controller.GetDeviceStateFromPlaylistId(orphan));
        }

        [Fact]
        public async Task APlayerShowingItsCodeIsCreatedAtTheChosenLevelAndItsCodeIsUsedUp()
        {
            string code = (await _devices.GenerateRegistrationCodeAsync("M-42", "10.0.0.9", 2, 0, "", ""))!;
            string stale = (await _devices.GenerateRegistrationCodeAsync("M-43", "10.0.0.8", 2, 0, "", "", -1))!;
            var controller = new DeviceRegistrationController(NullLogger<DeviceRegistrationController>.Instance,
                new DeviceRegistrationCodeService(_devices, NullLogger<DeviceRegistrationCodeService>.Instance), _devices, new DeviceAuthenticationService());

            var pending = Body(await controller.GetPendingRegistrations());
            Assert.Equal(1, pending.GetProperty("count").GetInt32());
            Assert.Equal(code, pending.GetProperty("registrations")[0].GetProperty("registrationCode").GetString());

            var validated = Body(await controller.ValidateRegistration(new DeviceValidationRequest { RegistrationCode = code, DeviceName = "Hall player", ScheduleLevelId = 4 }));
            Assert.True(validated.GetProperty("success").GetBoolean());
            var device = Assert.Single(await _devices.FindByIdsAsync(new List<int> { validated.GetProperty("deviceId").GetInt32() }));
            Assert.Equal(("Hall player", "M-42", 4, 1), (device.Name, device.MachineCode, device.Level, device.CompanyId));
            Assert.Equal(0, Body(await controller.GetPendingRegistrations()).GetProperty("count").GetInt32());

            // A used or expired code creates nothing; the clean-up removes only the expired one.
            foreach (string used in new[] { code, stale })
                Assert.False(Body(await controller.ValidateRegistration(new DeviceValidationRequest { RegistrationCode = used, DeviceName = "x", ScheduleLevelId = 4 }))
                    .GetProperty("success").GetBoolean());
            Body(await controller.CleanupExpiredCodes());
            Assert.Equal((true, false), (await _devices.DoesRegistrationCodeExistAsync(code), await _devices.DoesRegistrationCodeExistAsync(stale)));
        }

        [Fact]
        public async Task DeviceInfoUpdateAsksOnlinePlayersAndStoresTheirInfoAndConfigurationFiles()
        {
            Sql("INSERT INTO Computers (company_ID, PCName, type, state, compteurLANVORIX) VALUES (1, 'hall', 2, 3, 7), (1, 'off', 2, 0, 8)");
            var answers = new Dictionary<string, string>
            {
                ["060¤info"] = "7!0!TVSlide4Droid version 5.2.14 (build 88)\nHardware Model: RK - Brand: Philips - Display: 55BDL - Hardware: rk3288",
                ["092¤clearlogs"] = "ok",
                ["066¤GetIniFile"] = "[General]\nScreenOrientation=1",
                ["092¤license"] = "licenseType=Pro\nexpiration=2030-05-01",
            };
            var sent = new List<string>();
            var legacy = Substitute.For<ILegacyWebServiceClient>();
            legacy.GetCompanyIdAsync().Returns(12);
            legacy.StartAdminSessionAsync(12).Returns(55);
            legacy.SendCommandAsync(default!, default!, default).ReturnsForAnyArgs(ci => { sent.Add(ci.ArgAt<string>(1)); return 1; });
            legacy.PollCommandResultAsync(55).Returns(_ => new LegacyCommandResult { Success = true, DeviceMessages = [answers[sent[^1].Split('!')[2]]] });
            string mediasDir = Directory.CreateTempSubdirectory("medias").FullName;
            var config = Substitute.For<ITVToolsConfiguration>();
            config.ConnectionString.Returns(_db.Configuration.ConnectionString);
            config.MediasDir.Returns(mediasDir);
            var service = new DeviceInfoUpdateService(NullLogger<DeviceInfoUpdateService>.Instance, config, legacy,
                new DeviceInfoParser(NullLogger<DeviceInfoParser>.Instance), new DeviceConfigStorageService(NullLogger<DeviceConfigStorageService>.Instance, config),
                Substitute.For<IScheduledTaskRepository>());

            var result = await service.UpdateAllActiveDevicesAsync();

            Assert.Equal((1, 1), (result.TotalDevices, result.SuccessCount));
            Assert.Equal(new[] { "1!55!060¤info", "1!55!092¤clearlogs", "1!55!066¤GetIniFile", "1!55!092¤license" }, sent);
            await legacy.Received(1).StopSessionAsync(55);
            Assert.Equal("Philips|5.2.14|1,5.2.14¤2,Philips¤3,55BDL¤4,rk3288¤13,1", Sql("SELECT Brand + '|' + TVToolsVersion + '|' + CAST(Param1 AS NVARCHAR(MAX)) FROM Computers WHERE compteurLANVORIX = 7"));
            Assert.Equal(2, Sql("SELECT COUNT(*) FROM ComputersConfigIndex WHERE CompteurLANVORIX = 7 AND ConfigType IN ('IniFile', 'License')"));

            // Asked again with the same answers, the player shows no change and no file is stored twice.
            var again = await service.UpdateDeviceInfoAsync(7, forceUpdate: true);
            Assert.Equal((true, false), (again.Success, again.HasChanges));
            Assert.Equal(2, Sql("SELECT COUNT(*) FROM ComputersConfigIndex"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(mediasDir, "misc", "cache", "deviceconfigs"), "device_7_*", SearchOption.AllDirectories).Length);
            Directory.Delete(mediasDir, true);
        }

        private object? Sql(string sql) => _db.Execute(sql);
    }
}
