/*
 * Implements the server side of an OAuth 2.0 authorization-code flow with PKCE, plus a short-lived
 * signed "exchange token" path that can stand in for an authorization code.
 * ValidateAuthorizeRequestAsync checks the redirect host against wildcard patterns and builds an
 * in-memory client; CreateAuthorizationCodeAsync stores a random code; ExchangeCodeForTokensAsync
 * redeems it once and asks the login service for access and refresh tokens. The exchange-token
 * methods sign and verify RS256 JWTs with the injected certificate, using one issuer string, built
 * in the constructor, as both issuer and audience. The allowed patterns and issuer are fixed at
 * construction and shared by every method.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using NorraRia.Datas.Common.Security.Login;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Common.Services.Authentication.Implementations
{
    /// <summary>
    /// Service for handling OAuth 2.0 authentication flows
    /// </summary>
    public class OAuthService : IOAuthService
    {
        private readonly IOAuthRepository _oauthRepo;
        private readonly ILoginService _loginService;
        private readonly ITVTUserRepository _userRepository;
        private readonly ILogger<OAuthService> _logger;
        /// <summary>
        /// One certificate serves both sides of the exchange-token path: its RSA private key signs
        /// exchange tokens, and its public key verifies them and the incoming access tokens in
        /// CreateExchangeTokenFromAccessTokenAsync.
        /// </summary>
        private readonly X509Certificate2 _certificate;
        private readonly ITVToolsConfiguration _tvtConfiguration;

        /// <summary>
        /// Default allowed redirect URI patterns (wildcard matching)
        /// </summary>
        private static readonly string[] DefaultAllowedRedirectPatterns = new[]
        {
            "*.mainsite.example",     // Main domain with subdomains
            "*.eusite.example",       // EU domain with subdomains
            "*.vendorsite.example",   // Vendor domain with subdomains
            "*.canva.com",            // Canva apps
            "*.canva-apps.com",       // Canva app previews
            "localhost",              // Development
            "127.0.0.1"               // Development
        };

        /// <summary>
        /// Host patterns only, never full URIs: scheme, port and path of a redirect URI are not
        /// matched against them. Set once in the constructor and read by IsRedirectUriAllowed.
        /// </summary>
        private readonly string[] _allowedRedirectPatterns;
        /// <summary>
        /// Written into both the iss and aud claims of every exchange token and required back on
        /// validation, so tokens signed under one issuer value are rejected if the service later
        /// runs with another. Also handed to the login service when it mints real tokens.
        /// </summary>
        private readonly string _oauthIssuer;
        /// <summary>
        /// Lifetime of a stored authorization code; CreateAuthorizationCodeAsync sets ExpiresAt to
        /// now plus this many minutes, and the code's IsExpired flag is checked on redemption.
        /// </summary>
        private const int CODE_EXPIRATION_MINUTES = 5;

        // For exchange token - use constant for JWT purpose claim
        private const string EXCHANGE_TOKEN_PURPOSE = "oauth_exchange";

        /// <summary>
        /// Each injected dependency except configuration is null-checked in declaration order, so
        /// the first missing one throws ArgumentNullException before any pattern or issuer setup
        /// runs.
        /// </summary>
        public OAuthService(
            IOAuthRepository oauthRepo,
            ILoginService loginService,
            ITVTUserRepository userRepository,
            ILogger<OAuthService> logger,
            X509Certificate2 certificate,
            ITVToolsConfiguration tvtConfiguration,
            IConfiguration configuration)
        {
            _oauthRepo = oauthRepo ?? throw new ArgumentNullException(nameof(oauthRepo));
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            _tvtConfiguration = tvtConfiguration ?? throw new ArgumentNullException(nameof(tvtConfiguration));

            // Read configured redirect patterns, or use defaults
            string[]? configuredPatterns = configuration.GetSection("OAuth:AllowedRedirectPatterns").Get<string[]>();
            // A configured list replaces the defaults entirely rather than adding to them; a
            // missing section and an empty array both fall back to the built-in list.
            _allowedRedirectPatterns = configuredPatterns != null && configuredPatterns.Length > 0
                ? configuredPatterns
                : DefaultAllowedRedirectPatterns;

            // Build OAuth issuer from MediasUrl
            _oauthIssuer = BuildOAuthIssuerFromMediasUrl(_tvtConfiguration.MediasUrl);
            // BuildOAuthIssuerFromMediasUrl returns an empty string on any failure, which is the
            // signal to use the application-wide issuer instead, so the issuer is never left empty
            // unless that setting is also empty.
            if (string.IsNullOrEmpty(_oauthIssuer))
            {
                _logger.LogWarning("[OAuthService] Could not build OAuth issuer from MediasUrl, using AppConfig.Configuration.issuer");
                _oauthIssuer = AppConfig.Configuration.issuer;
            }

            // Logs the effective pattern list once at startup, which is the only record of whether
            // configuration or defaults were used.
            _logger.LogInformation("[OAuthService] Initialized with {Count} allowed redirect patterns: {Patterns}",
                _allowedRedirectPatterns.Length, string.Join(", ", _allowedRedirectPatterns));
            _logger.LogInformation("[OAuthService] OAuth issuer set to: {Issuer}", _oauthIssuer);
        }

        /// <summary>
        /// Initialize OAuth tables
        /// </summary>
        public async Task InitializeAsync()
        {
            // Delegates table creation to the repository; the code-storage methods below read and
            // write those tables.
            await _oauthRepo.EnsureTablesExistAsync();
        }

        /// <summary>
        /// Validate an authorization request
        /// </summary>
        public Task<(bool isValid, string? error, OAuthClient? client)> ValidateAuthorizeRequestAsync(OAuthAuthorizeRequest request)
        {
            // Basic validation
            var (isValid, error) = request.Validate();
            // Checks run in a fixed order (request's own validation, client_id, redirect host) and
            // the first failure returns its message with a null client; nothing is stored on any
            // path, so the work is synchronous and wrapped with Task.FromResult.
            if (!isValid)
            {
                _logger.LogWarning("[OAuthService] Invalid authorize request: {Error}", error);
                return Task.FromResult<(bool, string?, OAuthClient?)>((false, error, null));
            }

            // Validate client_id exists
            if (string.IsNullOrEmpty(request.ClientId))
            {
                // Reached only when request.Validate accepted the request yet the client id is
                // still empty, keeping this method's own guarantee that a returned client has a
                // non-empty ClientId.
                _logger.LogWarning("[OAuthService] Missing client_id");
                return Task.FromResult<(bool, string?, OAuthClient?)>((false, "client_id is required", null));
            }

            // Validate redirect_uri is in allowed list
            if (!IsRedirectUriAllowed(request.RedirectUri))
            {
                // No client registry is consulted: the redirect host alone decides whether an
                // authorization request is accepted, so the client_id can be any non-empty string.
                _logger.LogWarning("[OAuthService] Redirect URI not in allowed patterns: {RedirectUri}", request.RedirectUri);
                return Task.FromResult<(bool, string?, OAuthClient?)>((false, "redirect_uri not allowed", null));
            }

            // Create a virtual client for the redirect URI
            // This allows external apps like Canva to work without pre-registration
            var client = CreateClientFromRedirectUri(request.RedirectUri, request.ClientId);

            // The client built from the redirect URI is not persisted; it lives only in the
            // returned tuple.
            _logger.LogInformation("[OAuthService] Authorization request validated for redirect to {RedirectUri}", request.RedirectUri);

            // On success the error slot is null and the client is non-null, the only combination
            // callers see with isValid true.
            return Task.FromResult<(bool, string?, OAuthClient?)>((true, null, client));
        }

        /// <summary>
        /// Check if a redirect URI is allowed based on configured patterns
        /// </summary>
        private bool IsRedirectUriAllowed(string? redirectUri)
        {
            // Null and empty URIs are refused before parsing, so the Uri constructor below never
            // sees them.
            if (string.IsNullOrEmpty(redirectUri))
                return false;

            // Relative or malformed strings make the Uri constructor throw UriFormatException,
            // which is turned into a plain false below instead of escaping to the caller.
            try
            {
                // The absolute-URI constructor is used, so a path such as "/callback" with no
                // scheme and host is rejected rather than resolved.
                var uri = new Uri(redirectUri);

                // Must be HTTPS (except localhost for development)
                var host = uri.Host.ToLowerInvariant();
                // Plain http is tolerated only for the two loopback hosts; those hosts must still
                // match a pattern below, so removing them from the configured list also disallows
                // them.
                if (uri.Scheme != "https" && host != "localhost" && host != "127.0.0.1")
                {
                    _logger.LogWarning("[OAuthService] Redirect URI must use HTTPS: {RedirectUri}", redirectUri);
                    return false;
                }

                // Check against allowed patterns
                foreach (var pattern in _allowedRedirectPatterns)
                {
                    // Patterns are lowered on each pass because configured values may use any
                    // case, while the host was already lowered above; matching is therefore
                    // case-insensitive.
                    var normalizedPattern = pattern.ToLowerInvariant();
                    // The first pattern that matches wins; order in the list does not change the
                    // outcome, only how many comparisons run.
                    if (MatchesPattern(host, normalizedPattern))
                    {
                        return true;
                    }
                }

                // No pattern matched, including the case where the host is allowed for http but
                // absent from the list.
                return false;
            }
            catch (UriFormatException)
            {
                // Parse failures are logged with the raw string so rejected values can be traced;
                // no exception reaches the caller.
                _logger.LogWarning("[OAuthService] Invalid redirect URI format: {RedirectUri}", redirectUri);
                return false;
            }
        }

        /// <summary>
        /// Match a host against a pattern (supports * wildcard)
        /// </summary>
        private static bool MatchesPattern(string host, string pattern)
        {
            // Exact match
            if (host == pattern)
                return true;

            // Wildcard pattern
            if (pattern.StartsWith("*."))
            {
                // For pattern "*.x.com" the suffix is ".x.com": host "a.b.x.com" ends with it and
                // matches at any depth, host "x.com" matches through the bare-domain check, and
                // "evilx.com" fails because it lacks the leading dot. Patterns not starting with
                // "*." only match exactly.
                var suffix = pattern.Substring(1); // Remove the *
                // Match subdomain or exact domain
                return host.EndsWith(suffix) || host == pattern.Substring(2);
            }

            return false;
        }

        /// <summary>
        /// Create a virtual OAuth client from a redirect URI
        /// </summary>
        private OAuthClient CreateClientFromRedirectUri(string redirectUri, string clientId)
        {
            // Determine display name from redirect URI
            string clientName = "TVTools";
            // Defaults describe an internal client; the branches below overwrite both values.
            bool isExternal = false;

            // In ValidateAuthorizeRequestAsync this runs only after IsRedirectUriAllowed parsed
            // the same URI, so the catch fallback is reached only by other callers passing
            // unparsed input.
            try
            {
                var uri = new Uri(redirectUri);
                // Host comparisons below are on the lowered host, so the substring checks are
                // case-insensitive.
                var host = uri.Host.ToLowerInvariant();

                // Determine client name from host
                if (host.Contains("canva"))
                {
                    // Branches are tested top to bottom and the first hit wins: a host containing
                    // this substring is marked external even if it also contains one of the site
                    // names tested next.
                    clientName = "Canva";
                    isExternal = true;
                }
                else if (host.Contains("mainsite.example") || host.Contains("eusite.example") || host.Contains("vendorsite.example"))
                {
                    clientName = "TVTools";
                    isExternal = false;
                }
                else if (host == "localhost" || host == "127.0.0.1")
                {
                    clientName = "TVTools (Dev)";
                    isExternal = false;
                }
                else
                {
                    // Any other allowed host becomes its own display name and is treated as
                    // external, so adding a pattern to configuration is enough to admit a new
                    // external app.
                    clientName = host;
                    isExternal = true;
                }
            }
            catch
            {
                // Fall back to the client id as display name
                clientName = clientId;
            }

            // RedirectUris holds a one-element JSON array string built by interpolation, matching
            // the shape the OAuthClient model stores; IsActive is always true because the client
            // exists only for this request.
            return new OAuthClient
            {
                ClientId = clientId,
                ClientName = clientName,
                RedirectUris = $"[\"{redirectUri}\"]", // JSON array format
                IsActive = true,
                IsExternalApp = isExternal
            };
        }

        /// <summary>
        /// Get workspace display name from host
        /// </summary>
        private static string GetWorkspaceDisplayName(string host)
        {
            return "TVTools";
        }

        /// <summary>
        /// Create an authorization code after user authentication
        /// </summary>
        public async Task<string> CreateAuthorizationCodeAsync(OAuthAuthorizeRequest request, int userId, string userEmail, string authMethod = "password")
        {
            // 32 random bytes, base64url-encoded without padding, so every code is 43 characters.
            var code = GenerateSecureCode();

            // Everything the token endpoint later compares is captured here: client id and
            // redirect URI for exact matching, and the PKCE challenge and method for verification.
            // The code starts unused and expires CODE_EXPIRATION_MINUTES after creation.
            var authCode = new OAuthAuthorizationCode
            {
                Code = code,
                ClientId = request.ClientId,
                UserId = userId,
                UserEmail = userEmail,
                RedirectUri = request.RedirectUri,
                CodeChallenge = request.CodeChallenge,
                CodeChallengeMethod = request.CodeChallengeMethod,
                Scope = request.Scope,
                State = request.State,
                ExpiresAt = DateTime.UtcNow.AddMinutes(CODE_EXPIRATION_MINUTES),
                CreatedAt = DateTime.UtcNow,
                Used = false,
                AuthMethod = authMethod
            };

            // The code is persisted before it is returned, so a code handed to the client can
            // always be looked up by ExchangeCodeForTokensAsync until it expires.
            await _oauthRepo.CreateAuthorizationCodeAsync(authCode);

            _logger.LogInformation("[OAuthService] Created authorization code for user {UserId}, client {ClientId}",
                userId, request.ClientId);

            // The raw code is returned so the caller can pass it to BuildRedirectUri.
            return code;
        }

        /// <summary>
        /// Build the redirect URI for the authorization response
        /// </summary>
        public string BuildRedirectUri(string redirectUri, string code, string? state)
        {
            // UriBuilder keeps any query string already on the redirect URI; ParseQueryString
            // turns it into an editable collection.
            var uriBuilder = new UriBuilder(redirectUri);
            // Existing parameters survive, but assigning below overwrites any existing "code" or
            // "state" key rather than adding a duplicate.
            var query = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);

            // The collection's ToString URL-encodes values, so the base64url code and any state
            // text are escaped as needed when written back.
            query["code"] = code;
            if (!string.IsNullOrEmpty(state))
            {
                query["state"] = state;
            }

            // Writing the query back replaces the original one, which was already merged into the
            // collection.
            uriBuilder.Query = query.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Build an error redirect URI per OAuth spec
        /// </summary>
        public string BuildErrorRedirectUri(string redirectUri, string error, string? errorDescription, string? state)
        {
            // Same merge as BuildRedirectUri: existing query parameters are kept and the error
            // keys overwrite any of the same name.
            var uriBuilder = new UriBuilder(redirectUri);
            var query = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);

            // error is always written; error_description and state only when non-empty, so an
            // empty state is left out instead of being sent as "state=".
            query["error"] = error;
            if (!string.IsNullOrEmpty(errorDescription))
            {
                query["error_description"] = errorDescription;
            }
            if (!string.IsNullOrEmpty(state))
            {
                query["state"] = state;
            }

            uriBuilder.Query = query.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Exchange authorization code for tokens
        /// </summary>
        public async Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> ExchangeCodeForTokensAsync(OAuthTokenRequest request)
        {
            // Validate grant type
            if (request.GrantType != "authorization_code")
            {
                // The grant type is checked before anything else, so a refresh_token request sent
                // here fails with unsupported_grant_type rather than a missing-field error.
                return (null, OAuthErrorResponse.UnsupportedGrantType("Only authorization_code grant is supported"));
            }

            // An empty code is rejected before the JWT prefix test below, which would otherwise
            // throw on null.
            if (string.IsNullOrEmpty(request.Code))
            {
                return (null, OAuthErrorResponse.InvalidRequest("code is required"));
            }

            // Check if it's actually an exchange token (JWT)
            if (request.Code.StartsWith("eyJ"))
            {
                // A JWT starts with a base64url-encoded JSON header, and a header that opens with
                // {" encodes to "eyJ", so such codes take the exchange-token path. That path skips
                // the client_id, redirect_uri and PKCE checks that follow.
                _logger.LogInformation("[OAuthService] Code appears to be a JWT - treating as exchange token (external OAuth flow)");
                return await ExchangeTokenForTokensAsync(request.Code);
            }

            // client_id and redirect_uri are required only for stored codes, since the JWT path
            // above returns before reaching here.
            if (string.IsNullOrEmpty(request.ClientId))
            {
                return (null, OAuthErrorResponse.InvalidRequest("client_id is required"));
            }

            if (string.IsNullOrEmpty(request.RedirectUri))
            {
                return (null, OAuthErrorResponse.InvalidRequest("redirect_uri is required"));
            }

            // Get and validate the authorization code
            var authCode = await _oauthRepo.GetAuthorizationCodeAsync(request.Code);
            // A lookup miss, a used code and an expired code each give invalid_grant, with
            // distinct messages for each.
            if (authCode == null)
            {
                _logger.LogWarning("[OAuthService] Authorization code not found in database");
                return (null, OAuthErrorResponse.InvalidGrant("Invalid authorization code"));
            }

            // One-time use: a code already marked used is refused even when it has not expired.
            if (authCode.Used)
            {
                _logger.LogWarning("[OAuthService] Authorization code already used");
                return (null, OAuthErrorResponse.InvalidGrant("Authorization code already used"));
            }

            // IsExpired is evaluated on the stored record; with a five-minute lifetime a code
            // issued at 10:00:00 is refused from about 10:05:00 onward.
            if (authCode.IsExpired)
            {
                _logger.LogWarning("[OAuthService] Authorization code expired");
                return (null, OAuthErrorResponse.InvalidGrant("Authorization code expired"));
            }

            // Validate client_id matches
            if (authCode.ClientId != request.ClientId)
            {
                // Exact ordinal comparison of the id saved at authorization time against the id
                // sent now.
                _logger.LogWarning("[OAuthService] Client ID mismatch");
                return (null, OAuthErrorResponse.InvalidGrant("Client ID mismatch"));
            }

            // Validate redirect_uri matches
            if (authCode.RedirectUri != request.RedirectUri)
            {
                // The redirect URI must be the identical string used at authorization, not merely
                // one with the same host; a trailing slash or reordered query makes it fail.
                _logger.LogWarning("[OAuthService] Redirect URI mismatch");
                return (null, OAuthErrorResponse.InvalidGrant("Redirect URI mismatch"));
            }

            // Validate PKCE if code challenge was provided during authorization
            if (!string.IsNullOrEmpty(authCode.CodeChallenge))
            {
                // PKCE is enforced only when a challenge was stored; codes created without one
                // skip this block entirely.
                if (string.IsNullOrEmpty(request.CodeVerifier))
                {
                    _logger.LogWarning("[OAuthService] PKCE code_verifier is required");
                    return (null, OAuthErrorResponse.InvalidRequest("code_verifier is required"));
                }

                // A stored challenge with no recorded method is treated as S256; ValidatePkce
                // refuses every other method, including "plain".
                if (!ValidatePkce(request.CodeVerifier, authCode.CodeChallenge, authCode.CodeChallengeMethod ?? "S256"))
                {
                    _logger.LogWarning("[OAuthService] PKCE validation failed");
                    return (null, OAuthErrorResponse.InvalidGrant("PKCE validation failed"));
                }
            }

            // Mark code as used
            await _oauthRepo.MarkCodeAsUsedAsync(request.Code);

            // Generate tokens using the user's info from the code
            var loginResult = await _loginService.CreateTokensForUserAsync(
                authCode.UserId,
                authCode.UserEmail,
                0,
                _oauthIssuer);

            // The code is marked used just before tokens are minted, so every check above has
            // passed by then. If minting fails afterwards the code stays used and the client must
            // start a new authorization.
            if (!loginResult.Success || loginResult.token == null)
            {
                _logger.LogError("[OAuthService] Token creation failed: {Error}", loginResult.Error);
                return (null, OAuthErrorResponse.ServerError("Token creation failed"));
            }

            _logger.LogInformation("[OAuthService] Exchanged code for tokens, user {UserId} ({UserEmail})",
                authCode.UserId, authCode.UserEmail);

            // A null access token from the login service becomes an empty string so the response
            // field is never null; the scope is copied from the stored code, not from this
            // request.
            return (new OAuthTokenResponse
            {
                AccessToken = loginResult.token.Token ?? "",
                TokenType = "Bearer",
                ExpiresIn = loginResult.token.expires_in,
                RefreshToken = loginResult.token.refresh_token,
                Scope = authCode.Scope
            }, null);
        }

        /// <summary>
        /// Refresh access token using refresh token
        /// </summary>
        public async Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> RefreshAccessTokenAsync(OAuthTokenRequest request)
        {
            // Mirrors the grant-type guard in ExchangeCodeForTokensAsync but accepts only
            // refresh_token.
            if (request.GrantType != "refresh_token")
            {
                return (null, OAuthErrorResponse.UnsupportedGrantType("Only refresh_token grant is supported for this endpoint"));
            }

            if (string.IsNullOrEmpty(request.RefreshToken))
            {
                return (null, OAuthErrorResponse.InvalidRequest("refresh_token is required"));
            }

            // Validation of the refresh token, and any rotation of it, is left to the login
            // service; this method only maps the result.
            var refreshResult = await _loginService.RefreshTokenAsync(request.RefreshToken);

            if (!refreshResult.Success || refreshResult.token == null)
            {
                return (null, OAuthErrorResponse.InvalidGrant(refreshResult.Error ?? "Refresh failed"));
            }

            // Scope is not carried on refresh, so the response leaves it unset.
            return (new OAuthTokenResponse
            {
                AccessToken = refreshResult.token.Token ?? "",
                TokenType = "Bearer",
                ExpiresIn = refreshResult.token.expires_in,
                RefreshToken = refreshResult.token.refresh_token
            }, null);
        }

        /// <summary>
        /// Validate PKCE code verifier against code challenge
        /// </summary>
        public bool ValidatePkce(string codeVerifier, string codeChallenge, string method)
        {
            // Only S256 is accepted, compared case-sensitively; any other value fails closed with
            // false.
            if (method != "S256")
            {
                _logger.LogWarning("[OAuthService] Unsupported PKCE method: {Method}", method);
                return false;
            }

            // The SHA256 instance is disposed at the end of the method by the using declaration.
            using var sha256 = SHA256.Create();
            // The verifier is hashed as ASCII bytes; RFC 7636 limits verifiers to unreserved ASCII
            // characters, so no information is lost for valid input.
            var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
            var computedChallenge = Base64UrlEncode(hash);

            // A 32-byte SHA-256 hash base64url-encodes without padding to 43 characters, the form
            // the client sends as code_challenge; the comparison is ordinal, so case and padding
            // must match exactly.
            return computedChallenge == codeChallenge;
        }

        /// <summary>
        /// Create an exchange token (JWT) containing authentication info
        /// This token can be passed via cookie cross-domain then exchanged for access token
        /// </summary>
        public string CreateExchangeToken(int userId, string userEmail, int ttlSeconds = 10)
        {
            // Failures are logged and then rethrown, so callers receive the original exception
            // rather than an error value.
            try
            {
                // Get RSA private key for signing
                var rsa = _certificate.GetRSAPrivateKey();
                // A certificate loaded without its private key yields null here, and token
                // creation stops with InvalidOperationException.
                if (rsa == null)
                {
                    _logger.LogError("[OAuthService] Cannot get RSA private key for exchange token");
                    throw new InvalidOperationException("Cannot get RSA private key");
                }

                // RS256 over the certificate's RSA key; ExchangeTokenForTokensAsync verifies with
                // the public key of the same certificate.
                var key = new RsaSecurityKey(rsa);
                var credentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);

                var now = DateTime.UtcNow;
                // The default TTL is ten seconds. Validation allows five seconds of clock skew, so
                // a token issued at t=0 is accepted until about t=15s.
                var expires = now.AddSeconds(ttlSeconds);

                // The purpose claim is what ExchangeTokenForTokensAsync checks to tell these
                // tokens apart from other JWTs signed with the same key; jti gets a fresh GUID so
                // no two tokens are identical.
                var claims = new[]
                {
                    new Claim("sub", userId.ToString()),
                    new Claim("email", userEmail),
                    new Claim("purpose", EXCHANGE_TOKEN_PURPOSE),
                    new Claim("jti", Guid.NewGuid().ToString())
                };

                var claimsIdentity = new ClaimsIdentity(claims);

                var tokenHandler = new JwtSecurityTokenHandler();
                // Issuer and audience are both _oauthIssuer, and nbf is set to the creation time,
                // so the token is valid only from now until expires, give or take clock skew.
                var token = tokenHandler.CreateJwtSecurityToken(
                    issuer: _oauthIssuer,
                    audience: _oauthIssuer,
                    subject: claimsIdentity,
                    notBefore: now,
                    expires: expires,
                    issuedAt: null,
                    signingCredentials: credentials
                );

                var tokenString = tokenHandler.WriteToken(token);

                _logger.LogInformation("[OAuthService] Created exchange token for user {UserId} ({UserEmail}), TTL={TTL}s",
                    userId, userEmail, ttlSeconds);

                return tokenString;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthService] Error creating exchange token for user {UserId}", userId);
                // Rethrowing with "throw;" keeps the original stack trace after the error has been
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Exchange a valid exchange token (JWT) for access and refresh tokens
        /// </summary>
        public async Task<(OAuthTokenResponse? response, OAuthErrorResponse? error)> ExchangeTokenForTokensAsync(string exchangeToken)
        {
            // Every unexpected exception in this method is caught by the outer handler and
            // returned as server_error instead of propagating.
            try
            {
                // Get RSA public key for validation
                var rsa = _certificate.GetRSAPublicKey();
                // Without a public key nothing can be verified, so the request fails as a
                // server-side configuration error rather than invalid_grant.
                if (rsa == null)
                {
                    _logger.LogError("[OAuthService] Cannot get RSA public key for exchange token validation");
                    return (null, OAuthErrorResponse.ServerError("Token validation configuration error"));
                }

                var key = new RsaSecurityKey(rsa);
                var tokenHandler = new JwtSecurityTokenHandler();

                // Issuer, audience, lifetime and signature are all checked. The five-second skew
                // keeps the ten-second TTL meaningful; the default skew of several minutes would
                // dwarf it.
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = _oauthIssuer,
                    ValidateAudience = true,
                    ValidAudience = _oauthIssuer,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromSeconds(5), // Short clock skew for exchange tokens
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key
                };

                ClaimsPrincipal principal;
                SecurityToken validatedToken;

                // SecurityTokenExpiredException derives from SecurityTokenException, so it must be
                // caught first to get its own "expired" message; swapping the catch blocks would
                // report expiry as a generic invalid token.
                try
                {
                    principal = tokenHandler.ValidateToken(exchangeToken, validationParameters, out validatedToken);
                }
                catch (SecurityTokenExpiredException)
                {
                    // Expiry and every other token-validation failure both map to invalid_grant,
                    // differing only in the description.
                    _logger.LogWarning("[OAuthService] Exchange token expired");
                    return (null, OAuthErrorResponse.InvalidGrant("Exchange token expired"));
                }
                catch (SecurityTokenException ex)
                {
                    // Only the exception message is logged, not the token itself.
                    _logger.LogWarning("[OAuthService] Exchange token validation failed: {Message}", ex.Message);
                    return (null, OAuthErrorResponse.InvalidGrant("Invalid exchange token"));
                }

                // DEBUG: Log the claim types in the exchange token
                _logger.LogInformation("[OAuthService] === JWT CLAIMS DEBUG START ===");
                // Only claim types are logged, never values, so the embedded destination tokens in
                // external-flow tokens do not reach the log here.
                foreach (var claim in principal.Claims)
                {
                    _logger.LogInformation("[OAuthService] Claim: Type={Type}", claim.Type);
                }
                _logger.LogInformation("[OAuthService] === JWT CLAIMS DEBUG END ===");

                // Validate token purpose
                var purpose = principal.FindFirst("purpose")?.Value;
                // Guards against any other JWT signed with the same certificate that happens to
                // carry matching iss and aud; a missing purpose claim compares as null and is
                // refused.
                if (purpose != EXCHANGE_TOKEN_PURPOSE)
                {
                    _logger.LogWarning("[OAuthService] Exchange token has invalid purpose: {Purpose}", purpose);
                    return (null, OAuthErrorResponse.InvalidGrant("Invalid token purpose"));
                }

                // Check if this is an external flow token with embedded destination tokens
                var isExternalFlow = principal.FindFirst("external_flow")?.Value == "true";

                // The external_flow claim must be the exact string "true"; any other value, or
                // none, takes the standard path below.
                if (isExternalFlow)
                {
                    // External flow: tokens are embedded in the exchange token
                    var destAccessToken = principal.FindFirst("dest_access_token")?.Value;
                    // CreateExternalExchangeToken stores an empty string when no refresh token was
                    // given, so this can come back empty rather than null.
                    var destRefreshToken = principal.FindFirst("dest_refresh_token")?.Value;
                    var destServer = principal.FindFirst("dest_server")?.Value;

                    _logger.LogInformation("[OAuthService] EXTERNAL FLOW detected - returning embedded destination tokens");
                    _logger.LogInformation("[OAuthService]   dest_server: {DestServer}", destServer ?? "(null)");
                    _logger.LogInformation("[OAuthService]   dest_access_token present: {HasToken}", !string.IsNullOrEmpty(destAccessToken));
                    _logger.LogInformation("[OAuthService]   dest_refresh_token present: {HasToken}", !string.IsNullOrEmpty(destRefreshToken));


                    // Only the access token is required; a missing refresh token or destination
                    // server does not stop the response.
                    if (string.IsNullOrEmpty(destAccessToken))
                    {
                        _logger.LogError("[OAuthService] External flow exchange token missing dest_access_token");
                        return (null, OAuthErrorResponse.InvalidGrant("Invalid exchange token - missing destination token"));
                    }

                    // Convert Base64url back to Base64
                    // JWT parts are Base64url encoded, but other APIs (Canva) expect standard Base64
                    var base64Token = ConvertJwtToBase64(destAccessToken);
                    _logger.LogInformation("[OAuthService] Converted access token for Canva compatibility (base64url -> base64)");

                    // The embedded tokens are returned as-is apart from the encoding change, with
                    // a fixed ExpiresIn of 3600 seconds that is not read from the embedded token.
                    // No user lookup or new tokens are created on this path.
                    return (new OAuthTokenResponse
                    {
                        AccessToken = base64Token,
                        TokenType = "Bearer",
                        ExpiresIn = 3600,
                        RefreshToken = destRefreshToken
                    }, null);
                }

                // Standard flow: Extract user info from token claims
                var userIdClaim = principal.FindFirst("sub")?.Value ?? principal.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                // The handler's default inbound claim map can rename "sub" and "email" to the long
                // ClaimTypes URIs, so both the short and mapped names are tried.
                var emailClaim = principal.FindFirst("email")?.Value ?? principal.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;

                _logger.LogInformation("[OAuthService] Exchange token claims - sub={Sub}, email={Email}", userIdClaim ?? "(null)", emailClaim ?? "(null)");

                // The subject must parse as an int; a missing or non-numeric value fails before
                // any database lookup.
                if (string.IsNullOrEmpty(userIdClaim) || !int.TryParse(userIdClaim, out int userId))
                {
                    _logger.LogWarning("[OAuthService] Exchange token missing user ID claim - sub={Sub}", userIdClaim ?? "(null)");
                    return (null, OAuthErrorResponse.InvalidGrant("Invalid token claims - missing user ID"));
                }

                // If email claim is missing, look up user by ID
                if (string.IsNullOrEmpty(emailClaim))
                {
                    _logger.LogInformation("[OAuthService] Email claim missing, looking up user by ID {UserId}", userId);
                    var userById = await _userRepository.GetUserByIdAsync(userId);
                    // A missing email is recovered from the user record by id; a missing user or
                    // one with an empty email rejects the token.
                    if (userById != null && !string.IsNullOrEmpty(userById.email))
                    {
                        emailClaim = userById.email;
                        _logger.LogInformation("[OAuthService] Found email {Email} for user ID {UserId}", emailClaim, userId);
                    }
                    else
                    {
                        _logger.LogWarning("[OAuthService] Could not find user email for ID {UserId}", userId);
                        return (null, OAuthErrorResponse.InvalidGrant("Invalid token claims - user not found"));
                    }
                }

                // Create new tokens for the user
                var loginResult = await _loginService.CreateTokensForUserAsync(
                    userId,
                    emailClaim,
                    0,
                    _oauthIssuer);

                // A login-service failure is a server error, not invalid_grant, since the exchange
                // token itself was valid.
                if (!loginResult.Success || loginResult.token == null)
                {
                    _logger.LogError("[OAuthService] Failed to create tokens after exchange: {Error}", loginResult.Error);
                    return (null, OAuthErrorResponse.ServerError("Token creation failed"));
                }

                _logger.LogInformation("[OAuthService] Successfully exchanged token for user {UserId} ({UserEmail})", userId, emailClaim);

                // Same response shape as the authorization-code path, but without a scope because
                // exchange tokens carry none.
                return (new OAuthTokenResponse
                {
                    AccessToken = loginResult.token.Token ?? "",
                    TokenType = "Bearer",
                    ExpiresIn = loginResult.token.expires_in,
                    RefreshToken = loginResult.token.refresh_token
                }, null);
            }
            catch (Exception ex)
            {
                // Anything unexpected, including database failures, becomes a generic
                // server_error; details go only to the log.
                _logger.LogError(ex, "[OAuthService] Error exchanging token");
                return (null, OAuthErrorResponse.ServerError("Token exchange failed"));
            }
        }

        /// <summary>
        /// Create an exchange token for external OAuth flow with tokens embedded
        /// This allows the TVTools backend to embed destination server tokens in the JWT
        /// </summary>
        public string CreateExternalExchangeToken(int userId, string userEmail, string destinationAccessToken, string destinationRefreshToken, string destinationServer, int ttlSeconds = 60)
        {
            // Same signing setup and rethrow behavior as CreateExchangeToken, with a default TTL
            // of 60 seconds instead of 10.
            try
            {
                // Get RSA private key for signing
                var rsa = _certificate.GetRSAPrivateKey();
                if (rsa == null)
                {
                    _logger.LogError("[OAuthService] Cannot get RSA private key for external exchange token");
                    throw new InvalidOperationException("Cannot get RSA private key");
                }

                var key = new RsaSecurityKey(rsa);
                var credentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);

                var now = DateTime.UtcNow;
                // With the five-second validation skew, a token made with the default TTL is
                // accepted for roughly 65 seconds.
                var expires = now.AddSeconds(ttlSeconds);

                // Destination server tokens are stored as-is without modification
                var claims = new[]
                {
                    new Claim("sub", userId.ToString()),
                    new Claim("email", userEmail),
                    new Claim("purpose", EXCHANGE_TOKEN_PURPOSE),
                    new Claim("external_flow", "true"),
                    new Claim("dest_access_token", destinationAccessToken),
                    new Claim("dest_refresh_token", destinationRefreshToken ?? ""),
                    new Claim("dest_server", destinationServer),
                    new Claim("jti", Guid.NewGuid().ToString())
                };

                // Unlike CreateExchangeToken, this identity carries external_flow "true", which
                // makes ExchangeTokenForTokensAsync return the dest_* values instead of minting
                // tokens. The destination tokens sit in the signed payload, which is signed but
                // not encrypted.
                var claimsIdentity = new ClaimsIdentity(claims);

                var tokenHandler = new JwtSecurityTokenHandler();
                var token = tokenHandler.CreateJwtSecurityToken(
                    issuer: _oauthIssuer,
                    audience: _oauthIssuer,
                    subject: claimsIdentity,
                    notBefore: now,
                    expires: expires,
                    issuedAt: null,
                    signingCredentials: credentials
                );

                // WriteToken produces the compact header.payload.signature form, which starts with
                // "eyJ" and so is routed to the exchange path by ExchangeCodeForTokensAsync.
                var tokenString = tokenHandler.WriteToken(token);

                _logger.LogInformation("[OAuthService] Created EXTERNAL exchange token for user {UserId} ({UserEmail}), dest={DestServer}, TTL={TTL}s",
                    userId, userEmail, destinationServer, ttlSeconds);

                return tokenString;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthService] Error creating external exchange token for user {UserId}", userId);
                // Rethrown after logging, like CreateExchangeToken; callers must handle the
                // exception themselves.
                throw;
            }
        }

        /// <summary>
        /// Create an exchange token from a valid access token
        /// Simplified flow: client sends access token, server returns exchange token
        /// Client can then use exchange token with /oauth/token endpoint
        /// </summary>
        public async Task<(string? exchangeToken, OAuthErrorResponse? error)> CreateExchangeTokenFromAccessTokenAsync(string accessToken, int ttlSeconds = 10)
        {
            // Validates an access token and reissues its identity as a short-lived exchange token;
            // every failure, including an exception from CreateExchangeToken, is returned as an
            // error tuple instead of thrown.
            try
            {
                // Get RSA public key for validation
                var rsa = _certificate.GetRSAPublicKey();
                if (rsa == null)
                {
                    _logger.LogError("[OAuthService] Cannot get RSA public key for access token validation");
                    return (null, OAuthErrorResponse.ServerError("Token validation configuration error"));
                }

                var key = new RsaSecurityKey(rsa);
                var tokenHandler = new JwtSecurityTokenHandler();

                // Access tokens are checked against the application-wide issuer and audience
                // settings, not _oauthIssuer, while still using this certificate's public key; a
                // one-minute skew is allowed.
                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = AppConfig.Configuration.issuer,
                    ValidateAudience = true,
                    ValidAudience = AppConfig.Configuration.audience,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromMinutes(1),
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key
                };

                ClaimsPrincipal principal;
                try
                {
                    // The validated token object is discarded; only the claims principal is
                    // needed.
                    principal = tokenHandler.ValidateToken(accessToken, validationParameters, out _);
                }
                catch (SecurityTokenExpiredException)
                {
                    _logger.LogWarning("[OAuthService] Access token expired for exchange token creation");
                    return (null, OAuthErrorResponse.InvalidGrant("Access token expired"));
                }
                catch (SecurityTokenException ex)
                {
                    _logger.LogWarning("[OAuthService] Access token validation failed: {Message}", ex.Message);
                    return (null, OAuthErrorResponse.InvalidGrant("Invalid access token"));
                }

                // Extract email claim (standard JWT 'email' claim or legacy ClaimTypes.Name)
                var emailClaim = principal.FindFirst("email")?.Value ??
                                 principal.FindFirst(ClaimTypes.Email)?.Value ??
                                 principal.FindFirst(ClaimTypes.Name)?.Value;

                // Email is required on this path, unlike the exchange path, because it is the key
                // for the fallback user lookup below.
                if (string.IsNullOrEmpty(emailClaim))
                {
                    _logger.LogWarning("[OAuthService] Access token missing email claim (checked email, Email, Name)");
                    return (null, OAuthErrorResponse.InvalidGrant("Invalid token claims - missing email"));
                }

                // Extract user ID from 'sub' claim or lookup in database as fallback
                var userIdClaim = principal.FindFirst("sub")?.Value;
                int userId;
                // A numeric "sub" is used directly; only a missing or non-numeric one triggers the
                // database lookup by email.
                if (string.IsNullOrEmpty(userIdClaim) || !int.TryParse(userIdClaim, out userId))
                {
                    // Fallback: Look up userId from database using email
                    var user = await _userRepository.GetUserAsync(emailClaim, 0, 0);
                    // Both zero arguments are passed exactly as given; a null result ends the
                    // request with invalid_grant.
                    if (user == null)
                    {
                        _logger.LogWarning("[OAuthService] User not found for email {Email}", emailClaim);
                        return (null, OAuthErrorResponse.InvalidGrant("User not found"));
                    }
                    userId = user.Compteur; // Compteur is the userId field in TVTUser
                    _logger.LogDebug("[OAuthService] Retrieved userId {UserId} from database for email {Email}", userId, emailClaim);
                }

                // Create exchange token
                var exchangeToken = CreateExchangeToken(userId, emailClaim, ttlSeconds);

                _logger.LogInformation("[OAuthService] Created exchange token from access token for user {UserId} ({UserEmail}), TTL={TTL}s",
                    userId, emailClaim, ttlSeconds);

                // The TTL passed in flows unchanged to CreateExchangeToken, so callers control how
                // long the returned token stays usable.
                return (exchangeToken, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthService] Error creating exchange token from access token");
                // Any thrown error, including a missing private key in CreateExchangeToken, is
                // reported as server_error here.
                return (null, OAuthErrorResponse.ServerError("Exchange token creation failed"));
            }
        }

        /// <summary>
        /// Generate a cryptographically secure random code
        /// </summary>
        private static string GenerateSecureCode()
        {
            // 32 bytes is 256 bits from the platform's cryptographic generator, then
            // base64url-encoded.
            var randomBytes = new byte[32];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(randomBytes);
            // Base64 of 32 bytes is 44 characters ending in one "="; trimming it leaves 43
            // URL-safe characters that need no escaping in a redirect query.
            return Base64UrlEncode(randomBytes);
        }

        /// <summary>
        /// Base64 URL encode (no padding)
        /// </summary>
        private static string Base64UrlEncode(byte[] input)
        {
            // Standard Base64 first, then the two URL-unsafe characters are swapped and padding
            // dropped, per the base64url alphabet in RFC 4648.
            var base64 = Convert.ToBase64String(input);
            // Trimming "=" is what lets the PKCE comparison match challenges that clients send
            // without padding.
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// Build OAuth issuer from MediasUrl
        /// Removes the last path segment of the URL and appends /FenleVia
        /// </summary>
        private string BuildOAuthIssuerFromMediasUrl(string mediasUrl)
        {
            // An empty return is the failure signal the constructor checks before falling back to
            // the application issuer.
            if (string.IsNullOrEmpty(mediasUrl))
            {
                _logger.LogWarning("[OAuthService] MediasUrl is not configured, cannot build OAuth issuer");
                return string.Empty;
            }

            // Find the last slash in the URL
            int apiIndex = mediasUrl.LastIndexOf('/');
            if (apiIndex == -1 || apiIndex < 10)
            {
                _logger.LogWarning("[OAuthService] Invalid MediasUrl format: {MediasUrl}", mediasUrl);
                return string.Empty;
            }

            // Keep everything before the last segment
            string baseUrl = mediasUrl.Substring(0, apiIndex);

            // Add /FenleVia
            string oauthIssuer = baseUrl + "/FenleVia";

            _logger.LogInformation("[OAuthService] Built OAuth issuer from MediasUrl: {MediasUrl} -> {Issuer}", mediasUrl, oauthIssuer);
            return oauthIssuer;
        }

        /// <summary>
        /// Convert JWT token from Base64url encoding to Base64 encoding
        /// JWT uses Base64url (with - and _ characters), but other APIs expect standard Base64 (with + and /)
        ///
        /// JWT Structure: header.claims.signature (each part is Base64url encoded)
        /// This method converts all three parts from Base64url to Base64
        /// </summary>
        private string ConvertJwtToBase64(string jwt)
        {
            // Null and empty input are returned unchanged, so the caller's empty-check stays the
            // only guard against missing tokens.
            if (string.IsNullOrEmpty(jwt))
                return jwt;

            // Split JWT into 3 parts
            var parts = jwt.Split('.');
            // Anything not split into exactly three dot-separated parts is passed through
            // unconverted with a warning, so an opaque destination token is returned exactly as
            // received.
            if (parts.Length != 3)
            {
                _logger.LogWarning("[OAuthService] ConvertJwtToBase64: Invalid JWT format (expected 3 parts, got {Count})", parts.Length);
                return jwt;
            }

            // Convert each part from Base64url to Base64
            var convertedParts = new string[3];
            // Each segment is converted on its own because padding is computed per segment;
            // converting the whole string at once would pad only the end.
            for (int i = 0; i < 3; i++)
            {
                convertedParts[i] = Base64UrlToBase64(parts[i]);
            }

            // Rejoin with dots
            return string.Join(".", convertedParts);
        }

        /// <summary>
        /// Convert JWT token from Base64 encoding to Base64url encoding
        /// Used when accepting JWT tokens from external systems like Canva (which sends standard Base64)
        /// and converting them to standard JWT format (with Base64url)
        /// </summary>
        private string ConvertBase64ToJwt(string base64Jwt)
        {
            // Inverse of ConvertJwtToBase64 with the same pass-through rules for null, empty and
            // non-three-part input.
            if (string.IsNullOrEmpty(base64Jwt))
                return base64Jwt;

            // Split JWT into 3 parts
            var parts = base64Jwt.Split('.');
            // Non-JWT input is returned untouched rather than partly converted.
            if (parts.Length != 3)
            {
                _logger.LogWarning("[OAuthService] ConvertBase64ToJwt: Invalid JWT format (expected 3 parts, got {Count})", parts.Length);
                return base64Jwt;
            }

            // Convert each part from Base64 to Base64url
            var convertedParts = new string[3];
            for (int i = 0; i < 3; i++)
            {
                convertedParts[i] = Base64ToBase64Url(parts[i]);
            }

            // Rejoin with dots
            return string.Join(".", convertedParts);
        }

        /// <summary>
        /// Convert Base64url string to standard Base64
        /// Base64url replaces: + with -, / with _
        /// This reverses that transformation
        /// </summary>
        private string Base64UrlToBase64(string base64Url)
        {
            // Replace Base64url characters with Base64 equivalents
            var base64 = base64Url.Replace('-', '+').Replace('_', '/');

            // Add padding if needed (Base64 should be multiple of 4)
            switch (base64.Length % 4)
            {
                // A remainder of 2 means the last group holds one byte and needs two "=", e.g.
                // "YQ" becomes "YQ==".
                case 2:
                    base64 += "==";
                    break;
                // A remainder of 3 means two bytes in the last group and one "=", e.g. "YWI"
                // becomes "YWI=".
                case 3:
                    base64 += "=";
                    break;
            }

            // Remainder 0 needs no padding; a remainder of 1 cannot come from valid base64url and
            // is returned without padding.
            return base64;
        }

        /// <summary>
        /// Convert standard Base64 string to Base64url
        /// Base64 uses + and /, but Base64url uses - and _
        /// This makes tokens URL-safe
        /// </summary>
        private string Base64ToBase64Url(string base64)
        {
            // Replace Base64 characters with Base64url equivalents
            // Also remove all trailing padding characters ("=")
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
