namespace NorraRia.Models.Authentication.OAuth
{
    /// <summary>
    /// One row of OAuthAuthorizationCodes: a code given after sign-in, used once against the token
    /// endpoint, with its PKCE challenge.
    /// </summary>
    public class OAuthAuthorizationCode
    {
        public string Code { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string UserEmail { get; set; } = string.Empty;
        public string RedirectUri { get; set; } = string.Empty;
        public string? CodeChallenge { get; set; }
        public string? CodeChallengeMethod { get; set; }
        public string? Scope { get; set; }
        public string? State { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool Used { get; set; }
        public string AuthMethod { get; set; } = "password";

        /// <summary>ExpiresAt is stored in UTC.</summary>
        public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
    }
}
