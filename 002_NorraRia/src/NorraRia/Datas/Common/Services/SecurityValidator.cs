using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Datas.Configuration;

namespace NorraRia.Datas.Common.Services
{
    /// <summary>
    /// Service de validation de sécurité pour les URLs et les types de médias
    /// </summary>
    public class SecurityValidator : ISecurityValidator
    {
        private readonly SecurityConfiguration _securityConfig;
        private readonly ILogger<SecurityValidator> _logger;
        private readonly Regex _urlRegex = new Regex(@"^https?://[\w\-]+(\.[\w\-]+)+[/#?]?.*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches any character that is not a word character, hyphen, dot or space; every match is
        /// replaced with an underscore in SanitizeFileName.
        /// </summary>
        private readonly Regex _safeFileNameRegex = new Regex(@"[^\w\-. ]", RegexOptions.Compiled);

        public SecurityValidator(IOptions<SecurityConfiguration> securityConfig, ILogger<SecurityValidator> logger)
        {
            _securityConfig = securityConfig?.Value ?? throw new ArgumentNullException(nameof(securityConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Vérifie si une URL est sécurisée
        /// </summary>
        public bool IsUrlSafe(string url)
        {
            // Any exception, including a UriFormatException from a string the pattern accepted, is
            // logged and turned into false, so callers only ever see a boolean.
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    _logger.LogWarning("URL vide ou null rejetée");
                    return false;
                }

                // Vérifier le format de l'URL
                if (!_urlRegex.IsMatch(url))
                {
                    _logger.LogWarning("Format d'URL invalide : {Url}", url);
                    return false;
                }

                // Parser l'URL pour une validation plus fine
                var uri = new Uri(url);

                // Vérifier que c'est HTTPS ou HTTP
                if (uri.Scheme != "http" && uri.Scheme != "https")
                {
                    _logger.LogWarning("Protocole non autorisé : {Scheme} pour l'URL {Url}", uri.Scheme, url);
                    return false;
                }

                // Vérifier les domaines autorisés
                if (_securityConfig.AllowedDomains != null && _securityConfig.AllowedDomains.Any())
                {
                    // A domain matches itself or any subdomain: with "example.com" allowed,
                    // "cdn.example.com" passes, but "badexample.com" fails because the dot is part
                    // of the suffix.
                    var isAllowedDomain = _securityConfig.AllowedDomains.Any(domain =>
                        uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                        uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

                    if (!isAllowedDomain)
                    {
                        _logger.LogWarning("Domaine non autorisé : {Host}", uri.Host);
                        return false;
                    }
                }

                _logger.LogDebug("URL validée avec succès : {Url}", url);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la validation de l'URL : {Url}", url);
                return false;
            }
        }

        /// <summary>
        /// Vérifie si un type de média est autorisé
        /// </summary>
        public bool IsMediaTypeSafe(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
            {
                _logger.LogWarning("Content-Type vide ou null");
                return false;
            }

            // Extraire le type MIME principal (avant le point-virgule)
            var mimeType = contentType.Split(';')[0].Trim().ToLowerInvariant();

            // Only the part before the first semicolon is compared: "image/png; charset=x" is
            // checked as "image/png".
            var isAllowed = _securityConfig.AllowedMediaTypes.Any(allowed =>
                allowed.Equals(mimeType, StringComparison.OrdinalIgnoreCase));

            if (!isAllowed)
            {
                _logger.LogWarning("Type de média non autorisé : {MimeType}", mimeType);
            }

            return isAllowed;
        }

        /// <summary>
        /// Vérifie si la taille d'un fichier est dans les limites autorisées
        /// </summary>
        public bool IsFileSizeSafe(long size)
        {
            // Zero and negative sizes are rejected, and MaxMediaSizeBytes itself is still allowed:
            // with a limit of 1000, 1000 passes and 1001 fails.
            var isValid = size > 0 && size <= _securityConfig.MaxMediaSizeBytes;
            
            if (!isValid)
            {
                _logger.LogWarning("Taille de fichier non autorisée : {Size} octets (max: {MaxSize})", 
                    size, _securityConfig.MaxMediaSizeBytes);
            }

            return isValid;
        }

        /// <summary>
        /// Nettoie un nom de fichier pour le rendre sûr
        /// </summary>
        public string SanitizeFileName(string fileName)
        {
            // Null, empty or blank names yield "unnamed" rather than an exception.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "unnamed";
            }

            // Supprimer les chemins relatifs et garder seulement le nom de fichier
            fileName = Path.GetFileName(fileName);

            // Remplacer les caractères non sûrs par des underscores
            fileName = _safeFileNameRegex.Replace(fileName, "_");

            // Remplacer les points multiples par un seul
            fileName = Regex.Replace(fileName, @"\.{2,}", ".");

            // Limiter la longueur
            if (fileName.Length > 255)
            {
                // The extension keeps its full length and the base name is cut to fit, so a
                // 300-character "name.txt" becomes 251 characters of name plus ".txt", 255 in
                // total.
                var extension = Path.GetExtension(fileName);
                var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                fileName = nameWithoutExt.Substring(0, 255 - extension.Length) + extension;
            }

            // Assurer que le nom n'est pas vide après nettoyage
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // A name that is blank after the steps above also falls back to "unnamed".
                fileName = "unnamed";
            }

            _logger.LogDebug("Nom de fichier sanitisé : {FileName}", fileName);
            return fileName;
        }

        /// <summary>
        /// Valide une URL RSS pour les flux sociaux
        /// </summary>
        public ValidationResult ValidateRssUrl(string url)
        {
            try
            {
                var metadata = new Dictionary<string, object>();

                if (string.IsNullOrWhiteSpace(url))
                {
                    // The failure carries the still-empty metadata dictionary; later failures add
                    // the url and the parsed parts.
                    return ValidationResultExtensions.Failure("L'URL RSS ne peut pas être vide", metadata);
                }

                metadata["url"] = url;

                // Veut que ce soit une url et fonctionne aussi avec des host sans www ou avec des caractères spéciaux
                // Utiliser l'expression régulière
                if (!_urlRegex.IsMatch(url))
                {
                    metadata["regex_match"] = false;
                    return ValidationResultExtensions.Failure("Format d'URL invalide", metadata);
                }

                // Parsing here can throw for a string the pattern accepted; the catch below then
                // returns a failure with null metadata.
                var uri = new Uri(url);

                metadata["scheme"] = uri.Scheme;
                metadata["host"] = uri.Host;

                // Vérifier les domaines autorisés
                if (!IsUrlSafe(url))
                {
                    return ValidationResultExtensions.Failure("URL non sécurisée ou domaine non autorisé", metadata);
                }

                _logger.LogInformation("URL RSS validée avec succès : {Url}", url);
                return ValidationResultExtensions.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la validation de l'URL RSS : {Url}", url);
                return ValidationResultExtensions.Failure($"Erreur de validation : {ex.Message}", null);
            }
        }

        /// <summary>
        /// Valide une URL de média (image, vidéo, document)
        /// </summary>
        public ValidationResult ValidateMediaUrl(string url)
        {
            try
            {
                var metadata = new Dictionary<string, object>();

                if (string.IsNullOrWhiteSpace(url))
                {
                    return ValidationResultExtensions.Failure("L'URL du média ne peut pas être vide", metadata);
                }

                metadata["url"] = url;

                if (!IsUrlSafe(url))
                {
                    return ValidationResultExtensions.Failure("URL non sécurisée ou domaine non autorisé", metadata);
                }

                var uri = new Uri(url);

                // Vérifier l'extension du fichier
                var path = uri.AbsolutePath;
                // The extension is taken from the URL path only, so a blocked extension placed in
                // the query string is not seen.
                if (!string.IsNullOrEmpty(path))
                {
                    var fileName = Path.GetFileName(path);
                    
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // Vérifier les extensions bloquées
                        if (IsExtensionBlocked(fileName))
                        {
                            metadata["blocked_extension"] = Path.GetExtension(fileName);
                            return ValidationResultExtensions.Failure("Extension de fichier bloquée", metadata);
                        }
                    }
                }

                _logger.LogInformation("URL média validée avec succès : {Url}", url);
                return ValidationResultExtensions.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la validation de l'URL média : {Url}", url);
                return ValidationResultExtensions.Failure($"Erreur de validation : {ex.Message}", null);
            }
        }

        /// <summary>
        /// Vérifie si une extension de fichier est bloquée
        /// </summary>
        public bool IsExtensionBlocked(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // Path.GetExtension returns the leading dot, so BlockedExtensions entries are compared
            // in the ".ext" form, ignoring case.
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            var isBlocked = _securityConfig.BlockedExtensions.Any(blocked =>
                blocked.Equals(extension, StringComparison.OrdinalIgnoreCase));

            if (isBlocked)
            {
                _logger.LogWarning("Extension bloquée détectée : {Extension} dans {FileName}", extension, fileName);
            }

            return isBlocked;
        }
    }
}
