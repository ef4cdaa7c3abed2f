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

        /// <summary>The caller that the DataHub scheme makes of a request carrying this key, as Program.cs sets the scheme up.</summary>
        private async Task<ClaimsPrincipal> DataHubCallerAsync(string key)
        {
            var options = Substitute.For<IOptionsMonitor<DataHubAuthenticationOptions>>();
            options.Get("DataHub").Returns(new DataHubAuthenticationOptions { CacheValidationSeconds = 60 });
            var handler = new DataHubAuthenticationHandler(options, NullLoggerFactory.Instance, UrlEncoder.Default, Keys);
            var context = new DefaultHttpContext();
            context.Request.Headers["X-DataHub-API-Key"] = key;
            await handler.InitializeAsync(new AuthenticationScheme("DataHub", null, typeof(DataHubAuthenticationHandler)), context);
            return (await handler.AuthenticateAsync()).Principal!;
        }

        private static T Called<T>(T controller, HttpContext context) where T : ControllerBase
        {
            controller.ControllerContext = new ControllerContext { HttpContext = context };
            return controller;
        }

        private static IConfiguration Settings(params (string Key, string Value)[] values) =>
            new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).Build();

        private static T Body<T>(IActionResult result) =>
            JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(Assert.IsAssignableFrom<ObjectResult>(result).Value))!;

        /// <summary>Other FenleVia servers, answering per URL; null is an unreachable server.</summary>
        private sealed class FakeServers(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
        {
            public readonly List<HttpRequestMessage> Requests = new();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                lock (Requests) Requests.Add(request);
                return Task.FromResult(answer(request) ?? throw new HttpRequestException("Connection refused"));
            }

            public IHttpClientFactory Factory()
            {
                var factory = Substitute.For<IHttpClientFactory>();
                factory.CreateClient(Arg.Any<string>()).Returns(_ => new HttpClient(this, false));
                return factory;
            }
        }

        private static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };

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
            var options = Substitute.For<IOptionsMonitor<AuthenticationSchemeOptions>>();
            options.Get("ApiKey").Returns(new AuthenticationSchemeOptions());
            async Task<(AuthenticateResult, HttpContext)> Authenticate(string key)
            {
                var handler = new ApiKeyAuthenticationHandler(options, NullLoggerFactory.Instance, UrlEncoder.Default, Users);
                var context = new DefaultHttpContext();
                context.Request.Headers["X-API-Key"] = key;
                await handler.InitializeAsync(new AuthenticationScheme("ApiKey", null, typeof(ApiKeyAuthenticationHandler)), context);
                return (await handler.AuthenticateAsync(), context);
            }

            var (known, context) = await Authenticate("ai-key-123");
            Assert.True(known.Succeeded, known.Failure?.Message);
            Assert.Equal(user.Compteur.ToString(), known.Principal!.FindFirst(ClaimTypes.NameIdentifier)!.Value);
            Assert.Equal("true", known.Principal.FindFirst("AIAccess")!.Value);
            Assert.Equal("bot@corp.example", ((TVTUser)context.Items["TVTUser"]!).email);
            Assert.Equal("Invalid API key", (await Authenticate("ai-key-999")).Item1.Failure!.Message);
        }
    }
}
