/*
 * Refreshes device information as a schedulable job in a fixed order. It first copies computer
 * records from a source database into the local one. It then starts the scheduled enrichment task
 * and waits for it, and only afterwards parses the JSON parameters and asks the update service to
 * refresh either the listed devices or those due for an update. The two preparatory steps catch
 * their own failures, so neither one stops the run. The batch outcome becomes a
 * TaskExecutionResult whose Details prefer the execution's stored JSON statistics over a text
 * summary.
 */
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.DeviceInfo.Interfaces;
using NorraRia.Datas.Common.Services.DeviceInfo.Implementations;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.DeviceInfo;
using NorraRia.Models.Scheduling;
using System.Text.Json;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks;

/// <summary>
/// Task to update device information from remote devices.
/// </summary>
public class DeviceInfoUpdateTask : ISchedulableTask
{
    private readonly ILogger<DeviceInfoUpdateTask> _logger;
    private readonly IDeviceInfoUpdateService _deviceInfoUpdateService;
    private readonly IScheduledTaskRepository _taskRepository;
    /// <summary>
    /// Starts and polls the enrichment task and reads back this run's stored execution details.
    /// </summary>
    private readonly ITaskSchedulerService _taskSchedulerService;
    /// <summary>
    /// Supplies the settings that the computers sync service is built from and that are logged at
    /// start.
    /// </summary>
    private readonly ITVToolsConfiguration _configuration;

