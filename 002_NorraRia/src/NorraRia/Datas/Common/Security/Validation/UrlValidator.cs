using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Validation
{
    /// <summary>
    /// Validateur d'URLs contre les attaques SSRF (Server-Side Request Forgery)
    /// Bloque les accès aux réseaux privés, métadonnées cloud et domaines malveillants
    /// </summary>
    public class UrlValidator : IUrlValidator
    {
        private readonly ILogger<UrlValidator> _logger;
        private readonly SecurityConfiguration _config;

        // IPs et domaines internes de confiance (whitelist)
        private static readonly HashSet<string> TrustedInternalDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "services.internal.example",
            "tvtools.local"       // TVTools
        };

        // IPs de réseaux privés à bloquer
        private static readonly HashSet<string> BlockedNetworks = new HashSet<string>
        {
            "127.0.0.0/8",        // Localhost
            "10.0.0.0/8",         // RFC1918 classe A
            "172.16.0.0/12",      // RFC1918 classe B
            "192.168.0.0/16",     // RFC1918 classe C
            "169.254.0.0/16",     // Link-local
            "224.0.0.0/4",        // Multicast
            "240.0.0.0/4",        // Réservé
            "0.0.0.0/8",          // Réservé
            "255.255.255.255/32"  // Broadcast
        };

        // IPv6 réseaux privés
        private static readonly HashSet<string> BlockedIPv6Networks = new HashSet<string>
        {
            "::1/128",            // Localhost
            "fc00::/7",           // Unique Local
            "fe80::/10",          // Link-Local
            "ff00::/8"            // Multicast
        };

        // Domaines de métadonnées cloud à bloquer absolument
        private static readonly HashSet<string> CloudMetadataDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "metadata.google.internal",        // GCP
            "169.254.169.254",                 // AWS/Azure/GCP metadata IP
            "metadata.azure.com",              // Azure
            "metadata.instance.amazonaws.com"  // AWS alternative
        };

        // Ports autorisés
        private static readonly HashSet<int> DefaultAllowedPorts = new HashSet<int> { 80, 443, 8080, 8443 };

        public UrlValidator(
            ILogger<UrlValidator> logger,
            IOptions<SecurityConfiguration>? config = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config?.Value ?? new SecurityConfiguration
            {
                BlockedDomains = SecureDefaults.BLOCKED_DOMAINS.ToHashSet(),
                AllowedPorts = SecureDefaults.ALLOWED_PORTS.ToHashSet(),
                EnableDnsResolution = true,
                DnsTimeoutSeconds = 5
            };
        }

        /// <summary>
        /// Validation principale d'une URL
        /// </summary>
        public async Task<SecurityValidationResult> ValidateAsync(string url)
        {
            var result = new SecurityValidationResult
            {
                ValidationType = "URL_VALIDATION"
            };

            try
            {
                _logger.LogDebug($"[URL_VALIDATOR] Validation URL: {url}");

                // 1. Vérifier que l'URL n'est pas vide
                if (string.IsNullOrWhiteSpace(url))
                {
                    result.Block("URL vide ou nulle");
                    result.RiskScore = 1;
                    return result;
                }

                // 2. Parse URL
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    result.Block("Format d'URL invalide");
                    result.RiskScore = 2;
                    return result;
                }

                // 3. ⚠️ CONTRÔLE CRITIQUE SSRF : Vérifier le scheme (HTTP/HTTPS uniquement)
                if (uri.Scheme.ToLower() != "http" && uri.Scheme.ToLower() != "https")
                {
                    result.Block($"Schéma non autorisé: {uri.Scheme}. Seuls HTTP/HTTPS sont autorisés");
                    result.RiskScore = 8;
                    _logger.LogWarning($"[URL_VALIDATOR] Schéma bloqué: {uri.Scheme} pour {url}");
                    return result;
                }

                // 4. Vérifier le port
                int port = uri.Port == -1 ? (uri.Scheme == "https" ? 443 : 80) : uri.Port;
                if (!IsPortAllowed(port))
                {
                    result.Block($"Port non autorisé: {port}");
                    result.RiskScore = 7;
                    _logger.LogWarning($"[URL_VALIDATOR] Port bloqué: {port} pour {url}");
                    return result;
                }

                // 5. Vérifier domaine bloqué
                if (IsDomainBlocked(uri.Host))
                {
                    result.Block($"Domaine bloqué: {uri.Host}");
                    result.RiskScore = 9;
                    _logger.LogWarning($"[URL_VALIDATOR] Domaine bloqué: {uri.Host}");
                    return result;
                }

                // 6. Vérifier domaines de métadonnées cloud
                if (CloudMetadataDomains.Contains(uri.Host))
                {
                    result.Block($"Tentative d'accès aux métadonnées cloud: {uri.Host}");
                    result.RiskScore = 10;
                    _logger.LogError($"[URL_VALIDATOR] TENTATIVE SSRF CLOUD METADATA: {url}");
                    return result;
                }

                // 7. ✅ Vérifier si l'URL pointe vers un réseau privé (sauf domaines de confiance)
                bool isTrustedDomain = TrustedInternalDomains.Contains(uri.Host);
                
                if (isTrustedDomain)
                {
                    _logger.LogInformation($"[URL_VALIDATOR] Domaine de confiance autorisé: {uri.Host}");
                }
                else
                {
                    // 7. Vérifier si l'URL pointe vers un réseau privé
                    bool isPrivate = await IsPrivateOrReservedAsync(url);
                    if (isPrivate)
                    {
                        result.Block("URL pointe vers une ressource privée ou réservée");
                        result.RiskScore = 10;  // ✅ FORCE SCORE À 10 POUR BLOQUER IMMÉDIATEMENT
                        _logger.LogError($"[URL_VALIDATOR] TENTATIVE SSRF RÉSEAU PRIVÉ: {url}");
                        return result;
                    }
                }

                // ✅ Validation réussie
                result.IsValid = true;
                result.RiskScore = 0;
                result.Details["resolved_host"] = uri.Host;
                result.Details["port"] = port;
                result.Details["scheme"] = uri.Scheme;

                _logger.LogDebug($"[URL_VALIDATOR] URL validée avec succès: {url}");
                return result;
            }
            catch (Exception ex)
            {
                result.AddError($"Erreur lors de la validation: {ex.Message}");
                result.RiskScore = 5;
                _logger.LogError(ex, $"[URL_VALIDATOR] Erreur validation URL: {url}");
                return result;
            }
        }

        /// <summary>
        /// ⚠️ CONTRÔLE SSRF CRITIQUE : Vérifie si une URL pointe vers un réseau privé/réservé
        /// </summary>
        public async Task<bool> IsPrivateOrReservedAsync(string url)
        {
            try
            {
                // Parse URL
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    return true; // URL invalide = traiter comme dangereuse
                }

                string host = uri.Host;

                // Si c'est une IP directe
                if (IPAddress.TryParse(host, out IPAddress ipAddress))
                {
                    return IsPrivateOrReservedIP(ipAddress);
                }

                // ⚠️ RÉSOLUTION DNS obligatoire pour vérifier l'IP réelle
                try
                {
                    var hostEntry = await System.Net.Dns.GetHostEntryAsync(host);
                    
                    foreach (var address in hostEntry.AddressList)
                    {
                        if (IsPrivateOrReservedIP(address))
                        {
                            _logger.LogWarning($"[URL_VALIDATOR] Résolution DNS de {host} pointe vers IP privée: {address}");
                            return true;
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // ⚠️ SÉCURITÉ : Échec DNS = suspect, traiter comme dangereux
                    _logger.LogWarning($"[URL_VALIDATOR] Échec résolution DNS pour {host}: {ex.Message}");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[URL_VALIDATOR] Erreur vérification IP privée: {url}");
                return true; // ⚠️ En cas d'erreur, BLOQUER par sécurité
            }
        }

        /// <summary>
        /// Vérifie si un domaine est dans la liste de blocage
        /// </summary>
        public bool IsDomainBlocked(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return true;

            domain = domain.ToLowerInvariant();

            // Vérifier blacklist de domaines
            if (_config.BlockedDomains != null)
            {
                foreach (var blocked in _config.BlockedDomains)
                {
                    if (domain.Equals(blocked, StringComparison.OrdinalIgnoreCase) ||
                        domain.EndsWith($".{blocked}", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // Vérifier métadonnées cloud
            if (CloudMetadataDomains.Contains(domain))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Vérifie si un port est autorisé
        /// </summary>
        public bool IsPortAllowed(int port)
        {
            if (port <= 0 || port > 65535)
                return false;

            var allowedPorts = _config.AllowedPorts ?? DefaultAllowedPorts;
            return allowedPorts.Contains(port);
        }

        /// <summary>
        /// Vérifie si une adresse IP est privée/réservée
        /// </summary>
        private bool IsPrivateOrReservedIP(IPAddress ip)
        {
            if (ip == null)
                return true;

            // Adresse IPv4 encapsulée dans IPv6 (::ffff:a.b.c.d) : contrôler l'IPv4 réelle
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();

            byte[] bytes = ip.GetAddressBytes();

            if (ip.AddressFamily == AddressFamily.InterNetwork) // IPv4
            {
                // ⚠️ CONTRÔLES SSRF : Blocage agressif des réseaux privés IPv4

                // 127.0.0.0/8 - Localhost
                if (bytes[0] == 127)
                    return true;

                // 10.0.0.0/8 - RFC1918 Class A
                if (bytes[0] == 10)
                    return true;

                // 192.168.0.0/16 - RFC1918 Class C
                if (bytes[0] == 192 && bytes[1] == 168)
                    return true;

                // 172.16.0.0/12 - RFC1918 Class B (172.16.0.0 - 172.31.255.255)
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                    return true;

                // 169.254.0.0/16 - Link-local (❌ AWS/GCP/Azure metadata)
                if (bytes[0] == 169 && bytes[1] == 254)
                    return true;

                // 224.0.0.0/4 - Multicast
                if (bytes[0] >= 224 && bytes[0] <= 239)
                    return true;

                // 240.0.0.0/4 - Réservé (inclut le broadcast 255.255.255.255)
                if (bytes[0] >= 240)
                    return true;

                // 0.0.0.0/8 - Réservé
                if (bytes[0] == 0)
                    return true;
            }
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6) // IPv6
            {
                // ⚠️ CONTRÔLES IPv6

                // ::1 - Localhost, :: - Adresse non spécifiée
                if (ip.Equals(IPAddress.IPv6Loopback) || ip.Equals(IPAddress.IPv6Any))
                    return true;

                // fc00::/7 - Unique Local (ULAs)
                if ((bytes[0] & 0xFE) == 0xFC)
                    return true;

                // fe80::/10 - Link-Local (❌ Cloud metadata potentiel)
                if (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80)
                    return true;

                // ff00::/8 - Multicast
                if (bytes[0] == 0xFF)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Configuration de sécurité pour les validations
    /// </summary>
    public class SecurityConfiguration
    {
        public HashSet<string>? BlockedDomains { get; set; }
        public HashSet<int>? AllowedPorts { get; set; }
        public bool EnableDnsResolution { get; set; } = true;
        public int DnsTimeoutSeconds { get; set; } = 5;
    }
}
