/*
 * Runs one scheduled refresh of RecordSets. The JSON parameters are parsed and the list to handle
 * is chosen, then each RecordSet is processed in turn, in batches. The run ends with the
 * unused-RecordSet check and a TaskExecutionResult. UpdateRecordSetAsync records every outcome in
 * one shared RecordSetUpdateBatchResult, which both the per-batch progress writes and the final
 * result read. A failed processing of one RecordSet is recorded and the loop goes on. Any
 * exception that reaches ExecuteAsync, cancellation included, ends the run as a failed result
 * carrying the count reached so far.
 */
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Recordset.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Models.Recordset;
using NorraRia.Models.Scheduling;
using System.Text.Json;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks
{
    /// <summary>
    /// Scheduled RecordSet update: refreshes the RecordSets that are due (LastFetch plus
    /// UpdateFrequency passed), every active one with forceUpdate, or only the listed ones, then
    /// reports the unused RecordSets. customParameters (JSON, names case-insensitive):
    /// {"forceUpdate": false, "specificRecordSetIds": [1, 2], "batchSize": 10}
    /// </summary>
    public partial class RecordSetUpdateTask
    {
        private readonly IRecordsetCacheRepository _cacheRepository;
        private readonly IRecordSetProcessorService _processorService;
        private readonly IScheduledTaskRepository _taskRepository;
        private readonly ILogger<RecordSetUpdateTask> _logger;

        /// <summary>
        /// Each dependency is required: a null one throws ArgumentNullException here rather than at
        /// the first run.
        /// </summary>
        public RecordSetUpdateTask(
            IRecordsetCacheRepository cacheRepository,
            IRecordSetProcessorService processorService,
            IScheduledTaskRepository taskRepository,
            ILogger<RecordSetUpdateTask> logger)
        {
            _cacheRepository = cacheRepository ?? throw new ArgumentNullException(nameof(cacheRepository));
            _processorService = processorService ?? throw new ArgumentNullException(nameof(processorService));
            _taskRepository = taskRepository ?? throw new ArgumentNullException(nameof(taskRepository));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Succeeds unless every RecordSet handled failed. Progress is written to the execution
        /// after each batch.
        /// </summary>
        public async Task<TaskExecutionResult> ExecuteAsync(string customParameters, TaskExecution? execution = null, CancellationToken cancellationToken = default)
        {
            // batchResult lives outside the try so the catch can still report how many RecordSets
            // were handled before the exception.
            var result = new TaskExecutionResult();
            var batchResult = new RecordSetUpdateBatchResult();

            try
            {
                var parameters = ParseParameters(customParameters);
                var recordSets = await GetRecordSetsToProcessAsync(parameters);
                _logger.LogInformation("[RECORDSET_UPDATE] {Count} RecordSets to update (forceUpdate: {Force})", recordSets.Count, parameters.ForceUpdate);

                // Math.Max keeps the chunk size at least 1, since Chunk rejects 0 or less, so a
                // batchSize of 0 or -5 becomes 1. With 25 RecordSets and batchSize 10 the batches
                // hold 10, 10 and 5, and progress is written three times.
                foreach (var batch in recordSets.Chunk(Math.Max(1, parameters.BatchSize)))
                {
                    foreach (var recordSet in batch)
                    {
                        // Cancellation is checked before each RecordSet, not inside one; the
                        // OperationCanceledException falls to the catch below and the run ends as
                        // failed.
                        cancellationToken.ThrowIfCancellationRequested();
                        await UpdateRecordSetAsync(recordSet, batchResult);
                    }

                    // Progress goes to the execution row only when the scheduler passed one;
                    // without it, batching changes nothing but the grouping.
                    if (execution != null)
                        await _taskRepository.UpdateExecutionDetailsAsync(execution.Id, BuildProgressJson(batchResult, recordSets.Count), batchResult.TotalRecordSets);
                }

                // Reached only when every batch finished without an exception escaping.
                await CheckUnusedRecordSetsAsync();

                // With 3 failed and 1 updated, Success is true and the ErrorMessage below is still
                // set. With 0 failed it is true even when every RecordSet was skipped or the list
                // was empty. With 3 failed and none updated it is false.
                result.Success = batchResult.FailureCount == 0 || batchResult.SuccessCount > 0;
                result.ItemsProcessed = batchResult.TotalRecordSets;
                result.Details = BuildProgressJson(batchResult, recordSets.Count);
                if (batchResult.FailureCount > 0)
                    result.ErrorMessage = $"{batchResult.FailureCount} RecordSets failed to update";

                _logger.LogInformation("[RECORDSET_UPDATE] Done: {Success} updated, {Failed} failed, {Skipped} skipped",
                    batchResult.SuccessCount, batchResult.FailureCount, batchResult.SkippedCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RECORDSET_UPDATE] Error during execution");
                result.Success = false;
                result.ItemsProcessed = batchResult.TotalRecordSets;
                result.ErrorMessage = ex.Message;
                // Details then holds the exception type and message instead of the progress JSON.
                result.Details = $"Exception: {ex.GetType().Name} - {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Empty or malformed JSON gives the defaults of TaskUpdateParameters.
        /// </summary>
        private TaskUpdateParameters ParseParameters(string? customParameters)
        {
            if (string.IsNullOrWhiteSpace(customParameters))
                return new TaskUpdateParameters();

            try
            {
                // The JSON literal null deserializes to null, hence the fallback. Property names
                // match regardless of case, so ForceUpdate and forceupdate both bind.
                return JsonSerializer.Deserialize<TaskUpdateParameters>(customParameters, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new TaskUpdateParameters();
            }
            catch (JsonException ex)
            {
                // Type mismatches such as "batchSize": "ten" also raise JsonException and land
                // here.
                _logger.LogWarning(ex, "[RECORDSET_UPDATE] Invalid custom parameters, using defaults");
                return new TaskUpdateParameters();
            }
        }

        /// <summary>
        /// Listed ids that match no RecordSet are left out.
        /// </summary>
        private async Task<List<RecordSetCacheModel>> GetRecordSetsToProcessAsync(TaskUpdateParameters parameters)
        {
            // A non-empty id list takes precedence: forceUpdate is then ignored and due dates are
            // not checked. Listed ids may name inactive RecordSets, which UpdateRecordSetAsync
            // then skips.
            if (parameters.SpecificRecordSetIds != null && parameters.SpecificRecordSetIds.Count > 0)
            {
                var recordSets = new List<RecordSetCacheModel>();
                // Each id is fetched with its own call, in list order; a repeated id is added once
                // per occurrence.
                foreach (var id in parameters.SpecificRecordSetIds)
                {
                    var recordSet = await _cacheRepository.GetRecordSetByIdAsync(id);
                    if (recordSet != null)
                        recordSets.Add(recordSet);
                    else
                        _logger.LogWarning("[RECORDSET_UPDATE] RecordSet {Id} not found", id);
                }
                return recordSets;
            }

            return parameters.ForceUpdate
                ? await _cacheRepository.GetActiveRecordSetsAsync()
                : await _cacheRepository.GetRecordSetsToUpdateAsync();
        }

        /// <summary>
        /// Inactive RecordSets are skipped. A success stamps LastFetch and clears the error state;
        /// a failure counts one more consecutive failure.
        /// </summary>
        private async Task UpdateRecordSetAsync(RecordSetCacheModel recordSet, RecordSetUpdateBatchResult batchResult)
        {
            // Skipped RecordSets get no processing and no change to LastFetch or error state.
            if (!recordSet.IsActive)
            {
                batchResult.AddResult(recordSet, "Skipped", 0, null);
                return;
            }

            string error;
            try
            {
                var processing = await _processorService.ProcessAsync(recordSet, false);
                if (processing.Success)
                {
                    // Exceptions from these repository writes are caught below like processing
                    // errors, so the RecordSet counts as failed even though processing succeeded.
                    await _cacheRepository.UpdateLastFetchAsync(recordSet.Id);
                    // The reset is written only when there is a failure count to clear: for
                    // example, ConsecutiveFailures 2 goes back to 0 with a null message and date.
                    if (recordSet.ConsecutiveFailures > 0)
                        await _cacheRepository.UpdateRecordSetErrorStateAsync(recordSet.Id, 0, null!, null);
                    batchResult.AddResult(recordSet, "Success", processing.ItemsProcessed, null);
                    return;
                }
                // The first non-null of Error and Message becomes the failure text, else a fixed
                // one.
                error = processing.Error ?? processing.Message ?? "Processing failed";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            _logger.LogWarning("[RECORDSET_UPDATE] RecordSet {Id} '{Title}' failed: {Error}", recordSet.Id, recordSet.Title, error);
            // The count grows from the value loaded with the RecordSet, e.g. 2 becomes 3, and is
            // stamped with the UTC time. An exception from this write is not caught here and ends
            // the whole run through the catch in ExecuteAsync.
            await _cacheRepository.UpdateRecordSetErrorStateAsync(recordSet.Id, recordSet.ConsecutiveFailures + 1, error, DateTime.UtcNow);
            batchResult.AddResult(recordSet, "Failed", 0, error);
        }
    }
}
