using System.Net;
using System.Security.Claims;
using FenleVia.Middleware;
using FenleVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Middleware.Network;
using NorraRia.Datas.Common.Services.Implementations;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace BackEnd.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task SwaggerIsRefusedToAnAddressOutsideTheWhitelistAndServedToOneInIt()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Swagger:RequireIpWhitelist"] = "true",
                ["Swagger:AllowedIPs"] = "10.0.0.5, 192.168.1.7"
            }).Build();
            int served = 0;
            var middleware = new IpWhitelistMiddleware(_ => { served++; return Task.CompletedTask; }, configuration, NullLogger<IpWhitelistMiddleware>.Instance);

            var refused = Request("/swagger/v1/swagger.json", IPAddress.Parse("10.0.0.6"));
            await middleware.InvokeAsync(refused);
            Assert.Equal((403, 0), (refused.Response.StatusCode, served));

            // The listed address, as a dual-stack socket reports it
            await middleware.InvokeAsync(Request("/swagger/index.html", IPAddress.Parse("10.0.0.5").MapToIPv6()));
            await middleware.InvokeAsync(Request("/api/oauth/lookup", IPAddress.Parse("10.0.0.6")));
            Assert.Equal(2, served);
        }

        [Fact]
        public async Task StringsAreGivenInTheLanguageThatTheCallerAccepts()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(directory, "fr.json"), "{\"Hello\":\"Bonjour\"}");
            File.WriteAllText(Path.Combine(directory, "en.json"), "{\"Hello\":\"Hello\"}");
            var localization = new LocalizationService(NullLogger<LocalizationService>.Instance, directory);
            string? text = null;
            var middleware = new LocalizationMiddleware(_ => { text = localization.GetStringOrDefault("Hello", "?"); return Task.CompletedTask; });

            var request = Request("/api/translation/test", IPAddress.Loopback);
            request.Request.Headers.AcceptLanguage = "de;q=0.5, fr-FR, en;q=0.8";
            await middleware.InvokeAsync(request);

            Assert.Equal("Bonjour", text);
        }

        [Fact]
        public async Task LogsOfAnApiRequestAreMarkedInteractiveWithItsUser()
        {
            var contexts = new ExecutionContextService();
            var enricher = new ExecutionContextEnricher(contexts);
            LogEvent? logged = null;
            var middleware = new ApiExecutionContextMiddleware(_ =>
            {
                logged = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse("x"), []);
                enricher.Enrich(logged, new PropertyFactory());
                return Task.CompletedTask;
            }, contexts);

            var request = Request("/api/oauth/lookup", IPAddress.Loopback);
            request.User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, "12"), new Claim(ClaimTypes.Name, "ann@example.org")], "Bearer"));
            await middleware.InvokeAsync(request);

            Assert.Equal("\"Interactive\"", logged!.Properties["ExecutionSource"].ToString());
            Assert.Equal("\"ann@example.org\"", logged.Properties["UserName"].ToString());
            Assert.Equal("\"12\"", logged.Properties["ApiClient"].ToString());
            Assert.Equal(NorraRia.Datas.Common.Services.Interfaces.ExecutionSource.System, contexts.GetContext().Source);
        }

        private static DefaultHttpContext Request(string path, IPAddress address)
        {
            var context = new DefaultHttpContext();
            context.Request.Path = path;
            context.Connection.RemoteIpAddress = address;
            return context;
        }

        private sealed class PropertyFactory : Serilog.Core.ILogEventPropertyFactory
        {
            public LogEventProperty CreateProperty(string name, object? value, bool destructureObjects = false)
            {
                return new LogEventProperty(name, new ScalarValue(value));
            }
        }
    }
}
