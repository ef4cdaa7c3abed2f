using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using FenleVia.Controllers;
using FenleVia.Controllers.Media;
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
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Databases.JournalModif.Implementations;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using NorraRia.Datas.Databases.Medias.Implementations;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Upload;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The media jobs through their controllers, with the services and repositories registered as
    /// Program.cs registers them, over the SQL Server stand-in and a temporary MediasDir. The media
    /// code joins paths with backslashes (MediasDir + "\videos\..."); on Linux those are parts of a
    /// file name, so the files are laid out under the names the code builds. MediasDir sits two
    /// levels down, as the transcoding step writes beside the parent of the name it builds.
    /// </summary>
    [Collection(nameof(AppConfig))]
    public class MediaJobTests : IDisposable
    {
        private const string AddItem = "INSERT INTO MediaItems (type, level, name, title, dirType, company_ID, lastModified) VALUES (@p0, @p1, @p2, @p3, @p4, 1, GETDATE())";
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        private readonly SqlDatabase _db = new SqlDatabase();
        private readonly string _root = Directory.CreateTempSubdirectory("media-jobs").FullName;
        private readonly string _medias;
        private readonly FeedHost _feed = new FeedHost();
        private readonly ServiceProvider _services;
        private readonly int _user, _mediasRoot, _mediasClient, _databasesClient;

        public MediaJobTests()
        {
            _medias = Directory.CreateDirectory(Path.Combine(_root, "Library", "Medias")).FullName;
            Assert.Null(new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync().Result);
            ((SqlDatabase.TestConfiguration)_db.Configuration).MediasDir = _medias;
            AppConfig.Configuration ??= new QuaviZo.sources.configuration();
            AppConfig.Configuration.mediasDir = _medias;
            AppConfig.Configuration.uploadMedias = Directory.CreateDirectory(Path.Combine(_medias, "uploads")).FullName;
            var services = new ServiceCollection();
            // Program.cs leaves VeldaniaClient unconfigured; here it reaches the fake feed host.
            services.AddHttpClient("VeldaniaClient").ConfigurePrimaryHttpMessageHandler(() => _feed);
            _services = services.AddLogging().AddHttpContextAccessor()
                .AddSingleton(_db.Configuration)
                .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
                .AddSingleton<ICacheService, CacheService>()
                .AddTransient<IThumbnailService, ThumbnailService>()
                .AddTransient<IMediaInfoService, MediaInfoService>()
                .AddScoped<ITVTUserRepository, TVTUserRepository>()
                .AddScoped<ILogsRepository, LogsRepository>()
                .AddScoped<IMediaItemRepository, MediaItemRepository>()
                .AddScoped<IMediaItemDatabaseRepository, MediaItemDatabaseRepository>()
                .AddScoped<IJournalModifRepository, JournalModifRepository>()
                .AddScoped<IViewBagService, ViewBagService>()
                .AddScoped<IMediaService, MediaService>()
                .AddScoped<IMediaUploadService, MediaUploadService>()
                .AddScoped<IMediaLibraryService, MediaLibraryService>()
                .AddScoped<ITvtDatabaseService, TvtDatabaseService>()
                .BuildServiceProvider();
            // Medias (type 1) and Databases (type 5) roots; the user starts in "Client" of each.
            _mediasRoot = Add(1, 0, "", "Medias", 1);
            _mediasClient = Add(1, _mediasRoot, "Client", "Client", 1);
            int databases = Add(5, 0, "", "Databases", 1);
            _databasesClient = Add(5, databases, "Client", "Client", 1);
            // param4 entry 7 holds webAccessRights: bit 1 databases, bit 20 medias.
            _user = StoredProcedureTests.Add(_db, "INSERT INTO users (Name, email, company_ID, startingLevelVideos, startingLevelDatabase, param4, rightString) VALUES ('Ann', 'ann@example.org', 1, @p0, @p1, @p2, '')",
                _mediasClient, _databasesClient, "7," + ((1 << 1) | (1 << 20)));
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_root, true);
        }

        private int Add(int type, int level, string name, string title, int dirType) =>
            StoredProcedureTests.Add(_db, AddItem, type, level, name, title, dirType);

        /// <summary>The controller as MVC makes it, for a request signed in as the user (or by no one).</summary>
        private T Controller<T>(bool signedIn = true) where T : ControllerBase
        {
            var scope = _services.CreateScope().ServiceProvider;
            var context = new DefaultHttpContext { RequestServices = scope };
            if (signedIn)
                context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, _user.ToString()) }, "Bearer"));
            scope.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            var controller = ActivatorUtilities.CreateInstance<T>(scope);
            controller.ControllerContext = new ControllerContext { HttpContext = context };
            return controller;
        }

        private static JsonElement Json(IActionResult result) =>
            JsonSerializer.SerializeToElement(Assert.IsType<OkObjectResult>(result).Value);

        [Fact]
        public async Task TheDatabaseTreeShowsTheUsersFolderAndItsContent()
        {
            Add(5, _databasesClient, "news.xml", "News", 0);
            Add(5, _databasesClient, "_demandes", "Requests", 1);

            var root = Json(await Controller<DatabaseController>().GetRootItems());
            Assert.Equal(_databasesClient, root.GetProperty("Directories")[0].GetProperty("DirectoryId").GetInt32());
            var content = Json(await Controller<DatabaseController>().GetFolderContent(_databasesClient));
            Assert.Equal("news.xml", content.GetProperty("Files")[0].GetProperty("Name").GetString());
            Assert.Empty(content.GetProperty("Directories").EnumerateArray());

            Assert.IsType<UnauthorizedObjectResult>(await Controller<DatabaseController>(signedIn: false).GetRootItems());
        }

        [Fact]
        public async Task AFileIsDownloadedByItsPathAndByItsAssetId()
        {
            File.WriteAllBytes(Path.Combine(_medias, @"images\logo.png"), Png);
            var byPath = Assert.IsType<PhysicalFileResult>(Controller<MediaDownloadController>().DownloadByPath("images/logo.png"));
            Assert.Equal((Path.Combine(_medias, @"images\logo.png"), "image/x-png"), (byPath.FileName, byPath.ContentType));

            int logo = Add(1, _mediasClient, "logo.png", "Logo", 0);
            File.WriteAllBytes(Path.Combine(_medias, @"videos\Client\logo.png"), Png);
            var byId = Assert.IsType<PhysicalFileResult>(await Controller<MediaDownloadController>().DownloadById(logo));
            Assert.Equal(Path.Combine(_medias, @"videos\Client\logo.png"), byId.FileName);
        }

        [Fact]
        public async Task ABatchStreamsEachFileAndAnErrorPartForWhatIsNotAFile()
        {
            int logo = Add(1, _mediasClient, "logo.png", "Logo", 0);
            File.WriteAllBytes(Path.Combine(_medias, @"videos\Client\logo.png"), Png);
            var controller = Controller<MediaDownloadController>();
            var body = new MemoryStream();
            controller.Response.Body = body;

            var request = new MediaDownloadController.BatchDownloadRequest { Assets = new() { new() { Id = logo }, new() { Id = _mediasClient } } };
            Assert.IsType<EmptyResult>(await controller.DownloadBatch(request));

            var bytes = body.ToArray();
            string text = Encoding.UTF8.GetString(bytes);
            Assert.Equal(200, controller.Response.StatusCode);
            Assert.StartsWith("multipart/mixed; boundary=", controller.Response.ContentType);
            Assert.Contains("Content-Type: image/x-png", text);
            Assert.Contains($"X-Asset-Id: {logo}", text);
            Assert.Contains(Convert.ToHexString(Png), Convert.ToHexString(bytes));
            Assert.Contains($"{{\"error\":\"Type de média non autorisé\",\"assetId\":\"{_mediasClient}\"}}", text);
        }

        [Fact]
        public async Task AFinishedUploadBecomesAMediaItemAndAVideoIsQueuedForTranscoding()
        {
            int films = Add(1, _mediasClient, "Films", "Films", 1);
            _db.Execute($"UPDATE MediaItems SET paramSEI = '1,262144' WHERE compteur = {films}"); // var1: transcode what is put here
            File.WriteAllBytes(Path.Combine(AppConfig.Configuration.uploadMedias, "u1.tmp"), new byte[] { 0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'m', (byte)'p', (byte)'4', (byte)'2' });

            var result = await Controller<MediaUploadController>().FinalizeUpload(new UploadFinalizationRequest { UploadId = "u1", FileName = "clip.mp4", TargetDirectoryId = films });

            var file = Json(result).GetProperty("Files")[0];
            Assert.Equal("clip.mp4", file.GetProperty("Name").GetString());
            int id = file.GetProperty("FileId").GetInt32();
            Assert.Equal(films, _db.Execute($"SELECT level FROM MediaItems WHERE compteur = {id} AND encoded = 2"));
            Assert.Equal(_medias + @"\videos\Client\Films\clip.mp4", _db.Execute($"SELECT s1 FROM jobs WHERE numID = {id} AND doneJob = 0"));
        }

        [Fact]
        public async Task AFolderOutsideTheUsersRightsIsNeitherDownloadedNorUploadedInto()
        {
            int other = Add(1, _mediasRoot, "Other", "Other", 1);
            int secret = Add(1, other, "logo.png", "Logo", 0);
            File.WriteAllBytes(Path.Combine(_medias, @"videos\Other\logo.png"), Png);
            File.WriteAllBytes(Path.Combine(AppConfig.Configuration.uploadMedias, "u2.tmp"), Png);
            var download = Controller<MediaDownloadController>();

            Assert.IsType<UnauthorizedObjectResult>(await download.DownloadById(secret));
            // The path route serves only the media folders, never the databases.
            File.WriteAllText(Path.Combine(_medias, @"misc\Databases\a.xml"), "<a/>");
            Assert.Equal("Accès refusé: chemin non autorisé", Assert.IsType<BadRequestObjectResult>(download.DownloadByPath("misc/Databases/a.xml")).Value);
            var upload = await Controller<MediaUploadController>().FinalizeUpload(new UploadFinalizationRequest { UploadId = "u2", FileName = "new.png", TargetDirectoryId = other });
            Assert.IsType<NotFoundObjectResult>(upload);
            Assert.Equal(0, _db.Execute("SELECT COUNT(*) FROM MediaItems WHERE name = 'new.png'"));
        }

        [Fact]
        public async Task VeldaniaNewsComeFromTheFeedHostAndItsErrorsAnswer502()
        {
            var controller = Controller<MediaDownloadController>();

            var news = Json(await controller.GetVeldaniaEvents("Actualites", 42));
            Assert.Equal("https://feeds.example/.Intramuros/news_intramuros.php?city-id=42", _feed.Asked!.ToString());
            Assert.Equal((FeedHost.Body, 42), (news.GetProperty("data").GetString(), news.GetProperty("cityId").GetInt32()));
            Assert.IsType<BadRequestObjectResult>(await controller.GetVeldaniaEvents("foo", 42));
            _feed.Status = HttpStatusCode.ServiceUnavailable;
            Assert.Equal(502, Assert.IsType<ObjectResult>(await controller.GetVeldaniaEvents("Evenements", 42)).StatusCode);
        }

        /// <summary>The feed host: answers every request with Status and a fixed JSON body.</summary>
        private sealed class FeedHost : HttpMessageHandler
        {
            public const string Body = "[{\"titre\":\"Marché de Noël\"}]";
            public HttpStatusCode Status = HttpStatusCode.OK;
            public Uri? Asked;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Asked = request.RequestUri;
                return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body) });
            }
        }
    }
}