    public DeviceInfoUpdateTask(
        ILogger<DeviceInfoUpdateTask> logger,
        IDeviceInfoUpdateService deviceInfoUpdateService,
        IScheduledTaskRepository taskRepository,
        ITaskSchedulerService taskSchedulerService,
        ITVToolsConfiguration configuration)
    {
        // Every dependency is required; a null argument throws here at construction rather than
        // later inside ExecuteAsync.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _deviceInfoUpdateService = deviceInfoUpdateService ?? throw new ArgumentNullException(nameof(deviceInfoUpdateService));
        _taskRepository = taskRepository ?? throw new ArgumentNullException(nameof(taskRepository));
        _taskSchedulerService = taskSchedulerService ?? throw new ArgumentNullException(nameof(taskSchedulerService));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// Execute the task.
    /// Parameters can be passed via customParameters as JSON:
    /// {
    ///   "mode": "all" | "specific",
    ///   "deviceIds": [1, 2, 3],
    ///   "forceUpdate": false,
    ///   "daysSinceLastUpdate": 7,
    ///   "maxConcurrency": 5
    /// }
    /// </summary>
    public async Task<TaskExecutionResult> ExecuteAsync(
        string customParameters,
        TaskExecution? execution = null,
        CancellationToken cancellationToken = default)
    {
        // The result starts as a failure with zero items; its fields are set only after the batch
        // returns, or in the catch block.
        var result = new TaskExecutionResult
        {
            Success = false,
            ItemsProcessed = 0
        };

        try
        {
            _logger.LogWarning("[DeviceInfoUpdateTask] ===== STARTING EXECUTION ===== (v2.0 with ComputersSync)");
            _logger.LogWarning("[DeviceInfoUpdateTask] Configuration - CompanyDevicesId: {CompanyId}", _configuration.CompanyDevicesId);
            // Connection strings are logged only as set or not set, so their contents never reach
            // the log.
            _logger.LogWarning("[DeviceInfoUpdateTask] Configuration - ConnectionString: {ConnString}", string.IsNullOrEmpty(_configuration.ConnectionString) ? "(not set)" : "(set)");
            _logger.LogWarning("[DeviceInfoUpdateTask] Configuration - DeviceConnectionString: {DevConnString}", string.IsNullOrEmpty(_configuration.DeviceConnectionString) ? "(not set)" : "(set)");
            
            // Step 0: Sync Computers from LANVORIX database to TVTools database
            _logger.LogWarning("[DeviceInfoUpdateTask] *** STEP 0: Syncing from tvtoolsLANVORIX.Computers to TVTools.Computers ***");
            // The sync method catches its own exceptions, so a failed sync is only logged and the
            // run goes on to the enrichment step.
            await SyncComputersFromEveryWhereAsync();
            _logger.LogWarning("[DeviceInfoUpdateTask] *** STEP 0 completed ***");
            
            // Pre-run: Execute DeviceEnrichment to ensure device states are up-to-date
            // before requesting device installation info
            await RunDeviceEnrichmentBeforeUpdateAsync();

            // Parse parameters
            var parameters = ParseCustomParameters(customParameters);

            // Check for execution context to report progress
            if (execution != null)
            {
                _logger.LogInformation(
                    "[DeviceInfoUpdateTask] Execution context available: ExecutionId={ExecutionId}",
                    execution.Id);
            }
            else
            {
                _logger.LogInformation(
                    "[DeviceInfoUpdateTask] No execution context provided - progress updates disabled");
            }

            // Exactly one of the two branches below assigns this, and both call the same update
            // method.
            DeviceInfoUpdateBatchResult batchResult;

            // Execute based on mode
            if (parameters.Mode == "specific" && parameters.DeviceIds != null && parameters.DeviceIds.Length > 0)
            {
                // Specific mode needs the value to be exactly "specific", because the string
                // comparison is case-sensitive, and it needs a non-empty id list. Otherwise the
                // run falls back to all mode, e.g. mode "specific" with an empty deviceIds array.
                _logger.LogInformation(
                    "[DeviceInfoUpdateTask] Running in SPECIFIC mode for {Count} devices with maxConcurrency={MaxConcurrency}",
                    parameters.DeviceIds.Length,
                    parameters.MaxConcurrency);

                // The execution id is passed on, or null when there is no context; the Details
                // step below reads back whatever JSON was stored under that id.
                batchResult = await _deviceInfoUpdateService.UpdateDevicesInfoAsync(
                    parameters.DeviceIds,
                    parameters.ForceUpdate,
                    parameters.MaxConcurrency,
                    execution?.Id);
            }
            else
            {
                _logger.LogInformation(
                    "[DeviceInfoUpdateTask] Running in ALL mode (updating all active devices needing update, daysSinceLastUpdate={Days}, maxConcurrency={MaxConcurrency})",
                    parameters.DaysSinceLastUpdate,
                    parameters.MaxConcurrency);

                // Get all devices needing update
                var daysCriteria = parameters.ForceUpdate ? 0 : parameters.DaysSinceLastUpdate;
                // ForceUpdate turns the age criterion into zero days. For example, forceUpdate
                // true with daysSinceLastUpdate 7 queries with 0 instead of 7.
                var deviceIds = await _deviceInfoUpdateService.GetDevicesNeedingUpdateAsync(daysCriteria);

                batchResult = await _deviceInfoUpdateService.UpdateDevicesInfoAsync(
                    deviceIds,
                    parameters.ForceUpdate,
                    parameters.MaxConcurrency,
                    execution?.Id);
            }

            // Set result fields
            var processedDevices = batchResult.ProcessedDevices;
            // The zero check gives an empty batch a rate of 0 instead of dividing by zero.
            var successRate = processedDevices > 0 ? (double)batchResult.SuccessCount / processedDevices : 0d;
            // Success needs at least one success and at least half of the processed devices
            // succeeding. With 10 processed, 5 successes pass at 0.5 and 4 successes fail at 0.4.
            result.Success = batchResult.SuccessCount > 0 && successRate >= 0.5;

            // ItemsProcessed takes TotalDevices, while the success rate above is based on
            // ProcessedDevices.
            result.ItemsProcessed = batchResult.TotalDevices;

            // Read JSON directly from database instead of trusting in-memory object
            if (execution != null)
            {
                try
                {
                    // Only the ten executions returned for the scheduled task are searched. If
                    // this run's id is not among them, the text summary is used instead.
                    var allExecutions = await _taskSchedulerService.GetTaskExecutionsAsync(execution.ScheduledTaskId, 10);
                    var currentExecution = allExecutions.FirstOrDefault(e => e.Id == execution.Id);
                    
                    if (currentExecution != null && !string.IsNullOrEmpty(currentExecution.ExecutionDetails))
                    {
                        // JSON found in database - use it
                        result.Details = currentExecution.ExecutionDetails;
                        _logger.LogInformation("[DeviceInfoUpdateTask] Preserving real-time JSON stats from DB: {Length} chars", currentExecution.ExecutionDetails.Length);
                    }
                    else
                    {
                        // No JSON in DB - fallback to text summary
                        result.Details = BuildDetailsString(batchResult);
                        _logger.LogWarning("[DeviceInfoUpdateTask] No JSON found in DB, using text summary");
                    }
                }
                catch (Exception dbEx)
                {
                    _logger.LogWarning(dbEx, "[DeviceInfoUpdateTask] Error reading ExecutionDetails from DB, using text summary");
                    // A failed read is not fatal; the text summary takes the place of the stored
                    // JSON.
                    result.Details = BuildDetailsString(batchResult);
                }
            }
            else
            {
                result.Details = BuildDetailsString(batchResult);
                _logger.LogDebug("[DeviceInfoUpdateTask] No execution context, using text summary");
            }

            if (batchResult.FailureCount > 0)
            {
                // This is set whenever any device failed, even when Success is true. For example,
                // 8 successes and 2 failures out of 10 processed give a successful result that
                // still carries "2 devices failed to update".
                result.ErrorMessage = $"{batchResult.FailureCount} devices failed to update";
            }

            _logger.LogInformation(
                "[DeviceInfoUpdateTask] Execution completed: {Summary}",
                batchResult.GetSummary());

            return result;
        }
        catch (Exception ex)
        {
            // Exceptions from parameter handling, the update service or result building end up
            // here; the two preparatory steps catch their own errors.
            _logger.LogError(ex, "[DeviceInfoUpdateTask] Error during execution");

            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.Details = $"Exception: {ex.GetType().Name} - {ex.Message}";

            return result;
        }
    }

    /// <summary>
    /// Parse custom parameters from JSON.
    /// </summary>
    private TaskParameters ParseCustomParameters(string? customParameters)
    {
        // These defaults are used for empty input, JSON that cannot be parsed, or a JSON null.
        // MaxConcurrency is not listed, but it takes its property default of 5.
        var defaultParams = new TaskParameters
        {
            Mode = "all",
            ForceUpdate = false,
            DaysSinceLastUpdate = 7,
            DeviceIds = null
        };

        if (string.IsNullOrWhiteSpace(customParameters))
        {
            return defaultParams;
        }

        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Property names match case-insensitively, so "forceUpdate" and "ForceUpdate" both
            // bind. Properties missing from the JSON keep their initializer defaults; for example,
            // {"mode":"specific"} yields 7 days and a concurrency of 5.
            var parsed = JsonSerializer.Deserialize<TaskParameters>(customParameters, options);
            // A literal JSON null deserializes to null and falls back to the defaults.
            return parsed ?? defaultParams;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DeviceInfoUpdateTask] Error parsing custom parameters, using defaults");
            return defaultParams;
        }
    }

    /// <summary>
    /// Build details string for task execution result.
    /// </summary>
    private string BuildDetailsString(DeviceInfoUpdateBatchResult batchResult)
    {
        // Builds the plain-text summary used when no stored JSON is available. Duration is shown
        // in seconds with one decimal, so 12.345 s becomes 12.3s.
        var details = $"Total: {batchResult.TotalDevices}, " +
                     $"Success: {batchResult.SuccessCount}, " +
                     $"Failed: {batchResult.FailureCount}, " +
                     $"With Changes: {batchResult.ChangesCount}, " +
                     $"Duration: {batchResult.Duration.TotalSeconds:F1}s";

        if (batchResult.FailureCount > 0)
        {
            details += "\n\nFailed devices:";
            // Every failed device is listed, with no cap, unlike the changed devices below.
            foreach (var failure in batchResult.GetFailures())
            {
                details += $"\n- Device {failure.DeviceId} ({failure.DeviceName}): {failure.ErrorMessage}";
            }
        }

        if (batchResult.ChangesCount > 0)
        {
            details += "\n\nDevices with changes:";
            var devicesWithChanges = batchResult.GetDevicesWithChanges();
            int count = 0;
            foreach (var device in devicesWithChanges)
            {
                // The loop still walks the whole list but appends only the first ten entries.
                if (count < 10) // Show first 10
                {
                    // A null DeviceInfo interpolates as an empty string, so the line ends after
                    // the colon.
                    details += $"\n- Device {device.DeviceId} ({device.DeviceName}): {device.DeviceInfo?.ChangesSummary}";
                    count++;
                }
            }
            // The remainder comes from ChangesCount: 13 changes give ten lines plus "... and 3
            // more".
            if (batchResult.ChangesCount > 10)
            {
                details += $"\n... and {batchResult.ChangesCount - 10} more";
            }
        }

        return details;
    }

    /// <summary>
    /// Execute DeviceEnrichment task before main update to ensure device states are current.
    /// </summary>
    private async Task RunDeviceEnrichmentBeforeUpdateAsync()
    {
        // Every failure path here logs and returns, and the catch keeps exceptions from reaching
        // ExecuteAsync, so the update runs with or without fresh enrichment.
        try
        {
            _logger.LogInformation("[DeviceInfoUpdateTask] Running DeviceEnrichment to refresh device states...");

            // Get DeviceEnrichment task ID
            var enrichmentTaskId = await GetDeviceEnrichmentTaskIdAsync();
            // Zero is the not-found marker, and the lookup also returns zero when reading the task
            // list throws.
            if (enrichmentTaskId == 0)
            {
                _logger.LogWarning("[DeviceInfoUpdateTask] DeviceEnrichment task not found in database - skipping pre-run");
                return;
            }

            // Execute synchronously - wait for completion
            var success = await _taskSchedulerService.ExecuteTaskNowAsync(enrichmentTaskId);
            
            // A false result means the enrichment run did not start, so there is nothing to wait
            // for.
            if (!success)
            {
                _logger.LogWarning("[DeviceInfoUpdateTask] DeviceEnrichment could not start (already running or locked) - continuing anyway");
                return;
            }

            _logger.LogInformation("[DeviceInfoUpdateTask] DeviceEnrichment started successfully, waiting for completion...");
            
            // Wait for completion with 5-minute timeout
            var enrichmentCompleted = await WaitForTaskCompletionAsync(enrichmentTaskId, TimeSpan.FromMinutes(5));
            
            if (enrichmentCompleted)
            {
                _logger.LogInformation("[DeviceInfoUpdateTask] DeviceEnrichment completed successfully - device states are now up-to-date");
            }
            else
            {
                // The minutes in this message are a fixed 5 that matches the timeout passed above.
                _logger.LogWarning("[DeviceInfoUpdateTask] DeviceEnrichment did not complete within {Timeout} minutes - continuing anyway", 5);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdateTask] Error running DeviceEnrichment pre-run - continuing anyway");
            // Don't throw - allow main task to continue even if enrichment fails
        }
    }

    /// <summary>
    /// Get the task ID for DeviceEnrichment task.
    /// </summary>
    private async Task<int> GetDeviceEnrichmentTaskIdAsync()
    {
        try
        {
            // Get all scheduled tasks and find DeviceEnrichment
            var allTasks = await _taskSchedulerService.GetAllTasksAsync();
            // The first task with the enrichment type is taken; if several exist, only that one is
            // run and awaited.
            var enrichmentTask = allTasks.FirstOrDefault(t => t.TaskType == TaskType.DeviceEnrichment);
            return enrichmentTask?.Id ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdateTask] Error getting DeviceEnrichment task ID");
            return 0;
        }
    }

    /// <summary>
    /// Wait for task execution to complete with timeout.
    /// </summary>
    private async Task<bool> WaitForTaskCompletionAsync(int taskId, TimeSpan timeout)
    {
        // The timeout is measured in UTC from this point and checked before each poll, so the
        // total wait can exceed it by up to one delay plus one query.
        var startTime = DateTime.UtcNow;
        
        while (DateTime.UtcNow - startTime < timeout)
        {
            try
            {
                // Get executions for this task (should be the one we just started)
                var executions = await _taskSchedulerService.GetTaskExecutionsAsync(taskId, 10);
                
                // Find most recent execution
                var latestExecution = executions.FirstOrDefault();
                // The first returned execution is treated as the latest. An empty list ends the
                // wait at once with false instead of retrying.
                if (latestExecution == null)
                {
                    _logger.LogWarning("[DeviceInfoUpdateTask] No execution found for task {TaskId}", taskId);
                    return false;
                }

                // Check if completed (Success or Failed)
                if (latestExecution.Status == TaskExecutionStatus.Success)
                {
                    // Only Success and Failed end the loop; any other status waits two seconds and
                    // polls again.
                    _logger.LogInformation("[DeviceInfoUpdateTask] Task {TaskId} completed successfully", taskId);
                    return true;
                }
                else if (latestExecution.Status == TaskExecutionStatus.Failed)
                {
                    _logger.LogWarning("[DeviceInfoUpdateTask] Task {TaskId} failed: {Error}", taskId, latestExecution.ErrorMessage);
                    return false;
                }
                
                // Task is running - show progress
                if (latestExecution.Status == TaskExecutionStatus.Running)
                {
                    // The Running status only adds a debug line; the wait is the same for every
                    // status that is not final.
                    var elapsed = DateTime.UtcNow - latestExecution.StartTime;
                    _logger.LogDebug("[DeviceInfoUpdateTask] Task {TaskId} still running (elapsed: {Elapsed:F0}s)", 
                        taskId, elapsed.TotalSeconds);
                }
                
                // Wait before checking again
                await Task.Delay(2000); // 2 seconds
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceInfoUpdateTask] Error polling task {TaskId} status", taskId);
                // A failed poll is logged and retried after the same delay, so query errors use up
                // the timeout rather than ending the wait.
                await Task.Delay(2000); // 2 seconds
            }
        }
        
        _logger.LogWarning("[DeviceInfoUpdateTask] Task {TaskId} did not complete within timeout {Timeout}", taskId, timeout);
        return false;
    }

    /// <summary>
    /// Sync Computers from tvtoolsLANVORIX (EveryWhere) database to TVTools database
    /// </summary>
    private async Task SyncComputersFromEveryWhereAsync()
    {
        try
        {
            _logger.LogInformation("[DeviceInfoUpdateTask] ===== STEP 0: Syncing Computers from EveryWhere to TVTools =====");
            
            _logger.LogInformation("[DeviceInfoUpdateTask] Creating DeviceComputersSyncService instance...");
            // The sync service is built here from the configuration and this task's logger, not
            // received through the constructor.
            var syncService = new DeviceComputersSyncService(_configuration, _logger);
            _logger.LogInformation("[DeviceInfoUpdateTask] DeviceComputersSyncService created successfully");
            
            _logger.LogInformation("[DeviceInfoUpdateTask] Calling SyncAllComputersAsync...");
            var result = await syncService.SyncAllComputersAsync();
            _logger.LogInformation("[DeviceInfoUpdateTask] SyncAllComputersAsync completed");
            
            if (result.Success)
            {
                _logger.LogInformation(
                    "[DeviceInfoUpdateTask] Computers sync completed: {Created} created, {Updated} updated, {Deleted} deleted (total: {Total} from EveryWhere)",
                    result.DevicesCreated, 
                    result.DevicesUpdated, 
                    result.DevicesDeleted,
                    result.TotalDevicesFromLANVORIX);
            }
            else
            {
                // A reported sync failure is only logged as a warning, and the run continues just
                // as it does after an exception.
                _logger.LogWarning("[DeviceInfoUpdateTask] Computers sync failed: {Error}", result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdateTask] Error during Computers sync - continuing anyway");
            // Don't throw - allow main task to continue even if sync fails
        }
    }

    /// <summary>
        /// Task parameters from JSON.
        /// </summary>
        private class TaskParameters
        {
            /// <summary>
            /// Only the exact value "specific" selects specific mode; any other value runs all
            /// mode.
            /// </summary>
            public string Mode { get; set; } = "all";
            public int[]? DeviceIds { get; set; }
            /// <summary>
            /// When true, all mode queries with a zero-day criterion, and the flag is also passed
            /// to the update service in both modes.
            /// </summary>
            public bool ForceUpdate { get; set; }
            /// <summary>
            /// Ignored when ForceUpdate is true, because the criterion is then zero.
            /// </summary>
            public int DaysSinceLastUpdate { get; set; } = 7;
            /// <summary>
            /// Passed unchanged to the update service in both modes; nothing here checks its range.
            /// </summary>
            public int MaxConcurrency { get; set; } = 5;
        }
}
