using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Databases.Authentication.Interfaces
{
    /// <summary>
    /// OAuth clients and authorization codes (tables OAuthClients, OAuthAuthorizationCodes).
    /// </summary>
    public interface IOAuthRepository
    {
        /// <summary>Creates the tables when missing.</summary>
        Task EnsureTablesExistAsync();
        Task<List<OAuthClient>> GetAllClientsAsync();
        Task<bool> CreateClientAsync(OAuthClient client);
        Task<bool> UpdateClientAsync(OAuthClient client);
        Task<bool> DeleteClientAsync(string clientId);
        Task<bool> CreateAuthorizationCodeAsync(OAuthAuthorizationCode code);
        Task<OAuthAuthorizationCode?> GetAuthorizationCodeAsync(string code);
        Task<bool> MarkCodeAsUsedAsync(string code);
    }
}
