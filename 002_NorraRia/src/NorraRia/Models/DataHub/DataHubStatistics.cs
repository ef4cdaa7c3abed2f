/*
 * Totals for the hub as a whole, with two breakdowns held as dictionaries.
 */
namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Counts over DataHubApiKeys, DataHubMappings and DataHubSubscriptions.
    /// </summary>
    public class DataHubStatistics
    {
        public int TotalServers { get; set; }
        public int ActiveServers { get; set; }
        public int TotalMappings { get; set; }
        public int ActiveMappings { get; set; }
        public int TotalSubscriptions { get; set; }
        /// <summary>
        /// A long, because a sum of per-key int request counts can go past the range of an int.
        /// </summary>
        public long TotalRequests { get; set; }
        public DateTime? LastHeartbeat { get; set; }
        public Dictionary<string, int> MappingsByServer { get; set; } = new();
        public Dictionary<string, int> RequestsByHour { get; set; } = new();
    }
}
