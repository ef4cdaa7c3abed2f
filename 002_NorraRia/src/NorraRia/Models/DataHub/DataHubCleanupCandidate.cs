namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// A mapping not accessed for more than the given number of days, with its active subscribers.
    /// </summary>
    public class DataHubCleanupCandidate
    {
        public int MappingId { get; set; }
        public int RecordSetId { get; set; }
        public string ClientServerId { get; set; } = string.Empty;
        public DateTime? LastAccessedAt { get; set; }
        public int DaysInactive { get; set; }
        public int SubscriberCount { get; set; }
        /// <summary>The mapping's server is the one that first asked for it.</summary>
        public bool IsOriginalCreator { get; set; }
    }
}
