using System;
using System.Reflection;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class RefreshToken
    {
        public int Id { get; set; }
        public string Token { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsRevoked { get; set; }
        /// <summary>
        /// Compared with UtcNow, so ExpiresAt must be stored in UTC. A local time would move expiry
        /// by the machine's UTC offset.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
        /// <summary>
        /// Computed on every read and never stored. It is false once the token is revoked or has
        /// reached ExpiresAt.
        /// </summary>
        public bool IsActive => !IsRevoked && !IsExpired;

        // Informations sur l'appareil ou le contexte de connexion
        public string DeviceInfo { get; set; }  // Ex: "ESP TVLauncher", "Android TVLauncher", "Mobile iOS", "Desktop Windows", etc.

        public string IpAddress { get; set; }
        public string JwtId { get; set; }
        public string LogasEmail { get; set; }

        // Propriété pour stocker l'information de confiance
        public bool IsTrustedDevice { get; set; }  // Indique si l'appareil est de confiance
    }

    public class RefreshTokenRequest
    {
        public string RefreshToken { get; set; }
        
        // Indicateur de confiance dans l'appareil
        public bool IsTrustedDevice { get; set; } = true; // Valeur par défaut: appareil de confiance
       
        // indique si le token sera stocké en cookie ou non
        public bool StoreInCookie { get; set; }

    }
}
