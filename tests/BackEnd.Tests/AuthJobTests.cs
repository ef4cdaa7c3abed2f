/*
 * Drives the program's authentication routes over HTTP through one ProgramHost shared by the
 * class: bearer tokens on a protected API route, the grants of the OAuth token route, per-user API
 * keys, DataHub keys with access levels, the registry of federated servers and the key management
 * routes. Small helpers build clients with key and forwarding headers, post form-encoded grants
 * and sign tokens with a chosen key. Because the host and its database are shared by all tests,
 * each test uses its own user names, server ids and key names, and a test that adds federated
 * servers deletes them again.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Services.Authentication.Implementations;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Authentication.OAuth;
using NorraRia.Models.Users;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The authentication, OAuth and key jobs, each through its route in the program.</summary>
    public class AuthJobTests : IClassFixture<ProgramHost>
    {
        /// <summary>
        /// The protected route used throughout: 200 with an accepted token, 401 without one.
        /// </summary>
        private const string Levels = "/FenleVia/api/ScheduleLevel";
        private readonly ProgramHost _host;

        public AuthJobTests(ProgramHost host) => _host = host;

        /// <summary>A client that calls with the DataHub key (and, for the key management routes, the caller's address).</summary>
        private HttpClient Hub(string key, string? forwardedFor = null)
        {
            var client = _host.Client();
            client.DefaultRequestHeaders.Add("X-DataHub-API-Key", key);
            // The forwarding header is added only when asked for, so a request without it comes
            // from no stated address.
            if (forwardedFor != null) client.DefaultRequestHeaders.Add("X-Forwarded-For", forwardedFor);
            return client;
        }

        private async Task<(HttpStatusCode Status, JsonElement Body)> PostTokenAsync(params (string Key, string Value)[] form)
        {
            // The grant is posted form-encoded, and the body is read as JSON both on success and
            // on error, so tests can read "error".
            var response = await _host.Client().PostAsync("/FenleVia/oauth/token",
                new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Key, f.Value))));
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        /// <summary>A token with config.xml's issuer and audience, signed by the key.</summary>
        private static string Signed(SecurityKey key, Claim claim, DateTime? expires) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            AppConfig.Configuration.issuer, AppConfig.Configuration.audience, [claim], null, expires, new SigningCredentials(key, SecurityAlgorithms.RsaSha256)));

        [Fact]
        public async Task ALoginTokenOpensTheApiAndAForeignOrEndlessOneDoesNot()
        {
            // TokenAsync gives a login token for the user, which opens the protected route.
            string token = await _host.TokenAsync(new TVTUser { Name = "alice", email = "alice@corp.example" });
            Assert.Equal(HttpStatusCode.OK, (await _host.Client(token).GetAsync(Levels)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client().GetAsync(Levels)).StatusCode);

            var user = new Claim(ClaimTypes.NameIdentifier, "1");
            var programsKey = new RsaSecurityKey(_host.Services.GetRequiredService<X509Certificate2>().GetRSAPrivateKey());
            // Right issuer and audience but signed by a freshly made key, not the certificate's
            // key, so the bearer check refuses it.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(Signed(new RsaSecurityKey(RSA.Create(2048)), user, DateTime.UtcNow.AddMinutes(5))).GetAsync(Levels)).StatusCode);
            // Signed with the program's own key but with no expiry, and still refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(Signed(programsKey, user, null)).GetAsync(Levels)).StatusCode);
        }

        [Fact]
        public async Task AnAuthorizationCodeWithItsPkceVerifierGivesTokensThatTheApiAcceptsAndThatRefreshOnce()
        {
            var user = new TVTUser { Name = "bob", email = "bob@corp.example" };
            await _host.TokenAsync(user);
            string code;
            // The concrete OAuthService is needed for InitializeAsync and
            // CreateAuthorizationCodeAsync; the scope it came from is disposed once the code
            // exists.
            var oauth = (OAuthService)_host.Get<IOAuthService>(out var scope);
            using (scope)
            {
                await oauth.InitializeAsync();
                // The challenge is the SHA-256 of the verifier below, in base64url (computed outside this code).
                code = await oauth.CreateAuthorizationCodeAsync(new OAuthAuthorizeRequest
                {
                    ClientId = "canva-app", RedirectUri = "https://www.canva.com/cb",
                    CodeChallenge = "qjrzSW9gMiUgpUvqgEPE4_-8swvyCtfOVvg55o5S_es", CodeChallengeMethod = "S256"
                }, user.Compteur, user.email);
            }
            (string, string)[] Grant(string verifier) => [("grant_type", "authorization_code"), ("code", code), ("client_id", "canva-app"),
                ("redirect_uri", "https://www.canva.com/cb"), ("code_verifier", verifier)];

            // A wrong verifier is refused as invalid_grant, and the code still works at the next
            // call, so a failed attempt does not use it up.
            var (status, refused) = await PostTokenAsync(Grant("a-different-verifier"));
            Assert.Equal((HttpStatusCode.BadRequest, "invalid_grant"), (status, refused.GetProperty("error").GetString()));
            // The verifier whose SHA-256 matches the challenge given with the code.
            var (_, tokens) = await PostTokenAsync(Grant("M25iVXpKU3puUjFaYWg3T1NDTDQtcW1ROUY5YXlwalNoc0hhakxifmZHag"));
            string access = tokens.GetProperty("access_token").GetString()!;
            // The OAuth issuer (from mediasURL) is the one the Bearer check expects (config.xml's, as start.sh writes it).
            Assert.Equal(HttpStatusCode.OK, (await _host.Client(access).GetAsync(Levels)).StatusCode);
            // The same code a second time is refused: a code gives tokens once.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostTokenAsync(Grant("M25iVXpKU3puUjFaYWg3T1NDTDQtcW1ROUY5YXlwalNoc0hhakxifmZHag"))).Status);

            (string, string)[] refresh = [("grant_type", "refresh_token"), ("refresh_token", tokens.GetProperty("refresh_token").GetString()!)];
            // The refresh token gives a new access token that the API accepts.
            var (_, refreshed) = await PostTokenAsync(refresh);
            Assert.Equal(HttpStatusCode.OK, (await _host.Client(refreshed.GetProperty("access_token").GetString()).GetAsync(Levels)).StatusCode);
            // Using the same refresh token again is refused, so it works once.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostTokenAsync(refresh)).Status);
        }

        [Fact]
        public async Task AnAccessTokenBecomesAnExchangeTokenThatGivesItsUserNewTokensAndAForeignOneIsRefused()
        {
            var user = new TVTUser { Name = "carol", email = "carol@corp.example" };
            string access = await _host.TokenAsync(user);

            // create_exchange turns the access token into an exchange token, and exchange_token
            // turns that into new tokens.
            var (_, created) = await PostTokenAsync(("grant_type", "create_exchange"), ("access_token", access));
            var (_, tokens) = await PostTokenAsync(("grant_type", "exchange_token"), ("exchange_token", created.GetProperty("exchange_token").GetString()!));
            var newAccess = new JwtSecurityTokenHandler().ReadJwtToken(tokens.GetProperty("access_token").GetString());
            // The new access token names the same user through its NameIdentifier claim, the
            // user's Compteur.
            Assert.Equal(user.Compteur.ToString(), newAccess.Claims.First(c => c.Type == ClaimTypes.NameIdentifier).Value);

            // A token carrying the user's email but signed by another key cannot be turned into an
            // exchange token.
            string signedElsewhere = Signed(new RsaSecurityKey(RSA.Create(2048)), new Claim(ClaimTypes.Email, user.email), DateTime.UtcNow.AddMinutes(5));
            var (_, refused) = await PostTokenAsync(("grant_type", "create_exchange"), ("access_token", signedElsewhere));
            Assert.Equal("invalid_grant", refused.GetProperty("error").GetString());
        }

        [Fact]
        public async Task AUsersAIKeyListsTheDatabasesInTheMcpFormatAndAnUnknownKeyIsRefused()
        {
            var items = _host.Get<IMediaItemRepository>(out var scope);
            // A root media item of type 5 titled "Databases"; its compteur becomes the user's
            // starting level for databases.
            int databases = (await items.CreateAsync(new MediaItems { type = 5, level = 0, dirType = 1, name = "", title = "Databases" }))!.compteur;
            // Bit 1 of webAccessRights opens the databases.
            var user = new TVTUser { Name = "bot", email = "bot@corp.example", webAccessRights = 2, startingLevelDatabase = databases };
            await _host.TokenAsync(user);
            // The scope taken with the item repository is reused to store the user's API key, then
            // disposed.
            using (scope)
                Assert.True(await scope.ServiceProvider.GetRequiredService<ITVTUserRepository>().UpdateUserAPIKeyAsync(user.Compteur, "ai-key-123"));
            HttpClient Agent(string key)
            {
                var client = _host.Client();
                client.DefaultRequestHeaders.Add("X-API-Key", key);
                return client;
            }

            // With a known key in X-API-Key the database route answers a JSON array; an unknown
            // key gets 401.
            var listed = await Agent("ai-key-123").GetAsync("/FenleVia/Database");
            Assert.Equal(JsonValueKind.Array, (await listed.Content.ReadFromJsonAsync<JsonElement>()).ValueKind);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Agent("ai-key-999").GetAsync("/FenleVia/Database")).StatusCode);
        }

        [Fact]
        public async Task TheHubLearnsWithItsDataHubKeyHowAKnownUserSignsInHere()
        {
            await _host.TokenAsync(new TVTUser { Name = "dave", email = "dave@corp.example" });
            // A DataHub key with the OAuthLookup level for the lookup routes.
            var hub = Hub(await _host.DataHubKeyAsync("hub", "OAuthLookup"));

            // The email has a leading space and other letters in capitals, yet the user is found,
            // so the lookup trims it and ignores case.
            var found = await hub.GetFromJsonAsync<OAuthLookupResponse>("/FenleVia/api/oauth/lookup?email=%20Dave@Corp.example");
            Assert.Equal((true, "password"), (found!.Exists, found.AuthMethod));
            // Both URLs are built from the host the request came to, with the Blazor path for
            // authorize and the FenleVia path for token.
            Assert.Equal(("http://localhost/TVToolsBlazor/oauth/authorize", "http://localhost/FenleVia/oauth/token"), (found.AuthorizeUrl, found.TokenUrl));
            Assert.False((await hub.GetFromJsonAsync<OAuthLookupResponse>("/FenleVia/api/oauth/lookup?email=erin@corp.example"))!.Exists);
            // A value with no domain part is refused with 400 instead of answering not found.
            Assert.Equal(HttpStatusCode.BadRequest, (await hub.GetAsync("/FenleVia/api/oauth/lookup?email=dave")).StatusCode);
            Assert.Equal(new[] { "password" }, (await hub.GetFromJsonAsync<OAuthServerInfo>("/FenleVia/api/oauth/server-info"))!.SupportedAuthMethods);

            // A key of another access level, or one that is not stored, does not get in.
            Assert.Equal(HttpStatusCode.Forbidden, (await Hub(await _host.DataHubKeyAsync("spoke", "read")).GetAsync("/FenleVia/api/oauth/server-info")).StatusCode);
            // A stored key of the wrong level gets 403, while a key that is not stored gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Hub("DATAHUB_unknown").GetAsync("/FenleVia/api/oauth/server-info")).StatusCode);
        }

        [Fact]
        public async Task SyncMakesTheLocalOAuthClientsThoseOfTheHub()
        {
            var hub = Hub(await _host.DataHubKeyAsync("sync-hub", "OAuthLookup"));
            using var scope = _host.Services.CreateScope();
            var clients = scope.ServiceProvider.GetRequiredService<IOAuthRepository>();
            await clients.EnsureTablesExistAsync();
            // A local client that the hub's list leaves out, so the sync deletes it.
            await clients.CreateClientAsync(new OAuthClient { ClientId = "old-app", ClientSecret = "s", ClientName = "Old" });

            var synced = await (await hub.PostAsJsonAsync("/FenleVia/api/oauth/sync-clients", new OAuthSyncRequest
            {
                Clients = [new OAuthClient { ClientId = "canva-app", ClientSecret = "c", ClientName = "Canva" },
                           new OAuthClient { ClientId = "test-client", ClientSecret = "t2", ClientName = "Renamed", IsActive = false }]
            })).Content.ReadFromJsonAsync<OAuthSyncResponse>();
            // One added, one updated (test-client, so it already existed locally), one deleted
            // (old-app), two left.
            Assert.Equal((true, 1, 1, 1, 2), (synced!.Success, synced.Added, synced.Updated, synced.Deleted, synced.TotalClients));
            var local = await clients.GetAllClientsAsync();
            Assert.Equal(new[] { "canva-app", "test-client" }, local.Select(c => c.ClientId).Order());
            Assert.Equal(("Renamed", false), local.Where(c => c.ClientId == "test-client").Select(c => (c.ClientName, c.IsActive)).Single());
        }

        [Fact]
        public async Task FindWorkspacesAsksEachActiveServerAndListsThoseThatKnowTheUser()
        {
            // Other FenleVia servers, each under its own folder; "asia" answers nothing (404).
            using var servers = new FeedServer();
            // The FeedServer serves each server's lookup under its own folder; "asia" has nothing
            // served, so it answers 404.
            servers.Serve("eu1/FenleVia/api/oauth/lookup", JsonSerializer.Serialize(OAuthLookupResponse.Found("Europe", null, "password",
                "https://eu1.example/TVToolsBlazor/oauth/authorize", "https://eu1.example/FenleVia/oauth/token")), "application/json");
            servers.Serve("us1/FenleVia/api/oauth/lookup", JsonSerializer.Serialize(OAuthLookupResponse.NotFound()), "application/json");
            var registry = _host.Get<IOAuthFederatedServerRepository>(out var scope);
            // Three active servers and one inactive; eu1 is stored with an empty workspace name,
            // so the name found must come from its lookup answer.
            foreach (var (id, active) in new[] { ("eu1", true), ("us1", true), ("asia", true), ("old", false) })
                await registry.AddServerAsync(new OAuthFederatedServer { ServerId = id, WorkspaceName = id == "eu1" ? "" : id, ServerUrl = servers.BaseUrl + id, LookupApiKey = "DATAHUB_" + id, IsActive = active });

            var response = await Hub(await _host.DataHubKeyAsync("router", "OAuthLookup"))
                .PostAsJsonAsync("/FenleVia/api/oauth/router/find-workspaces", new FindWorkspacesRequest { Email = "Alice@corp.example" });
            var found = (await response.Content.ReadFromJsonAsync<FindWorkspacesResponse>())!;

            // Only the three active servers are asked, two answer (asia's 404 does not count), and
            // only eu1 knows the user.
            Assert.Equal((true, 3, 2), (found.Success, found.ServersQueried, found.ServersResponded));
            var workspace = Assert.Single(found.Workspaces);
            Assert.Equal(("eu1", "Europe", "https://eu1.example/FenleVia/oauth/token"), (workspace.ServerId, workspace.WorkspaceName, workspace.TokenUrl));
            // The registry is part of the shared host, so every server this test added is deleted
            // before the scope is disposed.
            foreach (var server in await registry.GetAllServersAsync(activeOnly: false))
                await registry.DeleteServerAsync(server.Id);
            scope.Dispose();
        }

        [Fact]
        public async Task AServerIsRegisteredOnlyWhenItAnswersAndOnlyOnce()
        {
            using var eu1 = new FeedServer();
            // The registration asks the new server for its server-info, which gives the workspace
            // name.
            eu1.Serve("FenleVia/api/oauth/server-info", JsonSerializer.Serialize(new OAuthServerInfo { ServerId = "eu1", WorkspaceName = "Europe" }), "application/json");
            var admin = Hub(await _host.DataHubKeyAsync("portal", "Admin"));
            const string Servers = "/FenleVia/api/oauth/router/servers";
            Task<HttpResponseMessage> Add(string id, string url) =>
                admin.PostAsJsonAsync(Servers, new OAuthFederatedServer { ServerId = id, ServerUrl = url, LookupApiKey = "DATAHUB_secret-" + id });
            async Task<JsonElement> Listed() => (await admin.GetFromJsonAsync<JsonElement>(Servers)).EnumerateArray().SingleOrDefault(s => s.GetProperty("ServerId").GetString() == "eu1");

            // Registering eu1 answers 201 with the new row's id, used by the toggle and delete
            // calls below.
            var created = await Add("eu1", eu1.BaseUrl);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            int id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
            var listed = await Listed();
            // The name comes from the server's info, and the lookup key is listed only as its
            // prefix followed by dots.
            Assert.Equal(("Europe", "DATAHUB_..."), (listed.GetProperty("WorkspaceName").GetString(), listed.GetProperty("LookupApiKey").GetString()));
            // A second registration of the same server id is refused with already_exists.
            Assert.Equal("already_exists", (await (await Add("eu1", eu1.BaseUrl)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
            // Only an Admin key manages the servers.
            Assert.Equal(HttpStatusCode.Forbidden, (await Hub(await _host.DataHubKeyAsync("reader", "read")).PostAsJsonAsync(Servers,
                new OAuthFederatedServer { ServerId = "eu2", ServerUrl = eu1.BaseUrl, LookupApiKey = "DATAHUB_secret-eu2" })).StatusCode);
            // A URL where nothing answers server-info is refused with connection_failed and not
            // stored.
            Assert.Equal("connection_failed", (await (await Add("us1", eu1.BaseUrl + "us1")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

            // After it is made inactive, the listing no longer shows eu1, so Listed finds nothing
            // and gives a default JsonElement.
            Assert.True((await admin.PostAsync($"{Servers}/{id}/toggle?active=false", null)).IsSuccessStatusCode);
            Assert.Equal(JsonValueKind.Undefined, (await Listed()).ValueKind);
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Servers}/{id}")).StatusCode);
            // Deleting a second time answers 404: the first delete removed the row.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Servers}/{id}")).StatusCode);
        }

        [Fact]
        public async Task AnAdminKeyFromThisMachineRegeneratesAClientKeyWhoseOldKeyStopsWorking()
        {
            const string Keys = "/FenleVia/api/internal/km/";
            // An Admin key for the key routes and an OAuthLookup key for spoke1, whose key gets
            // regenerated.
            string admin = await _host.DataHubKeyAsync("console", "Admin");
            string oldKey = await _host.DataHubKeyAsync("spoke1", "OAuthLookup");

            // Key routes are called with X-Forwarded-For set to the loopback address.
            var listed = (await Hub(admin, "127.0.0.1").GetFromJsonAsync<JsonElement>(Keys + "list-client-keys")).GetProperty("apiKeys")
                .EnumerateArray().Single(k => k.GetProperty("ServerId").GetString() == "spoke1");
            // The listing shows only the first 12 characters of a key.
            Assert.Equal(oldKey[..12], listed.GetProperty("ApiKey").GetString());
            // Regenerating spoke1's key with a 30-day validity returns the new key in full.
            var generated = await (await Hub(admin, "127.0.0.1").PostAsJsonAsync(Keys + "generate-client-key", new { ServerId = "spoke1", ValidityDays = 30 }))
                .Content.ReadFromJsonAsync<JsonElement>();
            string newKey = generated.GetProperty("apiKey").GetString()!;
            Assert.Equal(HttpStatusCode.OK, (await Hub(newKey).GetAsync("/FenleVia/api/oauth/server-info")).StatusCode);
            // The new key opens the lookup routes and the old one no longer does.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Hub(oldKey).GetAsync("/FenleVia/api/oauth/server-info")).StatusCode);
            // Regenerating for a server id with no key answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Hub(admin, "127.0.0.1").PostAsJsonAsync(Keys + "generate-client-key", new { ServerId = "nobody" })).StatusCode);

            // Only an Admin key, from an allowed address or this machine, manages keys.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Hub(admin).GetAsync(Keys + "list-client-keys")).StatusCode);
            // A non-Admin key is refused even from the loopback address, as the Admin key is above
            // when no address is given.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Hub(newKey, "127.0.0.1").GetAsync(Keys + "list-client-keys")).StatusCode);
        }

        [Fact]
        public async Task ThisServersOwnKeyIsWrittenEncryptedIntoItsAppSettingsAfterABackup()
        {
            // The program's own appsettings.json in the output folder is changed, so its text is
            // kept and written back in the finally block.
            string appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string original = File.ReadAllText(appSettings);
            try
            {
                var result = await (await Hub(await _host.DataHubKeyAsync("console2", "Admin"), "127.0.0.1")
                    .PostAsJsonAsync("/FenleVia/api/internal/km/update-my-key", new { NewApiKeyPlain = "DATAHUB_mine" })).Content.ReadFromJsonAsync<JsonElement>();

                // One settings file is reported updated.
                Assert.Equal(1, result.GetProperty("filesUpdated").GetInt32());
                var dataHub = JsonDocument.Parse(File.ReadAllText(appSettings)).RootElement.GetProperty("DataHub");
                // The stored ApiKey must decrypt to the plain key that was sent, through the
                // program's own decryption service.
                var keys = _host.Get<ApiKeyDecryptionService>(out var scope);
                using (scope)
                    Assert.Equal("DATAHUB_mine", keys.DecryptApiKeyIfNeeded(dataHub.GetProperty("ApiKey").GetString()!));
                Assert.True(dataHub.GetProperty("IsDataHubServer").GetBoolean());
                // The update backs the file up first: the backup is the file as it was.
                Assert.Contains(original, Directory.GetFiles(AppContext.BaseDirectory, "appsettings.json.backup.*").Select(File.ReadAllText));
            }
            finally
            {
                // The file is restored and every backup deleted, so later tests and runs see the
                // file as before.
                File.WriteAllText(appSettings, original);
                foreach (var backup in Directory.GetFiles(AppContext.BaseDirectory, "appsettings.json.backup.*")) File.Delete(backup);
            }
        }
    }
}
