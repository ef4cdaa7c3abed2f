namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// One row of DataHubApiKeys, without the key hash: a server's key prefix, access level, expiry
    /// and usage.
    /// </summary>
    public class DataHubApiKeyInfo
    {
        public int Id { get; set; }
        public string ServerId { get; set; } = string.Empty;
        public string? ClientName { get; set; }
        public string? ApiKeyPrefix { get; set; }
        public string? AccessLevel { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public int TotalRequests { get; set; }
        public string? LastIpAddress { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int? RateLimitPerMinute { get; set; }
        public int? MaxRecordSets { get; set; }
    }
}
