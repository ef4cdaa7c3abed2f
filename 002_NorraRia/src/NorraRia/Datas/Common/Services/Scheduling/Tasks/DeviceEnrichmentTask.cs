/*
 * Runs device enrichment as a schedulable job. ExecuteAsync calls the enrichment service once for
 * all devices and turns the service's report into a TaskExecutionResult for the scheduler. When
 * the service reports success, the result copies the processed count and gets a one-line summary
 * of updated, unchanged and error counts. When the service reports failure, the result is marked
 * failed. Any exception becomes a failed result, so callers get a result object rather than an
 * exception.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using NorraRia.Models.Scheduling;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks
{
    /// <summary>
    /// Planificador task for device enrichment
    /// Responsible for parsing ComputersInstallInfo into Devices fields
    /// </summary>
    public class DeviceEnrichmentTask : ISchedulableTask
    {
        private readonly IDeviceEnrichmentService _enrichmentService;
        private readonly ILogger<DeviceEnrichmentTask> _logger;

        public DeviceEnrichmentTask(
            IDeviceEnrichmentService enrichmentService,
            ILogger<DeviceEnrichmentTask> logger)
        {
            _enrichmentService = enrichmentService;
            _logger = logger;
        }

        public async Task<TaskExecutionResult> ExecuteAsync(
            string customParameters,
            TaskExecution? execution = null,
            CancellationToken cancellationToken = default)
        {
            // Success starts false and ItemsProcessed starts at zero through the type defaults,
            // and each branch below overwrites only the fields it needs.
            var result = new TaskExecutionResult();
            // Only the exception path reads this stopwatch; the success summary uses the elapsed
            // time that the service itself reports.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.LogInformation(
                    "[DEVICE_ENRICHMENT] ========== Starting Device Enrichment Task ==========");

                _logger.LogInformation(
                    $"[DEVICE_ENRICHMENT] Custom parameters: {customParameters ?? "None"}");

                // For now, enrich all devices
                _logger.LogInformation("[DEVICE_ENRICHMENT] Enriching all devices...");

                // Every run enriches all devices, whatever customParameters holds; the parameters
                // are only written to the log above.
                var enrichmentResult = await _enrichmentService.EnrichAllDevicesAsync();

                stopwatch.Stop();

                // Update result based on enrichment result
                if (enrichmentResult.Success)
                {
                    result.Success = true;
                    // ItemsProcessed takes the service's total device count, not just the number
                    // of updated devices.
                    result.ItemsProcessed = enrichmentResult.TotalDevicesProcessed;
                    result.Details = $"Enriched {enrichmentResult.TotalDevicesProcessed} devices in {enrichmentResult.ElapsedMilliseconds}ms. " +
                                    $"Updated: {enrichmentResult.DevicesUpdated}, Unchanged: {enrichmentResult.DevicesUnchanged}, Errors: {enrichmentResult.ParseErrors}";

                    _logger.LogInformation(
                        "[DEVICE_ENRICHMENT] ✅ Task completed successfully: {Updated} updated, {Unchanged} unchanged, {Errors} errors in {Elapsed}ms",
                        enrichmentResult.DevicesUpdated,
                        enrichmentResult.DevicesUnchanged,
                        enrichmentResult.ParseErrors,
                        enrichmentResult.ElapsedMilliseconds);

                    // Log warnings if there are parse errors
                    if (enrichmentResult.ParseErrors > 0)
                    {
                        // Parse errors still leave the task successful and are only logged as
                        // warnings. With a null ErrorMessages the lifted comparison is false, so
                        // the loop is skipped.
                        if (enrichmentResult.ErrorMessages?.Count > 0)
                        {
                            _logger.LogWarning("[DEVICE_ENRICHMENT] Parse errors detected:");
                            foreach (var error in enrichmentResult.ErrorMessages)
                            {
                                _logger.LogWarning($"[DEVICE_ENRICHMENT] - {error}");
                            }
                        }
                    }
                }
                else
                {
                    // On a reported failure ItemsProcessed stays at zero even when devices were
                    // processed; the counts appear only in Details.
                    result.Success = false;
                    result.ErrorMessage = "Device enrichment failed";
                    result.Details = $"Processed {enrichmentResult.TotalDevicesProcessed} devices with {enrichmentResult.ParseErrors} errors";

                    _logger.LogError(
                        "[DEVICE_ENRICHMENT] ❌ Task failed: {Processed} processed, {Updated} updated, {Errors} errors",
                        enrichmentResult.TotalDevicesProcessed,
                        enrichmentResult.DevicesUpdated,
                        enrichmentResult.ParseErrors);

                    // A null ErrorMessages makes the comparison false, so a failure without
                    // messages logs only the summary line above.
                    if (enrichmentResult.ErrorMessages?.Count > 0)
                    {
                        foreach (var error in enrichmentResult.ErrorMessages)
                        {
                            _logger.LogError($"[DEVICE_ENRICHMENT] Error: {error}");
                        }
                    }
                }

                _logger.LogInformation("[DEVICE_ENRICHMENT] ========== Device Enrichment Task Completed ==========");
            }
            catch (Exception ex)
            {
                // Stopping here makes Details show the time from the start of ExecuteAsync until
                // the exception.
                stopwatch.Stop();
                _logger.LogError(
                    ex,
                    "[DEVICE_ENRICHMENT] ❌ Unhandled exception in Device Enrichment Task");

                result.Success = false;
                result.ErrorMessage = $"Exception: {ex.Message}";
                result.Details = $"Task failed after {stopwatch.ElapsedMilliseconds}ms with exception: {ex.GetType().Name}";
            }

            return result;
        }
    }
}
