/*
 * Abstract base for content sanitizers that leaves HTML sanitizing and validation to subclasses
 * and supplies the shared pieces they build on. Text is HTML-encoded, script detection is a
 * case-insensitive substring scan, and URLs are filtered by scheme. CreateValidationResult gives
 * subclasses a timestamped result, and LogSecurityEvent sends messages through the logger handed
 * to the constructor. The only state is that logger, so the public checks can be called in any
 * order once the object is built.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Content
{
    /// <summary>
    /// Sanitiseur HTML sécurisé - classe de base
    /// </summary>
    public abstract class SecureHtmlContentSanitizer : IContentSanitizer
    {
        /// <summary>
        /// Protected so derived classes log through the same instance; the constructor rejects
        /// null, so it is always set after construction.
        /// </summary>
        protected readonly ILogger _logger;

        protected SecureHtmlContentSanitizer(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public abstract Task<string> SanitizeHtmlAsync(string htmlContent);

        /// <summary>
        /// Null and empty input both give an empty string; otherwise HtmlEncode escapes markup, so
        /// "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;".
        /// </summary>
        public virtual string SanitizeText(string textContent)
        {
            if (string.IsNullOrEmpty(textContent))
            {
                return string.Empty;
            }

            return HttpUtility.HtmlEncode(textContent);
        }

        public abstract Task<SecurityValidationResult> ValidateHtmlAsync(string htmlContent);

        /// <summary>
        /// Vérifie si le contenu contient du JavaScript
        /// </summary>
        public virtual bool ContainsJavaScript(string htmlContent)
        {
            if (string.IsNullOrEmpty(htmlContent))
            {
                return false;
            }

            // Lowercasing makes the match case-insensitive, and plain Contains means any
            // occurrence counts, including inside ordinary words or attribute values.
            var lowerContent = htmlContent.ToLowerInvariant();

            // Order only decides which pattern is logged, because the loop returns on the first
            // hit.
            var dangerousPatterns = new[]
            {
                "javascript:", "onclick", "onerror", "onload", "onmouseover",
                "onmouseout", "onsubmit", "onfocus", "onblur", "onchange", "onkeydown",
                "onkeyup", "<script", "eval(", "expression(", "vbscript:",
                "livescript:", "mocha:", "data:text/javascript", "data:application/javascript",
                "data:text/html", "data:text/vbscript"
            };

            foreach (var pattern in dangerousPatterns)
            {
                if (lowerContent.Contains(pattern))
                {
                    _logger?.LogWarning($"[SECURE_HTML_SANITIZER] JavaScript détecté: {pattern}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nettoie une URL pour éviter les schémas dangereux
        /// </summary>
        public virtual string SanitizeUrl(string url)
        {
            // Null, empty and whitespace-only URLs all map to an empty string.
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            // The lowered, trimmed copy is used only for the checks; accepted URLs are returned
            // exactly as given, surrounding spaces and case included.
            var lowerUrl = url.ToLowerInvariant().Trim();

            // Schémas complètement bloqués
            var blockedSchemes = new[]
            {
                "javascript:", "vbscript:", "livescript:", "mocha:",
                "data:text/javascript", "data:application/javascript",
                "data:text/html", "data:text/vbscript"
            };

            foreach (var scheme in blockedSchemes)
            {
                // Checked after trimming, so " JavaScript:alert(1)" becomes "javascript:alert(1)"
                // and is blocked.
                if (lowerUrl.StartsWith(scheme))
                {
                    _logger?.LogWarning($"[SECURE_HTML_SANITIZER] URL dangereuse bloquée: {scheme}");
                    return string.Empty;
                }
            }

            // Autoriser seulement http, https et chemins relatifs
            if (lowerUrl.StartsWith("http://") || lowerUrl.StartsWith("https://"))
            {
                return url;
            }

            if (lowerUrl.StartsWith("/") || lowerUrl.StartsWith("./") || lowerUrl.StartsWith("../"))
            {
                return url;
            }

            // Autoriser les URLs sans schéma
            if (!lowerUrl.Contains(":"))
            {
                // Reached for scheme-less values such as "images/a.png"; "mailto:x" contains a
                // colon and falls through to rejection.
                return url;
            }

            // Bloquer tout le reste
            _logger?.LogWarning($"[SECURE_HTML_SANITIZER] URL avec schéma non autorisé: {url}");
            return string.Empty;
        }

        protected SecurityValidationResult CreateValidationResult(string validationType)
        {
            // Only the type and UTC time are set; validity, score and details stay at their
            // defaults for the caller to fill.
            return new SecurityValidationResult
            {
                ValidationType = validationType,
                ValidationTime = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Log sécurisé des events de sécurité
        /// </summary>
        protected void LogSecurityEvent(string level, string message, Exception ex = null)
        {
            var logMessage = $"[SECURE_HTML_SANITIZER] {message}";

            // The level is matched case-insensitively, unrecognised levels are logged as
            // Information, and the exception is used only for "error".
            switch (level.ToLower())
            {
                case "debug":
                    _logger?.LogDebug(logMessage);
                    break;
                case "info":
                    _logger?.LogInformation(logMessage);
                    break;
                case "warning":
                    _logger?.LogWarning(logMessage);
                    break;
                case "error":
                    if (ex != null)
                    {
                        _logger?.LogError(ex, logMessage);
                    }
                    else
                    {
                        _logger?.LogError(logMessage);
                    }
                    break;
                default:
                    _logger?.LogInformation(logMessage);
                    break;
            }
        }
    }
}
