using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using FenleVia.Authentication;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Security.Login;
using NorraRia.Datas.Common.Services.Authentication.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Authentication;
using NorraRia.Models.Authentication.OAuth;
using NorraRia.Models.DataHub;
using NorraRia.Models.Users;
using NSubstitute;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(nameof(AppConfig))]
    public class AuthTests
    {
        private readonly IOAuthRepository _oauthRepository = Substitute.For<IOAuthRepository>();
        private readonly X509Certificate2 _certificate = CreateCertificate();
        private readonly LoginService _login;
        private readonly OAuthService _oauth;

        public AuthTests()
        {
            AppConfig.Configuration = new QuaviZo.sources.configuration { issuer = "https://signage.example/FenleVia", audience = "TVTools" };
            var users = Substitute.For<ITVTUserRepository>();
            users.GetUserAsync("alice@corp.example", 0, 0).Returns(new TVTUser { Compteur = 7, email = "alice@corp.example" });
            var refreshTokens = Substitute.For<IUserRefreshTokenRepository>();
            refreshTokens.CreateAsync(Arg.Any<UserRefreshToken>()).Returns(true);
            var tvtConfiguration = Substitute.For<ITVToolsConfiguration>();
            tvtConfiguration.MediasUrl.Returns("https://signage.example/Medias");

            _login = new LoginService(users, refreshTokens, _certificate, NullLogger<LoginService>.Instance);
            _oauth = new OAuthService(_oauthRepository, _login, users, NullLogger<OAuthService>.Instance,
                _certificate, tvtConfiguration, new ConfigurationBuilder().Build());
        }

        [Fact]
        public async Task UserAccessTokenIsExchangedForNewTokensOfTheSameUserAndAForeignOneIsRefused()
        {
            var accessToken = (await _login.CreateTokensForUserAsync(7, "alice@corp.example", 0)).token.Token;

            var (exchangeToken, createError) = await _oauth.CreateExchangeTokenFromAccessTokenAsync(accessToken, 10);
            Assert.Null(createError);
            var (response, exchangeError) = await _oauth.ExchangeTokenForTokensAsync(exchangeToken!);
            Assert.Null(exchangeError);
            var newToken = new JwtSecurityTokenHandler().ReadJwtToken(response!.AccessToken);
            Assert.Equal("7", newToken.Claims.First(c => c.Type == ClaimTypes.NameIdentifier).Value);
            Assert.Equal(3600, response.ExpiresIn);
            Assert.False(string.IsNullOrEmpty(response.RefreshToken));

            var signedElsewhere = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                "https://signage.example/FenleVia", "TVTools", new[] { new Claim(ClaimTypes.Email, "alice@corp.example") },
                null, DateTime.UtcNow.AddMinutes(5),
                new Microsoft.IdentityModel.Tokens.SigningCredentials(
                    new Microsoft.IdentityModel.Tokens.RsaSecurityKey(RSA.Create(2048)), "RS256")));
            var (_, refused) = await _oauth.CreateExchangeTokenFromAccessTokenAsync(signedElsewhere, 10);
            Assert.Equal("invalid_grant", refused!.Error);
        }

        [Fact]
        public async Task AuthorizationCodeGivesTokensOnlyWithTheMatchingPkceVerifier()
        {
            _oauthRepository.GetAuthorizationCodeAsync("code1").Returns(new OAuthAuthorizationCode
            {
                Code = "code1", ClientId = "canva-app", RedirectUri = "https://www.canva.com/cb", UserId = 7,
                UserEmail = "alice@corp.example", ExpiresAt = DateTime.UtcNow.AddMinutes(5),
                // SHA-256 of the verifier below, in base64url (computed outside this code).
                CodeChallenge = "qjrzSW9gMiUgpUvqgEPE4_-8swvyCtfOVvg55o5S_es", CodeChallengeMethod = "S256"
            });
            var request = new OAuthTokenRequest
            {
                GrantType = "authorization_code", Code = "code1", ClientId = "canva-app",
                RedirectUri = "https://www.canva.com/cb", CodeVerifier = "a-different-verifier"
            };

            var (_, error) = await _oauth.ExchangeCodeForTokensAsync(request);
            Assert.Equal("invalid_grant", error!.Error);
            await _oauthRepository.DidNotReceive().MarkCodeAsUsedAsync(Arg.Any<string>());

            request.CodeVerifier = "M25iVXpKU3puUjFaYWg3T1NDTDQtcW1ROUY5YXlwalNoc0hhakxifmZHag";
            var (response, noError) = await _oauth.ExchangeCodeForTokensAsync(request);
            Assert.Null(noError);
            Assert.Equal("Bearer", response!.TokenType);
            Assert.NotEmpty(response.AccessToken);
            await _oauthRepository.Received(1).MarkCodeAsUsedAsync("code1");
        }

        [Fact]
        public async Task DataHubKeyIsFoundByItsSha256AndItsAccessLevelGatesTheLookup()
        {
            var keys = Substitute.For<IDataHubApiKeyRepository>();
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("DATAHUB_spoke1")));
            keys.ValidateApiKeyWithExpirationAsync(Arg.Any<string>()).Returns((false, (string?)null, (DateTime?)null));
            keys.ValidateApiKeyWithExpirationAsync(hash).Returns((true, "spoke1", (DateTime?)null));
            keys.GetApiKeyByServerIdAsync("spoke1").Returns(new DataHubApiKeyInfo { ServerId = "spoke1", AccessLevel = "read" });
            var options = Substitute.For<IOptionsMonitor<DataHubAuthenticationOptions>>();
            options.Get("DataHub").Returns(new DataHubAuthenticationOptions { CacheValidationSeconds = 0 });

            async Task<AuthenticateResult> Authenticate(string apiKey)
            {
                var handler = new DataHubAuthenticationHandler(options, NullLoggerFactory.Instance, UrlEncoder.Default, keys);
                var context = new DefaultHttpContext();
                context.Request.Headers["X-DataHub-API-Key"] = apiKey;
                await handler.InitializeAsync(new AuthenticationScheme("DataHub", null, typeof(DataHubAuthenticationHandler)), context);
                return await handler.AuthenticateAsync();
            }

            var known = await Authenticate("DATAHUB_spoke1");
            Assert.Equal("spoke1", known.Principal!.FindFirst("ServerId")!.Value);
            Assert.False((await Authenticate("DATAHUB_unknown")).Succeeded);

            var filterContext = new AuthorizationFilterContext(
                new ActionContext(new DefaultHttpContext { User = known.Principal }, new RouteData(), new ActionDescriptor()),
                new List<IFilterMetadata>());
            new RequireAccessLevelAttribute("OAuthLookup", "Admin").OnAuthorization(filterContext);
            Assert.Equal(403, Assert.IsType<StatusCodeResult>(filterContext.Result).StatusCode);
        }

        private static X509Certificate2 CreateCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=signage.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
    }
}
