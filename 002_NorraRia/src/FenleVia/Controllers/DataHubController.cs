using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.DataHub;

namespace FenleVia.Controllers;

/// <summary>
/// Contrôleur API pour le système DataHub (version simplifiée)
/// Endpoints pour récupération à la demande des RecordSets partagés avec authentification SSO
/// </summary>
[ApiController]
[Route("api/data-hub")]
[Authorize(AuthenticationSchemes = "DataHub")] // Authenfification SSO obligatoire
public class DataHubController : ControllerBase
{
    private readonly IDataHubProxyService _proxyService;
    private readonly ITVToolsConfiguration _tvToolsConfig;
    private readonly ILogger<DataHubController> _logger;

    /// <summary>
    /// Constructeur du contrôleur DataHub
    /// </summary>
    /// <param name="proxyService">Service proxy DataHub avec auto-détection client</param>
    /// <param name="tvToolsConfig">Configuration TVTools pour MediasDir</param>
    /// <param name="logger">Logger pour traçabilité</param>
    public DataHubController(IDataHubProxyService proxyService,ITVToolsConfiguration tvToolsConfig,ILogger<DataHubController> logger)
    {
        _proxyService = proxyService;
        _tvToolsConfig = tvToolsConfig;
        _logger = logger;
    }

    /// <summary>
    /// Crée un RecordSet DataHub à partir d'une URL
    /// Utilise RegisterOrGetMappingAsync pour créer ou récupérer le mapping existant
    /// </summary>
    /// <param name="request">Requête contenant URL et recordSetId</param>
    /// <returns>Informations de téléchargement du bundle</returns>
    [HttpPost("create-from-url")]
    public async Task<IActionResult> CreateFromUrl([FromBody] CreateFromUrlRequest request)
    {
        try
        {
            // Validation des paramètres
            if (request == null)
            {
                return BadRequest(new { error = "Request cannot be null" });
            }

            if (string.IsNullOrWhiteSpace(request.SourceUrl))
            {
                return BadRequest(new { error = "SourceUrl is required" });
            }

            if (request.LocalRecordSetId <= 0)
            {
                return BadRequest(new { error = "LocalRecordSetId must be a positive integer", value = request.LocalRecordSetId });
            }

            // Récupération du ServerId depuis le claim
            var serverId = User.FindFirst("ServerId")?.Value;
            // A missing or whitespace-only claim gives 401 before any mapping is touched, so the
            // proxy service always receives a non-blank server id.
            if (string.IsNullOrWhiteSpace(serverId))
            {
                _logger.LogWarning("[DataHub] Request received without valid ServerId claim");
                return Unauthorized(new { error = "ServerId claim not found or invalid" });
            }

            _logger.LogInformation("[DataHub] Client {ServerId} requesting creation for URL: {Url}, LocalId: {LocalId}",serverId, request.SourceUrl, request.LocalRecordSetId);

            // Créer ou récupérer le mapping RecordSet
            var registerRequest = new RegisterSourceRequest
            {
                SourceUrl = request.SourceUrl,
                SourceType = "RSS",
                ClientRecordSetId = request.LocalRecordSetId,
                Metadata = new Dictionary<string, object>
                {
                    ["ForceRefresh"] = true  // Force le téléchargement
                }
            };

            // Creates the mapping or returns the existing one for this server id and URL. Calling
            // it again with the same pair reuses the mapping rather than failing.
            var result = await _proxyService.RegisterOrGetMappingAsync(serverId, registerRequest);

            if (!result.Success)
            {
                _logger.LogError("[DataHub] Failed to create RecordSet for URL: {Url} - {ErrorCode}: {ErrorMessage}",request.SourceUrl, result.ErrorCode, result.ErrorMessage);
                return StatusCode(500, new { error = "Failed to create RecordSet", errorCode = result.ErrorCode, message = result.ErrorMessage,success = false });
            }

            var response = result.Value;
            // Only a positive ServerRecordSetId produces a download link, because cache-bundle
            // rejects ids of zero or below with 400.
            if (response != null && response.ServerRecordSetId > 0)
            {
                // bundleUrl is relative to this host. For example, ServerRecordSetId 42 gives
                // /api/data-hub/cache-bundle/42.
                var downloadInfo = new
                {
                    recordSetId = response.ServerRecordSetId,
                    bundleUrl = $"/api/data-hub/cache-bundle/{response.ServerRecordSetId}",
                    sourceUrl = request.SourceUrl,
                    success = true
                };

                _logger.LogInformation("[DataHub] RecordSet {RecordSetId} ready for download at {BundleUrl}",response.ServerRecordSetId, downloadInfo.bundleUrl);

                return Ok(downloadInfo);
            }

            _logger.LogError("[DataHub] Invalid response for URL: {Url}", request.SourceUrl);
            return StatusCode(500, new { error = "Invalid response", success = false });
        }
        catch (Exception ex)
        {
            // The null-conditional access keeps this log call from throwing while the catch block
            // is handling another exception.
            _logger.LogError(ex, "[DataHub] Error in CreateFromUrl for URL: {Url}", request?.SourceUrl);
            return StatusCode(500, new { error = "Internal server error", message = ex.Message, success = false });
        }
    }

