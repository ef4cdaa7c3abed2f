using NorraRia.Models.DataHub;

namespace NorraRia.Datas.Databases.DataHub.Interfaces
{
    /// <summary>
    /// The DataHub API keys (table DataHubApiKeys); a key is known by the Base64 of its SHA-256.
    /// </summary>
    public interface IDataHubApiKeyRepository
    {
        Task<List<DataHubApiKeyInfo>> GetAllApiKeysAsync();
        Task<DataHubApiKeyInfo?> GetApiKeyByServerIdAsync(string serverId);
        Task<bool> RegenerateApiKeyAsync(string serverId, string newApiKeyHash, string newApiKeyPrefix);
        /// <summary>An active but expired key gives false with its ServerId.</summary>
        Task<(bool IsValid, string? ServerId, DateTime? ExpiresAt)> ValidateApiKeyWithExpirationAsync(string apiKeyHash);
        Task<bool> UpdateApiKeyExpirationAsync(string serverId, DateTime? expiresAt);
    }
}
