namespace NorraRia.Models.Authentication
{
    /// <summary>
    /// One row of UserRefreshTokens: a refresh token issued with the access token whose jti is JwtId.
    /// </summary>
    public class UserRefreshToken
    {
        public int Id { get; set; }
        public string Token { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string UserEmail { get; set; } = string.Empty;
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsRevoked { get; set; }
        public string? DeviceInfo { get; set; }
        public string? IpAddress { get; set; }
        public string JwtId { get; set; } = string.Empty;

        /// <summary>
        /// Neither revoked nor expired; ExpiresAt is stored in UTC.
        /// </summary>
        public bool IsValid => !IsRevoked && DateTime.UtcNow < ExpiresAt;
    }
}
