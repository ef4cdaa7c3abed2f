using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// État du token d'accès Solum (OK, EXPIRED, ERROR)
    /// </summary>
    public class SolumTokenStatus
    {
        public string Status { get; set; } = "ERROR";
        public DateTime? ExpiresAt { get; set; }
        public DateTime? LastRefreshAt { get; set; }
        public string? ErrorMessage { get; set; }
        public string? RefreshTokenSuffix { get; set; }
        public string? RefreshTokenHash { get; set; }

        /// <summary>
        /// Minutes restantes avant expiration (négatif si expiré, null sans date)
        /// </summary>
        public int? MinutesUntilExpiration => ExpiresAt.HasValue
            ? (int)(ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalMinutes
            : null;

        /// <summary>
        /// red: token inutilisable, orange: expire dans moins de 2h, green sinon
        /// </summary>
        public string HealthIndicator => Status != "OK" || !MinutesUntilExpiration.HasValue
            ? "red"
            : MinutesUntilExpiration.Value < 120 ? "orange" : "green";
    }
}
