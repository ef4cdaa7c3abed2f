/*
 * Declares storing refresh tokens, looking them up by token value, revoking them one at a time or
 * for all of a user's tokens, and purging expired ones.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Authentication.Interfaces
{
    public interface IRefreshTokenRepository
    {
        Task<bool> StoreRefreshTokenAsync(RefreshToken token);
        Task<RefreshToken?> GetRefreshTokenAsync(string tokenValue);
        /// <summary>
        /// When no reason is passed, a fixed default revocation reason is recorded.
        /// </summary>
        Task<bool> RevokeRefreshTokenAsync(string tokenValue, string reason = "Révocation explicite");
        Task<bool> RevokeAllUserRefreshTokensAsync(int userId);
        Task<bool> CleanupExpiredTokensAsync();
    }
}
