using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Pipeline.Models;

namespace NorraRia.Datas.Common.Security.Content
{
    /// <summary>
    /// Sanitiseur HTML sécurisé avec CSP strict - implémentation simplifiée sans dépendances externes
    /// </summary>
    public class SafeHtmlContentSanitizer : IContentSanitizer
    {
        private readonly ILogger<SafeHtmlContentSanitizer> _logger;

        // Tags autorisés très restrictifs - aucun comportement actif
        private static readonly HashSet<string> SafeTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "b", "i", "u", "br", "p", "strong", "em"
        };

        public SafeHtmlContentSanitizer(ILogger<SafeHtmlContentSanitizer> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Sanitise le contenu HTML de manière sécurisée en utilisant une approche d'encodage
        /// </summary>
        public async Task<string> SanitizeHtmlAsync(string htmlContent)
        {
            // Runs the synchronous work on the thread pool; it does not make the sanitization
            // itself asynchronous.
            var result = await Task.Run(() => SanitizeHtml(htmlContent));
            return result;
        }

        /// <summary>
        /// Nettoie le texte brut (encode les caractères spéciaux)
        /// </summary>
        public string SanitizeText(string textContent)
        {
            if (string.IsNullOrEmpty(textContent))
            {
                return string.Empty;
            }

            return System.Web.HttpUtility.HtmlEncode(textContent);
        }

        /// <summary>
        /// Valide le contenu HTML
        /// </summary>
        public async Task<SecurityValidationResult> ValidateHtmlAsync(string htmlContent)
        {
            var result = await Task.Run(() => ValidateHtml(htmlContent));
            return result;
        }

        /// <summary>
        /// Vérifie si le contenu contient du JavaScript
        /// </summary>
        public bool ContainsJavaScript(string htmlContent)
        {
            if (string.IsNullOrEmpty(htmlContent))
            {
                return false;
            }

            // Plain substring matching: text such as "onload" in ordinary prose also counts as
            // JavaScript.
            var lowerContent = htmlContent.ToLowerInvariant();

            var dangerousPatterns = new[]
            {
                "javascript:", "onclick", "onerror", "onload", "onmouseover",
                "<script", "eval(", "expression(", "vbscript:",
                "livescript:", "mocha:", "data:text/javascript", "data:application/javascript"
            };

            return dangerousPatterns.Any(pattern => lowerContent.Contains(pattern));
        }

        /// <summary>
        /// Nettoie une URL pour éviter les schémas dangereux
        /// </summary>
        public string SanitizeUrl(string url)
        {
            // Bloquer TOUTES les URLs pour sécurité maximale
            _logger.LogWarning($"[SAFE_HTML_SANITIZER] URL bloquée pour sécurité maximale: {url}");
            // Always returns empty regardless of input, so no link from this sanitizer ever
            // survives.
            return string.Empty;
        }

        /// <summary>
        /// Méthode privée pour la sanitisation synchrone avec contrôle CSP
        /// </summary>
        private string SanitizeHtml(string htmlContent)
        {
            if (string.IsNullOrEmpty(htmlContent))
            {
                return string.Empty;
            }

            try
            {
                _logger.LogDebug($"[SAFE_HTML_SANITIZER] Sanitisation HTML sécurisée - Taille: {htmlContent.Length}");

                // Approche CSP-safe : encoder entièrement puis autoriser seulement les tags sûrs
                var encoded = System.Web.HttpUtility.HtmlEncode(htmlContent);

                // Remplacer les tags sûrs encodés par les vrais tags HTML
                foreach (var safeTag in SafeTags)
                {
                    // Ouvrir tag
                    encoded = encoded.Replace($"&lt;{safeTag}&gt;", $"<{safeTag}>");
                    // Only exact lowercase or uppercase forms are restored; mixed case like
                    // <Strong> or tags with attributes stay encoded.
                    encoded = encoded.Replace($"&lt;{safeTag.ToUpper()}&gt;", $"<{safeTag}>");

                    // Fermer tag
                    encoded = encoded.Replace($"&lt;/{safeTag}&gt;", $"</{safeTag}>");
                    encoded = encoded.Replace($"&lt;/{safeTag.ToUpper()}&gt;", $"</{safeTag}>");
                }

                // Traiter les tags auto-fermants
                encoded = encoded.Replace("&lt;br/&gt;", "<br/>");
                encoded = encoded.Replace("&lt;BR/&gt;", "<br/>");
                encoded = encoded.Replace("&lt;br /&gt;", "<br/>");
                encoded = encoded.Replace("&lt;BR /&gt;", "<br/>");

                _logger.LogDebug($"[SAFE_HTML_SANITIZER] Sanitisation terminée - Taille finale: {encoded.Length}");

                return encoded;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[SAFE_HTML_SANITIZER] Erreur lors de la sanitisation");

                // En cas d'erreur, retourner une version complètement encodée
                return System.Web.HttpUtility.HtmlEncode(htmlContent);
            }
        }

        /// <summary>
        /// Méthode privée pour la validation synchrone du HTML
        /// </summary>
        private SecurityValidationResult ValidateHtml(string htmlContent)
        {
            var result = new SecurityValidationResult
            {
                ValidationType = "SAFE_HTML_VALIDATION"
            };

            if (string.IsNullOrEmpty(htmlContent))
            {
                result.IsValid = true;
                result.RiskScore = 0;
                return result;
            }

            var threats = new List<string>();

            // Vérifications basiques de sécurité
            if (ContainsJavaScript(htmlContent))
            {
                threats.Add("JAVASCRIPT_DETECTED");
                result.RiskScore = 10;
            }

            // Vérifier les attributs dangereux
            if (htmlContent.Contains("="))
            {
                threats.Add("ATTRIBUTES_DETECTED");
                result.RiskScore = Math.Max(result.RiskScore, 8);
            }

            // Vérifier les tags dangereux
            var dangerousTags = new[] {
                "script", "iframe", "object", "embed", "applet",
                "form", "input", "button", "select", "textarea",
                "style", "link", "meta", "base", "frame", "frameset"
            };

            var lowerContent = htmlContent.ToLowerInvariant();
            foreach (var tag in dangerousTags)
            {
                if (lowerContent.Contains($"<{tag}"))
                {
                    threats.Add($"DANGEROUS_TAG: {tag}");
                    // Dangerous tags and JavaScript set the score to 10, the maximum used here;
                    // attributes alone give 8.
                    result.RiskScore = 10;
                }
            }

            if (threats.Any())
            {
                result.Block($"Menaces détectées: {string.Join(", ", threats)}");
                result.Details["threats"] = threats;

                _logger.LogWarning($"[SAFE_HTML_SANITIZER] Menaces détectées: {string.Join(", ", threats)}");
            }
            else
            {
                result.IsValid = true;
                // Risque faible si HTML simple avec tags sûrs
                if (htmlContent.Contains("<") || htmlContent.Contains(">"))
                {
                    result.RiskScore = 2;
                }
                else
                {
                    result.RiskScore = 0;
                }
            }

            return result;
        }
    }
}
