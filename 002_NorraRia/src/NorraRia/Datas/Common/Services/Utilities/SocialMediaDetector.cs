using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraRia.Datas.Common.Services.Utilities
{
    /// <summary>
    /// Utilitaire pour détecter si une URL de média provient d'un réseau social
    /// nécessitant une application RSS universelle pour l'authentification
    /// </summary>
    public static class SocialMediaDetector
    {
        /// <summary>
        /// Liste des domaines de réseaux sociaux nécessitant une auth via app RSS
        /// </summary>
        private static readonly HashSet<string> SocialMediaHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "instagram.com",
            "linkedin.com",
            "facebook.com",
            "twitter.com",
            "x.com",
            "tiktok.com"
        };

        /// <summary>
        /// Vérifie si l'URL média provient d'un réseau social nécessitant une auth
        /// </summary>
        public static bool RequiresRssApp(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            try
            {
                // Lowercasing the URL lets plain == compare hosts; Uri parse errors, such as a
                // relative URL, are caught below and return false.
                var uri = new Uri(url.ToLower());
                return SocialMediaHosts.Any(host =>
                    uri.Host == host || uri.Host.EndsWith("." + host));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Vérifie si un host spécifique est identifié comme réseau social
        /// </summary>
        public static bool IsSocialMediaHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Same suffix rule as RequiresRssApp, but applied to a bare host without parsing a
            // URL.
            return SocialMediaHosts.Any(socialHost => 
                host.Equals(socialHost, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + socialHost, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Obtient la liste des domaines sociaux supportés
        /// </summary>
        public static IReadOnlySet<string> GetSupportedHosts()
        {
            // The live set is returned; callers see it through the read-only interface and its
            // comparer ignores case.
            return SocialMediaHosts;
        }
    }
}
