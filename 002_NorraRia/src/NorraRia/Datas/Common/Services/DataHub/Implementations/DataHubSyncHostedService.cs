/*
 * Runs a background loop that waits a configured startup delay, then repeatedly runs one DataHub
 * sync cycle and sleeps for a configured interval until the host cancels it. Each cycle resolves
 * the sync service from a fresh dependency-injection scope, logs its status, synchronizes all
 * mappings, runs cleanup of inactive mappings only during the 02:00 UTC hour, and logs status
 * again. The enabled flag (default false), interval (default 60 minutes) and delay (default 30
 * seconds) are read once at construction, while the cleanup age is read on each cleanup run.
 * Errors inside a cycle are logged and the loop keeps going; host cancellation ends it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;

namespace NorraRia.Datas.Common.Services.DataHub.Implementations
{
    /// <summary>
    /// Background service that periodically synchronizes DataHub mappings.
    /// Ensures RecordSets are kept up-to-date with their remote sources.
    /// </summary>
    public class DataHubSyncHostedService : BackgroundService
    {
        /// <summary>
        /// A hosted service lives for the whole application, so it holds the provider rather than
        /// the scoped sync service and creates a scope per cycle.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<DataHubSyncHostedService> _logger;
        private readonly IConfiguration _configuration;

        private readonly TimeSpan _syncInterval;
        private readonly TimeSpan _initialDelay;
        private readonly bool _isEnabled;

        public DataHubSyncHostedService(
            IServiceProvider serviceProvider,
            ILogger<DataHubSyncHostedService> logger,
            IConfiguration configuration)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _configuration = configuration;

            // Read configuration
            _isEnabled = configuration.GetValue<bool>("DataHub:Sync:Enabled", false);

            // A value of 0 gives a zero interval, so cycles run back to back with no pause between
            // them.
            var intervalMinutes = configuration.GetValue<int>("DataHub:Sync:IntervalMinutes", 60);
            _syncInterval = TimeSpan.FromMinutes(intervalMinutes);

            var delaySeconds = configuration.GetValue<int>("DataHub:Sync:InitialDelaySeconds", 30);
            _initialDelay = TimeSpan.FromSeconds(delaySeconds);

            _logger.LogInformation(
                "DataHub Sync configured: Enabled={Enabled}, Interval={Interval}m, InitialDelay={Delay}s",
                _isEnabled, intervalMinutes, delaySeconds);
        }

        /// <summary>
        /// Even when sync is disabled the loop keeps waking every interval just to log a debug
        /// line; since the flag is read only in the constructor, enabling it takes a restart.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Wait before first sync (let existing services start)
            _logger.LogInformation("DataHub Sync service waiting {Delay}s before first sync", _initialDelay.TotalSeconds);

            try
            {
                await Task.Delay(_initialDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Returning here skips the final "stopped" log line.
                return; // Service stopped during initial delay
            }

            // Main sync loop
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Only the enabled flag decides whether a cycle does work, so the initial
                    // delay and interval waits apply either way.
                    if (_isEnabled)
                    {
                        await PerformSyncAsync(stoppingToken);
                    }
                    else
                    {
                        _logger.LogDebug("DataHub Sync is disabled, skipping cycle");
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("DataHub Sync service cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and swallowed so the loop waits the interval and
                    // tries again next cycle.
                    _logger.LogError(ex, "Unexpected error in DataHub Sync service");
                }

                // Wait for next interval
                try
                {
                    await Task.Delay(_syncInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break; // Service stopping normally
                }
            }

            _logger.LogInformation("DataHub Sync service stopped");
        }

        /// <summary>
        /// Performs a single synchronization cycle.
        /// Creates a new scope for each cycle to ensure proper resource cleanup.
        /// </summary>
        private async Task PerformSyncAsync(CancellationToken cancellationToken)
        {
            // Create scope for dependency injection
            using var scope = _serviceProvider.CreateScope();
            // The scope, and the sync service with its repositories, is disposed when this method
            // returns.
            var syncService = scope.ServiceProvider.GetRequiredService<IDataHubSyncService>();

            _logger.LogInformation("Starting DataHub synchronization cycle");

            try
            {
                // Get current status before sync
                var status = await syncService.GetSyncStatusAsync();
                _logger.LogInformation(
                    "Pre-sync status: Active={Active}, Pending={Pending}, Failed={Failed}",
                    status.ActiveMappings, status.PendingSync, status.FailedSync);

                // Perform synchronization
                var syncedCount = await syncService.SynchronizeAllMappingsAsync(cancellationToken);
                _logger.LogInformation("Synchronized {Count} DataHub mappings", syncedCount);

                // Cleanup old inactive mappings (run less frequently, e.g., daily at 2 AM)
                var now = DateTime.UtcNow;
                // Cleanup runs on every cycle that starts in hour 2 UTC: with a 15-minute interval
                // that can be four runs in one night, while with a 90-minute interval some days
                // have no cycle in that hour and get no cleanup.
                if (now.Hour == 2) // Run cleanup at 2 AM UTC
                {
                    // Read on each cleanup run, unlike the other settings.
                    var cleanupDays = _configuration.GetValue<int>("DataHub:Sync:CleanupInactiveDays", 30);
                    var cleanedCount = await syncService.CleanupInactiveMappingsAsync(cleanupDays);

                    if (cleanedCount > 0)
                    {
                        _logger.LogInformation("Cleaned up {Count} inactive DataHub mappings", cleanedCount);
                    }
                }

                // Get status after sync
                var statusAfter = await syncService.GetSyncStatusAsync();
                _logger.LogInformation(
                    "Post-sync status: Active={Active}, Pending={Pending}, Failed={Failed}",
                    statusAfter.ActiveMappings, statusAfter.PendingSync, statusAfter.FailedSync);

                // Alert if there are failures
                if (statusAfter.FailedSync > 5)
                {
                    // FailedSync is a running total that is never reset, so once it passes 5 this
                    // warning repeats on every later cycle.
                    _logger.LogWarning("High number of failed syncs detected: {Count}", statusAfter.FailedSync);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during DataHub synchronization");
                // Rethrown so ExecuteAsync sees it: cancellation ends the loop, any other error is
                // logged a second time there and the loop continues.
                throw;
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("DataHub Sync service is stopping");
            // The base implementation cancels the stopping token and waits for ExecuteAsync to
            // finish.
            await base.StopAsync(cancellationToken);
        }
    }
}
