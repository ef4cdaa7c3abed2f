namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// A client server of the hub with its mappings, subscriptions and last heartbeat; Status is
    /// Online, Warning or Offline.
    /// </summary>
    public class DataHubServerStatus
    {
        public string ServerId { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime? LastHeartbeatAt { get; set; }
        public int MappingCount { get; set; }
        public int SubscriptionCount { get; set; }
        public int TotalRequests { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Status { get; set; } = string.Empty;
        public string LastIpAddress { get; set; } = string.Empty;
    }
}
