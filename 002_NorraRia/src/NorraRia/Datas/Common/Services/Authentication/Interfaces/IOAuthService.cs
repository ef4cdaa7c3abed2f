using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Common.Services.Authentication.Interfaces
{
    /// <summary>
    /// The grants of the OAuth token endpoint.
    /// </summary>
    public interface IOAuthService
    {
        Task InitializeAsync();
        Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> ExchangeCodeForTokensAsync(OAuthTokenRequest request);
        Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> RefreshAccessTokenAsync(OAuthTokenRequest request);
        Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> ExchangeTokenForTokensAsync(string exchangeToken);
        Task<(string? exchangeToken, OAuthErrorResponse? error)> CreateExchangeTokenFromAccessTokenAsync(string accessToken, int ttlSeconds = 10);
    }
}
