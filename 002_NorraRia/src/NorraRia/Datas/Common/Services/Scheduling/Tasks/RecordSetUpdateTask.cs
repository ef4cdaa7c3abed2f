/*
 * Turns a RecordSet update batch result into a JSON progress snapshot, and scans the active
 * RecordSets to log which ones look unused. The scan only writes log warnings and a summary
 * through the class's logger; it never changes a RecordSet. It reads its data from the cache
 * repository field shared with the rest of the class.
 */
using NorraRia.Models.Scheduling;
using NorraRia.Models.Recordset;
using NorraRia.Datas.Common.Services.Recordset.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks
{
    public partial class RecordSetUpdateTask : ISchedulableTask
    {
        // Build progress JSON for UI tracking
        private string BuildProgressJson(RecordSetUpdateBatchResult batchResult, int totalRecordSets)
        {
            // The percentage is rounded, so 37 processed out of 150 gives 24.67, which becomes 25.
            // A total of zero yields 0 instead of dividing by zero.
            var progress = totalRecordSets > 0 ? (int)Math.Round((double)batchResult.TotalRecordSets / totalRecordSets * 100) : 0;

            // The serializer runs with default options, so these anonymous property names become
            // the JSON keys exactly as written. The recentFiles list copies only the listed fields
            // of each recent RecordSet.
            var uiProgress = new
            {
                processed = batchResult.TotalRecordSets,
                totalRecordSets = totalRecordSets,
                successful = batchResult.SuccessCount,
                failed = batchResult.FailureCount,
                skipped = batchResult.SkippedCount,
                mediaFilesDetected = 0, // Not used for RecordSet updates
                m3uFilesDetected = 0,
                progress = progress,
                recentFiles = batchResult.RecentRecordSets.Select(rs => new
                {
                    recordsetId = rs.RecordSetId,
                    title = rs.RecordSetTitle,
                    status = rs.Status,
                    processedAt = rs.ProcessedAt,
                    itemsCount = rs.ItemsCount,
                    sourceType = rs.SourceType,
                    errorMessage = rs.ErrorMessage
                }).ToList()
            };

            return JsonSerializer.Serialize(uiProgress);
        }

        /// <summary>
        /// Report-only check for unused RecordSets.
        ///
        /// IMPORTANT: This method ONLY SHOWS WARNINGS but does NOT deactivate any RecordSets.
        ///
        /// Current behavior:
        /// - Logs warnings for RecordSets not accessed in 90+ days
        /// - Logs warnings for RecordSets never accessed but created 7+ days ago
        /// - Administrators can review and manually deactivate if needed
        /// </summary>
        private async Task CheckUnusedRecordSetsAsync()
        {
            try
            {
                _logger.LogInformation("Checking for unused RecordSets (report-only mode)...");

                // Get all active RecordSets
                var recordSets = await _cacheRepository.GetActiveRecordSetsAsync();
                // A null or empty result returns at once without a summary log, so "All RecordSets
                // are actively used" is not logged in that case.
                if (recordSets == null || !recordSets.Any())
                {
                    return;
                }

                // Only the cutoff uses this captured time. The day counts in the messages read the
                // clock again, so they can differ from it slightly.
                var now = DateTime.UtcNow;
                var cutoffDate = now.AddDays(-90); // 90 days threshold
                var unusedCount = 0;
                var neverUsedCount = 0;

                foreach (var recordSet in recordSets)
                {
                    // Check LastDeviceAccess (this is actual device usage tracking)
                    var lastUsed = recordSet.LastDeviceAccess;

                    // A RecordSet last accessed 120 days ago falls before the cutoff and is
                    // counted. One accessed 30 days ago matches neither branch and is passed over
                    // without a log entry.
                    if (lastUsed.HasValue && lastUsed.Value < cutoffDate)
                    {
                        unusedCount++;
                        _logger.LogWarning($"[UNUSED] RecordSet {recordSet.Id} '{recordSet.Title}' " +
                            $"not used since {lastUsed.Value:yyyy-MM-dd} ({(DateTime.UtcNow - lastUsed.Value).TotalDays:F0} days)");
                    }
                    else if (!lastUsed.HasValue)
                    {
                        // RecordSet was created but never used by any device
                        var createdDate = recordSet.LastFetch;
                        // LastFetch stands in for the creation date here, so the age is measured
                        // from the last fetch.
                        var daysSinceCreated = (DateTime.UtcNow - createdDate).TotalDays;

                        // The comparison is strict: a RecordSet whose LastFetch is 10 days old is
                        // reported, but one exactly 7 days old is not.
                        if (daysSinceCreated > 7)
                        {
                            neverUsedCount++;
                            _logger.LogWarning($"[NO-DEVICE] RecordSet {recordSet.Id} '{recordSet.Title}' " +
                                $"created {daysSinceCreated:F0} days ago but never used by any device");
                        }
                    }
                }

                if (unusedCount > 0 || neverUsedCount > 0)
                {
                    _logger.LogWarning($"Found {unusedCount} unused RecordSets (>90 days) and {neverUsedCount} RecordSets never used by devices");
                    _logger.LogInformation($"NOTE: Auto-deactivation for unused RecordSets is currently DISABLED (report-only mode)");
                }
                else
                {
                    _logger.LogInformation("All RecordSets are actively used");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a repository error, is logged and swallowed, so the
                // caller never sees it and counts already gathered are not reported.
                _logger.LogError(ex, "Error checking unused RecordSets");
            }
        }
    }
}
