/*
 * Declares the contract for finding a user's workspaces by e-mail and for testing one federated
 * server, which returns a success flag, an optional error and optional server info.
 */
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Common.Services.Authentication.Interfaces
{
    /// <summary>
    /// Workspace discovery across the federated servers.
    /// </summary>
    public interface IOAuthRouterService
    {
        Task<FindWorkspacesResponse> FindWorkspacesAsync(string email);
        Task<(bool success, string? error, OAuthServerInfo? info)> TestServerAsync(OAuthFederatedServer server);
    }
}
