/*
 * Runs one pass of label management against the ESL service and reports the outcome as a
 * TaskExecutionResult. It parses optional JSON parameters, reads the token status, asks the
 * service to refresh the token, then reads the status again. That second status gates everything
 * after it: only when it is "OK" does the pass sync labels (if the sync service says an interval
 * has elapsed) and update images. A metrics object is started at the beginning, filled during the
 * image step and completed at the end, including an attempt on the exception path. The private
 * helpers turn the collected values into a JSON details string.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Solum;
using NorraRia.Models.Scheduling;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks
{
    /// <summary>
    /// Scheduled task for Solum ESL management
    /// - Refreshes token if needed (or when forceRefresh is requested)
    /// - Synchronizes labels when the sync interval has elapsed
    /// - Checks and updates images
    /// </summary>
    public class SolumManagementTask : ISchedulableTask
    {
        private readonly ISolumEslService _solumService;
        private readonly ISolumSyncService _syncService;
        /// <summary>
        /// Creates the per-run metrics object that the image step fills and the detail builders
        /// read.
        /// </summary>
        private readonly ISolumMetricsService _metricsService;
        private readonly ILogger<SolumManagementTask> _logger;

        public SolumManagementTask(
            ISolumEslService solumService, 
            ISolumSyncService syncService,
            ISolumMetricsService metricsService,
            ILogger<SolumManagementTask> logger)
        {
            // The constructor checks every dependency for null, so a missing registration fails
            // when the task is built rather than partway through a run.
            _solumService = solumService ?? throw new ArgumentNullException(nameof(solumService));
            _syncService = syncService ?? throw new ArgumentNullException(nameof(syncService));
            _metricsService = metricsService ?? throw new ArgumentNullException(nameof(metricsService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exceptions raised inside the main try block become a failed result instead of reaching
        /// the caller, so callers inspect Success rather than catching.
        /// </summary>
        public async Task<TaskExecutionResult> ExecuteAsync(string customParameters, TaskExecution? execution = null, CancellationToken cancellationToken = default)
        {
            var result = new TaskExecutionResult();
            // The start time is shared by the success and exception paths, so both report elapsed
            // time measured from the same point.
            var startTime = DateTime.UtcNow;
            
            // Create metrics object
            var metrics = _metricsService.StartExecution(execution?.Id);
            
            try
            {
                _logger.LogInformation("[SOLUM_TASK] ========== Starting Solum Management Task ==========");
                _logger.LogInformation("[SOLUM_TASK] Custom parameters: {Params}", customParameters ?? "None");

                // Parse custom parameters
                bool forceRefresh = false;
                bool isManualExecution = false;
                // Null or empty parameters leave both flags false, which is the scheduled mode
                // with no forced refresh.
                if (!string.IsNullOrEmpty(customParameters))
                {
                    try
                    {
                        // For example, {"forceRefresh":true} sets both flags to true.
                        // {"forceRefresh":false} leaves both false. An object without that key
                        // keeps the defaults.
                        var paramsJson = JsonDocument.Parse(customParameters);
                        if (paramsJson.RootElement.TryGetProperty("forceRefresh", out var forceElement))
                        {
                            forceRefresh = forceElement.GetBoolean();
                            isManualExecution = forceRefresh; // Manual execution = forceRefresh requested
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Malformed JSON is only logged, and the run continues in scheduled mode.
                        // Only JsonException is handled here; other errors reach the outer catch.
                        _logger.LogWarning("[SOLUM_TASK] Failed to parse custom parameters: {Error}", ex.Message);
                    }
                }

                _logger.LogInformation("[SOLUM_TASK] Execution mode: {Mode} (forceRefresh: {Force})", 
                    isManualExecution ? "MANUAL" : "SCHEDULED", forceRefresh);

                // Get token status BEFORE refresh
                var statusBefore = await _solumService.GetTokenStatusAsync();
                // The status from before the refresh is kept so the success details can report
                // whether a refresh took place.
                _logger.LogInformation("[SOLUM_TASK] Token status BEFORE: {Status}, Expires at: {Expires} UTC, Minutes until expiration: {Minutes}",
                    statusBefore.Status, statusBefore.ExpiresAt?.ToUniversalTime(), statusBefore.MinutesUntilExpiration);

                // Step 1: Check and refresh token if expiring soon (OR force refresh if requested)
                _logger.LogInformation("[SOLUM_TASK] Checking if token needs refresh (force: {Force})...", forceRefresh);
                // When forceRefresh is false, the service itself decides whether the token needs
                // refreshing.
                await _solumService.CheckAndRefreshTokenIfNeededAsync(forceRefresh);

                // Get token status AFTER refresh
                var statusAfter = await _solumService.GetTokenStatusAsync();
                // This post-refresh status is the one that decides label sync, image updates and
                // overall success.
                _logger.LogInformation("[SOLUM_TASK] Token status AFTER: {Status}, Expires at: {Expires} UTC, Minutes until expiration: {Minutes}",
                    statusAfter.Status, statusAfter.ExpiresAt?.ToUniversalTime(), statusAfter.MinutesUntilExpiration);

                // Step 2: Synchronize labels from API when the sync interval has elapsed
                int labelsSynced = 0;
                // The comparison is an exact, case-sensitive match on "OK". Any other value skips
                // both work steps and makes the run fail.
                if (statusAfter.Status == "OK")
                {
                    // When the interval has not elapsed, the run skips the sync without failing,
                    // and labelsSynced stays 0.
                    if (_syncService.ShouldSync())
                    {
                        _logger.LogInformation("[SOLUM_TASK] Synchronizing labels from API...");
                        labelsSynced = await _syncService.SyncLabelsAsync("TVT", "0001");
                        _logger.LogInformation("[SOLUM_TASK] Labels synchronized: {Count}", labelsSynced);
                    }
                    else
                    {
                        _logger.LogDebug("[SOLUM_TASK] Skipping label sync: not yet time for sync interval");
                    }
                }
                else
                {
                    _logger.LogWarning("[SOLUM_TASK] Skipping label sync: token status is {Status}", statusAfter.Status);
                }

                // Step 3: Check and update images (whenever the token is OK)
                int imagesUpdated = 0;
                if (statusAfter.Status == "OK")
                {
                    _logger.LogInformation("[SOLUM_TASK] Checking and updating images (intelligent scheduling)...");
                    // The metrics object is filled with per-label results here.
                    // BuildSuccessDetails and CompleteExecutionAsync read it later.
                    imagesUpdated = await _solumService.CheckAndUpdateImagesAsync("TVT", "0001", metrics);
                    _logger.LogInformation("[SOLUM_TASK] Images updated: {Count}", imagesUpdated);
                }

                // Elapsed time is taken before metrics are completed, so it does not include that
                // call.
                var elapsed = DateTime.UtcNow - startTime;

                // Determine success
                if (statusAfter.Status == "OK")
                {
                    result.Success = true;
                    // The token check counts as one item. For example, 3 labels synced and 2
                    // images updated give 6, and a run with no work still reports 1.
                    result.ItemsProcessed = 1 + labelsSynced + imagesUpdated;
                    result.Details = BuildSuccessDetails(statusBefore, statusAfter, labelsSynced, imagesUpdated, elapsed, metrics);
                    _logger.LogInformation("[SOLUM_TASK] ✅ Task completed successfully in {Elapsed}ms", elapsed.TotalMilliseconds);
                }
                else
                {
                    result.Success = false;
                    // The error message combines the status with the service's error text, for
                    // example "Token status is EXPIRED: <message>".
                    result.ErrorMessage = $"Token status is {statusAfter.Status}: {statusAfter.ErrorMessage}";
                    result.Details = BuildErrorDetails(statusBefore, statusAfter, elapsed, metrics);
                    _logger.LogError("[SOLUM_TASK] ❌ Task failed: {Error}", result.ErrorMessage);
                }

                // Complete metrics with final token status
                await _metricsService.CompleteExecutionAsync(metrics, statusAfter);

                _logger.LogInformation("[SOLUM_TASK] ========== Solum Management Task Completed ==========");
            }
            catch (Exception ex)
            {
                // Elapsed time here covers whatever ran before the exception was thrown.
                var elapsed = DateTime.UtcNow - startTime;
                _logger.LogError(ex, "[SOLUM_TASK] ❌ Unhandled exception in Solum Management Task");

                result.Success = false;
                result.ErrorMessage = $"Exception: {ex.Message}";
                result.Details = BuildExceptionDetails(ex, elapsed);

                // Try to complete metrics even in error case
                try
                {
                    // A fresh status is read because the statusAfter from the try block is out of
                    // scope here. If this read or the completion throws, it is only logged and the
                    // failed result is returned unchanged.
                    var statusAfter = await _solumService.GetTokenStatusAsync();
                    await _metricsService.CompleteExecutionAsync(metrics, statusAfter);
                }
                catch (Exception metricsEx)
                {
                    _logger.LogWarning(metricsEx, "[SOLUM_TASK] Failed to complete metrics after exception");
                }
            }

            return result;
        }

        /// <summary>
        /// Builds compact JSON with token health, aggregate metrics, step counts and the most
        /// recent label results.
        /// </summary>
        private string BuildSuccessDetails(
            Models.Solum.SolumTokenStatus statusBefore,
            Models.Solum.SolumTokenStatus statusAfter,
            int labelsSynced,
            int imagesUpdated,
            TimeSpan elapsed,
            Models.Solum.SolumTaskExecutionMetrics metrics)
        {
            // Labels are ordered newest first by ProcessedAtUtc and capped at five, so fewer
            // appear when fewer were processed. Times are converted to the server's local time and
            // formatted without a date.
            var topLabels = metrics.LabelResults
                .OrderByDescending(l => l.ProcessedAtUtc)
                .Take(5)
                .Select(l => new
                {
                    labelCode = l.LabelCode,
                    time = l.ProcessedAtUtc.ToLocalTime().ToString("HH:mm:ss"),
                    durationMs = l.DurationMs,
                    status = l.Status.ToString(),
                    uploads = l.UploadsCount,
                    skips = l.SkipsCount
                })
                .ToList();

            var details = new
            {
                success = true,
                elapsedSeconds = $"{elapsed.TotalSeconds:F1}s",
                tokenStatus = new
                {
                    status = statusAfter.Status,
                    health = statusAfter.HealthIndicator,
                    minutesUntilExpiration = statusAfter.MinutesUntilExpiration,
                    refreshed = statusBefore.Status != "OK" || statusAfter.ExpiresAt != statusBefore.ExpiresAt
                },
                taskMetrics = new
                {
                    totalLabelsProcessed = metrics.TotalLabelsProcessed,
                    labelsSuccess = metrics.LabelsSuccess,
                    labelsFailed = metrics.LabelsFailed,
                    skipRate = $"{metrics.SkipRate:F1}%",
                    failureRate = $"{metrics.FailureRate:F1}%",
                    averageTimePerLabel = $"{metrics.AverageTimePerLabel:F0}ms",
                    totalUploads = metrics.TotalUploads,
                    totalSkips = metrics.TotalSkips
                },
                counts = new
                {
                    labelsSynced = labelsSynced,
                    imagesUpdated = imagesUpdated
                },
                topLabels = topLabels
            };

            // Serialized without indentation, so the details stay on a single line.
            return JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Failure details carry only the error text and the failure-related metrics, with no label
        /// list or step counts.
        /// </summary>
        private string BuildErrorDetails(
            Models.Solum.SolumTokenStatus statusBefore,
            Models.Solum.SolumTokenStatus statusAfter,
            TimeSpan elapsed,
            Models.Solum.SolumTaskExecutionMetrics metrics)
        {
            var details = new
            {
                success = false,
                elapsedSeconds = $"{elapsed.TotalSeconds:F1}s",
                error = statusAfter.ErrorMessage,
                tokenStatus = new
                {
                    status = statusAfter.Status,
                    error = statusAfter.ErrorMessage
                },
                taskMetrics = new
                {
                    totalLabelsProcessed = metrics.TotalLabelsProcessed,
                    labelsFailed = metrics.LabelsFailed,
                    failureRate = $"{metrics.FailureRate:F1}%"
                }
            };

            return JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Describes an unexpected exception by type name, message and elapsed time.
        /// </summary>
        private string BuildExceptionDetails(Exception ex, TimeSpan elapsed)
        {
            var details = new
            {
                success = false,
                elapsedSeconds = $"{elapsed.TotalSeconds:F1}s",
                exception = new
                {
                    type = ex.GetType().Name,
                    message = ex.Message,
                    stackTrace = ex.StackTrace?.Split('\n')[0]
                }
            };

            // Unlike the other two builders, this one writes indented JSON, so exception details
            // span several lines.
            return JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
