using System.Net;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;
using NorraRia.Models.Users;
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(nameof(AppConfig))]
    public class HostSmokeTests : IClassFixture<ProgramHost>
    {
        private readonly ProgramHost _host;
        public HostSmokeTests(ProgramHost host) => _host = host;

        [Fact]
        public async Task AnAuthorizationCodeGivesAnAccessTokenThatTheApiAccepts()
        {
            await _host.TokenAsync(new TVTUser { Name = "alice", email = "alice@corp.example" });
            var users = _host.Database.Execute("SELECT MAX(Compteur) FROM users") ;
            var oauth = _host.Get<IOAuthRepository>(out var scope);
            await oauth.EnsureTablesExistAsync();
            Assert.True(await oauth.CreateAuthorizationCodeAsync(new OAuthAuthorizationCode
            {
                Code = "code1", ClientId = "canva-app", RedirectUri = "https://www.canva.com/cb", UserId = Convert.ToInt32(users),
                UserEmail = "alice@corp.example", ExpiresAt = DateTime.UtcNow.AddMinutes(5)
            }));
            scope.Dispose();
            var token = await _host.Client().PostAsync("/FenleVia/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = "code1", ["client_id"] = "canva-app", ["redirect_uri"] = "https://www.canva.com/cb"
            }));
            string body = await token.Content.ReadAsStringAsync();
            Assert.True(token.IsSuccessStatusCode, body);
            string access = System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("access_token").GetString()!;
            var levels = await _host.Client(access).GetAsync("/FenleVia/api/ScheduleLevel");
            Assert.NotEqual(HttpStatusCode.Unauthorized, levels.StatusCode);
        }
    }
}
