/*
 * Exposes one anonymous, form-posted token endpoint that switches on grant_type to one of four
 * IOAuthService operations and turns each returned (result, error) tuple into an HTTP response. A
 * non-null error becomes a 400 with that error as the body, success becomes a 200, and any
 * exception thrown along the way becomes a 500 with a generic server_error body. The service is
 * initialized on every request before grant_type is inspected. The client IP is taken from
 * X-Forwarded-For when present, else from the connection, and is used only for logging.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;

namespace FenleVia.Controllers;

/// <summary>
/// OAuth 2.0 token endpoint controller.
/// Handles token exchange, refresh, and exchange-token requests from OAuth clients.
/// </summary>
[ApiController]
[Route("oauth")]
public class OAuthController : ControllerBase
{
    private readonly IOAuthService _oauthService;
    private readonly ILogger<OAuthController> _logger;

    public OAuthController(
        IOAuthService oauthService,
        ILogger<OAuthController> logger)
    {
        _oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Token endpoint - supports multiple grant types.
    /// </summary>
    /// <remarks>
    /// <para><strong>Authorization Code Grant:</strong></para>
    /// POST /oauth/token
    /// Content-Type: application/x-www-form-urlencoded
    /// 
    /// grant_type=authorization_code
    /// &amp;code=AUTHORIZATION_CODE
    /// &amp;client_id=CLIENT_ID
    /// &amp;redirect_uri=REDIRECT_URI
    /// &amp;code_verifier=PKCE_VERIFIER
    /// 
    /// <para><strong>Refresh Token Grant:</strong></para>
    /// POST /oauth/token
    /// Content-Type: application/x-www-form-urlencoded
    /// 
    /// grant_type=refresh_token
    /// &amp;refresh_token=REFRESH_TOKEN
    /// &amp;client_id=CLIENT_ID
    /// &amp;code_verifier=PKCE_VERIFIER
    /// 
    /// <para><strong>Exchange Token Grant (handoff between apps):</strong></para>
    /// POST /oauth/token
    /// Content-Type: application/x-www-form-urlencoded
    /// 
    /// grant_type=exchange_token
    /// &amp;exchange_token=EXCHANGE_TOKEN
    /// </remarks>
    /// <param name="grant_type">Grant type: 'authorization_code', 'refresh_token', 'exchange_token', or 'create_exchange'</param>
    /// <param name="code">Authorization code from /authorize endpoint (for code grant)</param>
    /// <param name="client_id">OAuth client ID</param>
    /// <param name="redirect_uri">Redirect URI (must match original authorization request)</param>
    /// <param name="code_verifier">PKCE code verifier (required if code_challenge was used)</param>
    /// <param name="refresh_token">Refresh token (for refresh grant)</param>
    /// <param name="exchange_token">Exchange token (for exchange_token grant)</param>
    /// <param name="access_token">Access token (for create_exchange)</param>
    /// <param name="ttl">Exchange token lifetime in seconds (for create_exchange)</param>
    /// <returns>OAuth token response with access_token and optional refresh_token</returns>
    /// <response code="200">Token issued successfully</response>
    /// <response code="400">Invalid request or grant</response>
    [HttpPost("token")]
    [AllowAnonymous]
    [Consumes("application/x-www-form-urlencoded")]
    [ProducesResponseType(typeof(OAuthTokenResponse), 200)]
    [ProducesResponseType(typeof(OAuthErrorResponse), 400)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> Token(
        [FromForm] string grant_type,
        [FromForm] string? code = null,
        [FromForm] string? client_id = null,
        [FromForm] string? redirect_uri = null,
        [FromForm] string? code_verifier = null,
        [FromForm] string? refresh_token = null,
        [FromForm] string? exchange_token = null,
        [FromForm] string? access_token = null,
        [FromForm] int ttl = 10)
    {
        // Only the log line below uses this value; it is never passed to the service.
        var clientIpAddress = GetClientIpAddress();
        
        _logger.LogInformation(
            "[OAuthController] Token request from {IpAddress}, grant_type={GrantType}, client_id={ClientId}",
            clientIpAddress, grant_type, client_id);
        
        try
        {
            // Awaited before the switch, so it runs for every request, including one with an
            // unsupported grant_type that then gets a 400.
            await _oauthService.InitializeAsync();
            
            // exchange_token, access_token and ttl are not copied into this object; only the
            // authorization_code and refresh_token branches use it, and the other two branches
            // pass their values as plain arguments.
            var request = new OAuthTokenRequest
            {
                GrantType = grant_type,
                Code = code,
                ClientId = client_id,
                RedirectUri = redirect_uri,
                CodeVerifier = code_verifier,
                RefreshToken = refresh_token
            };

            // Matching is exact and case-sensitive, so "Authorization_Code" or a null grant_type
            // falls through to the default branch.
            switch (grant_type)
            {
                case "authorization_code":
                    {
                        // The service reports failure by returning a non-null error; response is
                        // returned to the client only when error is null.
                        var (response, error) = await _oauthService.ExchangeCodeForTokensAsync(request);
                        
                        if (error != null)
                        {
                            _logger.LogWarning(
                                "[OAuthController] Token exchange failed: {Error} - {Description}",
                                error.Error, error.ErrorDescription);
                            return BadRequest(error);
                        }

                        _logger.LogInformation(
                            "[OAuthController] Token exchange successful for client {ClientId}",
                            client_id);

                        return Ok(response);
                    }

                case "refresh_token":
                    {
                        var (response, error) = await _oauthService.RefreshAccessTokenAsync(request);
                        
                        if (error != null)
                        {
                            _logger.LogWarning(
                                "[OAuthController] Token refresh failed: {Error} - {Description}",
                                error.Error, error.ErrorDescription);
                            return BadRequest(error);
                        }

                        _logger.LogInformation("[OAuthController] Token refresh successful");

                        return Ok(response);
                    }

                case "exchange_token":
                    {
                        // A missing or empty exchange_token is answered with invalid_request
                        // without calling the service.
                        if (string.IsNullOrEmpty(exchange_token))
                        {
                            _logger.LogWarning("[OAuthController] Exchange token grant requested without exchange_token");
                            return BadRequest(OAuthErrorResponse.InvalidRequest("exchange_token is required"));
                        }

                        var (response, error) = await _oauthService.ExchangeTokenForTokensAsync(exchange_token);
                        
                        if (error != null)
                        {
                            _logger.LogWarning(
                                "[OAuthController] Token exchange failed: {Error} - {Description}",
                                error.Error, error.ErrorDescription);
                            return BadRequest(error);
                        }

                        _logger.LogInformation("[OAuthController] Exchange token successful");

                        return Ok(response);
                    }

                case "create_exchange":
                    {
                        // As with exchange_token, an empty access_token is rejected before any
                        // service call.
                        if (string.IsNullOrEmpty(access_token))
                        {
                            _logger.LogWarning("[OAuthController] Create exchange requested without access_token");
                            return BadRequest(OAuthErrorResponse.InvalidRequest("access_token is required"));
                        }

                        // ttl is 10 when the form omits it and is forwarded as received, with no
                        // range check in this method.
                        var (exchangeToken, error) = await _oauthService.CreateExchangeTokenFromAccessTokenAsync(access_token, ttl);
                        
                        if (error != null)
                        {
                            _logger.LogWarning(
                                "[OAuthController] Create exchange token failed: {Error} - {Description}",
                                error.Error, error.ErrorDescription);
                            return BadRequest(error);
                        }

                        _logger.LogInformation(
                            "[OAuthController] Exchange token created successfully with TTL={TTL}s", ttl);
                        
                        // Serialized as an anonymous object with the keys exchange_token and ttl;
                        // the ttl echoed is the requested value, not one returned by the service.
                        return Ok(new { exchange_token = exchangeToken, ttl = ttl });
                    }

                default:
                    _logger.LogWarning(
                        "[OAuthController] Unsupported grant_type: {GrantType}", grant_type);
                    return BadRequest(OAuthErrorResponse.UnsupportedGrantType(
                        "Supported grant types: authorization_code, refresh_token, exchange_token, create_exchange"));
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the client only receives the fixed
            // "Internal server error" description.
            _logger.LogError(ex, "[OAuthController] Unexpected error processing token request");
            return StatusCode(500, OAuthErrorResponse.ServerError("Internal server error"));
        }
    }

    /// <summary>
    /// Returns the leftmost X-Forwarded-For entry if the header is non-empty, otherwise the
    /// socket's remote address, or null when neither is available.
    /// </summary>
    private string? GetClientIpAddress()
    {
        var forwardedFor = Request.Headers["X-Forwarded-For"].FirstOrDefault();
        if (!string.IsNullOrEmpty(forwardedFor))
        {
            return forwardedFor.Split(',')[0].Trim();
        }
        return HttpContext.Connection.RemoteIpAddress?.ToString();
    }
}
