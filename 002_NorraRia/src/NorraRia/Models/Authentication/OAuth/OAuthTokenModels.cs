using System.Text.Json.Serialization;

namespace NorraRia.Models.Authentication.OAuth
{
    /// <summary>
    /// The form fields of a token request (RFC 6749 §4.1.3, §6) that the code and refresh grants read.
    /// </summary>
    public class OAuthTokenRequest
    {
        public string? GrantType { get; set; }
        public string? Code { get; set; }
        public string? ClientId { get; set; }
        public string? RedirectUri { get; set; }
        public string? CodeVerifier { get; set; }
        public string? RefreshToken { get; set; }
    }

    /// <summary>
    /// A successful token response, with the field names of RFC 6749 §5.1.
    /// </summary>
    public class OAuthTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; } = "Bearer";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }

    /// <summary>
    /// An error response, with the field names and error codes of RFC 6749 §5.2.
    /// </summary>
    public class OAuthErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }

        public static OAuthErrorResponse InvalidRequest(string description) => Create("invalid_request", description);
        public static OAuthErrorResponse InvalidGrant(string description) => Create("invalid_grant", description);
        public static OAuthErrorResponse UnsupportedGrantType(string description) => Create("unsupported_grant_type", description);
        public static OAuthErrorResponse ServerError(string description) => Create("server_error", description);

        private static OAuthErrorResponse Create(string error, string description)
        {
            return new OAuthErrorResponse { Error = error, ErrorDescription = description };
        }
    }

    /// <summary>
    /// The query of an authorization request (RFC 6749 §4.1.1, with the PKCE fields of RFC 7636).
    /// </summary>
    public class OAuthAuthorizeRequest
    {
        public string ClientId { get; set; } = string.Empty;
        public string RedirectUri { get; set; } = string.Empty;
        public string? Scope { get; set; }
        public string? State { get; set; }
        public string? CodeChallenge { get; set; }
        public string? CodeChallengeMethod { get; set; }

        /// <summary>
        /// A redirect URI is required, and a PKCE challenge must use S256, the only method the token
        /// endpoint checks.
        /// </summary>
        public (bool isValid, string? error) Validate()
        {
            if (string.IsNullOrEmpty(RedirectUri))
                return (false, "redirect_uri is required");
            if (!string.IsNullOrEmpty(CodeChallenge) && (CodeChallengeMethod ?? "S256") != "S256")
                return (false, "code_challenge_method must be S256");
            return (true, null);
        }
    }
}
