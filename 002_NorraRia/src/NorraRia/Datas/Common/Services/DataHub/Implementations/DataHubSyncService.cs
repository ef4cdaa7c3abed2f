/*
 * Refreshes the record set behind each active DataHub mapping through the RSS orchestrator, stamps
 * the mapping's last sync time on success, deletes long-inactive mappings that have no active
 * subscriptions, and reports a status snapshot. A batch run calls the single-mapping method for
 * each active mapping with a one-second pause between them. Run state lives in static fields
 * shared by every instance, and batch runs are serialized by a one-slot semaphore that is tried
 * without waiting, so an overlapping call returns 0 at once. The status combines repository
 * statistics with those static fields.
 */
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.DataHub.Implementations
{
    /// <summary>
    /// Service for synchronizing DataHub mappings with external sources
    /// </summary>
    public class DataHubSyncService : IDataHubSyncService
    {
        private readonly IDataHubRepository _dataHubRepository;
        private readonly IRecordsetCacheRepository _recordSetRepository;
        private readonly SecureRssOrchestratorV2 _orchestrator;
        private readonly ILogger<DataHubSyncService> _logger;

        // The service is scoped: the run state below is static, so every request's instance sees it.
        /// <summary>
        /// One slot guards SynchronizeAllMappingsAsync only. SynchronizeMappingAsync can still run
        /// alongside a batch.
        /// </summary>
        private static readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1); // Only one sync at a time

        /// <summary>
        /// Volatile because GetSyncStatusAsync reads it without taking the semaphore.
        /// </summary>
        private static volatile bool _isRunning;
        /// <summary>
        /// Stays null until a batch first reaches the end of its loop; an early return with no
        /// active mappings or an exception out of the loop leaves it unchanged.
        /// </summary>
        private static DateTime? _lastSyncTime;
        /// <summary>
        /// Increased for every failed mapping, whether called alone or in a batch, and never reset.
        /// It is a running total since the program started.
        /// </summary>
        private static int _failedCount;
        /// <summary>
        /// Shown in the status and reset to "Idle" in the batch's finally block.
        /// </summary>
        private static string _currentOperation = "Idle";

        /// <summary>
        /// Constructor
        /// </summary>
        public DataHubSyncService(
            IDataHubRepository dataHubRepository,
            IRecordsetCacheRepository recordSetRepository,
            SecureRssOrchestratorV2 orchestrator,
            ILogger<DataHubSyncService> logger)
        {
            _dataHubRepository = dataHubRepository;
            _recordSetRepository = recordSetRepository;
            _orchestrator = orchestrator;
            _logger = logger;
        }

        /// <summary>
        /// Synchronize all active mappings
        /// </summary>
        public async Task<int> SynchronizeAllMappingsAsync(CancellationToken cancellationToken = default)
        {
            // Ensure only one sync runs at a time
            var lockAcquired = await _syncSemaphore.WaitAsync(0, cancellationToken);
            // With a zero timeout WaitAsync returns false immediately when a batch holds the slot;
            // an already-cancelled token makes it throw instead. In both cases the try block is
            // never entered, so no Release runs for a slot this call does not hold.
            if (!lockAcquired)
            {
                _logger.LogWarning("[DataHub]Sync already in progress, skipping");
                return 0;
            }

            try
            {
                _isRunning = true;
                _currentOperation = "Synchronizing all mappings";
                _logger.LogInformation("[DataHub]Starting DataHub sync for all mappings");

                var activeMappings = await _dataHubRepository.GetActiveMappingsAsync();
                // An empty result still passes through the finally block, which releases the slot.
                if (!activeMappings.Any())
                {
                    _logger.LogInformation("[DataHub]No active mappings found to synchronize");
                    return 0;
                }

                _logger.LogInformation("[DataHub]Found {Count} active mappings to synchronize", activeMappings.Count);

                int successCount = 0;
                int failCount = 0;

                foreach (var mapping in activeMappings)
                {
                    // Checked only between mappings; a cancel that arrives during the pause below
                    // throws from Task.Delay and leaves the method without setting _lastSyncTime,
                    // whereas this break still stamps it and returns the partial count.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogWarning("[DataHub]Sync cancelled by request");
                        break;
                    }

                    // For example, with 10 mappings after one success and one failure this reads
                    // "Synchronizing mapping <id> (3/10)".
                    _currentOperation = $"Synchronizing mapping {mapping.Id} ({successCount + failCount + 1}/{activeMappings.Count})";

                    try
                    {
                        // Batch runs never force a download. SynchronizeMappingAsync catches its
                        // own exceptions, cancellation included, and returns false, so a failure
                        // normally lands in the else branch.
                        var result = await SynchronizeMappingAsync(mapping.Id, false, cancellationToken);
                        if (result)
                        {
                            successCount++;
                            _logger.LogInformation("[DataHub]Successfully synchronized mapping {MappingId}", mapping.Id);
                        }
                        else
                        {
                            failCount++;
                            _logger.LogWarning("[DataHub]Failed to synchronize mapping {MappingId}", mapping.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        _logger.LogError(ex, "[DataHub]Error synchronizing mapping {MappingId}", mapping.Id);
                    }

                    // Add small delay between mappings to avoid overwhelming external systems
                    await Task.Delay(1000, cancellationToken);
                }

                _lastSyncTime = DateTime.UtcNow;
                _logger.LogInformation("[DataHub]Batch sync completed: {Success} success, {Fail} failures",
                    successCount, failCount);

                // Only successes are returned; the failure total is only logged, and the shared
                // _failedCount is raised inside SynchronizeMappingAsync.
                return successCount;
            }
            finally
            {
                _currentOperation = "Idle";
                _isRunning = false;
                // Released in the finally block so an exception or cancellation mid-batch does not
                // leave later batches skipped forever.
                _syncSemaphore.Release();
            }
        }

        /// <summary>
        /// Synchronize a specific mapping
        /// </summary>
        public async Task<bool> SynchronizeMappingAsync(int mappingId, bool forceUpdate = false, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("[DataHub]Synchronizing single mapping {MappingId}", mappingId);

                // Get mapping details
                var mapping = await _dataHubRepository.GetMappingAsync(mappingId);
                // A missing mapping or record set returns false without passing through the catch,
                // so it is not added to _failedCount.
                if (mapping == null)
                {
                    _logger.LogWarning("[DataHub]Mapping {MappingId} not found", mappingId);
                    return false;
                }

                // Get RecordSet
                var recordSet = await _recordSetRepository.GetRecordSetByIdAsync(mapping.ServerRecordSetId);
                if (recordSet == null)
                {
                    _logger.LogWarning("[DataHub]RecordSet {Id} not found for mapping {MappingId}",
                        mapping.ServerRecordSetId, mappingId);
                    return false;
                }

                // Check if update is needed
                if (forceUpdate && recordSet != null)
                {
                    _logger.LogInformation("[DataHub]Force update requested for RecordSet {Id}", recordSet.Id);
                }

                // forceUpdate is passed through to the orchestrator as ForceDownload.
                var refreshOptions = new RefreshOptions { ForceDownload = forceUpdate };

                // Refresh the RecordSet from its feed
                var recordsetRefresh = await _orchestrator.RefreshRssFeedAsync(recordSet.Id, refreshOptions);

                // Turning an unsuccessful refresh into an exception routes it through the catch,
                // so it is counted in _failedCount, and the mapping's last sync time is updated
                // only after a successful refresh.
                if (!recordsetRefresh.Success)
                {
                    throw new Exception("RSS processing failed: " + recordsetRefresh.Message);
                }

                // Update mapping timestamp
                await _dataHubRepository.UpdateMappingLastSyncAsync(mappingId);

                _logger.LogInformation("[DataHub]Successfully synchronized mapping {MappingId}", mappingId);
                return true;
            }
            catch (Exception ex)
            {
                // Interlocked because several instances, and a batch alongside single calls, can
                // raise the shared counter at once.
                Interlocked.Increment(ref _failedCount);
                _logger.LogError(ex, "[DataHub]Error synchronizing mapping {MappingId}", mappingId);
                return false;
            }
        }

        /// <summary>
        /// Clean up inactive mappings
        /// </summary>
        public async Task<int> CleanupInactiveMappingsAsync(int inactiveDays = 30)
        {
            try
            {
                _logger.LogInformation("[DataHub]Cleaning up mappings inactive for {Days} days", inactiveDays);

                var inactive = await _dataHubRepository.GetInactiveMappingsAsync(inactiveDays);
                int cleanedCount = 0;

                foreach (var candidate in inactive)
                {
                    // Check if there are active subscriptions
                    var activeSubscriptions = await _dataHubRepository.GetActiveSubscriptionsAsync(candidate.ClientServerId);
                    // Subscriptions are fetched per candidate by its client server, then checked
                    // for this mapping's id; a match keeps the mapping.
                    if (activeSubscriptions.Contains(candidate.MappingId))
                    {
                        _logger.LogDebug("[DataHub]Mapping {MappingId} has active subscriptions, skipping cleanup",
                            candidate.MappingId);
                        continue;
                    }

                    // Each deletion is done one at a time with a reason text and the day count.
                    await _dataHubRepository.DeleteMappingAsync(candidate.MappingId, $"Inactive for {inactiveDays} days", inactiveDays);
                    cleanedCount++;
                    _logger.LogInformation("[DataHub]Deleted inactive mapping {MappingId}", candidate.MappingId);
                }

                _logger.LogInformation("[DataHub]Cleanup completed: {Count} mappings deleted", cleanedCount);
                return cleanedCount;
            }
            catch (Exception ex)
            {
                // Any error ends the loop and returns 0, even though deletions made before it
                // remain done.
                _logger.LogError(ex, "[DataHub]Error during cleanup");
                return 0;
            }
        }

        /// <summary>
        /// Get synchronization status
        /// </summary>
        public async Task<SyncStatus> GetSyncStatusAsync()
        {
            // A null statistics result gives ActiveMappings 0.
            var statistics = await _dataHubRepository.GetStatisticsAsync();

            // PendingSync is always 0, and FailedSync is the running total since program start
            // rather than a per-batch figure.
            return new SyncStatus
            {
                IsRunning = _isRunning,
                LastSyncTime = _lastSyncTime,
                ActiveMappings = statistics?.TotalMappings ?? 0,
                PendingSync = 0,
                FailedSync = _failedCount,
                CurrentOperation = _currentOperation
            };
        }
    }
}
