/*
 * Checks what the web host does at start and in its request pipeline: the login page under and
 * without the FenleVia path base, the IP whitelist on Swagger, and the AI key rewritten in
 * encrypted form into appsettings.json. With middlewares built directly on a DefaultHttpContext,
 * it also checks the language chosen from Accept-Language and the execution context attached to
 * log events. The class fixture starts the host once with overridden settings, so those settings
 * hold for every test here.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using FenleVia.Middleware;
using FenleVia.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Services.Implementations;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace BackEnd.Tests
{
    public class StartupTests : IClassFixture<StartupTests.StartupHost>
    {
        /// <summary>The Swagger whitelist on, and a plaintext Claude key in the settings, as an operator starts the server.</summary>
        public class StartupHost : ProgramHost
        {
            /// <summary>
            /// The overrides switch the whitelist on with two addresses, given as one
            /// comma-separated value with a space, and put the AI key in plaintext so the
            /// encryption at start has something to rewrite.
            /// </summary>
            public StartupHost() : base(new() { ["Swagger:RequireIpWhitelist"] = "true", ["Swagger:AllowedIPs"] = "10.0.0.5, 192.168.1.7", ["AIProviders:Claude:ApiKey"] = "sk-claude" }) { }
        }

        private readonly StartupHost _host;

        public StartupTests(StartupHost host) => _host = host;

        [Fact]
        public async Task TheLoginPageIsServedUnderThePathBaseAndWithout()
        {
            // A client without a token is enough for the login page, which answers both with the
            // path base prefix and at the bare path.
            var page = await _host.Client().GetAsync("/FenleVia/Login");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<title>TVTools API - Login</title>", await page.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await _host.Client().GetAsync("/Login")).StatusCode);
        }

        [Fact]
        public async Task SwaggerIsRefusedToAnAddressOutsideTheWhitelistAndServedToOneInItWithoutTheLoginPage()
        {
            // The TestServer is taken from the host because SendAsync lets each request set its
            // own RemoteIpAddress.
            var server = (TestServer)_host.Services.GetRequiredService<IServer>();
            Task<HttpContext> Get(string path, IPAddress address) => server.SendAsync(c => { c.Request.Path = path; c.Connection.RemoteIpAddress = address; });

            Assert.Equal(403, (await Get("/FenleVia/swagger/v1/swagger.json", IPAddress.Parse("10.0.0.6"))).Response.StatusCode);
            // The listed address, as a dual-stack socket reports it
            var served = await Get("/FenleVia/swagger/v1/swagger.json", IPAddress.Parse("10.0.0.5").MapToIPv6());
            Assert.Equal(200, served.Response.StatusCode);
            // The Swagger document served must not list a path starting with /Login.
            Assert.DoesNotContain("\"/Login", await new StreamReader(served.Response.Body).ReadToEndAsync());
            // The whitelist covers Swagger only: /health answers 200 to the refused address.
            Assert.Equal(200, (await Get("/health", IPAddress.Parse("10.0.0.6"))).Response.StatusCode);
        }

        [Fact]
        public void APlaintextAIKeyIsWrittenEncryptedIntoTheAppSettingsAtStartAndNoPlaintextBackupStays()
        {
            // Backups are listed before any assertion so that the finally block deletes them even
            // when an assertion fails, and the next run's Assert.Empty starts from a clean folder.
            string[] backups = Directory.GetFiles(AppContext.BaseDirectory, "appsettings.json.backup.*");
            try
            {
                Assert.Empty(backups);
                // The appsettings.json beside the test binaries is the one the host rewrote at
                // start; its AI key must now carry the Encrypted: prefix.
                var claude = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))).RootElement.GetProperty("AIProviders").GetProperty("Claude");
                string stored = claude.GetProperty("ApiKey").GetString()!;
                Assert.StartsWith("Encrypted:", stored);
                var keys = _host.Get<ApiKeyDecryptionService>(out var scope);
                using (scope)
                {
                    // Decrypting the stored value gives back the plaintext from the overrides.
                    Assert.Equal("sk-claude", keys.DecryptApiKeyIfNeeded(stored));
                    // A prefixed value that this service did not encrypt throws
                    // InvalidOperationException instead of being returned as it is.
                    Assert.Throws<InvalidOperationException>(() => keys.DecryptApiKeyIfNeeded("Encrypted:" + Convert.ToBase64String(new byte[40])));
                }
            }
            finally
            {
                foreach (var backup in backups) File.Delete(backup);
            }
        }

        [Fact]
        public async Task StringsAreGivenInTheLanguageThatTheCallerAccepts()
        {
            // A fresh folder with only French and English string files; German, asked for in the
            // header, has no file.
            string directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(directory, "fr.json"), "{\"Hello\":\"Bonjour\"}");
            File.WriteAllText(Path.Combine(directory, "en.json"), "{\"Hello\":\"Hello\"}");
            var localization = new LocalizationService(NullLogger<LocalizationService>.Instance, directory);
            string? text = null;
            // The next delegate reads the string while the middleware is still running, which is
            // when the chosen language applies.
            var middleware = new LocalizationMiddleware(_ => { text = localization.GetStringOrDefault("Hello", "?"); return Task.CompletedTask; });

            var request = Request("/api/translation/test", IPAddress.Loopback);
            // fr-FR has no q value, so it weighs 1 and beats en at 0.8 and de at 0.5; it is
            // answered from fr.json, giving Bonjour.
            request.Request.Headers.AcceptLanguage = "de;q=0.5, fr-FR, en;q=0.8";
            await middleware.InvokeAsync(request);

            Assert.Equal("Bonjour", text);
        }

        [Fact]
        public async Task LogsOfAnApiRequestAreMarkedInteractiveWithItsUser()
        {
            var contexts = new ExecutionContextService();
            // The enricher reads the current context from the same service the middleware sets,
            // which is how the request's user reaches the log event.
            var enricher = new ExecutionContextEnricher(contexts);
            LogEvent? logged = null;
            var middleware = new ApiExecutionContextMiddleware(_ =>
            {
                // The log event is built and enriched inside the next delegate, while the
                // request's context is in force.
                logged = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse("x"), []);
                enricher.Enrich(logged, new PropertyFactory());
                return Task.CompletedTask;
            }, contexts);

            var request = Request("/api/oauth/lookup", IPAddress.Loopback);
            // The NameIdentifier claim becomes ApiClient and the Name claim becomes UserName in
            // the enriched event.
            request.User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, "12"), new Claim(ClaimTypes.Name, "ann@example.org")], "Bearer"));
            await middleware.InvokeAsync(request);

            // ScalarValue renders a string between quotes, hence the quoted expectations.
            Assert.Equal("\"Interactive\"", logged!.Properties["ExecutionSource"].ToString());
            Assert.Equal("\"ann@example.org\"", logged.Properties["UserName"].ToString());
            Assert.Equal("\"12\"", logged.Properties["ApiClient"].ToString());
            // Once the middleware returns, the context is back to System, so later logs on the
            // same flow are not marked interactive.
            Assert.Equal(NorraRia.Datas.Common.Services.Interfaces.ExecutionSource.System, contexts.GetContext().Source);
        }

        private static DefaultHttpContext Request(string path, IPAddress address)
        {
            var context = new DefaultHttpContext();
            context.Request.Path = path;
            context.Connection.RemoteIpAddress = address;
            return context;
        }

        /// <summary>
        /// Wraps each value as a scalar, with no destructuring.
        /// </summary>
        private sealed class PropertyFactory : Serilog.Core.ILogEventPropertyFactory
        {
            public LogEventProperty CreateProperty(string name, object? value, bool destructureObjects = false)
            {
                return new LogEventProperty(name, new ScalarValue(value));
            }
        }
    }
}
