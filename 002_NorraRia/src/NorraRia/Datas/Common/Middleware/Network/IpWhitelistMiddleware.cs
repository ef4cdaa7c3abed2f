/*
 * Runs as request middleware and is checked on every request. Configuration is read on each call,
 * so changes to the setting or the list take effect without rebuilding the middleware.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Middleware.Network
{
    /// <summary>
    /// With Swagger:RequireIpWhitelist set, answers 403 to a Swagger request whose client address is
    /// not in Swagger:AllowedIPs (a comma-separated list). Other requests pass.
    /// </summary>
    public class IpWhitelistMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _configuration;
        private readonly ILogger<IpWhitelistMiddleware> _logger;

        public IpWhitelistMiddleware(RequestDelegate next, IConfiguration configuration, ILogger<IpWhitelistMiddleware> logger)
        {
            _next = next;
            _configuration = configuration;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches "/swagger" and anything below it, ignoring case, but not
            // "/swaggerx". A missing setting reads as false, which lets every request through.
            if (context.Request.Path.StartsWithSegments("/swagger")
                && _configuration.GetValue<bool>("Swagger:RequireIpWhitelist", false))
            {
                var address = context.Connection.RemoteIpAddress;
                if (address != null && address.IsIPv4MappedToIPv6)
                    address = address.MapToIPv4();
                var clientIp = address?.ToString() ?? "";
                // Matching is exact text comparison with no ranges. An empty or missing list
                // therefore denies every Swagger request.
                var allowedIps = _configuration.GetValue<string>("Swagger:AllowedIPs", "")!
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(ip => ip.Trim());

                if (!allowedIps.Contains(clientIp))
                {
                    _logger.LogWarning("[Swagger] Access denied - IP not whitelisted: {ClientIp}", clientIp);
                    // Returning without calling _next stops the pipeline here, and the 403 goes
                    // out with no body.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
            }

            await _next(context);
        }
    }
}
