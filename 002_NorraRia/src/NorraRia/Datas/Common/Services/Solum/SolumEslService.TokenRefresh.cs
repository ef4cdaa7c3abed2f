/*
 * Obtains a new access and refresh token pair from the Solum token endpoint, stores it in the
 * shared _config under _tokenLock, then persists it through SaveTokensToAppSettingsAsync.
 * RefreshTokenAsync first compares the refresh token cached in _config with the one currently in
 * IConfiguration and logs any mismatch. It then posts the cached refresh token, with the current
 * access token as bearer. It returns true only when the call succeeds and the body carries a
 * responseMessage object; every failure, including exceptions, is logged and reported as false
 * rather than thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum
{
    public partial class SolumEslService : ISolumEslService
    {
        /// <summary>
        /// Refreshes the JWT token using the refresh token
        /// </summary>
        private async Task<bool> RefreshTokenAsync()
        {
            // Diagnostic logging - check token state
            _logger.LogWarning("[SOLUM-REFRESH] ========== REFRESH TOKEN DEBUG ==========");
            // Only the last ten characters are logged; a null config or token, or a token of ten
            // characters or fewer, logs "NULL".
            _logger.LogWarning("[SOLUM-REFRESH] RefreshToken from _config ends with: {End}", _config?.RefreshToken?.Length > 10 ? "..." + _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : "NULL");
            _logger.LogWarning("[SOLUM-REFRESH] RefreshToken length: {Length}", _config?.RefreshToken?.Length ?? 0);
            
            // Reads the live configuration value so the comparison below can show whether _config
            // holds a stale copy of Solum:RefreshToken.
            var currentRefreshToken = _configuration["Solum:RefreshToken"];
            _logger.LogWarning("[SOLUM-REFRESH] Current RefreshToken in IConfiguration ends with: {End}", currentRefreshToken?.Length > 10 ? "..." + currentRefreshToken.Substring(currentRefreshToken.Length - 10) : "NULL");
            
            // A mismatch is only logged; the refresh still goes ahead with the value in _config.
            if (_config?.RefreshToken != currentRefreshToken)
            {
                _logger.LogError("[SOLUM-REFRESH] [OK] CRITICAL: RefreshToken in _config DIFFERS from IConfiguration!");
                _logger.LogError("[SOLUM-REFRESH] This indicates the service is using cached/old values!");
            }

            // The check runs under _tokenLock so it cannot see a half-written token set from the
            // update block further down. The lock is released before any await, because C# does
            // not allow await inside a lock.
            lock (_tokenLock)
            {
                if (string.IsNullOrEmpty(_config.RefreshToken))
                {
                    _logger.LogError("[SOLUM] Cannot refresh token: RefreshToken is empty in configuration");
                    return false;
                }
            }

            try
            {
                _logger.LogInformation("[SOLUM] ========== Starting Token Refresh ==========");
                _logger.LogInformation("[SOLUM] Company: {Company}", _config.CompanyCode);
                
                // A BaseUrl of ".../api/" yields ".../api/../token/refresh?company=CODE", so the
                // ".." segment points the request at a token path beside the API path, not under
                // it.
                var url = $"{_config.BaseUrl.TrimEnd('/')}/../token/refresh?company={_config.CompanyCode}";
                _logger.LogInformation("[SOLUM] Refresh URL: {Url}", url);
                
                var requestBody = new { refreshToken = _config.RefreshToken, companyCode = _config.CompanyCode };
                // Log truncated token for debugging
                _logger.LogInformation("[SOLUM] Request body - CompanyCode: {Company}, RefreshToken ends with: ...{TokenEnd}", 
                    _config.CompanyCode, 
                    _config.RefreshToken?.Length > 10 
                        ? _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) 
                        : "[empty]");
                
                // The company code travels in both the query string and the JSON body.
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(requestBody),
                        Encoding.UTF8,
                        "application/json")
                };
                
                // Add Authorization header with current Access Token
                if (!string.IsNullOrEmpty(_config.AccessToken))
                {
                    // The bearer header is attached only when an access token exists; otherwise
                    // the request is sent without authorization.
                    request.Headers.Authorization = 
                        new AuthenticationHeaderValue("Bearer", _config.AccessToken);
                    _logger.LogInformation("[SOLUM] Authorization header added with current Access Token");
                }
                else
                {
                    _logger.LogWarning("[SOLUM] No Access Token available for Authorization header - refresh might fail");
                }

                var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that failure responses can be logged
                // in full.
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError(
                        "[SOLUM] [OK]Token refresh failed: {StatusCode} - {Response}",
                        response.StatusCode, responseBody);
                    return false;
                }

                _logger.LogInformation("[SOLUM] Token refresh response received ({Length} characters)", responseBody.Length);
                
                // The expected shape is a root object with responseMessage holding access_token,
                // refresh_token and expires_in. A missing inner property or a non-integer
                // expires_in throws and ends in the catch. A missing responseMessage falls through
                // to the invalid-format error.
                var jsonDoc = JsonDocument.Parse(responseBody);
                if (jsonDoc.RootElement.TryGetProperty("responseMessage", out var responseMessage))
                {
                    var accessToken = responseMessage.GetProperty("access_token").GetString();
                    var refreshToken = responseMessage.GetProperty("refresh_token").GetString();
                    var expiresIn = responseMessage.GetProperty("expires_in").GetInt32();

                    // Check if RefreshToken changed
                    if (refreshToken == _config.RefreshToken)
                    {
                        // Getting the same token back is not treated as failure; it is still
                        // stored and the method returns true.
                        _logger.LogWarning("[SOLUM] [OK] API returned the SAME RefreshToken - it may become invalid after use!");
                        _logger.LogWarning("[SOLUM] RefreshToken ends with: ...{TokenEnd}", _config.RefreshToken?.Length > 10 ? _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : _config.RefreshToken);
                    }
                    else
                    {
                        _logger.LogInformation("[SOLUM] [OK]New RefreshToken received (different from previous)");
                        _logger.LogInformation("[SOLUM] Old RefreshToken ends with: ...{OldEnd}", _config.RefreshToken?.Length > 10 ? _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : _config.RefreshToken);
                        _logger.LogInformation("[SOLUM] New RefreshToken ends with: ...{NewEnd}", refreshToken?.Length > 10 ? refreshToken.Substring(refreshToken.Length - 10) : refreshToken);
                    }

                    // For example, expires_in 3600 read at 10:00 UTC gives an expiry of 11:00 UTC.
                    var tokenExpiresAt = DateTime.SpecifyKind(DateTime.UtcNow.AddSeconds(expiresIn), DateTimeKind.Utc); // Convert expires_in seconds to expiration time
                    var lastRefreshAt = DateTime.UtcNow; // Track when refresh happened  
                    // All four fields are written inside one lock, so readers that also take
                    // _tokenLock see a consistent token set.
                    lock (_tokenLock)
                    {
                        _config.AccessToken = accessToken;
                        _config.RefreshToken = refreshToken;
                        _config.TokenExpiresAt = tokenExpiresAt;
                        _config.LastTokenRefreshAt = lastRefreshAt;
                    }

                    // The minutes are computed against a fresh UtcNow, so expires_in 3600 usually
                    // logs 59 rather than 60.
                    _logger.LogInformation("[SOLUM] [OK]Token refreshed successfully. Expires at: {Expires} UTC ({Minutes} minutes), Refreshed at: {RefreshedAt} UTC",
                        tokenExpiresAt, (int)(tokenExpiresAt - DateTime.UtcNow).TotalMinutes, lastRefreshAt);
                    
                    // Save new tokens to appsettings.json
                    await SaveTokensToAppSettingsAsync(accessToken, refreshToken, tokenExpiresAt);
                    
                    // If SaveTokensToAppSettingsAsync throws, control goes to the catch and false
                    // is returned, even though _config already holds the new tokens.
                    return true;
                }

                _logger.LogError("[SOLUM] [OK]Invalid response format from Solum API");
                return false;
            }
            catch (Exception ex)
            {
                // Network errors, malformed JSON and missing response properties all end here.
                _logger.LogError(ex, "[SOLUM] [OK]Exception during token refresh");
                return false;
            }
        }
    }
}
