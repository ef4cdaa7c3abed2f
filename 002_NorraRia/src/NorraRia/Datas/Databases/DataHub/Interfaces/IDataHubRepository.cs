using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Databases.DataHub.Interfaces
{
    /// <summary>
    /// The DataHub tables of the hub: mappings of source URLs to RecordSets (DataHubMappings), the
    /// servers' subscriptions (DataHubSubscriptions), the cleanup log and the API key usage.
    /// </summary>
    public interface IDataHubRepository
    {
        Task<DataHubApiKeyInfo?> ValidateApiKeyAsync(string apiKeyHash);
        Task UpdateApiKeyUsageAsync(string serverId, string ipAddress);

        Task<int> CreateMappingAsync(DataHubMappingDto mapping);
        /// <summary>The mapping and the subscription of clientServerId, in one transaction.</summary>
        Task<int> CreateMappingWithSubscriptionAsync(DataHubMappingDto mapping, string clientServerId);
        Task<DataHubMappingDto?> GetMappingAsync(int mappingId);
        Task<DataHubMappingDto?> GetMappingByClientAsync(string clientServerId, int clientRecordSetId);
        Task<DataHubMappingDto?> GetMappingBySourceHashAsync(string sourceHash);
        Task UpdateMappingAccessAsync(int mappingId);
        Task UpdateMappingLastSyncAsync(int mappingId);
        Task<List<DataHubMappingDto>> GetActiveMappingsAsync();

        Task UpsertSubscriptionAsync(string serverId, int mappingId);
        /// <summary>Ids of the mappings to which the server is actively subscribed.</summary>
        Task<List<int>> GetActiveSubscriptionsAsync(string serverId);

        Task<List<DataHubCleanupCandidate>> GetInactiveMappingsAsync(int inactiveDays);
        Task DeleteMappingAsync(int mappingId, string reason, int inactiveDays);
        Task LogCleanupAsync(int recordSetId, int mappingId, string reason, int inactiveDays, int subscriberCount);

        Task<DataHubStatistics?> GetStatisticsAsync();
        Task<List<DataHubActivity>> GetRecentActivityAsync(int limit = 100);
    }
}
