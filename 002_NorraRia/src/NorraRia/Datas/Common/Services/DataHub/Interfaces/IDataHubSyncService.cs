namespace NorraRia.Datas.Common.Services.DataHub.Interfaces
{
    /// <summary>
    /// Refreshes the RecordSets of the hub's mappings from their sources and removes the mappings
    /// no server uses any more.
    /// </summary>
    public interface IDataHubSyncService
    {
        /// <summary>Number of mappings synchronized.</summary>
        Task<int> SynchronizeAllMappingsAsync(CancellationToken cancellationToken = default);
        Task<bool> SynchronizeMappingAsync(int mappingId, bool forceUpdate = false, CancellationToken cancellationToken = default);
        /// <summary>Number of mappings deleted.</summary>
        Task<int> CleanupInactiveMappingsAsync(int inactiveDays = 30);
        Task<SyncStatus> GetSyncStatusAsync();
    }

    public class SyncStatus
    {
        public bool IsRunning { get; set; }
        public DateTime? LastSyncTime { get; set; }
        public int ActiveMappings { get; set; }
        public int PendingSync { get; set; }
        public int FailedSync { get; set; }
        public string CurrentOperation { get; set; } = string.Empty;
    }
}
