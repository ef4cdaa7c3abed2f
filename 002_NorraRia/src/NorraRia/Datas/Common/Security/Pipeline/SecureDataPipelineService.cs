/*
 * Fetches external data and runs it through a fixed sequence: optional URL validation, a download
 * through the secure HTTP client, then format-specific handling that parses XML, sanitizes HTML or
 * screens JSON. ProcessExternalDataAsync drives that sequence and fills a single SecureDataResult
 * that every step writes into. Each exit from it goes through LogAndReturnResult, so the elapsed
 * time and the outcome are always recorded. The public validate, parse and sanitize methods are
 * also called from inside the sequence, so their catch-all handling decides how failures surface
 * in the pipeline result. DictionaryExtensions supplies the metadata merge used after XML parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Pipeline.Models;
using NorraRia.Datas.Common.Security.Validation;
using NorraRia.Datas.Common.Security.Http;
using NorraRia.Datas.Common.Security.Xml;
using NorraRia.Datas.Common.Security.Content;

namespace NorraRia.Datas.Common.Security.Pipeline
{
    /// <summary>
    /// Service principal du pipeline sécurisé - Orchestration complète de toutes les validations
    /// </summary>
    public class SecureDataPipelineService : ISecureDataPipelineService
    {
        /// <summary>
        /// The five injected collaborators are assigned once in the constructor. The service keeps
        /// no per-request state, so one instance can serve concurrent calls as far as its own
        /// fields are concerned.
        /// </summary>
        private readonly IUrlValidator _urlValidator;
        private readonly ISecureHttpClient _httpClient;
        private readonly ISecureXmlParser _xmlParser;
        private readonly IContentSanitizer _contentSanitizer;
        private readonly ILogger<SecureDataPipelineService> _logger;

        public SecureDataPipelineService(
            IUrlValidator urlValidator,
            ISecureHttpClient httpClient,
            ISecureXmlParser xmlParser,
            IContentSanitizer contentSanitizer,
            ILogger<SecureDataPipelineService> logger)
        {
            // Each dependency is rejected at construction when null, so the methods below use them
            // without further checks.
            _urlValidator = urlValidator ?? throw new ArgumentNullException(nameof(urlValidator));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _xmlParser = xmlParser ?? throw new ArgumentNullException(nameof(xmlParser));
            _contentSanitizer = contentSanitizer ?? throw new ArgumentNullException(nameof(contentSanitizer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Traite des données externes de manière sécurisée avec pipeline complet
        /// </summary>
        public async Task<SecureDataResult> ProcessExternalDataAsync(
            string url,
            DataFormat format,
            SecureProcessingOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // A null options argument falls back to the defaults: URL validation, XXE protection
            // and HTML sanitization are all on.
            options ??= new SecureProcessingOptions();
            var stopwatch = Stopwatch.StartNew();
            // FinalUrl starts as the requested URL, so a run that fails before the download still
            // logs and returns a URL.
            var result = new SecureDataResult { FinalUrl = url };

            try
            {
                _logger.LogInformation("[SECURE_PIPELINE] Début traitement sécurisé - URL: {Url}, Format: {Format}", 
                    url, format);

                // ÉTAPE 1: Validation URL
                if (options.EnableUrlValidation)
                {
                    _logger.LogDebug("[SECURE_PIPELINE] Validation URL...");
                    // The validator's result is stored even when it passes, so callers can inspect
                    // it. A later download failure replaces it with the HTTP client's own
                    // validation.
                    var urlValidation = await _urlValidator.ValidateAsync(url);
                    result.SecurityValidation = urlValidation;

                    // Both flags are tested because a result can be invalid without being blocked.
                    // In that case BlockedReason is null and the interpolated reason comes out as
                    // empty text.
                    if (!urlValidation.IsValid || urlValidation.IsBlocked)
                    {
                        result.AddError($"URL bloquée par validation sécurité: {urlValidation.BlockedReason}");
                        _logger.LogWarning("[SECURE_PIPELINE] URL BLOQUÉE: {Url} - {Reason}", url, urlValidation.BlockedReason);
                        return LogAndReturnResult(result, stopwatch, success: false);
                    }

                    _logger.LogDebug("[SECURE_PIPELINE] URL validée avec succès");
                }

                // ÉTAPE 2: Téléchargement sécurisé
                _logger.LogDebug("[SECURE_PIPELINE] Téléchargement HTTP sécurisé...");
                // The whole options object is handed to the client, which is where the timeout,
                // size limit, headers and user agent take effect.
                var httpResult = await _httpClient.GetAsync(url, options, cancellationToken);

                if (!httpResult.Success)
                {
                    // The generic message goes in first and the client's errors follow, so on this
                    // path Errors[0] is always the generic download failure.
                    result.AddError($"Échec du téléchargement sécurisé");
                    result.Errors.AddRange(httpResult.Errors);
                    result.SecurityValidation = httpResult.SecurityValidation;
                    _logger.LogWarning("[SECURE_PIPELINE] Échec téléchargement: {Url}", url);
                    return LogAndReturnResult(result, stopwatch, success: false);
                }

                // Download fields are copied onto the pipeline result. Metadata is replaced by the
                // client's dictionary itself, so later keys such as detected_format or
                // html_sanitized are written into that same object.
                result.Content = httpResult.Content;
                result.ContentLength = httpResult.ContentLength;
                result.ContentType = httpResult.ContentType;
                result.DetectedEncoding = httpResult.DetectedEncoding;
                result.FinalUrl = httpResult.FinalUrl;
                result.FromCache = httpResult.FromCache;
                result.Metadata = httpResult.Metadata;

                _logger.LogDebug("[SECURE_PIPELINE] Téléchargement réussi - {Size} bytes", result.ContentLength);

                // ÉTAPE 3: Traitement selon format
                if (!string.IsNullOrEmpty(result.Content))
                {
                    // This runs only for non-empty content; null or empty content skips format
                    // handling and counts as success. ProcessContentByFormat catches its own
                    // exceptions and turns them into entries in Errors.
                    await ProcessContentByFormat(result, format, options);

                    // Vérifier si le traitement a échoué (ex: format HTML détecté au lieu de RSS)
                    if (result.Errors.Any())
                    {
                        // The test is on the Errors list rather than Success, because the XML
                        // branch appends parser errors without clearing Success.
                        _logger.LogError("[SECURE_PIPELINE] Échec du traitement du contenu: {Error}", result.Errors.FirstOrDefault());
                        return LogAndReturnResult(result, stopwatch, success: false);
                    }
                }

                // Set explicitly because a new SecureDataResult starts with Success false.
                result.Success = true;
                return LogAndReturnResult(result, stopwatch, success: true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter lets only cancellation of the caller's own token land here. An
                // OperationCanceledException raised while that token is not cancelled, such as an
                // internal timeout, falls through to the general catch below.
                result.AddError("Traitement annulé par l'utilisateur");
                _logger.LogInformation("[SECURE_PIPELINE] Traitement annulé: {Url}", url);
                return LogAndReturnResult(result, stopwatch, success: false);
            }
            catch (Exception ex)
            {
                // The exception message is placed in Errors and so becomes visible to the caller
                // of the pipeline.
                result.AddError($"Erreur inattendue dans le pipeline: {ex.Message}");
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur pipeline: {Url}", url);
                return LogAndReturnResult(result, stopwatch, success: false);
            }
        }

        /// <summary>
        /// Valide uniquement l'URL sans télécharger
        /// </summary>
        public async Task<SecurityValidationResult> ValidateUrlAsync(string url)
        {
            try
            {
                _logger.LogDebug("[SECURE_PIPELINE] Validation URL: {Url}", url);
                // The validator's result is passed through unchanged; only exceptions are
                // converted into an error result.
                var result = await _urlValidator.ValidateAsync(url);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur validation URL: {Url}", url);
                // A new result already has IsValid false, and AddError keeps it false. The
                // ValidationType tag lets callers tell a crash apart from a real rejection.
                var errorResult = new SecurityValidationResult
                {
                    ValidationType = "URL_VALIDATION_ERROR"
                };
                errorResult.AddError($"Erreur validation: {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Valide un contenu selon son format
        /// </summary>
        public async Task<SecurityValidationResult> ValidateContentAsync(string content, DataFormat format)
        {
            try
            {
                // The length is logged null-safely; a null content is still passed on to the
                // chosen validator.
                _logger.LogDebug("[SECURE_PIPELINE] Validation contenu - Format: {Format}, Taille: {Size}", 
                    format, content?.Length ?? 0);

                // The four XML-family formats share the XML parser's structure check. Text, Auto
                // and any other value reach the default branch and are reported valid with risk 0;
                // Auto is not sniffed here.
                switch (format)
                {
                    case DataFormat.Rss:
                    case DataFormat.Rdf:
                    case DataFormat.Atom:
                    case DataFormat.Xml:
                        return await _xmlParser.ValidateXmlStructureAsync(content);

                    case DataFormat.Html:
                        return await _contentSanitizer.ValidateHtmlAsync(content);

                    case DataFormat.Json:
                        return ValidateJsonContent(content);

                    default:
                        return new SecurityValidationResult
                        {
                            ValidationType = "GENERIC_CONTENT",
                            IsValid = true,
                            RiskScore = 0
                        };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur validation contenu");
                // Same conversion as in ValidateUrlAsync: an exception becomes an invalid result
                // tagged with its own ValidationType.
                var errorResult = new SecurityValidationResult
                {
                    ValidationType = "CONTENT_VALIDATION_ERROR"
                };
                errorResult.AddError($"Erreur validation: {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Parse XML de manière sécurisée contre XXE
        /// </summary>
        public async Task<SecureDataResult> ParseXmlSecurelyAsync(string xmlContent)
        {
            try
            {
                _logger.LogDebug("[SECURE_PIPELINE] Parsing XML sécurisé - Taille: {Size}", xmlContent?.Length ?? 0);
                // The parser's result is mapped onto a SecureDataResult so that the pipeline can
                // merge its metadata and copy its errors.
                var xmlResult = await _xmlParser.ParseAsync(xmlContent);

                // Success is taken from the parser, Content is the unchanged input, and
                // ContentLength is the string's character count, not a byte count.
                var result = new SecureDataResult
                {
                    Success = xmlResult.Success,
                    Content = xmlContent,
                    ContentLength = xmlContent?.Length ?? 0,
                    SecurityValidation = xmlResult.XmlValidation,
                    Errors = xmlResult.Errors,
                    Warnings = xmlResult.Warnings
                };

                // The parsed document is kept under xml_document, along with the root's local name
                // (for example "rss" for an <rss> root). Both reach the pipeline metadata through
                // MergeWith.
                if (xmlResult.Document != null)
                {
                    result.Metadata["xml_document"] = xmlResult.Document;
                    result.Metadata["xml_root"] = xmlResult.Document.Root?.Name?.LocalName;
                }

                // The suspicious_elements key is written only when the parser reported at least
                // one such element.
                if (xmlResult.SuspiciousElements.Count > 0)
                {
                    result.Metadata["suspicious_elements"] = xmlResult.SuspiciousElements;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur parsing XML sécurisé");
                // AddError leaves Success false, so XML branch callers see a failure together with
                // its message.
                var errorResult = new SecureDataResult();
                errorResult.AddError($"Erreur parsing XML: {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Sanitize HTML de manière sécurisée
        /// </summary>
        public async Task<string> SanitizeHtmlAsync(string htmlContent)
        {
            try
            {
                _logger.LogDebug("[SECURE_PIPELINE] Sanitisation HTML - Taille: {Size}", htmlContent?.Length ?? 0);
                // On success, the sanitizer's output is returned as is.
                var result = await _contentSanitizer.SanitizeHtmlAsync(htmlContent);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur sanitisation HTML");
                // If HTML sanitization throws, the input goes through text sanitization instead,
                // so the caller still receives sanitized output. An exception thrown from
                // SanitizeText itself is not caught here.
                return _contentSanitizer.SanitizeText(htmlContent);
            }
        }

        /// <summary>
        /// Traite le contenu selon son format détecté/spécifié
        /// </summary>
        private async Task ProcessContentByFormat(SecureDataResult result, DataFormat format, SecureProcessingOptions options)
        {
            try
            {
                _logger.LogDebug("[SECURE_PIPELINE] Traitement contenu - Format: {Format}", format);

                switch (format)
                {
                    case DataFormat.Auto:
                        // Essayer de détecter le format automatiquement
                        format = DetectContentFormat(result.Content);
                        // DetectContentFormat never returns Auto, so the recursive call below runs
                        // at most once. The detected value, for example "Json", is recorded before
                        // that second pass.
                        result.Metadata["detected_format"] = format.ToString();
                        // Re-traiter avec le format détecté
                        await ProcessContentByFormat(result, format, options);
                        break;

                    case DataFormat.Rss:
                    case DataFormat.Rdf:
                    case DataFormat.Atom:
                    case DataFormat.Xml:
                        // ⚠️ VALIDATION: Vérifier le format réel du contenu
                        var detectedFormat = DetectContentFormat(result.Content);

                        // Cas 1: HTML détecté au lieu de XML/RSS
                        if (detectedFormat == DataFormat.Html)
                        {
                            // The content is sniffed even when the caller named a feed format. An
                            // HTML page is rejected here whether or not XXE protection is enabled.
                            _logger.LogError("[SECURE_PIPELINE] HTML détecté au lieu de {Format} attendu", format);

                            // Essayer de détecter des indices de protection
                            var content = result.Content.ToLower();
                            // The markers are checked in order on the lowercased text, and the
                            // first match sets the message and code. A page containing both
                            // "captcha" and "cf-ray" therefore gets the first code.
                            string errorMessage;
                            string errorCode;

                            if (content.Contains("cloudflare") || content.Contains("cf-ray"))
                            {
                                errorMessage = "Site protégé par Cloudflare - Un navigateur réel ou RSS.app est nécessaire";
                                errorCode = "CLOUDFLARE_PROTECTION";
                            }
                            else if (content.Contains("access denied") || content.Contains("403 forbidden"))
                            {
                                errorMessage = "Accès refusé - Vérifiez les permissions ou utilisez RSS.app";
                                errorCode = "ACCESS_DENIED";
                            }
                            else if (content.Contains("captcha") || content.Contains("recaptcha"))
                            {
                                errorMessage = "CAPTCHA détecté - Accès humain requis";
                                errorCode = "CAPTCHA_REQUIRED";
                            }
                            else if (content.Contains("bot") || content.Contains("robot"))
                            {
                                errorMessage = "Protection anti-bot détectée - RSS.app peut contourner cette protection";
                                errorCode = "BOT_PROTECTION";
                            }
                            else
                            {
                                errorMessage = $"Page HTML retournée au lieu du flux {format} - Le site ne fournit peut-être pas de flux RSS ou nécessite une authentification";
                                errorCode = "HTML_INSTEAD_OF_RSS";
                            }

                            // Rejeter le contenu avec description d'erreur
                            result.AddError(errorMessage);
                            // AddError has already cleared Success and left the entry that makes
                            // the caller stop. This replaces any earlier validation with a blocked
                            // format-mismatch result.
                            result.SecurityValidation = new SecurityValidationResult
                            {
                                ValidationType = "FORMAT_MISMATCH",
                                IsBlocked = true,
                                BlockedReason = errorMessage
                            };

                            // Ajouter des métadonnées pour le diagnostic
                            result.Metadata["error_code"] = errorCode;
                            // The error_code metadata key lets callers distinguish the cases
                            // without parsing the message text.
                            _logger.LogWarning($"[SECURE_PIPELINE] {errorMessage}");
                            return;
                        }

                        // Cas 2: XML/RSS valide
                        if (options.EnableXxeProtection)
                        {
                            // The parse goes through the public method, so its exceptions arrive
                            // here already converted into errors. On failure the errors are
                            // appended and the validation is replaced. Success is left untouched,
                            // and the Errors check in the caller ends the run.
                            var xmlResult = await ParseXmlSecurelyAsync(result.Content);
                            if (!xmlResult.Success)
                            {
                                result.Errors.AddRange(xmlResult.Errors);
                                result.SecurityValidation = xmlResult.SecurityValidation;
                                return;
                            }
                            // On success, the parser's metadata is merged in, and its keys
                            // overwrite any that the download put there.
                            result.Metadata.MergeWith(xmlResult.Metadata);
                        }
                        break;

                    case DataFormat.Html:
                        // With sanitization disabled, HTML passes through untouched.
                        if (options.EnableHtmlSanitization)
                        {
                            var validation = await ValidateContentAsync(result.Content, DataFormat.Html);
                            // Blocked HTML is not rejected: only a warning is added, and the
                            // content is sanitized anyway on the next step.
                            if (validation.IsBlocked)
                            {
                                _logger.LogWarning("[SECURE_PIPELINE] Contenu HTML bloqué: {Reason}", validation.BlockedReason);
                                result.AddWarning($"HTML dangereux détecté: {validation.BlockedReason}");
                            }

                            // Sanitiser le contenu
                            result.Content = await SanitizeHtmlAsync(result.Content);
                            // ContentLength now holds the character count of the sanitized string,
                            // replacing the size reported by the download.
                            result.ContentLength = result.Content.Length;
                            result.Metadata["html_sanitized"] = true;
                        }
                        break;

                    case DataFormat.Json:
                        // JSON never fails the pipeline at this step. An invalid result adds only
                        // a warning, and Errors stays empty.
                        var jsonValidation = ValidateJsonContent(result.Content);
                        if (!jsonValidation.IsValid)
                        {
                            result.AddWarning($"JSON suspect: {string.Join(", ", jsonValidation.Errors)}");
                        }
                        break;

                    case DataFormat.Text:
                    default:
                        // Pas de traitement spécial pour le texte brut
                        break;
                }
            }
            catch (Exception ex)
            {
                // An error added here makes ProcessExternalDataAsync return a failure after this
                // call.
                _logger.LogError(ex, "[SECURE_PIPELINE] Erreur traitement contenu format {Format}", format);
                result.AddError($"Erreur traitement {format}: {ex.Message}");
            }
        }

        /// <summary>
        /// Détecte automatiquement le format du contenu
        /// </summary>
        private DataFormat DetectContentFormat(string? content)
        {
            // Null, empty or whitespace-only content is classed as Text.
            if (string.IsNullOrWhiteSpace(content))
                return DataFormat.Text;

            // Leading whitespace is trimmed so that a document such as "  <?xml ..." still matches
            // the prefix tests below.
            content = content.TrimStart();

            // IMPORTANT: Vérifier HTML AVANT XML/RSS car <html> commence par <
            var first500Chars = content.Length > 500 ? content.Substring(0, 500) : content;
            // Only the first 500 characters are scanned for HTML markers, case-insensitively. Any
            // of these markers in that window classes the content as Html, even when it starts
            // with an XML declaration; a prefix "<?xml ...?><rss>" with no marker continues to the
            // XML tests.
            if (first500Chars.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<!doctype html", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<HTML", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<head", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<body", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("<script", StringComparison.OrdinalIgnoreCase) ||
                first500Chars.Contains("</html>", StringComparison.OrdinalIgnoreCase))
            {
                // C'est du HTML, pas du XML !
                return DataFormat.Html;
            }

            // Détection XML/RSS UNIQUEMENT si ce n'est pas du HTML
            if (content.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) || content.StartsWith("<rss", StringComparison.OrdinalIgnoreCase))
                return DataFormat.Rss;
            // Prefix tests: "<?xml" or "<rss" gives Rss, and "<rdf:" gives Rdf.
            if (content.StartsWith("<rdf:", StringComparison.OrdinalIgnoreCase))
                return DataFormat.Rdf;
            // Atom needs both a <feed element and the Atom namespace. Content starting with
            // "<?xml" has already returned Rss above, so this test is reached only for feeds
            // without a declaration.
            if (content.Contains("<feed", StringComparison.OrdinalIgnoreCase) && content.Contains("xmlns=\"http://www.w3.org/2005/Atom\""))
                return DataFormat.Atom;
            // Any other content starting with "<" is classed as generic Xml.
            if (content.StartsWith("<"))
                return DataFormat.Xml;

            // Détection JSON
            if (content.StartsWith("{") || content.StartsWith("["))
                return DataFormat.Json;

            // Content that is neither markup nor starts with "{" or "[" falls back to Text;
            // "hello" is one example.
            return DataFormat.Text;
        }

        /// <summary>
        /// Valide le contenu JSON pour détecter des patterns dangereux
        /// </summary>
        private SecurityValidationResult ValidateJsonContent(string jsonContent)
        {
            // The result starts with IsValid false. Only the final branch sets it to true.
            var result = new SecurityValidationResult
            {
                ValidationType = "JSON_VALIDATION"
            };

            // Empty JSON is marked invalid through an error but not blocked, and its risk score
            // stays 0.
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                result.AddError("JSON vide");
                return result;
            }

            // Vérifications basiques
            if (jsonContent.Contains("__proto__") || jsonContent.Contains("constructor"))
            {
                // The names are matched anywhere in the text, including inside string values, and
                // a match blocks with risk 8.
                result.Block("Propriétés JavaScript dangereuses détectées");
                result.RiskScore = 8;
                return result;
            }

            // The limit counts characters, not bytes. It is checked after the property test, so an
            // oversized document containing __proto__ is scored 8, not 7.
            if (jsonContent.Length > 10_000_000) // 10MB
            {
                result.Block("JSON trop volumineux");
                result.RiskScore = 7;
                return result;
            }

            // This is reached only when all three checks pass.
            result.IsValid = true;
            result.RiskScore = 0;
            return result;
        }

        /// <summary>
        /// Log le résultat et le retourne
        /// </summary>
        private SecureDataResult LogAndReturnResult(SecureDataResult result, Stopwatch stopwatch, bool success)
        {
            // The stopwatch is stopped here so that ProcessingTimeMs covers the whole run,
            // including early failures.
            stopwatch.Stop();
            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;

            // The success flag only picks the log label and does not touch result.Success. Callers
            // set that beforehand, either through AddError or directly, as on the success path.
            var status = success ? "SUCCÈS" : "ÉCHEC";
            var errorInfo = result.Errors.Count > 0 ? $", Erreurs: {result.Errors.Count}" : "";
            var warningInfo = result.Warnings.Count > 0 ? $", Avertissements: {result.Warnings.Count}" : "";

            // The URL logged is FinalUrl: the post-redirect address after a successful download,
            // otherwise the requested one.
            _logger.LogInformation("[SECURE_PIPELINE] {Status} - {Url} - " +
                "Temps: {Time}ms, Taille: {Size} bytes{Errors}{Warnings}",
                status, result.FinalUrl, result.ProcessingTimeMs, 
                result.ContentLength, errorInfo, warningInfo);

            return result;
        }
    }

    /// <summary>
    /// Extensions pour Dictionary pour compatibilité .NET 
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Fusionne un Dictionary source dans un Dictionary target
        /// </summary>
        public static void MergeWith(
            this Dictionary<string, object> target, 
            Dictionary<string, object>? source)
        {
            // A null source makes the merge a no-op.
            if (source == null) return;
            
            foreach (var kvp in source)
            {
                // The indexer overwrites existing keys, so on a clash the source's value wins; Add
                // would throw on a duplicate key instead.
                target[kvp.Key] = kvp.Value;
            }
        }
    }
}
