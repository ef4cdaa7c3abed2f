using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using FenleVia.Authentication;
using FenleVia.Controllers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using NorraRia.Datas.Common.Middleware.Authentication;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Security.Login;
using NorraRia.Datas.Common.Services.Authentication.Implementations;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Databases.Authentication.Implementations;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Models.Authentication.OAuth;
using NorraRia.Models.Users;
using NSubstitute;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The authentication, OAuth and key jobs, each from its controller or handler down to the stand-in database.</summary>
    public class AuthJobTests : IDisposable
    {
        private readonly SqlDatabase _db = new();

        public AuthJobTests()
        {
            AppConfig.Configuration = new configuration { issuer = "https://signage.example/FenleVia", audience = "TVTools" };
            var logs = new LogsRepository(_db.Configuration, NullLogger<LogsRepository>.Instance);
            Assert.Null(new UpdateDatabaseStructure(_db.Configuration, NullLogger<UpdateDatabaseStructure>.Instance, logs)
                .UpdateDatabaseDefinitionSQLAsync().GetAwaiter().GetResult());
        }

        public void Dispose() => _db.Dispose();

        private TVTUserRepository Users => new(_db.Configuration, NullLogger<TVTUserRepository>.Instance);
        private DataHubApiKeyRepository Keys => new(_db.Configuration, NullLogger<DataHubApiKeyRepository>.Instance);
        private OAuthFederatedServerRepository Servers => new(_db.Configuration, NullLogger<OAuthFederatedServerRepository>.Instance);

        private async Task<TVTUser> AddUserAsync(string email, string aiKey = "")
        {
            var user = new TVTUser { Name = email.Split('@')[0], email = email };
            Assert.True(await Users.AddUserAsync(user, 1));
            if (aiKey != "") Assert.True(await Users.UpdateUserAPIKeyAsync(user.Compteur, aiKey));
            return user;
        }

        private static string Hash(string key) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

        /// <summary>Stores a DataHub key for the server and returns the key in plain text.</summary>
        private async Task<string> AddDataHubKeyAsync(string serverId, string accessLevel)
        {
            string key = "DATAHUB_" + Guid.NewGuid().ToString("N");
            await Keys.CreateApiKeyAsync(serverId, serverId + " client", Hash(key), key[..12], accessLevel);
            return key;
        }

        private static IOptionsMonitor<T> Options<T>(T value) where T : class
        {
            var options = Substitute.For<IOptionsMonitor<T>>();
            options.Get(Arg.Any<string>()).Returns(value);
            return options;
        }

        /// <summary>Runs an authentication handler on a request that carries the key in the header.</summary>
        private static async Task<(AuthenticateResult Result, HttpContext Context)> SignInAsync(IAuthenticationHandler handler, string scheme, string header, string key)
        {
            var context = new DefaultHttpContext();
            context.Request.Headers[header] = key;
            await handler.InitializeAsync(new AuthenticationScheme(scheme, null, handler.GetType()), context);
            return (await handler.AuthenticateAsync(), context);
        }

        private static ControllerContext Request(ClaimsPrincipal? user = null) => new() { HttpContext = new DefaultHttpContext { User = user ?? new() } };

        private static IConfiguration Settings(params (string Key, string Value)[] values) =>
            new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).Build();

        private static T Body<T>(IActionResult result) =>
            JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(Assert.IsAssignableFrom<ObjectResult>(result).Value))!;

        /// <summary>Other FenleVia servers, answering per request; null is an unreachable server.</summary>
        private sealed class FakeServers(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
        {
            public readonly List<HttpRequestMessage> Requests = new();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                lock (Requests) Requests.Add(request);
                return Task.FromResult(answer(request) ?? throw new HttpRequestException("Connection refused"));
            }
        }

        private static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };

        private OAuthRouterController Router(FakeServers spokes)
        {
            var factory = Substitute.For<IHttpClientFactory>();
            factory.CreateClient(Arg.Any<string>()).Returns(_ => new HttpClient(spokes, false));
            return new OAuthRouterController(new OAuthRouterService(Servers, factory, NullLogger<OAuthRouterService>.Instance), Servers,
                NullLogger<OAuthRouterController>.Instance) { ControllerContext = Request() };
        }

        [Fact]
        public async Task ALoginTokenPassesTheBearerValidationAndAForeignOrEndlessOneDoesNot()
        {
            using var rsa = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=signage.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var user = await AddUserAsync("alice@corp.example");
            var refreshTokens = new UserRefreshTokenRepository(_db.Configuration, NullLogger<UserRefreshTokenRepository>.Instance);
            var login = new LoginService(Users, refreshTokens, certificate, NullLogger<LoginService>.Instance);
            // The Bearer scheme's parameters, as Program.cs sets them.
            var parameters = new TokenValidationParameters
            {
                ValidAudience = AppConfig.Configuration.audience, ValidIssuer = AppConfig.Configuration.issuer,
                ValidateLifetime = true, ValidateIssuerSigningKey = true,
                LifetimeValidator = Program.ValidateTokenLifetime, IssuerSigningKey = new RsaSecurityKey(certificate.GetRSAPublicKey())
            };
            async Task<TokenValidationResult> Validate(string token) => await new JsonWebTokenHandler().ValidateTokenAsync(token, parameters);

            var tokens = (await login.CreateTokensForUserAsync(user.Compteur, user.email, 0)).token;
            var accepted = await Validate(tokens.Token);
            Assert.True(accepted.IsValid, accepted.Exception?.Message);
            Assert.Equal(user.Compteur.ToString(), accepted.ClaimsIdentity.FindFirst(ClaimTypes.NameIdentifier)!.Value);

            // A refresh gives a new valid token once; the used refresh token is revoked.
            var refreshed = await login.RefreshTokenAsync(tokens.refresh_token);
            Assert.True(refreshed.Success, refreshed.Error);
            Assert.True((await Validate(refreshed.token.Token)).IsValid);
            Assert.False((await login.RefreshTokenAsync(tokens.refresh_token)).Success);

            string Signed(SecurityKey key, DateTime? expires) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                AppConfig.Configuration.issuer, AppConfig.Configuration.audience, [new Claim(ClaimTypes.NameIdentifier, "1")],
                null, expires, new SigningCredentials(key, SecurityAlgorithms.RsaSha256)));
            Assert.False((await Validate(Signed(new RsaSecurityKey(RSA.Create(2048)), DateTime.UtcNow.AddMinutes(5)))).IsValid);
            Assert.False((await Validate(Signed(new RsaSecurityKey(rsa), null))).IsValid);
        }

        [Fact]
        public async Task AUsersAIKeySignsInThroughTheApiKeySchemeAndAnUnknownKeyFails()
        {
            var user = await AddUserAsync("bot@corp.example", "ai-key-123");
            async Task<(AuthenticateResult, HttpContext)> Authenticate(string key) => await SignInAsync(new ApiKeyAuthenticationHandler(
                Options(new AuthenticationSchemeOptions()), NullLoggerFactory.Instance, UrlEncoder.Default, Users), "ApiKey", "X-API-Key", key);

            var (known, context) = await Authenticate("ai-key-123");
            Assert.True(known.Succeeded, known.Failure?.Message);
            Assert.Equal(user.Compteur.ToString(), known.Principal!.FindFirst(ClaimTypes.NameIdentifier)!.Value);
            Assert.Equal("true", known.Principal.FindFirst("AIAccess")!.Value);
            Assert.Equal("bot@corp.example", ((TVTUser)context.Items["TVTUser"]!).email);
            Assert.Equal("Invalid API key", (await Authenticate("ai-key-999")).Item1.Failure!.Message);
        }

        private OAuthLookupController Lookup(IConfiguration settings, ClaimsPrincipal? caller = null) =>
            new(Users, new OAuthRepository(_db.Configuration, NullLogger<OAuthRepository>.Instance), settings,
                NullLogger<OAuthLookupController>.Instance) { ControllerContext = Request(caller) };

        [Fact]
        public async Task TheHubLearnsHowAKnownUserSignsInHereAndWhatThisServerIs()
        {
            await AddUserAsync("alice@corp.example");
            // The hub calls with its DataHub key, which the DataHub scheme checks in DataHubApiKeys.
            var (hub, _) = await SignInAsync(new DataHubAuthenticationHandler(Options(new DataHubAuthenticationOptions()), NullLoggerFactory.Instance,
                UrlEncoder.Default, Keys), "DataHub", "X-DataHub-API-Key", await AddDataHubKeyAsync("hub", "OAuthLookup"));
            Assert.Equal("hub", hub.Principal!.FindFirst("ServerId")!.Value);
            var controller = Lookup(Settings(("OAuth:BaseUrl", "https://eu1.example/"), ("DataHub:ServerId", "eu1"),
                ("DataHub:ClientName", "Europe"), ("Authentication:Microsoft:ClientId", "ms-app")), hub.Principal);

            var found = Body<OAuthLookupResponse>(await controller.Lookup(" Alice@Corp.example"));
            Assert.True(found.Exists);
            Assert.Equal(("Europe", "password"), (found.WorkspaceName, found.AuthMethod));
            Assert.Equal("https://eu1.example/TVToolsBlazor/oauth/authorize", found.AuthorizeUrl);
            Assert.Equal("https://eu1.example/FenleVia/oauth/token", found.TokenUrl);
            Assert.False(Body<OAuthLookupResponse>(await controller.Lookup("bob@corp.example")).Exists);
            Assert.IsType<BadRequestObjectResult>(await controller.Lookup("alice"));

            var info = Body<OAuthServerInfo>(controller.ServerInfo());
            Assert.Equal("eu1", info.ServerId);
            Assert.Equal(new[] { "password", "microsoft_sso" }, info.SupportedAuthMethods);
        }

        [Fact]
        public async Task SyncMakesTheLocalOAuthClientsThoseOfTheHub()
        {
            var controller = Lookup(Settings());
            var clients = new OAuthRepository(_db.Configuration, NullLogger<OAuthRepository>.Instance);
            await clients.EnsureTablesExistAsync();
            await clients.CreateClientAsync(new OAuthClient { ClientId = "old-app", ClientSecret = "s", ClientName = "Old" });

            var synced = Body<OAuthSyncResponse>(await controller.SyncClients(new OAuthSyncRequest
            {
                Clients = [new OAuthClient { ClientId = "canva-app", ClientSecret = "c", ClientName = "Canva" },
                           new OAuthClient { ClientId = "test-client", ClientSecret = "t2", ClientName = "Renamed", IsActive = false }]
            }));
            Assert.Equal((true, 1, 1, 1, 2), (synced.Success, synced.Added, synced.Updated, synced.Deleted, synced.TotalClients));
            var local = await clients.GetAllClientsAsync();
            Assert.Equal(new[] { "canva-app", "test-client" }, local.Select(c => c.ClientId).Order());
            var renamed = local.Single(c => c.ClientId == "test-client");
            Assert.Equal(("Renamed", false), (renamed.ClientName, renamed.IsActive));

            Assert.Equal(2, Body<OAuthSyncResponse>(await controller.SyncClients(new OAuthSyncRequest())).Deleted);
            Assert.Empty(await clients.GetAllClientsAsync());
        }

        [Fact]
        public async Task FindWorkspacesAsksEachActiveServerAndListsThoseThatKnowTheUser()
        {
            foreach (var (id, active) in new[] { ("eu1", true), ("us1", true), ("asia", true), ("old", false) })
                await Servers.AddServerAsync(new OAuthFederatedServer { ServerId = id, WorkspaceName = id == "eu1" ? "" : id, ServerUrl = $"https://{id}.example", LookupApiKey = "DATAHUB_" + id, IsActive = active });
            var spokes = new FakeServers(request => request.RequestUri!.Host switch
            {
                "eu1.example" => Json(OAuthLookupResponse.Found("Europe", null, "password", "https://eu1.example/TVToolsBlazor/oauth/authorize", "https://eu1.example/FenleVia/oauth/token")),
                "us1.example" => Json(OAuthLookupResponse.NotFound()),
                _ => null
            });

            var found = Body<FindWorkspacesResponse>(await Router(spokes).FindWorkspaces(new FindWorkspacesRequest { Email = "Alice@corp.example" }));

            Assert.True(found.Success);
            Assert.Equal((3, 2), (found.ServersQueried, found.ServersResponded));
            var workspace = Assert.Single(found.Workspaces);
            Assert.Equal(("eu1", "Europe", "https://eu1.example/FenleVia/oauth/token"), (workspace.ServerId, workspace.WorkspaceName, workspace.TokenUrl));
            var lookup = spokes.Requests.Single(r => r.RequestUri!.Host == "eu1.example");
            Assert.Equal("https://eu1.example/FenleVia/api/oauth/lookup?email=alice%40corp.example", lookup.RequestUri!.ToString());
            Assert.Equal("DATAHUB_eu1", lookup.Headers.GetValues("X-DataHub-API-Key").Single());
            Assert.DoesNotContain(spokes.Requests, r => r.RequestUri!.Host == "old.example");
        }

        [Fact]
        public async Task AServerIsRegisteredOnlyWhenItAnswersAndOnlyOnce()
        {
            var controller = Router(new FakeServers(request => request.RequestUri!.Host == "eu1.example"
                ? Json(new OAuthServerInfo { ServerId = "eu1", WorkspaceName = "Europe" }) : null));
            OAuthFederatedServer Eu1() => new() { ServerId = "eu1", ServerUrl = "https://eu1.example", LookupApiKey = "DATAHUB_secret-eu1" };

            var created = Assert.IsType<CreatedAtActionResult>(await controller.AddServer(Eu1()));
            int id = Body<JsonElement>(created).GetProperty("id").GetInt32();
            Assert.Equal("Europe", (await Servers.GetServerByIdAsync(id))!.WorkspaceName);
            var listed = Body<JsonElement>(await controller.GetServers()).EnumerateArray().Single();
            Assert.Equal("DATAHUB_...", listed.GetProperty("LookupApiKey").GetString());
            Assert.Equal("already_exists", Body<JsonElement>(await controller.AddServer(Eu1())).GetProperty("error").GetString());
            var unreachable = await controller.AddServer(new OAuthFederatedServer { ServerId = "us1", ServerUrl = "https://us1.example", LookupApiKey = "DATAHUB_x" });
            Assert.Equal("connection_failed", Body<JsonElement>(unreachable).GetProperty("error").GetString());
            Assert.Null(await Servers.GetServerByServerIdAsync("us1"));

            Assert.IsType<OkObjectResult>(await controller.ToggleServer(id, false));
            Assert.Empty(Body<JsonElement>(await controller.GetServers()).EnumerateArray());
            Assert.IsType<OkObjectResult>(await controller.DeleteServer(id));
            Assert.IsType<NotFoundObjectResult>(await controller.DeleteServer(id));
        }

        private ApiKeyManagementController KeyManagement(string key, string address)
        {
            var request = Request();
            request.HttpContext.Connection.RemoteIpAddress = IPAddress.Parse(address);
            request.HttpContext.Request.Headers["X-DataHub-API-Key"] = key;
            return new ApiKeyManagementController(Keys, new ApiKeyDecryptionService(NullLogger<ApiKeyDecryptionService>.Instance),
                Settings(("DiagnosticFeatures:LegacyExplorer:AllowedIPs", "10.0.0.5, 10.0.0.6")),
                NullLogger<ApiKeyManagementController>.Instance, _db.Configuration) { ControllerContext = request };
        }

        [Fact]
        public async Task AnAdminListsTheClientKeysAndRegeneratesOneWhoseOldKeyStopsWorking()
        {
            string admin = await AddDataHubKeyAsync("console", "Admin");
            var controller = KeyManagement(admin, "10.0.0.6");
            string oldKey = await AddDataHubKeyAsync("spoke1", "read");

            var listed = Body<JsonElement>(await controller.GetClientKeys()).GetProperty("apiKeys").EnumerateArray()
                .Single(k => k.GetProperty("ServerId").GetString() == "spoke1");
            Assert.Equal(oldKey[..12], listed.GetProperty("ApiKey").GetString());

            var generated = Body<JsonElement>(await controller.GenerateClientKey(new GenerateKeyRequest { ServerId = "spoke1", ValidityDays = 30 }));
            string newKey = generated.GetProperty("apiKey").GetString()!;
            Assert.StartsWith("DATAHUB_", newKey);
            var (valid, serverId, expiresAt) = await Keys.ValidateApiKeyWithExpirationAsync(Hash(newKey));
            Assert.Equal((true, "spoke1"), (valid, serverId));
            Assert.InRange(expiresAt!.Value, DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
            Assert.False((await Keys.ValidateApiKeyWithExpirationAsync(Hash(oldKey))).IsValid);
            Assert.IsType<NotFoundObjectResult>(await controller.GenerateClientKey(new GenerateKeyRequest { ServerId = "nobody" }));

            // Only an Admin key, from an allowed address or this machine, manages keys.
            Assert.IsType<UnauthorizedObjectResult>(await KeyManagement(admin, "10.0.0.7").GetClientKeys());
            Assert.IsType<UnauthorizedObjectResult>(await KeyManagement(newKey, "127.0.0.1").GetClientKeys());
            Assert.IsType<UnauthorizedObjectResult>(await KeyManagement("DATAHUB_unknown", "127.0.0.1").UpdateMyKey(new UpdateKeyRequest { NewApiKeyPlain = "k" }));
        }

        [Fact]
        public async Task ThisServersOwnKeyIsWrittenEncryptedIntoItsAppSettingsAfterABackup()
        {
            string appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string original = File.ReadAllText(appSettings);
            try
            {
                var result = Body<JsonElement>(await KeyManagement(await AddDataHubKeyAsync("console", "Admin"), "::1")
                    .UpdateMyKey(new UpdateKeyRequest { NewApiKeyPlain = "DATAHUB_mine" }));

                Assert.Equal(1, result.GetProperty("filesUpdated").GetInt32());
                var dataHub = JsonDocument.Parse(File.ReadAllText(appSettings)).RootElement.GetProperty("DataHub");
                string stored = dataHub.GetProperty("ApiKey").GetString()!;
                Assert.NotEqual("DATAHUB_mine", stored);
                Assert.Equal("DATAHUB_mine", new ApiKeyDecryptionService(NullLogger<ApiKeyDecryptionService>.Instance).DecryptApiKeyIfNeeded(stored));
                Assert.True(dataHub.GetProperty("IsDataHubServer").GetBoolean());
                Assert.Equal(original, File.ReadAllText(Directory.GetFiles(AppContext.BaseDirectory, "appsettings.json.backup.*").Single()));
            }
            finally
            {
                File.WriteAllText(appSettings, original);
                foreach (var backup in Directory.GetFiles(AppContext.BaseDirectory, "appsettings.json.backup.*")) File.Delete(backup);
            }
        }
    }
}
