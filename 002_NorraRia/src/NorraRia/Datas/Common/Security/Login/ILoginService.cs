namespace NorraRia.Datas.Common.Security.Login
{
    /// <summary>
    /// Issues and refreshes the JWTs of users already identified (the legacy Login0, migrated).
    /// </summary>
    public interface ILoginService
    {
        /// <summary>
        /// A signed access token and a stored refresh token for the user. expiresInMinutes 0 gives
        /// the default lifetime; an empty issuer gives the one of config.xml.
        /// </summary>
        Task<LoginDataResult> CreateTokensForUserAsync(int userId, string email, int expiresInMinutes, string? issuer = null);

        /// <summary>
        /// Revokes a valid refresh token and issues a new pair for its user.
        /// </summary>
        Task<LoginDataResult> RefreshTokenAsync(string refreshToken);
    }
}
