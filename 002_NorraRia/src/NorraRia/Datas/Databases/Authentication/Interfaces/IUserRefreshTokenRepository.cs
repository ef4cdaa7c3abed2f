/*
 * Declares storage for refresh tokens: create one, find one by its token string, and revoke a
 * single token or all of a user's tokens, which returns a count.
 */
using NorraRia.Models.Authentication;

namespace NorraRia.Datas.Databases.Authentication.Interfaces
{
    /// <summary>
    /// The users' refresh tokens (table UserRefreshTokens).
    /// </summary>
    public interface IUserRefreshTokenRepository
    {
        Task<bool> CreateAsync(UserRefreshToken token);
        Task<UserRefreshToken?> GetByTokenAsync(string token);
        Task<bool> RevokeAsync(string token);
        Task<int> RevokeAllForUserAsync(int userId);
    }
}
