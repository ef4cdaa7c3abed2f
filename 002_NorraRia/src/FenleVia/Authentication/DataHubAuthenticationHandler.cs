using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Databases.DataHub.Interfaces;

namespace FenleVia.Authentication;

public class DataHubAuthenticationOptions : AuthenticationSchemeOptions
{
    public bool EnableDebugLogging { get; set; }

    /// <summary>
    /// How long a valid key is trusted without asking the database again; 0 asks every time.
    /// </summary>
    public int CacheValidationSeconds { get; set; } = 60;
}

/// <summary>
/// Server-to-server scheme: the X-DataHub-API-Key header is looked up in DataHubApiKeys by the
/// Base64 of its SHA-256, and must be active and unexpired. The caller gets the claims ServerId and
/// AccessLevel. A request without the header is left to the other schemes.
/// </summary>
public class DataHubAuthenticationHandler : AuthenticationHandler<DataHubAuthenticationOptions>
{
    public const string ApiKeyHeaderName = "X-DataHub-API-Key";
    public const string ServerIdClaim = "ServerId";
    public const string AccessLevelClaim = "AccessLevel";

    // Valid keys by hash: ServerId, access level and the time until which they are trusted.
    private static readonly ConcurrentDictionary<string, (string ServerId, string AccessLevel, DateTime Until)> ValidatedKeys = new();

    private readonly IDataHubApiKeyRepository _apiKeyRepository;

    public DataHubAuthenticationHandler(
        IOptionsMonitor<DataHubAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IDataHubApiKeyRepository apiKeyRepository)
        : base(options, logger, encoder)
    {
        _apiKeyRepository = apiKeyRepository;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? apiKey = Request.Headers[ApiKeyHeaderName].FirstOrDefault();
        if (string.IsNullOrEmpty(apiKey))
            return AuthenticateResult.NoResult();

        string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));
        if (!ValidatedKeys.TryGetValue(hash, out var entry) || entry.Until <= DateTime.UtcNow)
        {
            var (isValid, serverId, _) = await _apiKeyRepository.ValidateApiKeyWithExpirationAsync(hash);
            if (!isValid || serverId == null)
            {
                ValidatedKeys.TryRemove(hash, out _);
                Logger.LogWarning("[DataHubAuth] Invalid or expired DataHub API key (ServerId={ServerId})", serverId ?? "unknown");
                return AuthenticateResult.Fail("Invalid or expired DataHub API key");
            }

            var keyInfo = await _apiKeyRepository.GetApiKeyByServerIdAsync(serverId);
            entry = (serverId, keyInfo?.AccessLevel ?? "", DateTime.UtcNow.AddSeconds(Options.CacheValidationSeconds));
            if (Options.CacheValidationSeconds > 0)
                ValidatedKeys[hash] = entry;
        }

        if (Options.EnableDebugLogging)
            Logger.LogInformation("[DataHubAuth] ServerId={ServerId} authenticated, AccessLevel={AccessLevel}", entry.ServerId, entry.AccessLevel);

        var claims = new[]
        {
            new Claim(ServerIdClaim, entry.ServerId),
            new Claim(ClaimTypes.Name, entry.ServerId),
            new Claim(AccessLevelClaim, entry.AccessLevel)
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}
