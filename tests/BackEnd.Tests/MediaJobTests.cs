using System.Security.Claims;
using System.Text.Json;
using FenleVia.Controllers;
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
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The media jobs through their controllers, with the services and repositories registered as
    /// Program.cs registers them, over the SQL Server stand-in and a temporary MediasDir. The media
    /// code joins paths with backslashes (MediasDir + "\videos\..."); on Linux those are parts of a
    /// file name, so the files are laid out under the names the code builds.
    /// </summary>
    [Collection(nameof(AppConfig))]
    public class MediaJobTests : IDisposable
    {
        private const string AddItem = "INSERT INTO MediaItems (type, level, name, title, dirType, company_ID, lastModified) VALUES (@p0, @p1, @p2, @p3, @p4, 1, GETDATE())";
        private readonly SqlDatabase _db = new SqlDatabase();
        private readonly string _medias = Directory.CreateTempSubdirectory("medias").FullName;
        private readonly ServiceProvider _services;
        private readonly int _user;

        public MediaJobTests()
        {
            Assert.Null(new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance,
                new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance)).UpdateDatabaseDefinitionSQLAsync().Result);
            ((SqlDatabase.TestConfiguration)_db.Configuration).MediasDir = _medias;
            AppConfig.Configuration ??= new QuaviZo.sources.configuration();
            AppConfig.Configuration.mediasDir = _medias;
            _services = new ServiceCollection().AddLogging().AddHttpContextAccessor()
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
            int medias = Add(1, 0, "", "Medias", 1);
            MediasClient = Add(1, medias, "Client", "Client", 1);
            int databases = Add(5, 0, "", "Databases", 1);
            DatabasesClient = Add(5, databases, "Client", "Client", 1);
            // param4 entry 7 holds webAccessRights: bit 1 databases, bit 20 medias.
            _user = StoredProcedureTests.Add(_db, "INSERT INTO users (Name, email, company_ID, startingLevelVideos, startingLevelDatabase, param4, rightString) VALUES ('Ann', 'ann@example.org', 1, @p0, @p1, @p2, '')",
                MediasClient, DatabasesClient, "7," + ((1 << 1) | (1 << 20)));
        }

        private int MediasClient { get; }
        private int DatabasesClient { get; }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_medias, true);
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

        private static JsonElement Json(ActionResult result) =>
            result is OkObjectResult ok ? JsonSerializer.SerializeToElement(ok.Value) : throw new Exception(JsonSerializer.Serialize((result as ObjectResult)?.Value));

        [Fact]
        public async Task TheDatabaseTreeShowsTheUsersFolderAndItsContent()
        {
            Add(5, DatabasesClient, "news.xml", "News", 0);
            Add(5, DatabasesClient, "_demandes", "Requests", 1);

            var root = Json(await Controller<DatabaseController>().GetRootItems());
            Assert.Equal(DatabasesClient, root.GetProperty("Directories")[0].GetProperty("DirectoryId").GetInt32());
            var content = Json(await Controller<DatabaseController>().GetFolderContent(DatabasesClient));
            Assert.Equal("news.xml", content.GetProperty("Files")[0].GetProperty("Name").GetString());
            Assert.Empty(content.GetProperty("Directories").EnumerateArray());

            Assert.IsType<UnauthorizedObjectResult>(await Controller<DatabaseController>(signedIn: false).GetRootItems());
        }
    }
}
