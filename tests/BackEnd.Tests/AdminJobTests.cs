using System.Net;
using System.Security.Claims;
using System.Text.Json;
using FenleVia.Controllers;
using FenleVia.Controllers.Playlist;
using FenleVia.Models.DTOs.TvtDatabase;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Medias.Implementations;
using NorraRia.Datas.Common.Medias.Interfaces;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias.Implementations;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations.ImageGeneration;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Common.Services.Scheduling.Tasks;
using NorraRia.Datas.Common.Services.Solum;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Booking.Implementations;
using NorraRia.Datas.Databases.Booking.Interfaces;
using NorraRia.Datas.Databases.Buildings.Implementations;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using NorraRia.Datas.Databases.JournalModif.Implementations;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using NorraRia.Datas.Databases.Medias.Implementations;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Resources.Implementations;
using NorraRia.Datas.Databases.Resources.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Implementations;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Databases.Sensors.Implementations;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using NorraRia.Datas.Databases.Solum.Implementations;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.DatabasesDevices.Implementations;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Scheduling;
using NorraRia.Models.Solum;
using NorraRia.Models.Users;
using NSubstitute;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The admin jobs through the program's own chain: controllers, services and repositories as
    /// Program.cs registers them, over the SQL Server stand-in and a temporary medias folder.
    /// </summary>
    public class AdminJobTests : IAsyncLifetime
    {
        private readonly SqlDatabase _db = new();
        private readonly string _dir = Directory.CreateTempSubdirectory("admin-jobs").FullName;
        private readonly ITVToolsConfiguration _config = Substitute.For<ITVToolsConfiguration>();
        private string Databases => Path.Combine(_dir, "medias", "misc", "Databases");

        public async Task InitializeAsync()
        {
            _config.ConnectionString.Returns(_db.Configuration.ConnectionString);
            _config.DeviceConnectionString.Returns(_db.Configuration.DeviceConnectionString);
            _config.CompanyId.Returns(1);
            _config.MediasDir.Returns(Path.Combine(_dir, "medias"));
            _config.TVToolsDir.Returns(_dir);
            Assert.Null(await new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync());
        }

        public Task DisposeAsync()
        {
            _db.Dispose();
            Directory.Delete(_dir, true);
            return Task.CompletedTask;
        }

        /// <summary>Program.cs's registrations for these jobs.</summary>
        private ServiceProvider Services(Dictionary<string, string?>? settings = null, HttpMessageHandler? solum = null)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var services = new ServiceCollection().AddLogging().AddHttpContextAccessor()
                .AddSingleton(_config).AddSingleton<IConfiguration>(configuration).AddSingleton<ICacheService, CacheService>()
                .AddTransient<IThumbnailService, ThumbnailService>().AddTransient<IMediaInfoService, MediaInfoService>()
                .AddScoped<ITVTUserRepository, TVTUserRepository>().AddScoped<ILogsRepository, LogsRepository>()
                .AddScoped<IScheduleLevelRepository, ScheduleLevelRepository>().AddScoped<IScheduleLevelsService, ScheduleLevelsService>()
                .AddScoped<IScheduledTaskRepository, ScheduledTaskRepository>()
                .AddSingleton<IDistributedTaskLock, DistributedTaskLock>().AddSingleton<ITaskHeartbeatFactory, TaskHeartbeatFactory>()
                .AddScoped<IMediaItemRepository, MediaItemRepository>().AddScoped<IMediaItemDatabaseRepository, MediaItemDatabaseRepository>()
                .AddScoped<IJournalModifRepository, JournalModifRepository>().AddScoped<IViewBagService, ViewBagService>()
                .AddScoped<IMediaService, MediaService>().AddScoped<IMediaLibraryService, MediaLibraryService>()
                .AddScoped<IBookingScreenProcessor, BookingScreenProcessorV2>().AddScoped<IEpaperImageGenerator, EpaperImageGenerator>()
                .AddScoped<SolumManagementTask>().AddScoped<ISolumMetricsService, SolumMetricsService>()
                .AddScoped<ISolumCompanyRepository, SolumCompanyRepository>().AddScoped<ISolumGatewayRepository, SolumGatewayRepository>()
                .AddScoped<ISolumLabelRepository, SolumLabelRepository>().AddScoped<ISolumLabelHistoryRepository, SolumLabelHistoryRepository>()
                .AddScoped<ICapteurRepository, CapteurRepository>().AddScoped<IIPX800Repository, IPX800Repository>()
                .AddScoped<IRessourceRepository, RessourceRepository>().AddScoped<IFloorRepository, FloorRepository>()
                .AddScoped<IRoomRepository, RoomRepository>().AddScoped<IBatimentRepository, BatimentRepository>()
                .AddScoped<ITVTBookingEltRepository, TVTBookingEltRepository>().AddScoped<ITvtDatabaseService, TvtDatabaseService>()
                .AddScoped<IDeviceRepository, DeviceRepository>().AddScoped<IDeviceStateRepository, DeviceStateRepository>();
            services.Configure<SolumConfiguration>(configuration.GetSection("Solum"));
            services.AddHttpClient("SolumClient").ConfigurePrimaryHttpMessageHandler(() => solum ?? new HttpClientHandler());
            services.AddHttpClient<ISolumSyncService, SolumSyncService>().ConfigurePrimaryHttpMessageHandler(() => solum ?? new HttpClientHandler());
            services.AddScoped<ISolumEslService>(p => ActivatorUtilities.CreateInstance<SolumEslService>(p,
                p.GetRequiredService<IHttpClientFactory>().CreateClient("SolumClient")));
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// The databases' root with the folders "Bureau" and "Accueil" under it, and a user whose
        /// databases start at Bureau (or Accueil); returns the user and Bureau.
        /// </summary>
        private static async Task<(int User, int Bureau)> Library(IServiceProvider services, bool startsElsewhere = false)
        {
            var items = services.GetRequiredService<IMediaItemRepository>();
            int root = (await items.CreateAsync(new MediaItems { type = 5, level = 0, dirType = 1, name = "", title = "Databases" }))!.compteur;
            int bureau = (await items.CreateAsync(new MediaItems { type = 5, level = root, dirType = 1, name = "Bureau", title = "Bureau" }))!.compteur;
            int other = (await items.CreateAsync(new MediaItems { type = 5, level = root, dirType = 1, name = "Accueil", title = "Accueil" }))!.compteur;
            // Bit 1 of webAccessRights opens the databases; it is kept packed in param4.
            var user = new TVTUser { Name = "ada", email = "ada@example.org", webAccessRights = 2, startingLevelDatabase = startsElsewhere ? other : bureau };
            user.faitArgument();
            Assert.True(await services.GetRequiredService<ITVTUserRepository>().AddUserAsync(user, 1));
            return (user.Compteur, bureau);
        }

        /// <summary>The controller on a request signed in as the user.</summary>
        private static T SignedIn<T>(IServiceProvider services, int user) where T : ControllerBase
        {
            var http = new DefaultHttpContext { RequestServices = services };
            http.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user.ToString()) }, "Bearer"));
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
            var controller = ActivatorUtilities.CreateInstance<T>(services);
            controller.ControllerContext = new ControllerContext { HttpContext = http };
            return controller;
        }

        private void WritePlaylistTemplate()
        {
            Directory.CreateDirectory(Path.Combine(Databases, "_default"));
            new myXML { title = "Playlist", fields = new List<myField> { new myField { name = "Titre", type = "0", records = new List<myRecord>() } } }
                .saveMyXML(Path.Combine(Databases, "_default", "masterdb.xml"));
        }

        [Fact]
        public async Task ACustomDatabaseIsAMediaItemAndAnXmlFileWithItsDefaultFields()
        {
            using var services = Services();
            var (user, bureau) = await Library(services);
            var controller = SignedIn<DatabaseController>(services, user);

            var created = Assert.IsType<CreatedAtActionResult>(await controller.CreateDatabase(new TvtDatabaseCreateDto { ParentId = bureau, Name = "news", Title = "News" }));

            var body = Assert.IsType<TvtDatabaseCreateResultDto>(created.Value);
            Assert.Equal(("news.xml", "News"), (body.Name, body.Title));
            Assert.Equal("news.xml", _db.Execute($"SELECT name FROM MediaItems WHERE compteur = {body.DatabaseId} AND type = 5 AND level = {bureau}"));
            var file = new myXML().loadMyXML(Directory.GetFiles(Databases, "*news.xml", SearchOption.AllDirectories).Single());
            Assert.Equal(new[] { "id", "tvtorder", "Titre" }, file.fields.Select(f => f.name));
            Assert.Equal((body.DatabaseId.ToString(), "News"), (file.var4, file.title));
        }

        [Fact]
        public async Task APlaylistIsALevelWithItsOwnCopyOfTheMasterDatabase()
        {
            WritePlaylistTemplate();
            using var services = Services();
            var (user, bureau) = await Library(services);
            var controller = SignedIn<PlaylistController>(services, user);

            var created = Assert.IsType<CreatedAtActionResult>(await controller.CreatePlaylist(new TvtPlaylistCreateDto { ParentId = bureau, Name = "promo" }));

            var body = Assert.IsType<TvtPlaylistCreateResultDto>(created.Value);
            Assert.Equal(1, _db.Execute($"SELECT dirType FROM MediaItems WHERE compteur = {body.PlaylistLevelId} AND name = 'promo' AND level = {bureau}"));
            Assert.Equal("masterDb.xml", _db.Execute($"SELECT name FROM MediaItems WHERE compteur = {body.MasterDbId} AND level = {body.PlaylistLevelId}"));
            var file = new myXML().loadMyXML(Directory.GetFiles(Databases, "masterDb.xml", SearchOption.AllDirectories).Single());
            Assert.Equal((body.MasterDbId.ToString(), "Playlist"), (file.var4, file.title));
        }

        [Fact]
        public async Task ARecordAddedToAPlaylistIsListedWithItsIdAndOrder()
        {
            WritePlaylistTemplate();
            using var services = Services();
            var (user, bureau) = await Library(services);
            var controller = SignedIn<PlaylistController>(services, user);
            var playlist = (TvtPlaylistCreateResultDto)((CreatedAtActionResult)await controller.CreatePlaylist(new TvtPlaylistCreateDto { ParentId = bureau, Name = "promo" })).Value!;
            var values = new Dictionary<string, object?> { ["Titre"] = JsonSerializer.SerializeToElement("Slide 1") };

            Assert.IsType<CreatedAtActionResult>(await controller.CreatePlaylistRecord(playlist.MasterDbId, new TvtRecordCreateDto { Values = values }));

            var list = Assert.IsType<TvtRecordListResponseDto>(Assert.IsType<OkObjectResult>(await controller.GetPlaylistRecords(playlist.MasterDbId)).Value);
            var record = Assert.Single(list.Records);
            Assert.Equal((1, 1), (record["id"], record["tvtorder"]));
            Assert.Equal("Slide 1", ((TvtFieldValueWithId)record["Titre"]!).Value);
        }

        [Fact]
        public async Task CreationIsRefusedOutsideTheUsersFoldersUnderAnUnknownParentAndWithoutTheTemplate()
        {
            using var services = Services();
            var (user, bureau) = await Library(services, startsElsewhere: true);
            var databases = SignedIn<DatabaseController>(services, user);

            Assert.Equal(403, Assert.IsType<ObjectResult>(await databases.CreateDatabase(new TvtDatabaseCreateDto { ParentId = bureau, Name = "news" })).StatusCode);
            Assert.IsType<NotFoundObjectResult>(await databases.CreateDatabase(new TvtDatabaseCreateDto { ParentId = 999, Name = "news" }));
            Assert.Equal(0, _db.Execute("SELECT COUNT(*) FROM MediaItems WHERE name = 'news.xml'"));

            var parent = (int)_db.Execute("SELECT compteur FROM MediaItems WHERE name = 'Accueil'")!;
            // The missing template is reported once both rows exist; its "not found" makes it a 404.
            Assert.IsType<NotFoundObjectResult>(await SignedIn<PlaylistController>(services, user).CreatePlaylist(new TvtPlaylistCreateDto { ParentId = parent, Name = "promo" }));
            Assert.Equal(1, _db.Execute("SELECT COUNT(*) FROM MediaItems WHERE name = 'masterDb.xml'"));
        }

        [Fact]
        public async Task ABookingElementSavedWithItsBuildingComesBackWithRoomsFloorsAndTheRoomSensor()
        {
            using var services = Services();
            // Nothing calls these repositories through their interfaces yet: the registered classes are used as they are.
            var bookings = (TVTBookingEltRepository)services.GetRequiredService<ITVTBookingEltRepository>();
            var hq = new Batiment { name = "Siege", Rooms = { new Room { name = "Salle A", capacity = 8 } } };
            var element = new TVTBookingElt { filename = "hq.xml", Batiments = { hq } };
            await bookings.UpdateCompleteAsync(element, 1);
            // The second save adds what needs the building's id: a floor and the room's presence sensor.
            hq.Floors.Add(new Floor { name = "RDC" });
            hq.capteurs.Add(new capteur { name = "PIR", roomID = hq.Rooms[0].id, ctype = 0, Flags = 2 });
            await bookings.UpdateCompleteAsync(element, 1);

            Assert.Equal("hq.xml", Assert.Single(await bookings.GetTVTRoomBookingEltsAsync(1, 0)).filename);
            var read = Assert.Single(await ((BatimentRepository)services.GetRequiredService<IBatimentRepository>()).GetBatimentsAsync(element.idBElt));
            var room = Assert.Single(read.Rooms);
            Assert.Equal(("Siege", "Salle A", 8), (read.name, room.name, room.capacity));
            Assert.Equal((hq.capteurs[0].id, element.idBElt), (room.idCapteur, room.idBElt));
            Assert.Equal("RDC", Assert.Single(read.Floors).name);
        }

        [Fact]
        public async Task ASolumRunRenewsTheExpiringTokenKeepsItInTheSettingsAndSyncsTheLabels()
        {
            var settingsFile = Path.Combine(_dir, "webaccessapi", "FenleVia", "appsettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            File.WriteAllText(settingsFile, "{\"Logging\":{\"LogLevel\":{\"Default\":\"Warning\"}},\"Solum\":{}}");
            var solum = new FakeSolum();
            using var services = Services(new Dictionary<string, string?>
            {
                ["Solum:BaseUrl"] = "http://solum.test/common/api/v2",
                ["Solum:CompanyCode"] = "TVT",
                ["Solum:StoreCode"] = "0001",
                ["Solum:AccessToken"] = "access-1",
                ["Solum:RefreshToken"] = "refresh-1",
                ["Solum:TokenExpiresAt"] = DateTime.UtcNow.AddMinutes(30).ToString("O"),
            }, solum);
            var tasks = services.GetRequiredService<IScheduledTaskRepository>();
            var task = await tasks.CreateTaskAsync(new ScheduledTask { TaskName = "Solum", TaskType = TaskType.SolumManagement, IsEnabled = true, RecurrenceType = RecurrenceType.Daily, IntervalMinutes = 5 });

            await new TaskSchedulerService(services.GetRequiredService<IServiceScopeFactory>(),
                new BackgroundTaskQueue(NullLogger<BackgroundTaskQueue>.Instance), NullLogger<TaskSchedulerService>.Instance).RunTaskAsync(task.Id, CancellationToken.None);

            var run = Assert.Single(await tasks.GetTaskExecutionsAsync(task.Id));
            Assert.Equal((TaskExecutionStatus.Success, 2), (run.Status, run.ItemsProcessed));
            Assert.Equal(new[] { "POST /common/api/token/refresh", "GET /common/api/v2/labels" }, solum.Calls);
            var saved = JsonDocument.Parse(File.ReadAllText(settingsFile)).RootElement;
            Assert.Equal(("access-2", "refresh-2"), (saved.GetProperty("Solum").GetProperty("AccessToken").GetString(), saved.GetProperty("Solum").GetProperty("RefreshToken").GetString()));
            Assert.Equal("Warning", saved.GetProperty("Logging").GetProperty("LogLevel").GetProperty("Default").GetString());
            var label = await services.GetRequiredService<ISolumLabelRepository>().GetByLabelCodeAsync("L1");
            Assert.Equal((672, 960, "BW"), (label!.ImageWidth, label.ImageHeight, label.ColorDepth));
            Assert.NotNull(label.GatewayCompteur);
        }

        /// <summary>The Solum cloud: a token refresh that takes the saved refresh token, and the store's labels.</summary>
        private sealed class FakeSolum : HttpMessageHandler
        {
            public readonly List<string> Calls = new();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls.Add($"{request.Method} {request.RequestUri!.AbsolutePath}");
                string? body = request.RequestUri.PathAndQuery switch
                {
                    "/common/api/token/refresh?company=TVT" when (await request.Content!.ReadAsStringAsync(cancellationToken)).Contains("\"refreshToken\":\"refresh-1\"")
                        => "{\"responseMessage\":{\"access_token\":\"access-2\",\"refresh_token\":\"refresh-2\",\"expires_in\":86400}}",
                    "/common/api/v2/labels?company=TVT&store=0001"
                        => "{\"labelList\":[{\"labelCode\":\"L1\",\"type\":\"GRAPHIC_9_7_BW\",\"networkStatus\":true,\"gateway\":{\"name\":\"GW1\"}}]}",
                    _ => null
                };
                return new HttpResponseMessage(body == null ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = new StringContent(body ?? "") };
            }
        }
    }
}