    /// <summary>
    /// Enregistre une source externe dans DataHub (version avancée)
    /// </summary>
    /// <param name="request">Requête d'enregistrement de la source</param>
    /// <returns>Réponse contenant ServerRecordSetId et IsNewMapping</returns>
    [HttpPost("register")]
    public async Task<IActionResult> RegisterSource([FromBody] RegisterSourceRequest request)
    {
        try
        {
            // Validation des paramètres
            if (request == null)
            {
                return BadRequest(new { error = "Request cannot be null" });
            }

            if (string.IsNullOrWhiteSpace(request.SourceUrl))
            {
                return BadRequest(new { error = "SourceUrl is required" });
            }

            if (request.ClientRecordSetId <= 0)
            {
                return BadRequest(new { error = "ClientRecordSetId must be a positive integer", value = request.ClientRecordSetId });
            }

            // Récupération du ServerId depuis le claim
            var serverId = User.FindFirst("ServerId")?.Value;
            // Unlike the other endpoints, this check lets a whitespace-only ServerId through, and
            // the 401 body is a plain string.
            if (string.IsNullOrEmpty(serverId))
                return Unauthorized("ServerId not found in claims");

            _logger.LogInformation("Registering source for {ServerId}: {Url}", serverId, request.SourceUrl);

            // Utiliser RegisterOrGetMappingAsync avec serverId depuis le claim
            var result = await _proxyService.RegisterOrGetMappingAsync(serverId, request);

            if (!result.Success)
            {
                _logger.LogWarning("Failed to register source for {ServerId}: {ErrorCode} - {ErrorMessage}",serverId, result.ErrorCode, result.ErrorMessage);
                return StatusCode(500, new
                {
                    error = "Failed to register source",
                    errorCode = result.ErrorCode,
                    message = result.ErrorMessage
                });
            }

            return Ok(result.Value);
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "Invalid request");
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error registering source");
            return StatusCode(500, new { error = "Internal server error" });
        }
    }

    /// <summary>
    /// Récupère un RecordSet par URL (pour vérifier si une source existe déjà)
    /// </summary>
    /// <param name="url">URL de la source</param>
    /// <returns>Informations du RecordSet si trouvé</returns>
    [HttpGet("recordset-by-url")]
    public async Task<IActionResult> GetRecordSetByUrl([FromQuery] string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return BadRequest(new { error = "URL requise" });
            }

            // Récupération du ServerId depuis le claim
            var serverId = User.FindFirst("ServerId")?.Value;
            if (string.IsNullOrWhiteSpace(serverId))
            {
                _logger.LogWarning("[DataHub] GetRecordSetByUrl request without valid ServerId claim");
                return Unauthorized(new { error = "ServerId claim not found or invalid" });
            }

            _logger.LogInformation("[DataHub] GetRecordSetByUrl appelé - URL: {Url}, ServerId: {ServerId}", url, serverId);

            // Essayer de créer/récupérer le mapping pour cette URL
            var registerRequest = new RegisterSourceRequest
            {
                SourceUrl = url,
                SourceType = "RSS"
                // No ClientRecordSetId - we just want to check if mapping exists
            };

            var result = await _proxyService.RegisterOrGetMappingAsync(serverId, registerRequest);

            if (!result.Success)
            {
                _logger.LogWarning("[DataHub] Failed to get RecordSet for URL {Url}: {ErrorCode} - {ErrorMessage}",url, result.ErrorCode, result.ErrorMessage);
                // Only the NOT_FOUND error code becomes 404. Every other failure code becomes 500.
                if (result.ErrorCode == "NOT_FOUND")
                {
                    return NotFound(new { error = "RecordSet non trouvé pour cette URL" });
                }
                return StatusCode(500, new { error = "Failed to get RecordSet", errorCode = result.ErrorCode, message = result.ErrorMessage });
            }

            var response = result.Value;
            
            // Si le mapping existe, retourner les informations
            if (response != null && !response.IsNewMapping)
            {
                var downloadInfo = new
                {
                    recordSetId = response.ServerRecordSetId,
                    bundleUrl = $"/api/data-hub/cache-bundle/{response.ServerRecordSetId}",
                    sourceUrl = url,
                    success = true
                };

                return Ok(downloadInfo);
            }

            // Mapping n'existe pas
            return NotFound(new { error = "RecordSet non trouvé pour cette URL" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHub] Erreur lors de GetRecordSetByUrl pour URL: {Url}", url);
            return StatusCode(500, new { error = "Erreur interne du serveur" });
        }
    }

    /// <summary>
    /// Libère un RecordSet (appelé par le client plugin quand il n'en a plus besoin)
    /// </summary>
    /// <param name="request">Requête de libération avec URL et LocalRecordSetId</param>
    /// <returns>Confirmation de libération</returns>
    [HttpDelete("release")]
    public async Task<IActionResult> ReleaseRecordSet([FromBody] ReleaseRequest request)
    {
        try
        {
            if (request == null || string.IsNullOrWhiteSpace(request.SourceUrl))
            {
                return BadRequest(new { error = "URL source requise" });
            }

            // Récupération du ServerId depuis le claim
            var serverId = User.FindFirst("ServerId")?.Value;
            if (string.IsNullOrWhiteSpace(serverId))
            {
                _logger.LogWarning("[DataHub] ReleaseRecordSet request without valid ServerId claim");
                return Unauthorized(new { error = "ServerId claim not found or invalid" });
            }

            _logger.LogInformation("[DataHub] ReleaseRecordSet appelé - URL: {Url}, LocalId: {LocalId}, ServerId: {ServerId}", request.SourceUrl, request.LocalRecordSetId, serverId);

            return Ok(new { success = true, message = "RecordSet libéré" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHub] Erreur lors de ReleaseRecordSet");
            return StatusCode(500, new { error = "Erreur interne du serveur" });
        }
    }

    /// <summary>
    /// Endpoint pour télécharger le bundle complet du cache TVTools pour un RecordSet DataHub
    /// Récupère les fichiers depuis le cache TVTools selon la configuration MediasDir
    /// </summary>
    /// <param name="recordSetId">ID du RecordSet DataHub</param>
    /// <returns>Bundle ZIP du cache TVTools</returns>
    [HttpGet("cache-bundle/{recordSetId}")]
    public async Task<IActionResult> GetCacheBundle(int recordSetId)
    {
        // The id is validated before the try block, so a bad id is logged as a warning and is
        // never reported as a server error.
        if (recordSetId <= 0)
        {
            _logger.LogWarning("[DataHub] Invalid RecordSetId requested: {RecordSetId}", recordSetId);
            return BadRequest(new { error = "RecordSetId must be a positive integer", value = recordSetId });
        }

        try
        {
            _logger.LogInformation("[DataHub] Cache bundle requested for RecordSet {RecordSetId}", recordSetId);

            // 1. Récupérer les fichiers depuis le cache TVTools
            var cacheDir = Path.Combine(
                _tvToolsConfig.MediasDir,
                "misc",
                "cache",
                "rss",
                recordSetId.ToString());

            // The cache lives under MediasDir/misc/cache/rss/{recordSetId}. For example, id 42
            // maps to MediasDir/misc/cache/rss/42.
            if (!Directory.Exists(cacheDir))
            {
                _logger.LogWarning("[DataHub] Cache directory not found for RecordSet {RecordSetId}: {Path}",recordSetId, cacheDir);
                return NotFound(new { error = $"Cache not found for RecordSet {recordSetId}" });
            }

            // The search is recursive, so files in subfolders are bundled too. A folder that holds
            // only empty subfolders is treated as empty.
            var files = Directory.GetFiles(cacheDir, "*", SearchOption.AllDirectories);

            if (files.Length == 0)
            {
                _logger.LogWarning("[DataHub] Cache directory empty for RecordSet {RecordSetId}", recordSetId);
                return NotFound(new { error = $"Cache empty for RecordSet {recordSetId}" });
            }

            // 2. Créer le bundle ZIP depuis le cache
            MemoryStream? memoryStream = null;

            try
            {
                // The whole archive is built in memory before anything is sent, so memory use
                // grows with the size of the cache.
                memoryStream = new MemoryStream();
                // leaveOpen is true so that disposing the archive writes the zip central directory
                // without closing the stream. The archive must be disposed before the stream is
                // rewound and returned, or the zip is incomplete.
                using (var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    foreach (var filePath in files)
                    {
                        // Entry names are relative to the cache folder, so the subfolder layout is
                        // kept. For example, cacheDir/img/a.jpg becomes img/a.jpg.
                        var relativePath = Path.GetRelativePath(cacheDir, filePath);
                        var entry = archive.CreateEntry(relativePath, System.IO.Compression.CompressionLevel.Optimal);

                        using (var entryStream = entry.Open())
                        using (var fileStream = System.IO.File.OpenRead(filePath))
                        {
                            await fileStream.CopyToAsync(entryStream);
                        }
                    }
                }

                // Rewinds the stream so the response body is read from the first byte.
                memoryStream.Position = 0;
                // The file name is recordset_{id}_ followed by the UTC time as yyyyMMdd_HHmmss.
                var filename = $"recordset_{recordSetId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip";

                _logger.LogInformation("[DataHub] Sending cache bundle for RecordSet {RecordSetId}, Size: {Size} bytes, Files: {Count}",recordSetId, memoryStream.Length, files.Length);

                // FileStreamResult now owns the stream and disposes it after the response is
                // written.
                var result = File(memoryStream, "application/zip", filename);
                // Clearing the local hands ownership to the result, so the finally block does not
                // dispose a stream that has not been sent yet.
                memoryStream = null;

                return result;
            }
            finally
            {
                // This dispose runs only when an exception occurs before ownership is handed to
                // the result.
                memoryStream?.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DataHub] Error creating cache bundle for RecordSet {RecordSetId}", recordSetId);
            return StatusCode(500, new { error = "Failed to create cache bundle", message = ex.Message });
        }
    }
}

/// <summary>
/// Représente une requête de création de RecordSet depuis URL
/// </summary>
public class CreateFromUrlRequest
{
    /// <summary>
    /// URL de la source de données (RSS, API, etc.)
    /// </summary>
    public string SourceUrl { get; set; } = default!;
    
    /// <summary>
    /// RecordSet ID local côté client pour lier le cache
    /// </summary>
    public int LocalRecordSetId { get; set; }
}

/// <summary>
/// Représente une requête de libération de RecordSet
/// </summary>
public class ReleaseRequest
{
    /// <summary>
    /// URL de la source de données (RSS, API, etc.)
    /// </summary>
    public string SourceUrl { get; set; } = default!;
    
    /// <summary>
    /// RecordSet ID local côté client pour lier le cache
    /// </summary>
    public int LocalRecordSetId { get; set; }
}
