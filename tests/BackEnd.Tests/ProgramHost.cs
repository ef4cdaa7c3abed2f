using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.Common.Security.Login;
using NorraRia.Models.Users;
using OutsideServices;
using Xunit;

// Program.Main loads config.xml into a static (AppConfig) and the hosts share the run's folders:
// the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The real Program.Main in a test server, laid out as start.sh lays out the run: config.xml in
    /// the parent of the app folder, a self-signed .pfx whose password is secretKey, the medias and
    /// uploads folders, 002_NorraRia's appsettings.json, environment Production. The only
    /// registration replaced is ITVToolsConfiguration, with the configuration that begins behind
    /// the licence check, pointed at a fresh pair of databases on the SQL Server stand-in. The
    /// outside services (Claude, RSS.app, Solum cloud, legacy device service) are reached at their
    /// stand-in, started beside it.
    /// </summary>
    public class ProgramHost : IDisposable
    {
        /// <summary>The server's address in the test server, the base of config.xml's URLs.</summary>
        public const string BaseUrl = "http://localhost";

        /// <summary>One run folder for the process: Program.Main loads config.xml into a static.</summary>
        public static readonly string RunDir = LayOut();
        public static string MediasDir => Path.Combine(RunDir, "medias");
        public static string UploadDir => Path.Combine(RunDir, "uploads");

        private readonly Dictionary<string, string?> _settings;
        private readonly Factory _factory;
        private readonly bool _onKestrel;

        public ProgramHost() : this(new Dictionary<string, string?>()) { }

        /// <summary>Settings go in as host configuration, so Program.Main reads them before Build.
        /// On Kestrel the program also answers on a loopback port (Address), for another server.</summary>
        protected ProgramHost(Dictionary<string, string?> settings, bool onKestrel = false)
        {
            Outside = OutsideServer.Start(0, Directory.CreateTempSubdirectory("outside").FullName);
            _settings = new Dictionary<string, string?>
            {
                ["AIProviders:Claude:BaseUrl"] = Outside.BaseUrl + "claude/v1/",
                ["AIProviders:Claude:ApiKey"] = "standin-claude-key",
                ["RssApp:BaseUrl"] = Outside.BaseUrl + "rssapp/v1/",
                ["Solum:BaseUrl"] = Outside.BaseUrl + "solum/common/api/v2"
            };
            foreach (var setting in settings)
                _settings[setting.Key] = setting.Value;
            Database = new SqlDatabase();
            Configuration = (SqlDatabase.TestConfiguration)Database.Configuration;
            Configuration.MediasDir = MediasDir;
            Configuration.UploadPath = UploadDir;
            Configuration.MediasUrl = BaseUrl + "/medias";
            // The legacy device web service's address, as TVToolsConfiguration.UpdateServerUrl builds it
            // from mainOptions.bufSX11.
            Configuration.Options.serverURL = Outside.BaseUrl + "legacy/nvs/TVToolsWebservice.asmx";
            _factory = new Factory(this);
            if (_onKestrel = onKestrel) _factory.UseKestrel(0);
            // Starts the program now: the migration at start has run when a test begins.
            using (Services.CreateScope()) { }
            // The seeded scheduled tasks are left to the tests that run them (a spoke has no migration at start).
            Database.Execute("IF OBJECT_ID('ScheduledTasks') IS NOT NULL UPDATE ScheduledTasks SET IsEnabled = 0");
        }

        public SqlDatabase Database { get; }
        public OutsideServer Outside { get; }
        internal SqlDatabase.TestConfiguration Configuration { get; }

        /// <summary>The program's address on Kestrel, by the host name it allows (corsOrigin's).</summary>
        public string Address => new UriBuilder(Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()) { Host = "localhost" }.Uri.ToString();

        /// <summary>The program's own container.</summary>
        public IServiceProvider Services => _factory.Services;

        private sealed class Factory(ProgramHost host) : WebApplicationFactory<Program>
        {
            protected override void ConfigureWebHost(IWebHostBuilder builder)
            {
                builder.UseEnvironment("Production");
                foreach (var setting in host._settings)
                    builder.UseSetting(setting.Key, setting.Value);
                builder.ConfigureTestServices(services => services.AddSingleton<ITVToolsConfiguration>(host.Configuration)
                    .ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new ToFeeds(host.Feeds))));
            }
        }

        /// <summary>
        /// The test's internet: FeedHost, the name the program's SSRF filter trusts (UrlValidator), is
        /// this host's Feeds server, as a name server would resolve it.
        /// </summary>
        public const string FeedHost = "services.internal.example";
        public FeedServer Feeds { get; } = new();

        private sealed class ToFeeds(FeedServer feeds) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri!.Host == FeedHost)
                    request.RequestUri = new Uri(new Uri(feeds.BaseUrl), request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>Resolves a service in a new scope of the program's container.</summary>
        public T Get<T>(out IServiceScope scope) where T : notnull
        {
            scope = Services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<T>();
        }

        /// <summary>A client that calls the API with the Bearer token (or none).</summary>
        public HttpClient Client(string? bearer = null)
        {
            var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(_onKestrel ? Address : BaseUrl), AllowAutoRedirect = false });
            if (bearer != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return client;
        }

        /// <summary>Adds the user and returns an access token from the program's own LoginService.</summary>
        public async Task<string> TokenAsync(TVTUser user)
        {
            user.faitArgument();
            using (var users = Services.CreateScope())
                Assert.True(await users.ServiceProvider.GetRequiredService<ITVTUserRepository>().AddUserAsync(user, 1));
            using var scope = Services.CreateScope();
            var login = await scope.ServiceProvider.GetRequiredService<ILoginService>().CreateTokensForUserAsync(user.Compteur, user.email, 0);
            Assert.True(login.Success);
            return login.token.Token;
        }

        /// <summary>Stores a DataHub key for the server in the program's own repository; returns it in plain text.</summary>
        public async Task<string> DataHubKeyAsync(string serverId, string accessLevel)
        {
            string key = "DATAHUB_" + Guid.NewGuid().ToString("N");
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            using var scope = Services.CreateScope();
            await ((DataHubApiKeyRepository)scope.ServiceProvider.GetRequiredService<IDataHubApiKeyRepository>()).CreateApiKeyAsync(serverId, serverId + " client", hash, key[..12], accessLevel);
            return key;
        }

        /// <summary>A client of a spoke server: the DataHub key of its own, at the read level.</summary>
        public async Task<HttpClient> SpokeAsync(string serverId)
        {
            var client = Client();
            client.DefaultRequestHeaders.Add("X-DataHub-API-Key", await DataHubKeyAsync(serverId, "read"));
            return client;
        }

        public void Dispose()
        {
            _factory.Dispose();
            Feeds.Dispose();
            Database.Dispose();
            Outside.Dispose();
        }

        /// <summary>Writes config.xml where Program.Main reads it, with the run's folders and certificate.</summary>
        private static string LayOut()
        {
            string runDir = Directory.CreateTempSubdirectory("fenlevia-run").FullName;
            string webDir = Path.Combine(runDir, "webaccessapi");
            Directory.CreateDirectory(webDir);
            // The playlists' template, laid out as start.sh lays it out.
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "002_NorraRia")))
                root = Path.GetDirectoryName(root)!;
            string defaults = Directory.CreateDirectory(Path.Combine(runDir, "medias", "misc", "Databases", "_default")).FullName;
            File.Copy(Path.Combine(root, "002_NorraRia", "Databases", "_default", "masterdb.xml"), Path.Combine(defaults, "masterdb.xml"));
            Directory.CreateDirectory(Path.Combine(runDir, "uploads"));
            string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=FenleVia", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                File.WriteAllBytes(Path.Combine(webDir, "FenleVia.pfx"), certificate.Export(X509ContentType.Pfx, secret));
            }
            // The issuer follows start.sh's rule: the server's base URL and /FenleVia.
            string configDir = Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory))!;
            File.WriteAllText(Path.Combine(configDir, "config.xml"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <applicationDir>{webDir}</applicationDir>
  <mediasDir>{runDir}/medias</mediasDir>
  <mediasURL>{BaseUrl}/medias</mediasURL>
  <uploadMedias>{runDir}/uploads</uploadMedias>
  <tvtslideURL>{BaseUrl}/TVTSlide</tvtslideURL>
  <corsOrigin>{BaseUrl}</corsOrigin>
  <pfxName>FenleVia.pfx</pfxName>
  <secretKey>{secret}</secretKey>
  <issuer>{BaseUrl}/FenleVia</issuer>
  <audience>FenleVia</audience>
</configuration>");
            return runDir;
        }
    }
}
