/*
 * Refreshes the stored hardware and configuration record of devices by sending commands through
 * legacy web service admin (PPC) sessions, parsing the replies and writing them back to the
 * Computers table. A single update opens and stops its own session. A batch clamps the worker
 * count, splits the IDs round-robin and opens one session per worker in sequence. It then runs the
 * workers in parallel, and each worker stops its own session when done. Each device goes through a
 * basic lookup, online and freshness checks, the command sequence, parsing, change detection
 * against the stored Param1 string and columns, the table update and config storage. Workers share
 * one batch result under lock, and an optional timer writes its progress to the scheduled-task
 * repository every ten seconds.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text;
using NorraRia.Datas.Common.Services.DeviceInfo.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.DeviceInfo;

namespace NorraRia.Datas.Common.Services.DeviceInfo.Implementations;

/// <summary>
/// Service for updating device information via Legacy WebService OTA commands
/// </summary>
public class DeviceInfoUpdateService : IDeviceInfoUpdateService
{
    private readonly ILogger<DeviceInfoUpdateService> _logger;
    /// <summary>
    /// Read only for ConnectionString. Each database method opens its own SqlConnection from it, so
    /// none of them share a connection or a transaction.
    /// </summary>
    private readonly ITVToolsConfiguration _configuration;
    /// <summary>
    /// Provides the company ID, admin (PPC) sessions, command sending and result polling. Whichever
    /// method starts a session here also passes it to StopSessionAsync.
    /// </summary>
    private readonly ILegacyWebServiceClient _legacyWebServiceClient;
    /// <summary>
    /// Used only by ParseCommandResponsesAsync, which turns the raw 060, 066 and 092 replies into
    /// one DeviceInfo.
    /// </summary>
    private readonly IDeviceInfoParser _deviceInfoParser;
    /// <summary>
    /// Used only by StoreConfigFilesAsync, which keeps the INI file and the license key per device.
    /// </summary>
    private readonly IDeviceConfigStorageService _storageService;
    /// <summary>
    /// Used only on the batch path when an executionId is given: by the progress timer every ten
    /// seconds, and once more after all workers finish.
    /// </summary>
    private readonly Databases.Scheduling.Interfaces.IScheduledTaskRepository _taskRepository;

    public DeviceInfoUpdateService(
        ILogger<DeviceInfoUpdateService> logger,
        ITVToolsConfiguration configuration,
        ILegacyWebServiceClient legacyWebServiceClient,
        IDeviceInfoParser deviceInfoParser,
        IDeviceConfigStorageService storageService,
        Databases.Scheduling.Interfaces.IScheduledTaskRepository taskRepository)
    {
        // Each dependency is checked once here, so later methods use the fields without null
        // checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _legacyWebServiceClient = legacyWebServiceClient ?? throw new ArgumentNullException(nameof(legacyWebServiceClient));
        _deviceInfoParser = deviceInfoParser ?? throw new ArgumentNullException(nameof(deviceInfoParser));
        _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
        _taskRepository = taskRepository ?? throw new ArgumentNullException(nameof(taskRepository));
    }

    /// <summary>
    /// Update device information for a single device
    /// </summary>
    public async Task<DeviceInfoUpdateResult> UpdateDeviceInfoAsync(int deviceId, bool forceUpdate = false)
    {
        // Stays 0 until StartAdminSessionAsync returns a session. The finally block stops a
        // session only when this is above 0, so an early return on a missing company ID or a
        // failed start leaves nothing to release.
        int ppcSessionId = 0; // Track session ID for cleanup

        try
        {
            // Step 1: Get company ID
            var companyId = await _legacyWebServiceClient.GetCompanyIdAsync();
            // A company ID of 0 is how GetCompanyIdAsync reports failure. No session has been
            // opened yet, so returning here needs no cleanup.
            if (companyId == 0)
            {
                return DeviceInfoUpdateResult.CreateFailure(
                    deviceId,
                    $"Device {deviceId}",
                    "Failed to get company ID");
            }

            // Step 2: Create temporary PPC session for this device
            ppcSessionId = await _legacyWebServiceClient.StartAdminSessionAsync(companyId);
            // 0 means the session could not be started, so the finally block sees ppcSessionId 0
            // and skips StopSessionAsync.
            if (ppcSessionId == 0)
            {
                return DeviceInfoUpdateResult.CreateFailure(
                    deviceId,
                    $"Device {deviceId}",
                    "Failed to start admin session");
            }

            _logger.LogDebug("[DeviceInfoUpdate] Created temporary PPC session {PpcSessionId} for single device {DeviceId}",
                ppcSessionId, deviceId);

            // Step 3: Use simplified method with pre-allocated session
            return await UpdateDeviceInfoWithSessionAsync(deviceId, ppcSessionId, forceUpdate);
        }
        finally
        {
            // Always stop the PPC session when done
            if (ppcSessionId > 0)
            {
                // Stopping is wrapped so that a failure to release the session is only logged and
                // never replaces the result already returned from the try block.
                try
                {
                    await _legacyWebServiceClient.StopSessionAsync(ppcSessionId);
                    _logger.LogDebug("[DeviceInfoUpdate] Released temporary PPC session {PpcSessionId}", ppcSessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[DeviceInfoUpdate] Failed to stop temporary PPC session {PpcSessionId}",
                        ppcSessionId);
                }
            }
        }
    }

    /// <summary>
    /// Update device info using a pre-allocated PPC session (NO session management - caller handles lifecycle)
    /// </summary>
    private async Task<DeviceInfoUpdateResult> UpdateDeviceInfoWithSessionAsync(
        int deviceId,
        int ppcSessionId,
        bool forceUpdate,
        int workerId = 0)
    {
        _logger.LogError("[DeviceInfoUpdate-DIAGNOSTIC] ★★★ UpdateDeviceInfoWithSessionAsync CALLED ★★★ DeviceId={DeviceId}, PpcSessionId={PpcSessionId}, WorkerId={WorkerId}",
            deviceId, ppcSessionId, workerId);

        // Created early so the catch block can report the device name once it has been read. On
        // the success path this object is replaced by the one from CreateSuccess.
        var result = new DeviceInfoUpdateResult
        {
            DeviceId = deviceId,
            StartedAt = DateTime.UtcNow
        };

        try
        {
            // workerId is 0 on the single-device path and 1 or more for batch workers. That gives
            // "[DeviceInfoUpdate]" or, for worker 3, "[DeviceInfoUpdate][Worker-3]" as the prefix.
            var logPrefix = workerId > 0 ? $"[DeviceInfoUpdate][Worker-{workerId}]" : "[DeviceInfoUpdate]";

            _logger.LogInformation(
                "{LogPrefix} Starting update for device {DeviceId} with PPC session {PpcSessionId}",
                logPrefix, deviceId, ppcSessionId);

            // Get device basic info (PCName, sessionId, state)
            var deviceInfo = await GetDeviceBasicInfoAsync(deviceId);
            // GetDeviceBasicInfoAsync returns null both when no row matches and when its query
            // throws, so a database error is also reported here as "Device not found in database".
            if (deviceInfo == null)
            {
                return DeviceInfoUpdateResult.CreateFailure(
                    deviceId,
                    $"Device {deviceId}",
                    "Device not found in database");
            }

            // sessionId is the compteurLANVORIX column itself, so it always equals deviceId when the
            // device is found.
            var (deviceName, sessionId, isOnline) = deviceInfo.Value;
            result.DeviceName = deviceName;

            // Online means state 3 in the Computers row. Any other state ends the device as
            // skipped before a command is sent, so no session time is spent on it.
            if (!isOnline)
            {
                return DeviceInfoUpdateResult.CreateSkipped(
                    deviceId,
                    deviceName,
                    "Device is offline (state != 3)");
            }

            // Check if update is needed
            if (!forceUpdate && !await DeviceNeedsUpdateAsync(deviceId, 7))
            {
                // Reached only when forceUpdate is false and DeviceNeedsUpdateAsync found a
                // LastInfoUpdate less than 7 days old. A lookup error in that method returns true,
                // so an error never leads here.
                _logger.LogInformation("{LogPrefix} Device {DeviceId} was recently updated, skipping", logPrefix, deviceId);
                return DeviceInfoUpdateResult.CreateSkipped(
                    deviceId,
                    deviceName,
                    "Device was recently updated (use forceUpdate=true to override)");
            }

            // Send OTA commands with existing session
            var commandsResult = await SendOtaCommandsWithSessionAsync(deviceId, sessionId, ppcSessionId);
            // A skip is told apart from a failure only by matching the message text that
            // SendOtaCommandsWithSessionAsync sets when the first send reaches no device. Changing
            // either string turns offline devices into failures, and failures count toward the
            // worker circuit breaker while skips do not.
            if (!commandsResult.Success)
            {
                // Check if it's an offline skip
                if (commandsResult.ErrorMessage?.Contains("not available in PPC active list") == true)
                {
                    return DeviceInfoUpdateResult.CreateSkipped(
                        deviceId,
                        deviceName,
                        commandsResult.ErrorMessage);
                }

                return DeviceInfoUpdateResult.CreateFailure(
                    deviceId,
                    deviceName,
                    $"Failed to execute OTA commands: {commandsResult.ErrorMessage}");
            }

            // Parse responses into DeviceInfo object
            var parsedDeviceInfo = await ParseCommandResponsesAsync(deviceId, commandsResult);

            // Detect changes
            var changesResult = await DetectChangesAsync(deviceId, parsedDeviceInfo);
            // Change detection must run before UpdateComputersTableAsync, because it compares
            // against the Param1 and columns still stored from the previous update. After the
            // write it would compare the new values with themselves and find no changes.
            parsedDeviceInfo.HasChanges = changesResult.HasChanges;
            parsedDeviceInfo.ChangesSummary = changesResult.ChangesSummary;

            // Update database
            var fieldsUpdated = await UpdateComputersTableAsync(deviceId, parsedDeviceInfo);

            // Store configuration files
            await StoreConfigFilesAsync(deviceId, parsedDeviceInfo, commandsResult);

            // Reaching this point means the table update and config storage both finished, because
            // UpdateComputersTableAsync rethrows and any exception jumps to the catch block.
            // fieldsUpdated is the fixed column count returned by that method.
            result = DeviceInfoUpdateResult.CreateSuccess(
                deviceId,
                deviceName,
                parsedDeviceInfo,
                fieldsUpdated,
                parsedDeviceInfo.HasChanges,
                changesResult.ChangedFields);

            // Add command execution details for debugging
            result.CommandDetails = commandsResult.CommandDetails;

            // Called after CommandDetails is attached. The per-command timings come from
            // SendOtaCommandsWithSessionAsync and include the retry and connectivity-test entries
            // when those ran.
            result.Complete();

            _logger.LogInformation(
                "{LogPrefix} Successfully updated device {DeviceId}: {FieldsUpdated} fields updated, HasChanges={HasChanges}",
                logPrefix, deviceId, fieldsUpdated, parsedDeviceInfo.HasChanges);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception from parsing, change detection, the table update or config storage
            // becomes a failure result here instead of leaving the method. Batch workers therefore
            // mostly receive results rather than exceptions from this call.
            _logger.LogError(ex, "[DeviceInfoUpdate] Error updating device {DeviceId}", deviceId);
            result.Complete();
            return DeviceInfoUpdateResult.CreateFailure(
                deviceId,
                result.DeviceName ?? $"Device {deviceId}",
                ex.Message);
        }
    }

    /// <summary>
    /// Create a progress JSON string for database logging
    /// </summary>
    private string BuildProgressJson(
        Models.DeviceInfo.DeviceInfoUpdateBatchResult batchResult,
        int totalDevices,
        int workerCount)
    {
        // Create a snapshot of recent devices
        List<object> recentDevicesSnapshot;
        // The recent-device list is copied into anonymous objects while its lock is held, so
        // serialization below works on the copy and not on the live list.
        lock (batchResult.RecentDevices)
        {
            recentDevicesSnapshot = batchResult.RecentDevices
                .Select(d => (object)new
                {
                    deviceId = d.DeviceId,
                    deviceName = d.DeviceName,
                    status = d.Status,
                    time = d.ProcessedAt.ToString("HH:mm:ss"),
                    changes = d.ChangesCount,
                    error = d.ErrorMessage
                })
                .ToList();
        }

        // processed is the number of results added so far, and totalDevices is the requested
        // count. Example: 37 of 120 gives 37/120.0*100 = 30.83, which the cast truncates to 30.
        // With totalDevices 0 the division is skipped and 0 is reported.
        var progress = new
        {
            totalDevices = totalDevices,
            processed = batchResult.TotalDevices,
            successCount = batchResult.SuccessCount,
            failureCount = batchResult.FailureCount,
            skippedCount = batchResult.SkippedCount,
            changesCount = batchResult.ChangesCount,
            workerCount = workerCount,
            elapsedSeconds = batchResult.Duration.TotalSeconds,
            percentComplete = totalDevices > 0 ? (int)((batchResult.TotalDevices / (double)totalDevices) * 100) : 0,
            recentDevices = recentDevicesSnapshot  // Snapshot captured in lock
        };

        // System.Text.Json serializes the anonymous type with the property names as written above,
        // such as percentComplete and recentDevices, and the nested snapshot objects likewise.
        return System.Text.Json.JsonSerializer.Serialize(progress);
    }

    /// <summary>
    /// Update device information for multiple devices in parallel
    /// </summary>
    /// <param name="deviceIds">List of device IDs to update</param>
    /// <param name="forceUpdate">Force update even if recently updated</param>
    /// <param name="maxConcurrency">Maximum number of concurrent PPC sessions (workers)</param>
    /// <param name="executionId">Optional: execution ID for logging execution progress to database</param>
    public async Task<DeviceInfoUpdateBatchResult> UpdateDevicesInfoAsync(
        IEnumerable<int> deviceIds,
        bool forceUpdate = false,
        int maxConcurrency = 5,
        int? executionId = null)
    {
        // The sequence is enumerated once here. The count, the partitions and the progress totals
        // all use this one list.
        var deviceIdsList = deviceIds.ToList();
        var batchResult = new DeviceInfoUpdateBatchResult
        {
            RequestedDevicesCount = deviceIdsList.Count
        };

        // Validate maxConcurrency
        maxConcurrency = Math.Max(1, Math.Min(20, maxConcurrency));

        // maxConcurrency has just been clamped to 1..20, so 0 becomes 1 and 50 becomes 20. The
        // number of workers can still be lower, because PartitionDevices drops empty partitions.
        _logger.LogInformation("[DeviceInfoUpdate] Starting batch update for {Count} devices with {MaxConcurrency} parallel workers (1 PPC session per worker)",
            deviceIdsList.Count, maxConcurrency);

        // With no devices, no company ID is fetched and no session is opened; the batch is
        // completed and returned empty.
        if (deviceIdsList.Count == 0)
        {
            batchResult.Complete();
            return batchResult;
        }

        // Step 1: Get company ID first (on main thread, before parallel tasks)
        _logger.LogInformation("[DeviceInfoUpdate] Getting company ID before starting workers...");
        var companyId = await _legacyWebServiceClient.GetCompanyIdAsync();
        // On failure the batch returns with no per-device results at all, only
        // RequestedDevicesCount, since no device has been tried.
        if (companyId == 0)
        {
            _logger.LogError("[DeviceInfoUpdate] Failed to get company ID - aborting batch");
            batchResult.Complete();
            return batchResult;
        }
        _logger.LogInformation("[DeviceInfoUpdate] Company ID obtained: {CompanyId}", companyId);

        // Step 2: Partition devices among workers (DF pattern)
        var partitions = PartitionDevices(deviceIdsList, maxConcurrency);

        // Step 3: Create ALL PPC sessions SEQUENTIALLY (before starting workers) to avoid race conditions
        _logger.LogInformation("[DeviceInfoUpdate] Creating {Count} PPC sessions sequentially to avoid race conditions...", partitions.Count);

        // Session i belongs to partition i. This list order is what ties each worker to its own
        // session in the loop below.
        var ppcSessions = new List<int>();
        for (int i = 0; i < partitions.Count; i++)
        {
            // Sessions are started one after another, with a 50 ms pause between them, before any
            // worker starts. No worker opens a session of its own.
            var ppcSessionId = await _legacyWebServiceClient.StartAdminSessionAsync(companyId);
            if (ppcSessionId == 0)
            {
                // One failed start aborts the whole batch. Every session already created is
                // stopped, with stop errors ignored, and the batch returns without results.
                _logger.LogError("[DeviceInfoUpdate] Failed to create PPC session {Index}/{Total}", i + 1, partitions.Count);
                // Cleanup previously created sessions
                foreach (var session in ppcSessions)
                {
                    try { await _legacyWebServiceClient.StopSessionAsync(session); }
                    catch { /* Ignore cleanup errors */ }
                }
                batchResult.Complete();
                return batchResult;
            }

            ppcSessions.Add(ppcSessionId);
            _logger.LogInformation("[DeviceInfoUpdate] Created PPC session {SessionId} ({Index}/{Total})",
                ppcSessionId, i + 1, partitions.Count);

            // Small delay between session creation to let LegacyWebService process
            await Task.Delay(50);
        }

        _logger.LogInformation("[DeviceInfoUpdate] All {Count} PPC sessions created successfully: {Sessions}",
            ppcSessions.Count, string.Join(", ", ppcSessions));

        // Step 4: Process partitions in parallel with pre-allocated sessions
        var tasks = new List<Task>();

        // One task per non-empty partition. Each receives its partition, a 1-based worker ID and
        // the session at the same index.
        for (int i = 0; i < partitions.Count; i++)
        {
            var partition = partitions[i];
            var workerId = i + 1;
            // These per-iteration copies keep each lambda bound to its own partition and session,
            // not to the loop variable.
            var ppcSessionId = ppcSessions[i]; // Pre-allocated session

            // Task.Run starts the worker at once on the thread pool. All workers write into the
            // same batchResult and take lock(batchResult) around each write.
            var task = Task.Run(async () =>
                await ProcessDevicesWithPreAllocatedSessionAsync(
                    partition,
                    workerId,
                    ppcSessionId,
                    forceUpdate,
                    batchResult));

            tasks.Add(task);
        }

        // Start timer for database progress updates if executionId is provided
        System.Threading.Timer? progressTimer = null;

        // Progress logging is active only when executionId has a value. The timer is created after
        // the workers start, so its first tick comes about ten seconds into processing.
        if (executionId.HasValue)
        {
            _logger.LogInformation("[DeviceInfoUpdate] ExecutionId provided ({ExecutionId}) - creating timer for DB updates (10s interval)", executionId.Value);

            // The callback runs on a thread-pool thread while workers are still adding results.
            // Its exceptions are caught and logged, so a failed write neither stops the timer nor
            // reaches the workers.
            progressTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    _logger.LogDebug("[DeviceInfoUpdate] Progress timer tick - updating database");

                    var progressJson = BuildProgressJson(batchResult, deviceIdsList.Count, maxConcurrency);
                    var processedForTotal = batchResult.TotalDevices;
                    // The timer callback is synchronous, so it blocks on the repository task.
                    // processedForTotal is read once, so the stored count matches the value in the
                    // log line below.
                    _taskRepository.UpdateExecutionDetailsAsync(executionId.Value, progressJson, processedForTotal).Wait();

                    _logger.LogInformation("[DeviceInfoUpdate] Database updated: ExecutionId={ExecutionId}, Processed={Processed}/{Total}",
                        executionId.Value, processedForTotal, deviceIdsList.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[DeviceInfoUpdate] Error updating execution progress in database");
                }
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10)); // Update every 10 seconds
        }
        else
        {
            _logger.LogInformation("[DeviceInfoUpdate] No executionId provided - progress updates disabled");
        }

        // The finally block disposes the timer whether Task.WhenAll completes or throws.
        try
        {
            // Wait for all partitions to complete
            await Task.WhenAll(tasks);

            // Completed before the final write, so the serialized progress comes from the finished
            // batch.
            batchResult.Complete();

            // Final database update before returning
            if (executionId.HasValue)
            {
                try
                {
                    var progressJson = BuildProgressJson(batchResult, deviceIdsList.Count, maxConcurrency);
                    var processedForTotal = batchResult.TotalDevices;
                    // This last write is awaited directly. A failure is only logged as a warning
                    // and does not change the returned batch result.
                    await _taskRepository.UpdateExecutionDetailsAsync(executionId.Value, progressJson, processedForTotal);

                    _logger.LogInformation("[DeviceInfoUpdate] Final database update completed: ExecutionId={ExecutionId}",
                        executionId.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[DeviceInfoUpdate] Error in final database update");
                }
            }

            _logger.LogInformation("[DeviceInfoUpdate] Batch update completed: {Summary}", batchResult.GetSummary());

            return batchResult;
        }
        finally
        {
            // Stop and dispose the timer
            progressTimer?.Dispose();
        }
    }

    /// <summary>
    /// Partition devices into N groups for parallel processing (same as DF pattern)
    /// </summary>
    private List<List<int>> PartitionDevices(List<int> deviceIds, int partitionCount)
    {
        // Creates exactly partitionCount lists first, so the modulo index below always points at
        // an existing list.
        var partitions = new List<List<int>>();
        for (int i = 0; i < partitionCount; i++)
        {
            partitions.Add(new List<int>());
        }

        for (int i = 0; i < deviceIds.Count; i++)
        {
            // Round-robin by position. Example: 7 devices into 3 partitions gives [d0,d3,d6],
            // [d1,d4] and [d2,d5].
            var partitionIndex = i % partitionCount;
            partitions[partitionIndex].Add(deviceIds[i]);
        }

        // Empty lists are dropped when there are fewer devices than partitions. For example, 2
        // devices with 5 partitions leave 2 lists, so only 2 sessions are created.
        return partitions.Where(p => p.Count > 0).ToList();
    }

    /// <summary>
    /// Process a partition of devices with a PPC session pre-allocated (no race conditions)
    /// </summary>
    private async Task ProcessDevicesWithPreAllocatedSessionAsync(
        List<int> deviceIds,
        int workerId,
        int ppcSessionId,
        bool forceUpdate,
        DeviceInfoUpdateBatchResult batchResult)
    {
        // The outer try covers failures outside the per-device handler. The finally block releases
        // the session that UpdateDevicesInfoAsync created for this worker, whether the loop ends
        // normally, breaks or throws.
        try
        {
            _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Starting worker with {Count} devices using pre-allocated PPC session {PpcSessionId}",
                workerId, deviceIds.Count, ppcSessionId);

            // consecutiveFailures counts failures since the last success or skip. processedCount
            // counts devices whose result came back from UpdateDeviceInfoWithSessionAsync.
            var consecutiveFailures = 0;
            var processedCount = 0;
            const int MAX_CONSECUTIVE_FAILURES = 10;

            // Devices are handled one at a time on the worker's single session, with a 1 second
            // pause after each, on top of the delays inside the command sequence.
            foreach (var deviceId in deviceIds)
            {
                try
                {
                    // Worker uses its pre-allocated session (NO race condition!)
                    var result = await UpdateDeviceInfoWithSessionAsync(deviceId, ppcSessionId, forceUpdate, workerId);

                    // The summary result and the recent-device entry are added under one lock on
                    // batchResult, since other workers add to it at the same time.
                    lock (batchResult)
                    {
                        batchResult.AddResult(result);

                        // Add to recent devices for dashboard visualization
                        var hasChanges = result.HasChanges != false ? 1 : 0;
                        batchResult.AddRecentDevice(
                            result.DeviceId,
                            result.DeviceName ?? $"Device {result.DeviceId}",
                            result.Success,
                            result.IsSkipped,
                            hasChanges,
                            result.ErrorMessage);
                    }

                    // Reset consecutive failures counter on success
                    if (result.Success || result.IsSkipped)
                    {
                        // A skip resets the counter just as a success does, so offline or recently
                        // updated devices never trip the breaker. Example: fail, fail, skip, fail
                        // leaves the counter at 1.
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        consecutiveFailures++;
                        _logger.LogWarning("[DeviceInfoUpdate][Worker-{WorkerId}] Device {DeviceId} failed ({ConsecutiveFailures} consecutive failures)",
                            workerId, deviceId, consecutiveFailures);
                    }

                    processedCount++;

                    // CIRCUIT BREAKER: Stop if too many consecutive failures
                    if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
                    {
                        // Reached on the tenth failure in a row. Entries from index processedCount
                        // to the end of the partition are added as failures and this worker leaves
                        // its loop, while the other workers carry on.
                        _logger.LogError("[DeviceInfoUpdate][Worker-{WorkerId}] STOPPING: {MaxFailures} consecutive failures detected. Processed {Processed}/{Total} devices. Task will retry in next execution cycle.",
                            workerId, MAX_CONSECUTIVE_FAILURES, processedCount, deviceIds.Count);

                        // Mark remaining devices as failed
                        lock (batchResult)
                        {
                            for (int i = processedCount; i < deviceIds.Count; i++)
                            {
                                batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                                    deviceIds[i],
                                    $"Device {deviceIds[i]}",
                                    $"Worker stopped due to {MAX_CONSECUTIVE_FAILURES} consecutive failures (circuit breaker)"));
                            }
                        }

                        break; // Exit the device processing loop
                    }

                    // Small delay between devices to avoid overwhelming the API
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    // An exception thrown out of the update call lands here. It is recorded as a
                    // failure for this device and counts toward the same consecutive-failure
                    // limit.
                    _logger.LogError(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Unhandled error updating device {DeviceId}",
                        workerId, deviceId);
                    lock (batchResult)
                    {
                        batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                            deviceId,
                            $"Device {deviceId}",
                            $"Unhandled exception: {ex.Message}"));
                    }

                    // Track failure in circuit breaker
                    consecutiveFailures++;
                    // Ten failures in a row end this worker's loop here as well, and its session
                    // is still stopped in the finally block.
                    if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
                    {
                        _logger.LogError("[DeviceInfoUpdate][Worker-{WorkerId}] STOPPING: {MaxFailures} consecutive exceptions. Processed {Processed}/{Total} devices.",
                            workerId, MAX_CONSECUTIVE_FAILURES, processedCount + 1, deviceIds.Count);
                        break; // Exit circuit breaker
                    }

                    // Continue with other devices
                    await Task.Delay(1000);
                }
            }

            _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Completed: processed {Processed}/{Total} devices with PPC session {PpcSessionId}",
                workerId, processedCount, deviceIds.Count, ppcSessionId);
        }
        catch (Exception ex)
        {
            // Devices that already have a result keep it. Only devices with no entry in
            // batchResult.Results get a fatal-error failure, so this step adds at most one result
            // per device.
            _logger.LogError(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Fatal error in worker", workerId);
            lock (batchResult)
            {
                // Mark all remaining devices as failed
                foreach (var deviceId in deviceIds)
                {
                    if (!batchResult.Results.Any(r => r.DeviceId == deviceId))
                    {
                        batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                            deviceId,
                            $"Device {deviceId}",
                            $"Worker fatal error: {ex.Message}"));
                    }
                }
            }
        }
        finally
        {
            // Always stop the pre-allocated PPC session
            if (ppcSessionId > 0)
            {
                // StopSessionAsync errors are logged and swallowed, so a release failure does not
                // fault the worker task that Task.WhenAll awaits.
                try
                {
                    await _legacyWebServiceClient.StopSessionAsync(ppcSessionId);
                    _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Released PPC session {PpcSessionId}",
                        workerId, ppcSessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Failed to stop PPC session {PpcSessionId}",
                        workerId, ppcSessionId);
                }
            }
        }
    }

    /// <summary>
    /// Process a partition of devices with a dedicated PPC session (LEGACY - may have race conditions)
    /// </summary>
    [Obsolete("Use ProcessDevicesWithPreAllocatedSessionAsync instead to avoid race conditions")]
    private async Task ProcessDevicesWithDedicatedSessionAsync(
        List<int> deviceIds,
        int workerId,
        int companyId,
        bool forceUpdate,
        DeviceInfoUpdateBatchResult batchResult)
    {
        // This worker starts its own session from companyId rather than receiving one. The initial
        // 0 lets the finally block skip the stop when the start fails.
        int ppcSessionId = 0;

        try
        {
            _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Starting worker with {Count} devices using companyId={CompanyId}",
                workerId, deviceIds.Count, companyId);

            // Create a dedicated PPC session for this worker
            ppcSessionId = await _legacyWebServiceClient.StartAdminSessionAsync(companyId);
            // When the session cannot start, every device in the partition is recorded as failed
            // and the method returns. The finally block sees ppcSessionId 0 and stops nothing.
            if (ppcSessionId == 0)
            {
                _logger.LogError("[DeviceInfoUpdate][Worker-{WorkerId}] Failed to start admin session", workerId);
                lock (batchResult)
                {
                    foreach (var deviceId in deviceIds)
                    {
                        batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                            deviceId,
                            $"Device {deviceId}",
                            "Failed to start admin session"));
                    }
                }
                return;
            }

            _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Created PPC session {PpcSessionId} for {Count} devices",
                workerId, ppcSessionId, deviceIds.Count);

            var consecutiveFailures = 0;
            var processedCount = 0;
            const int MAX_CONSECUTIVE_FAILURES = 10;

            // From here on, the per-device loop, the circuit breaker and the fatal-error handling
            // behave as in ProcessDevicesWithPreAllocatedSessionAsync.
            foreach (var deviceId in deviceIds)
            {
                try
                {
                    // Use the simplified method with this worker's dedicated session
                    var result = await UpdateDeviceInfoWithSessionAsync(deviceId, ppcSessionId, forceUpdate, workerId);

                    lock (batchResult)
                    {
                        batchResult.AddResult(result);

                        // Add to recent devices for dashboard visualization
                        var hasChanges = result.HasChanges != false ? 1 : 0;
                        batchResult.AddRecentDevice(
                            result.DeviceId,
                            result.DeviceName ?? $"Device {result.DeviceId}",
                            result.Success,
                            result.IsSkipped,
                            hasChanges,
                            result.ErrorMessage);
                    }

                    // Reset consecutive failures counter on success
                    if (result.Success || result.IsSkipped)
                    {
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        consecutiveFailures++;
                        _logger.LogWarning("[DeviceInfoUpdate][Worker-{WorkerId}] Device {DeviceId} failed ({ConsecutiveFailures} consecutive failures)",
                            workerId, deviceId, consecutiveFailures);
                    }

                    processedCount++;

                    // CIRCUIT BREAKER: Stop if too many consecutive failures
                    if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
                    {
                        _logger.LogError("[DeviceInfoUpdate][Worker-{WorkerId}] STOPPING: {MaxFailures} consecutive failures detected. Processed {Processed}/{Total} devices. Task will retry in next execution cycle.",
                            workerId, MAX_CONSECUTIVE_FAILURES, processedCount, deviceIds.Count);

                        // Mark remaining devices as failed
                        lock (batchResult)
                        {
                            for (int i = processedCount; i < deviceIds.Count; i++)
                            {
                                batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                                    deviceIds[i],
                                    $"Device {deviceIds[i]}",
                                    $"Worker stopped due to {MAX_CONSECUTIVE_FAILURES} consecutive failures (circuit breaker)"));
                            }
                        }

                        break; // Exit the device processing loop
                    }

                    // Small delay between devices to avoid overwhelming the API
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Unhandled error updating device {DeviceId}",
                        workerId, deviceId);
                    lock (batchResult)
                    {
                        batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                            deviceId,
                            $"Device {deviceId}",
                            $"Unhandled exception: {ex.Message}"));
                    }

                    // Track failure in circuit breaker
                    consecutiveFailures++;
                    if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
                    {
                        _logger.LogError("[DeviceInfoUpdate][Worker-{WorkerId}] STOPPING: {MaxFailures} consecutive exceptions. Processed {Processed}/{Total} devices.",
                            workerId, MAX_CONSECUTIVE_FAILURES, processedCount + 1, deviceIds.Count);
                        break; // Exit circuit breaker
                    }

                    // Continue with other devices
                    await Task.Delay(1000);
                }
            }

            _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Completed: processed {Processed}/{Total} devices with PPC session {PpcSessionId}",
                workerId, processedCount, deviceIds.Count, ppcSessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Fatal error in worker", workerId);
            lock (batchResult)
            {
                // Mark all remaining devices as failed
                foreach (var deviceId in deviceIds)
                {
                    if (!batchResult.Results.Any(r => r.DeviceId == deviceId))
                    {
                        batchResult.AddResult(DeviceInfoUpdateResult.CreateFailure(
                            deviceId,
                            $"Device {deviceId}",
                            $"Worker fatal error: {ex.Message}"));
                    }
                }
            }
        }
        finally
        {
            // Always stop the dedicated PPC session
            if (ppcSessionId > 0)
            {
                try
                {
                    await _legacyWebServiceClient.StopSessionAsync(ppcSessionId);
                    _logger.LogInformation("[DeviceInfoUpdate][Worker-{WorkerId}] Released PPC session {PpcSessionId}",
                        workerId, ppcSessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[DeviceInfoUpdate][Worker-{WorkerId}] Failed to stop PPC session {PpcSessionId}",
                        workerId, ppcSessionId);
                }
            }
        }
    }

    #region Target Methods

    /// <summary>
    /// Update all active devices
    /// </summary>
    public async Task<DeviceInfoUpdateBatchResult> UpdateAllActiveDevicesAsync(bool forceUpdate = false)
    {
        _logger.LogInformation("[DeviceInfoUpdate] Getting list of active devices needing update");

        // With forceUpdate, 0 days goes to the query, so the cutoff is the current UTC time: every
        // online type-2 device with an earlier or null LastInfoUpdate is returned. Without it,
        // only devices whose update is older than 7 days are returned.
        var deviceIds = await GetDevicesNeedingUpdateAsync(forceUpdate ? 0 : 7);

        _logger.LogInformation("[DeviceInfoUpdate] Found {Count} devices needing update", deviceIds.Count);

        // Runs with a fixed 5 workers and no executionId, so no progress is written to the task
        // repository.
        return await UpdateDevicesInfoAsync(deviceIds, forceUpdate, 5, null);
    }

    /// <summary>
    /// Get devices that need info update (not updated in the last X days)
    /// </summary>
    public async Task<List<int>> GetDevicesNeedingUpdateAsync(int daysSinceLastUpdate = 7)
    {
        // Filled row by row. The catch returns it as is, so an error mid-read yields the IDs read
        // so far and an error before reading yields an empty list.
        var deviceIds = new List<int>();

        try
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            // state 3 is the same online test that GetDeviceBasicInfoAsync uses. ORDER BY returns
            // ascending IDs, which PartitionDevices then deals out round-robin to the workers.
            var query = @"
                    SELECT c.compteurLANVORIX
                    FROM Computers c
                    WHERE c.state = 3
                    AND c.type = 2
                    AND (c.LastInfoUpdate IS NULL OR c.LastInfoUpdate < DATEADD(DAY, -@DaysSinceLastUpdate, GETUTCDATE()))
                    ORDER BY c.compteurLANVORIX";

            using var command = new SqlCommand(query, connection);
            // The day count is a parameter negated inside DATEADD. With 7 the cutoff is seven days
            // before GETUTCDATE(), which matches the UTC value that UpdateComputersTableAsync
            // writes.
            command.Parameters.AddWithValue("@DaysSinceLastUpdate", daysSinceLastUpdate);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                deviceIds.Add(reader.GetInt32(0));
            }

            return deviceIds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate] Error getting devices needing update");
            return deviceIds;
        }
    }

    /// <summary>
    /// Check if a device needs update based on last update timestamp
    /// </summary>
    public async Task<bool> DeviceNeedsUpdateAsync(int deviceId, int daysSinceLastUpdate = 7)
    {
        // Any error returns true below, so a failed lookup lets the device be updated rather than
        // skipped.
        try
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            var query = @"
                    SELECT LastInfoUpdate
                    FROM Computers
                    WHERE compteurLANVORIX = @DeviceId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);

            var result = await command.ExecuteScalarAsync();

            // No matching row and a NULL LastInfoUpdate both count as never updated.
            if (result == null || result == DBNull.Value)
            {
                // Never updated
                return true;
            }

            var lastUpdate = (DateTime)result;
            // LastInfoUpdate is written with DateTime.UtcNow, so comparing with UtcNow keeps both
            // sides in UTC. Example: with a limit of 7, a value 6.5 days old gives false and one
            // 7.2 days old gives true.
            var daysSince = (DateTime.UtcNow - lastUpdate).TotalDays;

            return daysSince >= daysSinceLastUpdate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate] Error checking if device {DeviceId} needs update", deviceId);
            return true; // If error, assume it needs update
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Get device basic information (PCName, sessionId, state)
    /// </summary>
    private async Task<(string deviceName, int sessionId, bool isOnline)?> GetDeviceBasicInfoAsync(int deviceId)
    {
        // Returns null for both a missing row and an exception, so callers cannot tell the two
        // apart.
        try
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            var query = @"
                    SELECT c.PCName, c.compteurLANVORIX as SessionId, c.state
                    FROM Computers c
                    WHERE c.compteurLANVORIX = @DeviceId";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // A NULL PCName falls back to "Device {id}", the same placeholder the failure
                // results use.
                var deviceName = reader.IsDBNull(0) ? $"Device {deviceId}" : reader.GetString(0);
                var sessionId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                // Only the value 3 counts as online; every other state makes the caller skip the
                // device.
                var state = reader.GetInt32(2);
                var isOnline = state == 3;

                return (deviceName, sessionId, isOnline);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate] Error getting basic info for device {DeviceId}", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Send OTA commands to device with a pre-allocated PPC session (NO session management)
    /// </summary>
    private async Task<OtaCommandsResult> SendOtaCommandsWithSessionAsync(int deviceId, int targetSessionId, int ppcSessionId)
    {
        _logger.LogError("[DeviceInfoUpdate-DIAGNOSTIC] ★★★ SendOtaCommandsWithSessionAsync CALLED - Entry Point ★★★ DeviceId={DeviceId}, PpcSessionId={PpcSessionId}",
            deviceId, ppcSessionId);

        // Success stays false until the required 060¤info step passes. Each early return sets an
        // ErrorMessage that UpdateDeviceInfoWithSessionAsync inspects.
        var result = new OtaCommandsResult();

        try
        {
            _logger.LogDebug(
                "[DeviceInfoUpdate] Sending OTA commands to device {DeviceId} with existing PPC session {PpcSessionId}",
                deviceId, ppcSessionId);

            // OTA Command 060¤info (required) - PPC session is now established
            var cmd060Start = DateTime.UtcNow;
            // The command string embeds the PPC session ID, and the command is also sent with that
            // session. Every command below follows the same pattern.
            var otaCommand060 = $"1!{ppcSessionId}!060¤info";
            var cmd060Sent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand060, ppcSessionId);

            // A send count of 0 means no device took the command. It is reported with the exact
            // text that UpdateDeviceInfoWithSessionAsync matches to record a skip instead of a
            // failure.
            if (cmd060Sent == 0)
            {
                result.Success = false;
                result.ErrorMessage = "Device not available in PPC active list (offline or powered off)";
                _logger.LogInformation(
                    "[DeviceInfoUpdate] Device {DeviceId} skipped: Not in active PPC list (offline or powered off)",
                    deviceId);
                return result;
            }

            // Polling reads the reply on the same session. Only the first device message is used,
            // and its length becomes ResponseSize, or 0 when there is no message.
            var cmdResult060 = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);
            result.CommandDetails["060¤info"] = new CommandExecutionDetail
            {
                CommandName = "060¤info",
                Success = cmdResult060.Success,
                ErrorMessage = cmdResult060.Error,
                ExecutionTime = DateTime.UtcNow - cmd060Start,
                ResponseSize = cmdResult060.DeviceMessages?.FirstOrDefault()?.Length ?? 0
            };

            // If 060 failed, handle known LegacyWebService race condition
            if (!cmdResult060.Success)
            {
                // On failure, a 092¤license command is sent after 2 s to test whether the device
                // answers at all. If it does, 060¤info is retried once after another 2 s;
                // otherwise the device fails with both errors in the message. This path adds at
                // least 4 s before the normal sequence resumes.
                _logger.LogWarning(
                    "[DeviceInfoUpdate] Device {DeviceId}: 060¤info failed ({Error}), testing device connectivity with 092¤license before abandoning...",
                    deviceId, cmdResult060.Error);

                // Wait 2 seconds for LWS race condition to clear
                await Task.Delay(2000);

                // Test if device is actually reachable by sending lightweight 092¤license command
                var cmd092TestStart = DateTime.UtcNow;
                var otaCommand092Test = $"1!{ppcSessionId}!092¤license";
                var cmd092TestSent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand092Test, ppcSessionId);

                // A send count of 0 for the test command fails the update here as an offline
                // device, and because the message differs from the skip text, it counts as a
                // failure, not a skip.
                if (cmd092TestSent > 0)
                {
                    var cmdResult092Test = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);

                    // Stored under its own key so that it does not collide with the later
                    // 092¤license entry.
                    result.CommandDetails["092¤license_test"] = new CommandExecutionDetail
                    {
                        CommandName = "092¤license (connectivity test)",
                        Success = cmdResult092Test.Success,
                        ErrorMessage = cmdResult092Test.Error,
                        ExecutionTime = DateTime.UtcNow - cmd092TestStart,
                        ResponseSize = cmdResult092Test.DeviceMessages?.FirstOrDefault()?.Length ?? 0
                    };

                    // If 092 SUCCEEDS → device is reachable, retry 060 ONE more time (huge log timeout race condition)
                    if (cmdResult092Test.Success)
                    {
                        _logger.LogInformation(
                            "[DeviceInfoUpdate] Device {DeviceId}: 092¤license successful → device is responsive. Retrying 060¤info once (possible huge log issue)...",
                            deviceId);

                        await Task.Delay(2000);

                        var cmd060RetryStart = DateTime.UtcNow;
                        var otaCommand060Retry = $"1!{ppcSessionId}!060¤info";
                        var cmd060RetrySent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand060Retry, ppcSessionId);

                        if (cmd060RetrySent > 0)
                        {
                            var cmdResult060Retry = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);

                            // Recorded as "060¤info_retry", leaving the first attempt under
                            // "060¤info" so both timings remain visible.
                            result.CommandDetails["060¤info_retry"] = new CommandExecutionDetail
                            {
                                CommandName = "060¤info (retry after 092 success)",
                                Success = cmdResult060Retry.Success,
                                ErrorMessage = cmdResult060Retry.Error,
                                ExecutionTime = DateTime.UtcNow - cmd060RetryStart,
                                ResponseSize = cmdResult060Retry.DeviceMessages?.FirstOrDefault()?.Length ?? 0
                            };

                            if (cmdResult060Retry.Success)
                            {
                                _logger.LogInformation(
                                    "[DeviceInfoUpdate] Device {DeviceId}: 060¤info RETRY successful! Using retry response.",
                                    deviceId);

                                // The retry result replaces the first one, so Response060 below is
                                // read from the successful retry.
                                cmdResult060 = cmdResult060Retry;
                                // Continue with normal flow - cmdResult060 now contains successful retry
                            }
                            else
                            {
                                result.Success = false;
                                // cmdResult060 still holds the first attempt here, so the message
                                // carries both errors.
                                result.ErrorMessage = $"060¤info failed twice (device responded to 092 → possible huge log timeout). First: {cmdResult060.Error}, Retry: {cmdResult060Retry.Error}";
                                _logger.LogError(
                                    "[DeviceInfoUpdate] Device {DeviceId}: 060¤info failed TWICE despite 092 success → possible huge log timeout or device issue",
                                    deviceId);
                                return result;
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.ErrorMessage = $"060¤info retry failed to send (device disappeared). Original error: {cmdResult060.Error}";
                            _logger.LogError(
                                "[DeviceInfoUpdate] Device {DeviceId}: 060¤info retry failed to send (device disappeared after 092 success)",
                                deviceId);
                            return result;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = $"060¤info AND 092¤license both failed → device unreachable or broken. 060: {cmdResult060.Error}, 092: {cmdResult092Test.Error}";
                        _logger.LogError(
                            "[DeviceInfoUpdate] Device {DeviceId}: BOTH 060 and 092 failed → device is truly broken or offline",
                            deviceId);
                        return result;
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorMessage = $"060¤info failed and 092¤license test could not be sent → device offline. 060 error: {cmdResult060.Error}";
                    _logger.LogError(
                        "[DeviceInfoUpdate] Device {DeviceId}: 092 test could not be sent → device is offline",
                        deviceId);
                    return result;
                }
            }

            // The update depends only on the 060 reply. ParseCommandResponsesAsync receives an
            // empty string if no message came back.
            result.Response060 = cmdResult060.DeviceMessages?.FirstOrDefault();
            _logger.LogDebug("[DeviceInfoUpdate] Device {DeviceId}: 060¤info result - success={Success}, error='{Error}'",
                deviceId, cmdResult060.Success, cmdResult060.Error);

            // 1 s pauses separate the commands. With the three pauses in this sequence, that is 3
            // s of fixed delay per device on top of polling time.
            await Task.Delay(1000);

            // OTA Command 092¤clearlogs (attempt to clear logs)
            var cmd092ClearStart = DateTime.UtcNow;
            // The clear-logs result is recorded and logged but never changes Success, so neither a
            // failed send nor a failed poll stops the sequence.
            var otaCommand092Clear = $"1!{ppcSessionId}!092¤clearlogs";
            var cmd092ClearSent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand092Clear, ppcSessionId);
            if (cmd092ClearSent > 0)
            {
                var cmdResult092Clear = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);
                result.CommandDetails["092¤clearlogs"] = new CommandExecutionDetail
                {
                    CommandName = "092¤clearlogs",
                    Success = cmdResult092Clear.Success,
                    ErrorMessage = cmdResult092Clear.Error,
                    ExecutionTime = DateTime.UtcNow - cmd092ClearStart,
                    ResponseSize = cmdResult092Clear.DeviceMessages?.FirstOrDefault()?.Length ?? 0
                };

                if (cmdResult092Clear.Success)
                {
                    _logger.LogDebug("[DeviceInfoUpdate] Device {DeviceId}: logs cleared successfully", deviceId);
                }
                else
                {
                    _logger.LogWarning("[DeviceInfoUpdate] Device {DeviceId}: failed to clear logs: {Error}",
                        deviceId, cmdResult092Clear.Error);
                }
            }
            else
            {
                _logger.LogWarning("[DeviceInfoUpdate] Device {DeviceId}: failed to send 092¤clearlogs command (device not available)", deviceId);
            }

            await Task.Delay(1000);

            // OTA Command 066¤GetIniFile (self-service only, optional)
            var cmd066Start = DateTime.UtcNow;
            var otaCommand066 = $"1!{ppcSessionId}!066¤GetIniFile";
            var cmd066Sent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand066, ppcSessionId);
            // 066¤GetIniFile is optional. Response066 stays null when the send reaches no device,
            // and after a failed poll it still takes whatever first message came back.
            if (cmd066Sent > 0)
            {
                var cmdResult066 = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);
                result.CommandDetails["066¤GetIniFile"] = new CommandExecutionDetail
                {
                    CommandName = "066¤GetIniFile",
                    Success = cmdResult066.Success,
                    ErrorMessage = cmdResult066.Error,
                    ExecutionTime = DateTime.UtcNow - cmd066Start,
                    ResponseSize = cmdResult066.DeviceMessages?.FirstOrDefault()?.Length ?? 0
                };
                result.Response066 = cmdResult066.DeviceMessages?.FirstOrDefault();
            }

            // OTA Command 092¤license (optional)
            await Task.Delay(1000);

            var cmd092Start = DateTime.UtcNow;
            var otaCommand092 = $"1!{ppcSessionId}!092¤license";
            var cmd092Sent = await _legacyWebServiceClient.SendCommandAsync(new[] { deviceId }, otaCommand092, ppcSessionId);
            // As with 066, a missing or failed license reply leaves Success true.
            // Response092License is set from the first message whenever the send count is above 0.
            if (cmd092Sent > 0)
            {
                var cmdResult092 = await _legacyWebServiceClient.PollCommandResultAsync(ppcSessionId);
                result.CommandDetails["092¤license"] = new CommandExecutionDetail
                {
                    CommandName = "092¤license",
                    Success = cmdResult092.Success,
                    ErrorMessage = cmdResult092.Error,
                    ExecutionTime = DateTime.UtcNow - cmd092Start,
                    ResponseSize = cmdResult092.DeviceMessages?.FirstOrDefault()?.Length ?? 0
                };
                result.Response092License = cmdResult092.DeviceMessages?.FirstOrDefault();
            }

            // Reached once 060¤info succeeded, on the first try or on the retry. The optional
            // commands never turn this to false.
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            // A client exception becomes a failure carrying the exception text. That text does not
            // match the skip text, so it counts as a failure.
            _logger.LogError(ex, "[DeviceInfoUpdate] Error sending OTA commands to device {DeviceId}", deviceId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Parse OTA command responses into DeviceInfo object
    /// </summary>
    private async Task<Models.DeviceInfo.DeviceInfo> ParseCommandResponsesAsync(int deviceId, OtaCommandsResult commandsResult)
    {
        // 060 is always parsed, with an empty string when there was no reply, so a DeviceInfo
        // always comes back. The 066 and then the 092 replies are applied on top of it, and each
        // call returns the object that the next one uses.
        var deviceInfo = await _deviceInfoParser.Parse060InfoResponseAsync(
            commandsResult.Response060 ?? "",
            deviceId);

        if (!string.IsNullOrEmpty(commandsResult.Response066))
        {
            deviceInfo = await _deviceInfoParser.Parse066IniFileResponseAsync(
                commandsResult.Response066,
                deviceInfo);
        }

        if (!string.IsNullOrEmpty(commandsResult.Response092License))
        {
            deviceInfo = await _deviceInfoParser.Parse092LicenseResponseAsync(
                commandsResult.Response092License,
                deviceInfo);
        }

        return deviceInfo;
    }

    /// <summary>
    /// Extract argument from OTA response (comma-separated)
    /// </summary>
    private static string GetArgument(string source, int num)
    {
        // Reads group num from a string of "number,value" groups separated by '¤'. It expects the
        // groups in ascending order and returns "" as soon as it sees a number above num. Example:
        // "1,A¤3,B" with num 3 returns "B"; with num 2 it reaches 3 > 2 and returns "".
        int pos1 = -1;
        int pos2, nr;
        try
        {
            if (source == null || source == "")
                return "";

            do
            {
                // pos1 is the separator before the current group (-1 for the first group), so pos2
                // is the comma that ends that group's number.
                pos2 = source.IndexOf(',', pos1 + 1);
                if (pos2 == -1)
                    return "";

                // Verify that value between 0, and , is == num
                string s1 = source.Substring(pos1 + 1, pos2 - pos1 - 1);
                // A group number that is not an integer ends the search with "".
                if (!int.TryParse(s1, out nr))
                    return "";
                if (nr > num)
                    return "";

                if (nr == num)
                {
                    // The value runs to the next '¤', or to the end of the string for the last
                    // group.
                    pos1 = source.IndexOf('¤', pos2 + 1);
                    if (pos1 == -1)
                        return source.Substring(pos2 + 1);
                    return source.Substring(pos2 + 1, pos1 - pos2 - 1);
                }

                // Find next group of data
                pos1 = source.IndexOf('¤', pos2 + 1);
            } while (pos1 != -1);

            // Reached when the last group's number was below num and no later group exists.
            return "";
        }
        catch { }
        // Any exception from the substring work is swallowed and treated as a missing group.
        return "";
    }

    /// <summary>
    /// Detect changes between stored and new device info
    /// </summary>
    private async Task<(bool HasChanges, string ChangesSummary, List<string> ChangedFields)> DetectChangesAsync(
        int deviceId,
        Models.DeviceInfo.DeviceInfo newDeviceInfo)
    {
        var changedFields = new List<string>();

        try
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            // Reads the previous Param1 string and the separate columns, both written by the last
            // UpdateComputersTableAsync for this device.
            var query = "SELECT Param1, Brand, Hardware, DisplayFirmware, TVToolsVersion FROM Computers WHERE compteurLANVORIX = @DeviceId";
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);

            using var reader = await command.ExecuteReaderAsync();
            // No row here, or an empty Param1 below, reports every field as changed with the
            // single marker "ALL".
            if (!await reader.ReadAsync())
            {
                // Device not found, first update
                return (true, "First update - device not found in database", new List<string> { "ALL" });
            }

            var param1 = reader.IsDBNull(0) ? null : reader.GetString(0);
            var brand = reader.IsDBNull(1) ? null : reader.GetString(1);
            var hardware = reader.IsDBNull(2) ? null : reader.GetString(2);
            var displayFirmware = reader.IsDBNull(3) ? null : reader.GetString(3);
            var tvToolsVersion = reader.IsDBNull(4) ? null : reader.GetString(4);

            // If Param1 is empty, this is the first update
            if (string.IsNullOrEmpty(param1))
            {
                return (true, "First update - no previous data", new List<string> { "ALL" });
            }

            // Parse stored values
            var storedVersion = GetArgument(param1, 1);
            // The group numbers match BuildParam1String: 1 Version, 2 Brand, 3 Display, 4
            // Hardware, 5 AndroidVersion, 9 TVLauncher, 10 TVService and 31 Licence.
            var storedBrand = GetArgument(param1, 2);
            var storedDisplay = GetArgument(param1, 3);
            var storedHardware = GetArgument(param1, 4);
            var storedAndroidVersion = GetArgument(param1, 5);
            var storedTvLauncher = GetArgument(param1, 9);
            var storedTvService = GetArgument(param1, 10);
            var storedLicence = GetArgument(param1, 31);

            // An absent group reads as "", so a value the player did not send is compared as "".
            // Compare fields
            if (!string.Equals(storedVersion, newDeviceInfo.Version ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("Version");

            // For Brand, Display and Hardware the dedicated column wins, and the Param1 group is
            // used only when the column is NULL. The comparison ignores case, so stored "abc"
            // against new "ABC" is not a change.
            if (!string.Equals(brand ?? storedBrand, newDeviceInfo.Brand ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("Brand");

            if (!string.Equals(displayFirmware ?? storedDisplay, newDeviceInfo.Display ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("Display");

            if (!string.Equals(hardware ?? storedHardware, newDeviceInfo.Hardware ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("Hardware");

            if (!string.Equals(storedAndroidVersion, newDeviceInfo.AndroidVersion ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("AndroidVersion");

            if (!string.Equals(storedTvLauncher, newDeviceInfo.TVLauncher ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("TVLauncher");

            if (!string.Equals(storedTvService, newDeviceInfo.TVService ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("TVService");

            if (!string.Equals(storedLicence, newDeviceInfo.Licence ?? "", StringComparison.OrdinalIgnoreCase))
                changedFields.Add("Licence");

            // When no field differs, the result is no changes with an empty field list.
            if (changedFields.Count == 0)
            {
                return (false, "No changes detected", new List<string>());
            }

            // Example: when Version and Licence differ, the summary is "Version, Licence changed".
            var summary = string.Join(", ", changedFields) + " changed";
            return (true, summary, changedFields);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate] Error detecting changes for device {DeviceId}", deviceId);
            // An error here is reported as no changes, so the update continues and HasChanges is
            // stored as false.
            return (false, $"Error detecting changes", new List<string>());
        }
    }

    /// <summary>
    /// Update Computers table with new device information
    /// </summary>
    private async Task<int> UpdateComputersTableAsync(int deviceId, Models.DeviceInfo.DeviceInfo deviceInfo)
    {
        try
        {
            using var connection = new SqlConnection(_configuration.ConnectionString);
            await connection.OpenAsync();

            // Get current ScheduleLevelFullPath before update
            var selectQuery = @"
                    SELECT ScheduleLevelFullPath
                    FROM Computers
                    WHERE compteurLANVORIX = @DeviceId";

            using var selectCommand = new SqlCommand(selectQuery, connection);
            selectCommand.Parameters.AddWithValue("@DeviceId", deviceId);
            // The stored schedule path overrides whatever the parser set, so Param1 group 12 keeps
            // the database value. A NULL column leaves the parsed value in place.
            var currentScheduleLevel = await selectCommand.ExecuteScalarAsync();
            if (currentScheduleLevel != null && currentScheduleLevel != DBNull.Value)
            {
                deviceInfo.ScheduleLevelFullPath = (string)currentScheduleLevel;
            }

            // Build Param1 string (legacy format: "1,value¤2,value¤3,value...")
            // This preserves the Param1 string for backward compatibility with legacy systems
            var param1String = BuildParam1String(deviceInfo);

            // Update Param1 with the rebuilt string, and also update individual columns
            // This ensures both Param1 and the modern columns are kept in sync
            var query = @"
                    UPDATE Computers
                    SET LastInfoUpdate = @LastInfoUpdate,
                        Param1 = @Param1,
                        Brand = @Brand,
                        Hardware = @Hardware,
                        DisplayFirmware = @DisplayFirmware,
                        TVToolsVersion = @TVToolsVersion
                    WHERE compteurLANVORIX = @DeviceId";

            // Param1 is rebuilt entirely from deviceInfo, so a group the new replies did not fill
            // is removed from the stored string. The four columns receive the same values as
            // groups 1 to 4. LastInfoUpdate is set to the current UTC time, which the 7-day checks
            // read.
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DeviceId", deviceId);
            command.Parameters.AddWithValue("@LastInfoUpdate", DateTime.UtcNow);
            command.Parameters.AddWithValue("@Param1", param1String);
            // Null properties are written as DBNull, so a missing value clears its column.
            // DetectChangesAsync then falls back to the Param1 group for that field.
            command.Parameters.AddWithValue("@Brand", (object?)deviceInfo.Brand ?? DBNull.Value);
            command.Parameters.AddWithValue("@Hardware", (object?)deviceInfo.Hardware ?? DBNull.Value);
            command.Parameters.AddWithValue("@DisplayFirmware", (object?)deviceInfo.Display ?? DBNull.Value);
            command.Parameters.AddWithValue("@TVToolsVersion", (object?)deviceInfo.Version ?? DBNull.Value);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            _logger.LogDebug("[DeviceInfoUpdate] Updated Computers table for device {DeviceId}: {Rows} rows affected, Brand={Brand}, Hardware={Hardware}, Version={Version}",
                deviceId, rowsAffected, deviceInfo.Brand, deviceInfo.Hardware, deviceInfo.Version);

            // The count is the six columns in the SET list, not rowsAffected, so it is 6 even when
            // no row matched.
            return 6; // LastInfoUpdate, Param1, Brand, Hardware, DisplayFirmware, TVToolsVersion
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceInfoUpdate] Error updating Computers table for device {DeviceId}", deviceId);
            // Rethrown so that UpdateDeviceInfoWithSessionAsync fails the device and
            // StoreConfigFilesAsync is not reached.
            throw;
        }
    }

    /// <summary>
    /// Add an argument to Param1 string
    /// </summary>
    private static string AddArgument(string source, int num, string arg)
    {
        // A null source is treated as empty, and a null or empty arg leaves the string unchanged,
        // so no group is written without a value. Example: ("", 1, "2.0") gives "1,2.0", then
        // ("1,2.0", 4, "hw") gives "1,2.0¤4,hw".
        if (source == null)
            source = "";
        if (arg == null || arg == "")
            return source;

        // The first group has no leading separator; each later group is prefixed with '¤'.
        if (source == "")
            return source + num.ToString() + "," + arg;
        else
            return source + "¤" + num.ToString() + "," + arg;
    }

    /// <summary>
    /// Build Param1 string from DeviceInfo (legacy format)
    /// </summary>
    private string BuildParam1String(Models.DeviceInfo.DeviceInfo deviceInfo)
    {
        // Use legacy AddArgument format: "1,value¤2,value¤3,value...."
        string param1 = "";

        // Groups are appended in ascending number order from 1 to 31. GetArgument relies on this
        // order to stop once it passes the requested number.
        if (!string.IsNullOrEmpty(deviceInfo.Version))
            param1 = AddArgument(param1, 1, deviceInfo.Version);

        if (!string.IsNullOrEmpty(deviceInfo.Brand))
            param1 = AddArgument(param1, 2, deviceInfo.Brand);

        if (!string.IsNullOrEmpty(deviceInfo.Display))
            param1 = AddArgument(param1, 3, deviceInfo.Display);

        if (!string.IsNullOrEmpty(deviceInfo.Hardware))
            param1 = AddArgument(param1, 4, deviceInfo.Hardware);

        if (!string.IsNullOrEmpty(deviceInfo.AndroidVersion))
            param1 = AddArgument(param1, 5, deviceInfo.AndroidVersion);

        if (!string.IsNullOrEmpty(deviceInfo.RawScreenResolution))
            param1 = AddArgument(param1, 6, deviceInfo.RawScreenResolution);

        if (!string.IsNullOrEmpty(deviceInfo.RawAudio))
            param1 = AddArgument(param1, 7, deviceInfo.RawAudio);

        if (!string.IsNullOrEmpty(deviceInfo.RawTimezone))
            param1 = AddArgument(param1, 8, deviceInfo.RawTimezone);

        if (!string.IsNullOrEmpty(deviceInfo.TVLauncher))
            param1 = AddArgument(param1, 9, deviceInfo.TVLauncher);

        if (!string.IsNullOrEmpty(deviceInfo.TVService))
            param1 = AddArgument(param1, 10, deviceInfo.TVService);

        // IsRooted is stored as "1" or "0". The nullable settings from group 13 onward are written
        // in their ToString form, and only when they have a value.
        if (deviceInfo.IsRooted.HasValue)
            param1 = AddArgument(param1, 11, deviceInfo.IsRooted.Value ? "1" : "0");

        // Group 12 carries the schedule path copied from the database in UpdateComputersTableAsync
        // whenever that column is set.
        if (!string.IsNullOrEmpty(deviceInfo.ScheduleLevelFullPath))
            param1 = AddArgument(param1, 12, deviceInfo.ScheduleLevelFullPath);

        if (deviceInfo.ScreenOrientation.HasValue)
            param1 = AddArgument(param1, 13, deviceInfo.ScreenOrientation.Value.ToString());

        if (deviceInfo.CacheUpdateDelay.HasValue)
            param1 = AddArgument(param1, 14, deviceInfo.CacheUpdateDelay.Value.ToString());

        if (deviceInfo.StreamExoplayer.HasValue)
            param1 = AddArgument(param1, 15, deviceInfo.StreamExoplayer.Value.ToString());

        if (deviceInfo.DisableExoplayer.HasValue)
            param1 = AddArgument(param1, 16, deviceInfo.DisableExoplayer.Value.ToString());

        if (deviceInfo.VideoRenderMode.HasValue)
            param1 = AddArgument(param1, 17, deviceInfo.VideoRenderMode.Value.ToString());

        if (deviceInfo.DisableWebSocket.HasValue)
            param1 = AddArgument(param1, 18, deviceInfo.DisableWebSocket.Value.ToString());

        if (deviceInfo.EnableWebSocketServer.HasValue)
            param1 = AddArgument(param1, 19, deviceInfo.EnableWebSocketServer.Value.ToString());

        if (!string.IsNullOrEmpty(deviceInfo.WebSocketServer))
            param1 = AddArgument(param1, 20, deviceInfo.WebSocketServer);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable0))
            param1 = AddArgument(param1, 21, deviceInfo.UserVariable0);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable1))
            param1 = AddArgument(param1, 22, deviceInfo.UserVariable1);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable2))
            param1 = AddArgument(param1, 23, deviceInfo.UserVariable2);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable3))
            param1 = AddArgument(param1, 24, deviceInfo.UserVariable3);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable4))
            param1 = AddArgument(param1, 25, deviceInfo.UserVariable4);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable5))
            param1 = AddArgument(param1, 26, deviceInfo.UserVariable5);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable6))
            param1 = AddArgument(param1, 27, deviceInfo.UserVariable6);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable7))
            param1 = AddArgument(param1, 28, deviceInfo.UserVariable7);

        if (!string.IsNullOrEmpty(deviceInfo.UserVariable8))
            param1 = AddArgument(param1, 29, deviceInfo.UserVariable8);

        if (!string.IsNullOrEmpty(deviceInfo.RawLanInfo))
            param1 = AddArgument(param1, 30, deviceInfo.RawLanInfo);

        if (!string.IsNullOrEmpty(deviceInfo.Licence))
            param1 = AddArgument(param1, 31, deviceInfo.Licence);

        // Returns an empty string when no property is set. An empty Param1 makes the next
        // DetectChangesAsync report a first update.
        return param1;
    }

    /// <summary>
    /// Store configuration files in database
    /// </summary>
    private async Task StoreConfigFilesAsync(int deviceId, Models.DeviceInfo.DeviceInfo deviceInfo, OtaCommandsResult commandsResult)
    {
        // Store INI file (self-service version)
        if (!string.IsNullOrEmpty(deviceInfo.IniFileContent))
        {
            // The INI content is stored with the HasChanges flag and summary from
            // DetectChangesAsync. Nothing is stored when no 066 reply filled it.
            await _storageService.StoreConfigAsync(
                deviceId,
                "IniFile",
                deviceInfo.IniFileContent,
                deviceInfo.HasChanges,
                deviceInfo.ChangesSummary);
        }

        // Store license key
        if (!string.IsNullOrEmpty(deviceInfo.LicenseKey))
        {
            // The license key is stored with HasChanges false and no summary, whatever change
            // detection found.
            await _storageService.StoreConfigAsync(
                deviceId,
                "License",
                deviceInfo.LicenseKey,
                false,
                null);
        }
    }

    /// <summary>
    /// Result of OTA commands execution
    /// </summary>
    private class OtaCommandsResult
    {
        /// <summary>
        /// Every failed step reports back through Success false with an ErrorMessage. The Response
        /// fields stay null for commands that were not sent or returned no message. CommandDetails
        /// keys are "060¤info", "092¤license_test", "060¤info_retry", "092¤clearlogs",
        /// "066¤GetIniFile" and "092¤license", and each key is present only if that command was
        /// polled.
        /// </summary>
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Response060 { get; set; }
        public string? Response066 { get; set; }
        public string? Response092License { get; set; }

        /// <summary>
        /// Detailed execution info for each OTA command (for debugging/timeout identification)
        /// </summary>
        public Dictionary<string, CommandExecutionDetail> CommandDetails { get; set; } = new();
    }

    #endregion
}
