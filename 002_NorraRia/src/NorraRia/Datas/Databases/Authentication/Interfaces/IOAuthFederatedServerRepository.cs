/*
 * Declares storage operations for federated server records. The list call returns only active
 * servers unless activeOnly is false. A server can be read by its integer Id, which AddServerAsync
 * returns, or by its string ServerId. Each lookup's outcome can be recorded, with an optional
 * error message.
 */
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Databases.Authentication.Interfaces
{
    /// <summary>
    /// The federated servers asked during workspace discovery (table OAuthFederatedServers).
    /// </summary>
    public interface IOAuthFederatedServerRepository
    {
        Task<List<OAuthFederatedServer>> GetAllServersAsync(bool activeOnly = true);
        Task<OAuthFederatedServer?> GetServerByIdAsync(int id);
        /// <summary>
        /// Looks up by the string ServerId, not by the integer Id that AddServerAsync returns.
        /// </summary>
        Task<OAuthFederatedServer?> GetServerByServerIdAsync(string serverId);
        /// <summary>Returns the new Id.</summary>
        Task<int> AddServerAsync(OAuthFederatedServer server);
        Task<bool> UpdateServerAsync(OAuthFederatedServer server);
        Task<bool> DeleteServerAsync(int id);
        Task<bool> ToggleServerActiveAsync(int id, bool isActive);
        Task UpdateLookupStatsAsync(int id, bool success, string? errorMessage = null);
    }
}
