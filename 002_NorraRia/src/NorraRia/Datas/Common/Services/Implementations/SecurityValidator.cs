/*
 * Checks URLs, MIME types, file sizes and file names against a SecurityConfiguration supplied
 * through options, and logs each rejection. IsUrlSafe, ValidateRssUrl and ValidateMediaUrl all
 * pass through the private ValidateUrl, which runs its checks in a fixed order and stops at the
 * first failure. Only RSS URLs get the extra test of the path against blocked extensions.
 * SanitizeFileName rewrites a bad name instead of rejecting it, and uses the same
 * BlockedExtensions list as the RSS check. Both regexes are built once per instance and reused on
 * every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Configuration;

namespace NorraRia.Datas.Common.Services.Implementations
{
    public class SecurityValidator : ISecurityValidator
    {
        private readonly SecurityConfiguration _config;
        private readonly ILogger<SecurityValidator> _logger;
        private readonly Regex _urlRegex = new Regex(
            @"^https?:\/\/[\w\-]+(\.[\w\-]+)+[/#?]?.*$",
            RegexOptions.Compiled);

        // Patterns dangereux à bloquer
        private readonly Regex _suspiciousPatterns = new Regex(
            @"(\.\.\/)|(\\\\)|(%2e%2e)|(%252e)|(<script)|(javascript:)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public SecurityValidator(
            IOptions<SecurityConfiguration> config,
            ILogger<SecurityValidator> logger)
        {
            // Options are read once, when the object is built; a null options object throws, and
            // so does a null Value.
            _config = config?.Value ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool IsUrlSafe(string url)
        {
            // Uses the media rules, so the RSS path-extension check does not apply. Only the
            // boolean is kept, and the failure reason is dropped.
            var result = ValidateUrl(url, isRss: false);
            return result.IsValid;
        }

        public bool IsMediaTypeSafe(string contentType)
        {
            // Null or empty input is rejected here, before Split could be called on it.
            if (string.IsNullOrEmpty(contentType))
            {
                _logger.LogWarning("Type de média vide rejeté");
                return false;
            }

            // Extraire le type MIME principal (sans paramètres)
            var mainType = contentType.Split(';')[0].Trim().ToLower();

            // The lookup uses the lowercased type without parameters: "Image/JPEG; q=1" is looked
            // up as "image/jpeg".
            var isAllowed = _config.AllowedMediaTypes.Contains(mainType);
            
            if (!isAllowed)
            {
                _logger.LogWarning("Type de média non autorisé : {ContentType}", mainType);
            }

            return isAllowed;
        }

        public bool IsFileSizeSafe(long size)
        {
            // Zero and negative sizes fail, and the limit itself passes: with a limit of 1000,
            // 1000 is accepted and 1001 is not.
            var isSafe = size > 0 && size <= _config.MaxMediaSizeBytes;
            
            if (!isSafe)
            {
                _logger.LogWarning(
                    "Taille de fichier non sécurisée : {Size} bytes (max: {MaxSize})", 
                    size, 
                    _config.MaxMediaSizeBytes);
            }

            return isSafe;
        }

        public string SanitizeFileName(string fileName)
        {
            // Null or empty input gets a fixed fallback name instead of an exception.
            if (string.IsNullOrEmpty(fileName))
                return "file";

            // Retirer le chemin s'il existe
            fileName = Path.GetFileName(fileName);

            // Remplacer les caractères dangereux
            var invalidChars = Path.GetInvalidFileNameChars()
                .Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', ' ' })
                .Distinct();

            // Dots are kept, so "photo.jpg" stays "photo.jpg" and GetExtension below still
            // finds its extension.
            foreach (var c in invalidChars)
            {
                // Each listed character, space included, becomes an underscore, so "my file?.jpg"
                // becomes "my_file_.jpg".
                fileName = fileName.Replace(c, '_');
            }

            // Éviter les noms de fichiers multiples underscores
            while (fileName.Contains("__"))
            {
                // The loop is needed because one pass of Replace can leave new pairs: "a___b"
                // becomes "a__b" after one pass and "a_b" after the second.
                fileName = fileName.Replace("__", "_");
            }

            // Limiter la longueur
            if (fileName.Length > 100)
            {
                // For a 120-character name ending in ".jpg", the stem is cut to 96 characters, so
                // the result is exactly 100 characters with the extension kept.
                var extension = Path.GetExtension(fileName);
                var name = Path.GetFileNameWithoutExtension(fileName);
                fileName = name.Substring(0, 100 - extension.Length) + extension;
            }

            // Vérifier l'extension
            var ext = Path.GetExtension(fileName).ToLower();
            // GetExtension keeps the leading dot, so "run.EXE" is looked up as ".exe". If that
            // entry is listed, the name becomes "run.txt" instead of being rejected.
            if (_config.BlockedExtensions.Contains(ext))
            {
                fileName = Path.GetFileNameWithoutExtension(fileName) + ".txt";
                _logger.LogWarning("Extension bloquée détectée, remplacée par .txt");
            }

            _logger.LogDebug("Nom de fichier sanitizé : {FileName}", fileName);
            return fileName;
        }

        public ValidationResult ValidateRssUrl(string url)
        {
            return ValidateUrl(url, isRss: true);
        }

        public ValidationResult ValidateMediaUrl(string url)
        {
            return ValidateUrl(url, isRss: false);
        }

        /// <summary>
        /// Returns the reason from the first check that fails. The order is: empty input, URL
        /// shape, Uri parsing, scheme, suspicious substrings, domain allow-list, and then, for RSS
        /// only, the path extension.
        /// </summary>
        private ValidationResult ValidateUrl(string url, bool isRss)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return ValidationResult.Invalid("URL vide");
                }

                // Vérifier le format de l'URL
                if (!_urlRegex.IsMatch(url))
                {
                    return ValidationResult.Invalid("Format d'URL invalide");
                }

                // Parser l'URL
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    return ValidationResult.Invalid("URL impossible à parser");
                }

                // Vérifier le protocole
                if (uri.Scheme != "https" && uri.Scheme != "http")
                {
                    return ValidationResult.Invalid("Seuls les protocoles HTTP/HTTPS sont autorisés");
                }

                // Warning pour HTTP (non sécurisé)
                if (uri.Scheme != "https")
                {
                    // Plain http is logged but still allowed through.
                    _logger.LogWarning("URL non sécurisée (HTTP) : {Url}", url);
                }

                // Vérifier les patterns suspects
                if (_suspiciousPatterns.IsMatch(url))
                {
                    _logger.LogWarning("Pattern suspect détecté dans l'URL : {Url}", url);
                    return ValidationResult.Invalid("URL contient des patterns suspects");
                }

                // Vérifier les domaines autorisés si configuré
                if (_config.AllowedDomains?.Any() == true)
                {
                    // A null or empty allow-list skips this check. With "example.com" listed,
                    // "example.com" and "cdn.example.com" pass, but "badexample.com" fails because
                    // the suffix test needs the leading dot.
                    var isDomainAllowed = _config.AllowedDomains.Any(domain => 
                        uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                        uri.Host.EndsWith($".{domain}", StringComparison.OrdinalIgnoreCase));

                    if (!isDomainAllowed)
                    {
                        _logger.LogWarning("Domaine non autorisé : {Domain}", uri.Host);
                        return ValidationResult.Invalid($"Domaine non autorisé : {uri.Host}");
                    }
                }

                // Pour les flux RSS, on peut avoir des validations supplémentaires
                if (isRss)
                {
                    // Vérifier que ce n'est pas un fichier exécutable
                    var path = uri.AbsolutePath.ToLower();
                    // Each blocked extension is tested against the lowercased path, so with ".exe"
                    // listed, "/feed/setup.EXE" is rejected. The query string is not part of
                    // AbsolutePath and is not checked.
                    if (_config.BlockedExtensions.Any(ext => path.EndsWith(ext)))
                    {
                        return ValidationResult.Invalid("L'URL pointe vers un type de fichier non autorisé");
                    }
                }

                // Every successful validation is logged at Information level.
                _logger.LogInformation("URL validée avec succès : {Url}", url);
                return ValidationResult.Valid();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la validation de l'URL : {Url}", url);
                // Any exception becomes an Invalid result that carries its message, so callers of
                // the validation methods never see it thrown.
                return ValidationResult.Invalid($"Erreur de validation : {ex.Message}");
            }
        }
    }
}
