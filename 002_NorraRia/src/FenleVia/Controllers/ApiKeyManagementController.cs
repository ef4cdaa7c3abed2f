/*
 * Exposes internal, Swagger-hidden endpoints under api/internal/km that list active client API
 * keys, rotate the key stored for an existing ServerId, and write an encrypted key into local
 * appsettings.json files. Each endpoint first runs an access check. That check requires a
 * whitelisted or loopback client IP, hashes the X-DataHub-API-Key header with SHA-256, validates
 * the hash through the repository and demands AccessLevel "Admin" on the owning record. Keys are
 * stored only as a Base64 SHA-256 hash plus a 12-character prefix, so the plaintext of a generated
 * key exists only in the generate response. The controller keeps no state between requests beyond
 * its injected services.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Text;
using NorraRia.Datas.Databases.DataHub.Interfaces;

namespace FenleVia.Controllers;

/// <summary>
/// Controller para gestão de API Keys
/// </summary>
[ApiController]
[Route("api/internal/km")]
[ApiExplorerSettings(IgnoreApi = true)] // Oculta do Swagger por segurança
public partial class ApiKeyManagementController : ControllerBase
{
    /// <summary>
    /// Repository shared by the endpoints and both access checks: it lists keys, looks them up by
    /// ServerId, validates hashed keys and stores regenerated hashes, prefixes and expiry dates.
    /// </summary>
    private readonly IDataHubApiKeyRepository _apiKeyRepository;
    /// <summary>
    /// Encrypts the plaintext key before UpdateMyKey writes it to disk.
    /// </summary>
    private readonly NorraRia.Datas.Common.Security.ApiKeyDecryptionService _apiKeyDecryptionService;
    /// <summary>
    /// Supplies the comma-separated IP whitelist, which is read again on every access check.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<ApiKeyManagementController> _logger;
    private readonly NorraRia.Datas.Configuration.Interfaces.ITVToolsConfiguration _tvToolsConfig;

    /// <summary>
    /// All dependencies come from dependency injection, and none are null-checked here.
    /// </summary>
    public ApiKeyManagementController(
        IDataHubApiKeyRepository apiKeyRepository,
        NorraRia.Datas.Common.Security.ApiKeyDecryptionService apiKeyDecryptionService,
        IConfiguration configuration,
        ILogger<ApiKeyManagementController> logger,
        NorraRia.Datas.Configuration.Interfaces.ITVToolsConfiguration tvToolsConfig)
    {
        _apiKeyRepository = apiKeyRepository;
        _apiKeyDecryptionService = apiKeyDecryptionService;
        _configuration = configuration;
        _logger = logger;
        _tvToolsConfig = tvToolsConfig;
    }

    /// <summary>
    /// Lista todas as API Keys de clientes (ServerIds ativos)
    /// </summary>
    [HttpGet("list-client-keys")]
    public async Task<IActionResult> GetClientKeys()
    {
        try
        {
            // Validar acesso
            var accessValid = await ValidateKeyManagementAccessAsync();
            // The access check runs before any repository read, so a rejected caller gets no data
            // about stored keys.
            if (!accessValid)
            {
                return Unauthorized(new { error = "Access denied" });
            }

            _logger.LogInformation("[ApiKeyMgmt] GetClientKeys - Listing all client keys");

            var clientKeys = await _apiKeyRepository.GetAllApiKeysAsync();

            // Inactive keys are filtered out here, not in the repository call, and only the stored
            // prefix is exposed, never a hash. DaysUntilExpiration casts TotalDays to int, which
            // truncates toward zero. For example, 2.9 days left gives 2, and an expiry 0.5 days
            // ago gives 0, so only keys expired by a full day or more show a negative number. The
            // value is null when no expiry is set.
            var result = clientKeys
                .Where(k => k.IsActive)
                .Select(k => new
                {
                    ServerId = k.ServerId,
                    ClientName = k.ClientName,
                    ApiKey = MaskApiKey(k.ApiKeyPrefix), // Mascarar por segurança
                    ExpiresAt = k.ExpiresAt,
                    DaysUntilExpiration = k.ExpiresAt.HasValue 
                        ? (int?)(k.ExpiresAt.Value - DateTime.UtcNow).TotalDays 
                        : null,
                    IsActive = k.IsActive,
                    LastUsedAt = k.LastUsedAt,
                    TotalRequests = k.TotalRequests
                })
                .ToList();

            return Ok(new { apiKeys = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ApiKeyMgmt] Error listing client keys");
            // Unlike the other endpoints, this one does not return the exception message; the
            // message goes only to the log.
            return StatusCode(500, new { error = "Internal server error" });
        }
    }

    /// <summary>
    /// Gera uma nova API Key para um ServerId específico
    /// </summary>
    [HttpPost("generate-client-key")]
    public async Task<IActionResult> GenerateClientKey([FromBody] GenerateKeyRequest request)
    {
        try
        {
            // Validar acesso
            var accessValid = await ValidateKeyManagementAccessAsync();
            if (!accessValid)
            {
                return Unauthorized(new { error = "Access denied" });
            }

            // Validar request
            if (string.IsNullOrWhiteSpace(request?.ServerId))
            {
                return BadRequest(new { error = "ServerId is required" });
            }

            _logger.LogInformation("[ApiKeyMgmt] GenerateClientKey - ServerId={ServerId}, ValidityDays={ValidityDays}",
                request.ServerId, request.ValidityDays);

            // Buscar API Key existente
            var existingKey = await _apiKeyRepository.GetApiKeyByServerIdAsync(request.ServerId);

            // Rotation only replaces an existing record; a ServerId with no record gets 404 and no
            // key is created.
            if (existingKey == null)
            {
                return NotFound(new { error = $"No API key found for ServerId: {request.ServerId}" });
            }

            // Guardar prefix da key antigo antes de regenerar
            string oldKeyPrefix = existingKey.ApiKeyPrefix;

            // Gerar nova API Key (44 caracteres, formato DATAHUB_xxxxxxx)
            var newApiKeyPlain = GenerateRandomApiKey();
            
            // Calcular hash SHA-256
            var hashedString = ComputeSha256Hash(newApiKeyPlain);
            
            // Calcular prefix (primeiros 12 caracteres)
            var keyPrefix = newApiKeyPlain.Length > 12 
                ? newApiKeyPlain.Substring(0, 12) 
                : newApiKeyPlain;

            // Calcular data de expiração
            var expiresAt = DateTime.UtcNow.AddDays(request.ValidityDays);

            // Atualizar na base de dados
            var updated = await _apiKeyRepository.RegenerateApiKeyAsync(request.ServerId, hashedString, keyPrefix);

            // The hash and prefix are written before the expiry. If the regenerate call reports
            // failure, the method returns 500 and no expiry is changed.
            if (!updated)
            {
                return StatusCode(500, new { error = "Failed to update API key in database" });
            }
            
            // Atualizar data de expiração
            await _apiKeyRepository.UpdateApiKeyExpirationAsync(request.ServerId, expiresAt);

            _logger.LogInformation("[ApiKeyMgmt] API key regenerated successfully for ServerId={ServerId}", 
                request.ServerId);

            // The plaintext key appears only in this response. The database keeps its hash and its
            // 12-character prefix, which is "DATAHUB_" plus the first four random characters.
            // oldKeyPrefix passes through MaskApiKey, which returns a value of 12 characters or
            // fewer unchanged. expiresAt is UtcNow plus ValidityDays, for example 90 days when the
            // body omits that field.
            return Ok(new
            {
                success = true,
                serverId = request.ServerId,
                clientName = existingKey.ClientName,
                apiKey = newApiKeyPlain,
                expiresAt = expiresAt,
                oldKeyPrefix = MaskApiKey(oldKeyPrefix),
                message = "API Key generated and saved to database. Old key deactivated immediately."
            });
        }
        catch (Exception ex)
        {
            // request?.ServerId keeps the log call from throwing when the body was null; this
            // error response includes ex.Message.
            _logger.LogError(ex, "[ApiKeyMgmt] Error generating client key for ServerId={ServerId}", 
                request?.ServerId);
            return StatusCode(500, new { 
                error = "Internal server error", 
                message = ex.Message 
            });
        }
    }

    /// <summary>
    /// Atualiza a API Key nos ficheiros appsettings.json locais
    /// </summary>
    [HttpPost("update-my-key")]
    public async Task<IActionResult> UpdateMyKey([FromBody] UpdateKeyRequest request)
    {
        try
        {
            // Validar acesso
            var accessValid = await ValidateUpdateMyKeyAccessAsync();
            if (!accessValid)
            {
                return Unauthorized(new { error = "Access denied" });
            }

            // A null body and a blank key both give 400, and the key is not checked against any
            // format before encryption.
            if (string.IsNullOrWhiteSpace(request?.NewApiKeyPlain))
            {
                return BadRequest(new { error = "NewApiKeyPlain is required" });
            }

            _logger.LogInformation("[ApiKeyMgmt] UpdateMyKey - Updating local appsettings.json files");

            // Encriptar a API Key
            var encryptedKey = _apiKeyDecryptionService.EncryptApiKey(request.NewApiKeyPlain);

            // filesUpdated counts the rewritten files. backupPaths holds display labels of those
            // files, not the paths of the backup copies created below.
            var filesUpdated = 0;
            var backupPaths = new List<string>();

            // Atualizar WebAPI appsettings.json
            var webApiPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // Before the rewrite, each file is copied to a sibling named with a UTC timestamp at
            // one-second resolution. Overwrite is true, so two calls within the same second
            // replace the same backup.
            if (System.IO.File.Exists(webApiPath))
            {
                var backup = $"{webApiPath}.backup.{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                System.IO.File.Copy(webApiPath, backup, true);
                _logger.LogInformation("[ApiKeyMgmt] Backup created: {BackupPath}", backup);

                var json = System.IO.File.ReadAllText(webApiPath);
                // The encrypted value, not the plaintext, is written under the colon-separated key
                // path DataHub:ApiKey.
                var updatedJson = UpdateJsonKey(json, "DataHub:ApiKey", encryptedKey);
                // The two files are processed one after the other with no rollback. If the second
                // file fails, the first stays rewritten and the catch returns 500.
                System.IO.File.WriteAllText(webApiPath, updatedJson);
                
                filesUpdated++;
                backupPaths.Add("FenleVia/appsettings.json");
                _logger.LogInformation("[ApiKeyMgmt] FenleVia/appsettings.json updated successfully");
            }
            else
            {
                _logger.LogWarning("[ApiKeyMgmt] FenleVia/appsettings.json not found at {Path}", webApiPath);
            }

            // Atualizar Blazor appsettings.json
            var solutionRoot = Directory.GetParent(AppContext.BaseDirectory)?.Parent?.FullName ?? "";
            // solutionRoot moves up from AppContext.BaseDirectory through GetParent and Parent. If
            // either step is null, solutionRoot is empty, and this Combine yields the relative
            // path TVToolsBlazor/appsettings.json, which is resolved against the process working
            // directory.
            var blazorPath = Path.Combine(solutionRoot, "TVToolsBlazor", "appsettings.json");
            
            if (System.IO.File.Exists(blazorPath))
            {
                var backup = $"{blazorPath}.backup.{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                System.IO.File.Copy(blazorPath, backup, true);
                _logger.LogInformation("[ApiKeyMgmt] Backup created: {BackupPath}", backup);

                var json = System.IO.File.ReadAllText(blazorPath);
                var updatedJson = UpdateJsonKey(json, "DataHub:ApiKey", encryptedKey);
                System.IO.File.WriteAllText(blazorPath, updatedJson);
                
                filesUpdated++;
                backupPaths.Add("TVToolsBlazor/appsettings.json");
                _logger.LogInformation("[ApiKeyMgmt] TVToolsBlazor/appsettings.json updated successfully");
            }
            else
            {
                _logger.LogWarning("[ApiKeyMgmt] TVToolsBlazor/appsettings.json not found at {Path}", blazorPath);
            }

            _logger.LogInformation("[ApiKeyMgmt] {FilesUpdated} appsettings.json files updated successfully", filesUpdated);

            // Success is reported even when filesUpdated is 0. requiresManualRestart is always
            // true, since nothing in this method restarts the app or reloads configuration.
            return Ok(new
            {
                success = true,
                message = $"API Key updated successfully in {filesUpdated} file(s): {string.Join(", ", backupPaths)}",
                filesUpdated = filesUpdated,
                backupPaths = backupPaths,
                appRestarted = false,
                requiresManualRestart = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ApiKeyMgmt] Error updating local API key");
            return StatusCode(500, new { 
                error = "Internal server error", 
                message = ex.Message 
            });
        }
    }

    // === Helper Methods ===

    private async Task<bool> ValidateKeyManagementAccessAsync()
    {
        // Validar IP
        var clientIp = GetClientIpAddress();
        // A missing setting becomes an empty string, which leaves only the loopback literals
        // accepted.
        var allowedIps = _configuration.GetValue<string>("DiagnosticFeatures:LegacyExplorer:AllowedIPs", "");
        // Entries are trimmed and compared with the client IP by exact string equality, so a range
        // or CIDR entry in the setting never matches.
        var allowedIpList = allowedIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                      .Select(ip => ip.Trim())
                                      .Where(ip => !string.IsNullOrWhiteSpace(ip))
                                      .ToList();

        var isIpAllowed = allowedIpList.Contains(clientIp) || clientIp == "::1" || clientIp == "127.0.0.1";
        
        if (!isIpAllowed)
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - IP not whitelisted: {ClientIp}", clientIp);
            return false;
        }

        // Validar API Key no header
        if (!Request.Headers.TryGetValue("X-DataHub-API-Key", out var providedApiKey))
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - Missing X-DataHub-API-Key header");
            return false;
        }

        // Hash da API Key fornecida
        var hashedKey = ComputeSha256Hash(providedApiKey!);

        // Validar no repository
        var (isValid, serverId, expiresAt) = await _apiKeyRepository.ValidateApiKeyWithExpirationAsync(hashedKey);

        // The header is hashed with the same method GenerateClientKey uses for new keys, so only
        // hashes are compared. The repository decides both validity and expiry.
        if (!isValid)
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - Invalid or expired X-DataHub-API-Key");
            return false;
        }

        // Validar se a key é de nível Admin
        var apiKeyInfo = await _apiKeyRepository.GetApiKeyByServerIdAsync(serverId!);
        // A second lookup, by the ServerId returned from validation, fetches AccessLevel. The
        // comparison is ordinal and case-sensitive, so only exactly "Admin" passes.
        if (apiKeyInfo == null || apiKeyInfo.AccessLevel != "Admin")
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - AccessLevel must be Admin. ServerId={ServerId}, AccessLevel={AccessLevel}", 
                serverId, apiKeyInfo?.AccessLevel ?? "null");
            return false;
        }

        _logger.LogInformation("[ApiKeyMgmt] Valid Admin API Key from ServerId={ServerId}", serverId);
        return true;
    }

    /// <summary>
    /// Valida acesso específico para o endpoint update-my-key
    /// Usa lógica idêntica ao ValidateKeyManagementAccessAsync
    /// </summary>
    private async Task<bool> ValidateUpdateMyKeyAccessAsync()
    {
        // Validar IP Whitelist
        var clientIp = GetClientIpAddress();
        var allowedIps = _configuration.GetValue<string>("DiagnosticFeatures:LegacyExplorer:AllowedIPs", "");
        var allowedIpList = allowedIps.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ip => ip.Trim())
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .ToList();

        var isIpAllowed = allowedIpList.Contains(clientIp) || clientIp == "::1" || clientIp == "127.0.0.1";

        if (!isIpAllowed)
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - IP not whitelisted: {ClientIp}", clientIp);
            return false;
        }

        // Validar API Key no header
        if (!Request.Headers.TryGetValue("X-DataHub-API-Key", out var providedApiKey))
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - Missing X-DataHub-API-Key header");
            return false;
        }

        // Hash da API Key fornecida
        var hashedKey = ComputeSha256Hash(providedApiKey!);

        // Validar no repository
        var (isValid, serverId, expiresAt) = await _apiKeyRepository.ValidateApiKeyWithExpirationAsync(hashedKey);

        if (!isValid)
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - Invalid or expired X-DataHub-API-Key");
            return false;
        }

        // Validar se a key é de nível Admin
        var apiKeyInfo = await _apiKeyRepository.GetApiKeyByServerIdAsync(serverId!);
        if (apiKeyInfo == null || apiKeyInfo.AccessLevel != "Admin")
        {
            _logger.LogWarning("[ApiKeyMgmt] Access denied - AccessLevel must be Admin. ServerId={ServerId}, AccessLevel={AccessLevel}",
                serverId, apiKeyInfo?.AccessLevel ?? "null");
            return false;
        }

        // This method differs from ValidateKeyManagementAccessAsync only in this log message, so
        // any change to the access rules has to be made in both.
        _logger.LogInformation("[ApiKeyMgmt] Valid Admin API Key for update-my-key from ServerId={ServerId}", serverId);
        return true;
    }

    /// <summary>
    /// The 32 cryptographically random bytes encode to 44 Base64 characters ending in one "=".
    /// Removing "+", "/" and "=" leaves at most 43 characters, of which up to 36 are kept, giving
    /// "DATAHUB_" (8) plus 36, or 44 characters. If more than seven "+" or "/" occur, fewer than 36
    /// remain and the key is shorter than 44.
    /// </summary>
    private string GenerateRandomApiKey()
    {
        // Gerar 32 bytes aleatórios
        var randomBytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomBytes);
        }

        // Converter para Base64 e remover caracteres especiais
        var base64 = Convert.ToBase64String(randomBytes)
                            .Replace("+", "")
                            .Replace("/", "")
                            .Replace("=", "");

        // Formato: DATAHUB_xxxxxxxxx (44 caracteres total)
        return $"DATAHUB_{base64.Substring(0, Math.Min(36, base64.Length))}";
    }

    /// <summary>
    /// UTF-8 bytes go in and a 32-byte digest comes out, Base64-encoded to 44 characters. Key
    /// generation and both access checks use this method, so changing the encoding or output format
    /// would stop every stored hash from matching.
    /// </summary>
    private string ComputeSha256Hash(string input)
    {
        using (var sha256 = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hashBytes);
        }
    }

    /// <summary>
    /// Blank input gives "***", and input of 12 characters or fewer is returned whole. Longer input
    /// keeps its first 12 characters and appends "***", so a 20-character value becomes 15
    /// characters.
    /// </summary>
    private string MaskApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return "***";

        if (apiKey.Length <= 12)
            return apiKey;

        // Mostrar primeiros 12 caracteres (prefixo padrão do DATAHUB_)
        return apiKey.Substring(0, 12) + "***";
    }

    private string GetClientIpAddress()
    {
        var remoteIp = HttpContext.Connection.RemoteIpAddress;
        // Forwarding headers are trusted only from this machine's proxy, or a connection without IP address.
        if (remoteIp == null || System.Net.IPAddress.IsLoopback(remoteIp))
        {
            var forwardedFor = Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(forwardedFor))
            {
                var ips = forwardedFor.Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (ips.Length > 0)
                    return ips[ips.Length - 1].Trim();
            }

            // X-Real-IP is consulted only when X-Forwarded-For is absent or blank.
            var realIp = Request.Headers["X-Real-IP"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(realIp))
                return realIp.Trim();
        }

        // Without a usable header, the connection address is returned, or "unknown" when the
        // connection has none.
        return remoteIp?.ToString() ?? "unknown";
    }
}

// DTOs
public class GenerateKeyRequest
{
    /// <summary>
    /// GenerateClientKey requires this field; a missing or blank value gives 400.
    /// </summary>
    public string ServerId { get; set; } = null!;
    /// <summary>
    /// The value is not range-checked. 0 sets the expiry to the moment of generation, and a
    /// negative value sets it in the past.
    /// </summary>
    public int ValidityDays { get; set; } = 90;
}

public class UpdateKeyRequest
{
    /// <summary>
    /// UpdateMyKey encrypts this plaintext key before writing it; the controller neither logs nor
    /// writes the plaintext itself.
    /// </summary>
    public string NewApiKeyPlain { get; set; } = null!;
}
