/*
 * Authenticates requests that carry an X-API-Key header by looking the key up through the user
 * repository and building a claims principal for this scheme. Missing, empty or skipped headers
 * return NoResult, which lets other schemes decide. A key with no matching user returns Fail. On
 * success the user object is also put in the request items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;
using NorraRia.Datas.Databases.Users.Interfaces;

namespace NorraRia.Datas.Common.Middleware.Authentication;

public class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private const string ApiKeyHeaderName = "X-API-Key";
    private readonly ITVTUserRepository _userService;
    private readonly ILogger<ApiKeyAuthenticationHandler> _logger;

    public ApiKeyAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ITVTUserRepository userService)
        : base(options, logger, encoder)
    {
         this._userService = userService;
        _logger = logger.CreateLogger<ApiKeyAuthenticationHandler>();
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Requests carrying the DataHub header are skipped even when X-API-Key is also present, so
        // this scheme neither succeeds nor fails for them.
        if (Request.Headers.ContainsKey("X-DataHub-API-Key"))
        {
            return AuthenticateResult.NoResult();
        }

        if (!Request.Headers.TryGetValue(ApiKeyHeaderName, out var apiKey))
        {
            return AuthenticateResult.NoResult();
        }
        _logger.LogInformation("ApiKeyAuthenticationHandler:P1");
        // Only the first value of a repeated header is used.
        var apiKeyValue = apiKey.FirstOrDefault();

        // An empty value is treated like an absent header (NoResult), so requests without a key
        // are not rejected here.
        if (string.IsNullOrEmpty(apiKeyValue))
        {
            return AuthenticateResult.NoResult();
        }

        try
        {
            _logger.LogInformation("ApiKeyAuthenticationHandler:P2");

            var user = await _userService.GetUserAsync(apiKeyValue, 4);
            
            if (user is null)
            {
                _logger.LogInformation("ApiKeyAuthenticationHandler:P3 no user");
                // Fail is returned only when a non-empty key matches no user.
                return AuthenticateResult.Fail("Invalid API key");
            }
            
            user.putArgument();

            // Every key-authenticated user gets the same AIAccess claim. NameIdentifier comes from
            // Compteur and Name from email.
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, user.Compteur.ToString()),
                new Claim(ClaimTypes.Name, user.email),
                new Claim("AIAccess", "true"),
            };

            _logger.LogInformation("ApiKeyAuthenticationHandler: Scheme.Name=" + Scheme.Name);

            var identity = new ClaimsIdentity(claims, "ApiKey");
            var principal = new ClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(principal, Scheme.Name);

            // Later code in the same request can read the user from here without a second lookup.
            Context.Items["TVTUser"] = user;
            _logger.LogInformation("ApiKeyAuthenticationHandler:P4 all is oK for now");
            return AuthenticateResult.Success(ticket);
        }
        catch (Exception ex)
        {
            // Any exception from the lookup or from building claims becomes a generic Fail. The
            // detail is only logged.
            _logger.LogError(ex, "Error authenticating API key");
            return AuthenticateResult.Fail("Authentication failed");
        }
    }
}
