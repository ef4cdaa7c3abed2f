using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Recordset.Interfaces
{
    /// <summary>
    /// Totals of one run of the RecordSet update task, and the last RecordSets handled.
    /// </summary>
    public class RecordSetUpdateBatchResult
    {
        private const int MaxRecentRecordSets = 10;

        public int SuccessCount { get; private set; }
        public int FailureCount { get; private set; }
        public int SkippedCount { get; private set; }
        /// <summary>RecordSets handled so far, skipped ones included.</summary>
        public int TotalRecordSets => SuccessCount + FailureCount + SkippedCount;
        public List<ProcessedRecordSetInfo> RecentRecordSets { get; } = new List<ProcessedRecordSetInfo>();

        /// <summary>
        /// Status is "Success", "Failed" or "Skipped"; only the last ten RecordSets are kept.
        /// </summary>
        public void AddResult(RecordSetCacheModel recordSet, string status, int itemsCount, string? errorMessage)
        {
            if (status == "Success") SuccessCount++;
            else if (status == "Skipped") SkippedCount++;
            else FailureCount++;

            RecentRecordSets.Add(new ProcessedRecordSetInfo
            {
                RecordSetId = recordSet.Id,
                RecordSetTitle = recordSet.Title ?? "",
                Status = status,
                ProcessedAt = DateTime.UtcNow,
                ItemsCount = itemsCount,
                SourceType = recordSet.SourceType ?? "",
                ErrorMessage = errorMessage
            });
            if (RecentRecordSets.Count > MaxRecentRecordSets)
                RecentRecordSets.RemoveAt(0);
        }
    }
}
