using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Models.DataHub;

namespace FenleVia.Controllers;

/// <summary>
/// Contrôleur API pour les opérations de synchronisation DataHub
/// </summary>
[ApiController]
[Route("api/data-hub/sync")]
[Authorize(AuthenticationSchemes = "DataHub")] // Authenfification SSO obligatoire
public class DataHubSyncController : ControllerBase
{
    private readonly IDataHubSyncService _syncService;
    private readonly IDataHubRepository _repository;
    private readonly ITVToolsConfiguration _tvToolsConfig;
    private readonly ILogger<DataHubSyncController> _logger;

    public DataHubSyncController(
        IDataHubSyncService syncService,
        IDataHubRepository repository,
        ITVToolsConfiguration tvToolsConfig,
        ILogger<DataHubSyncController> logger)
    {
        _syncService = syncService;
        _repository = repository;
        _tvToolsConfig = tvToolsConfig;
        _logger = logger;
    }

    /// <summary>
    /// Récupère le statut global de la synchronisation
    /// </summary>
    /// <returns>Statut de synchronisation</returns>
    [HttpGet("status")]
    public async Task<IActionResult> GetSyncStatus()
    {
        try
        {
            var status = await _syncService.GetSyncStatusAsync();
            return Ok(status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting sync status");
            return StatusCode(500, new { error = "Error retrieving sync status" });
        }
    }

    /// <summary>
    /// Démarre une synchronisation manuelle de tous les mappings
    /// </summary>
    /// <returns>Nombre de mappings synchronisés</returns>
    [HttpPost("all")]
    public async Task<IActionResult> SyncAllMappings(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Manual sync all triggered via API");
            
            // SYNC BLOQUANTE - Attendre la fin de la synchronisation
            var syncedCount = await _syncService.SynchronizeAllMappingsAsync(cancellationToken);
            
            // The body is the bare count of mappings synchronized, not wrapped in an object.
            return Ok(syncedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error synchronizing all mappings");
            return StatusCode(500, new { error = "Error during synchronization" });
        }
    }

    /// <summary>
    /// Démarre une synchronisation manuelle d'un mapping spécifique
    /// </summary>
    /// <param name="id">ID du mapping</param>
    /// <param name="force">Force la synchronisation même si les checksums sont identiques</param>
    /// <returns>Résultat de la synchronisation</returns>
    [HttpPost("mapping/{id}")]
    public async Task<IActionResult> SyncMapping(
        int id, 
        [FromQuery] bool force = false, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Manual sync triggered for mapping {MappingId}, force={Force}", id, force);
            
            // When force is true the sync runs even if checksums match. A false result is reported
            // as 400, while exceptions become 500.
            var result = await _syncService.SynchronizeMappingAsync(id, force, cancellationToken);
            
            if (result)
            {
                return Ok(new { success = true, message = "Synchronization completed" });
            }
            else
            {
                return BadRequest(new { success = false, message = "Synchronization failed" });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error synchronizing mapping {MappingId}", id);
            return StatusCode(500, new { error = $"Error synchronizing mapping {id}" });
        }
    }

    /// <summary>
    /// Nettoie les mappings inactifs
    /// </summary>
    /// <param name="days">Jours d'inactivité avant suppression</param>
    /// <returns>Nombre de mappings supprimés</returns>
    [HttpPost("cleanup")]
    public async Task<IActionResult> CleanupInactiveMappings([FromQuery] int days = 30)
    {
        try
        {
            _logger.LogInformation("Manual cleanup triggered for mappings inactive > {Days} days", days);
            
            // days is passed through without a range check, so zero or a negative value reaches
            // the service as is.
            var result = await _syncService.CleanupInactiveMappingsAsync(days);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cleanup");
            return StatusCode(500, new { error = "Error during cleanup" });
        }
    }

    /// <summary>
    /// Récupère l'historique des synchronisations récentes
    /// </summary>
    /// <param name="limit">Nombre maximum d'entrées</param>
    /// <returns>Liste des synchronisations récentes</returns>
    [HttpGet("history")]
    public async Task<IActionResult> GetSyncHistory([FromQuery] int limit = 10)
    {
        try
        {
            // limit is passed through unchecked and defaults to 10 when the query parameter is
            // missing.
            var history = await _repository.GetRecentActivityAsync(limit);
            return Ok(history);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting sync history");
            return StatusCode(500, new { error = "Error retrieving sync history" });
        }
    }

    /// <summary>
    /// Endpoint de debug pour vérifier l'état des mappings
    /// </summary>
    /// <param name="id">ID du mapping</param>
    /// <returns>Informations de debug du mapping</returns>
    [HttpGet("mapping/{id}/debug")]
    public async Task<IActionResult> GetMappingDebugInfo(int id)
    {
        try
        {
            var mapping = await _repository.GetMappingAsync(id);
            if (mapping == null)
            {
                return NotFound(new { error = $"Mapping {id} not found" });
            }

            // Subscriptions are looked up by the mapping's ClientServerId, so this lists every
            // active subscription of that client, not only this mapping's.
            var subscriptions = await _repository.GetActiveSubscriptionsAsync(mapping.ClientServerId);
            // The five most recent activity entries are global and are not filtered to this
            // mapping.
            var recentActivity = await _repository.GetRecentActivityAsync(5);

            return Ok(new
            {
                mapping = mapping,
                activeSubscriptions = subscriptions,
                recentActivity = recentActivity,
                cacheDirectory = Path.Combine(_tvToolsConfig.MediasDir, "misc", "cache", "rss", mapping.ServerRecordSetId.ToString())
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting debug info for mapping {MappingId}", id);
            return StatusCode(500, new { error = "Error retrieving debug information" });
        }
    }
}
