namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Outcome of pushing all local RecordSets to the central server.
    /// </summary>
    public class DataHubSyncResult
    {
        public bool Success { get; set; }
        public DateTime SyncStartedAt { get; set; }
        public DateTime? SyncCompletedAt { get; set; }
        public int TotalRecordSets { get; set; }
        public int SuccessfulSyncs { get; set; }
        public int FailedSyncs { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
