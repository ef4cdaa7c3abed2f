/*
 * Fetches URLs with GET and returns a SecureDataResult instead of throwing. Each call goes through
 * the same path: validation by IUrlValidator, a per-host rolling one-minute request limit, a
 * timeout linked to the caller's token, and a size cap checked both on Content-Length and while
 * streaming. The body is then decoded using the header charset, an XML encoding declaration, or
 * UTF-8. Every failure path records an error and bumps a counter in the shared statistics
 * dictionary. Per-host timestamp lists are shared across calls, and each list is locked while it
 * is used. The injected HttpClient is disposed with this object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Pipeline.Models;
using NorraRia.Datas.Common.Security.Validation;

namespace NorraRia.Datas.Common.Security.Http
{
    /// <summary>
    /// Client HTTP sécurisé avec validation automatique des URLs et protection contre les requêtes malveillantes
    /// </summary>
    public class SecureHttpClient : ISecureHttpClient, IDisposable
    {
        // Configuration par défaut
        private const int DefaultTimeoutSeconds = 15;
        private const long DefaultMaxSizeBytes = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// At most ten successful requests per host within any rolling minute; enforced by
        /// IsRequestAllowedAsync.
        /// </summary>
        private const int DefaultRateLimitPerMinute = 10;
        private const int MaxRedirections = 3;
        /// <summary>
        /// Added to the client's default headers once, in ConfigureHttpClient.
        /// </summary>
        private const string UserAgent = "curl/7.68.0";

        // Composants principaux
        private readonly HttpClient _httpClient;
        private readonly IUrlValidator _urlValidator;
        private readonly ILogger<SecureHttpClient> _logger;
        /// <summary>
        /// Keyed by Uri.Host; each value holds UTC timestamps of successful requests, which are
        /// pruned but whose entries stay in the dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, RateLimitInfo> _rateLimits;
        /// <summary>
        /// Counters are stored as boxed ints alongside a DateTime start_time; ConcurrentDictionary
        /// keeps each AddOrUpdate atomic per key.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _statistics;
        private bool _disposed = false;

        public SecureHttpClient(
            HttpClient httpClient,
            IUrlValidator urlValidator,
            ILogger<SecureHttpClient> logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _urlValidator = urlValidator ?? throw new ArgumentNullException(nameof(urlValidator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _rateLimits = new ConcurrentDictionary<string, RateLimitInfo>();
            _statistics = new ConcurrentDictionary<string, object>();

            // Configuration du HttpClient
            ConfigureHttpClient();
            // Seeding every counter at zero makes GetUsageStatistics list each key even before it
            // first fires.
            InitializeStatistics();
        }

        /// <summary>
        /// Effectue une requête GET sécurisée avec options par défaut
        /// </summary>
        public async Task<SecureDataResult> GetAsync(string url, SecureProcessingOptions options = null, CancellationToken cancellationToken = default)
        {
            // Traçage complet des téléchargements
            var downloadId = Guid.NewGuid().ToString("N").Substring(0, 8);

            // options de téléchargement 
            if (options == null)
            {
                options = new SecureProcessingOptions();
            }

            // FinalUrl starts as the requested URL so failed results still carry it; it is
            // replaced once a response arrives.
            var result = new SecureDataResult { FinalUrl = url };
            var startTime = DateTime.UtcNow;

            try
            {
                _logger.LogInformation($"[DOWNLOAD_TRACE] {downloadId} DÉBUT SecureHTTP requête : {url}");
                _logger.LogInformation($"[DOWNLOAD_TRACE] {downloadId} Thread: {Thread.CurrentThread.ManagedThreadId}");

                _logger.LogInformation($"[SECURE_HTTP] Début requête: {url}");

                // Incrémenter les statistiques
                IncrementStatistic("total_requests");

                // 1. Validation de sécurité de l'URL
                var securityValidation = await _urlValidator.ValidateAsync(url);
                result.SecurityValidation = securityValidation;

                // Either flag alone rejects the URL before any network traffic or rate-limit
                // bookkeeping.
                if (!securityValidation.IsValid || securityValidation.IsBlocked)
                {
                    result.AddError($"URL bloquée: {securityValidation.BlockedReason}");
                    IncrementStatistic("blocked_requests");

                    _logger.LogWarning($"[SECURE_HTTP] URL bloquée: {url} - {securityValidation.BlockedReason}");
                    return result;
                }

                // 2. Vérification du rate limiting
                var domain = new Uri(url).Host;
                // Rate limiting is per host, so two paths on the same host share one budget; a URL
                // that Uri cannot parse throws here and is counted as an unexpected error.
                var isAllowed = await IsRequestAllowedAsync(domain);

                if (!isAllowed)
                {
                    // The wait is only reported in the error text; the method returns at once
                    // without retrying.
                    var delay = await GetRateLimitDelayAsync(domain);
                    result.AddError($"Rate limit dépassé. Délai d'attente: {delay}ms");
                    IncrementStatistic("rate_limited_requests");

                    _logger.LogWarning($"[SECURE_HTTP] Rate limit dépassé pour {domain}");
                    return result;
                }

                // 3. Configuration du timeout avec CancellationToken
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(options.TimeoutSeconds));
                // Cancels on either the caller's token or the per-call timeout; the catch filters
                // below tell them apart by checking the caller's token.
                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                // 4. Préparation de la requête
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Added per request on top of the client's default User-Agent header.
                request.Headers.Add("User-Agent", options.UserAgent);

                // Headers personnalisés
                foreach (var header in options.CustomHeaders)
                {
                    // TryAddWithoutValidation skips format checks and quietly rejects headers that
                    // cannot go on a request message.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                // 5. Exécution de la requête
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, combinedCts.Token);

                // 6. Vérification de la taille de la réponse
                if (response.Content.Headers.ContentLength > options.MaxSizeBytes)
                {
                    // Reached only when Content-Length is declared and too large; a missing length
                    // makes the lifted comparison false, so only the streaming cap applies.
                    result.AddError($"Taille de réponse trop grande: {response.Content.Headers.ContentLength} bytes (max: {options.MaxSizeBytes})");
                    IncrementStatistic("oversized_responses");
                    return result;
                }

                // 7. Détection de l'encodage depuis les headers
                var charsetFromHeaders = response.Content.Headers.ContentType?.CharSet;
                // Stays null when no charset is sent or the name is unknown, which leaves the
                // decoding choice to ReadContentSafelyAsync and the name to DetectEncoding.
                Encoding detectedEncoding = null;

                if (!string.IsNullOrEmpty(charsetFromHeaders))
                {
                    try
                    {
                        detectedEncoding = Encoding.GetEncoding(charsetFromHeaders);
                        result.DetectedEncoding = charsetFromHeaders.ToUpperInvariant();
                    }
                    catch
                    {
                        _logger.LogWarning($"[SECURE_HTTP] Encodage non reconnu: {charsetFromHeaders}, utilisation UTF-8");
                    }
                }

                // 8. Lecture sécurisée du contenu
                result.Content = await ReadContentSafelyAsync(response, options.MaxSizeBytes, detectedEncoding, combinedCts.Token);
                // This counts decoded characters, not bytes: a two-byte UTF-8 "é" gives a length
                // of 1.
                result.ContentLength = result.Content?.Length ?? 0;
                result.ContentType = response.Content.Headers.ContentType?.MediaType;

                // DEBUG: Log du contenu reçu pour erreurs HTTP
                if ((int)response.StatusCode >= 400 && result.ContentLength < 1000)
                {
                    _logger.LogWarning($"[SECURE_HTTP] Erreur {response.StatusCode} - Contenu reçu: {result.Content}");
                }

                // 8. Détection d'encodage depuis le contenu si pas dans les headers
                if (detectedEncoding == null)
                {
                    // Only records a name from any XML declaration found in the decoded text; the
                    // decoding itself has already been done.
                    result.DetectedEncoding = DetectEncoding(result.Content);
                }

                // 9. Métadonnées de réponse
                result.Metadata["status_code"] = (int)response.StatusCode;
                // Multi-valued headers are flattened with ", ", for example two Set-Cookie values
                // become one string.
                result.Metadata["response_headers"] = response.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
                // The handler updates RequestMessage.RequestUri when it follows redirects, so this
                // can differ from the requested URL.
                result.Metadata["final_url"] = response.RequestMessage?.RequestUri?.ToString() ?? url;
                result.FinalUrl = result.Metadata["final_url"].ToString();

                // An error status is a failed request, with its status kept in Metadata
                if ((int)response.StatusCode >= 400)
                {
                    // Status 400 and above is a failure, but the content and metadata gathered
                    // above are kept on the result.
                    result.AddError($"HTTP {(int)response.StatusCode}");
                    IncrementStatistic("http_errors");
                    return result;
                }

                // 10. Succès
                result.Success = true;
                IncrementStatistic("successful_requests");
                // Only successful requests use up a rate-limit slot; blocked, oversized, failed
                // and erroring calls do not.
                RecordRateLimitUsage(domain);
                
                var endDateTime = DateTime.UtcNow - startTime;
                // Processing time is set only on this success path.
                result.ProcessingTimeMs = (long)endDateTime.TotalMilliseconds;

                _logger.LogInformation($"[DOWNLOAD_TRACE] {downloadId} SUCCÈS SecureHTTP requête : {result.ContentLength} bytes en {endDateTime.TotalMilliseconds}ms");
                _logger.LogInformation($"[SECURE_HTTP] Requête réussie: {url} - {result.ContentLength} bytes en {endDateTime.TotalMilliseconds}ms");

                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter catches cancellations only when the caller's own token fired.
                result.AddError("Requête annulée par l'utilisateur");
                IncrementStatistic("cancelled_requests");

                _logger.LogInformation($"[DOWNLOAD_TRACE] {downloadId} ANNULÉ SecureHTTP requête : {url}");
                _logger.LogInformation($"[SECURE_HTTP] Requête annulée: {url}");
                return result;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation came from the linked timeout or from HttpClient.Timeout,
                // which also surfaces as an OperationCanceledException.
                result.AddError($"Timeout dépassé ({options.TimeoutSeconds}s)");
                IncrementStatistic("timeout_requests");

                _logger.LogWarning($"[DOWNLOAD_TRACE] {downloadId} TIMEOUT SecureHTTP requête : {url}");
                _logger.LogWarning($"[SECURE_HTTP] Timeout: {url}");
                return result;
            }
            catch (HttpRequestException httpEx)
            {
                result.AddError($"Erreur HTTP: {httpEx.Message}");
                IncrementStatistic("http_errors");

                _logger.LogError($"[DOWNLOAD_TRACE] {downloadId} ERREUR HTTP SecureHTTP requête : {url} - {httpEx.Message}");
                _logger.LogError(httpEx, $"[SECURE_HTTP] Erreur HTTP: {url}");
                return result;
            }
            catch (Exception ex)
            {
                // Also catches the InvalidOperationException from ReadContentSafelyAsync when the
                // streamed body exceeds the cap.
                result.AddError($"Erreur inattendue: {ex.Message}");
                IncrementStatistic("unexpected_errors");

                _logger.LogError($"[DOWNLOAD_TRACE] {downloadId} ERREUR SecureHTTP requête : {url} - {ex.Message}");
                _logger.LogError(ex, $"[SECURE_HTTP] Erreur inattendue: {url}");
                return result;
            }
        }

        /// <summary>
        /// Vérifie si une requête vers un domaine est autorisée (rate limiting)
        /// </summary>
        public async Task<bool> IsRequestAllowedAsync(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return false;
            }

            // The first request to a host creates its empty timestamp list.
            var rateLimitInfo = _rateLimits.GetOrAdd(domain, _ => new RateLimitInfo());
            var now = DateTime.UtcNow;

            // Nettoyage des anciennes entrées
            lock (rateLimitInfo.Requests)
            {
                // Pruning and counting run under the list's lock. With ten timestamps in the last
                // minute, Count is 10 and the request is refused; once the oldest is more than a
                // minute old it is removed, leaving 9, and the request is allowed.
                rateLimitInfo.Requests.RemoveAll(timestamp => (now - timestamp).TotalMinutes > 1);

                // Vérification de la limite
                return rateLimitInfo.Requests.Count < DefaultRateLimitPerMinute;
            }
        }

        /// <summary>
        /// Obtient le délai d'attente avant la prochaine requête autorisée
        /// </summary>
        public async Task<int> GetRateLimitDelayAsync(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain) || !_rateLimits.TryGetValue(domain, out var rateLimitInfo))
            {
                return 0;
            }

            var now = DateTime.UtcNow;
            DateTime oldestRequest;
            lock (rateLimitInfo.Requests)
            {
                // Timestamps are appended in time order, so the first is the oldest; an empty list
                // yields default(DateTime) and a delay of 0.
                oldestRequest = rateLimitInfo.Requests.FirstOrDefault();
            }

            if (oldestRequest != default)
            {
                var timeSinceOldest = now - oldestRequest;
                var remainingTime = TimeSpan.FromMinutes(1) - timeSinceOldest;
                // For example, if the oldest request was 45 s ago the result is 15000 ms; stale
                // entries that were not pruned give a negative remainder, which is clamped to 0.
                return remainingTime.TotalMilliseconds > 0 ? (int)remainingTime.TotalMilliseconds : 0;
            }

            return 0;
        }

        /// <summary>
        /// Obtient les statistiques d'utilisation du client sécurisé
        /// </summary>
        public Dictionary<string, object> GetUsageStatistics()
        {
            // A snapshot copy, so later increments do not change the returned dictionary.
            return new Dictionary<string, object>(_statistics);
        }

        #region Private Methods

        private void ConfigureHttpClient()
        {
            // HttpClient.Timeout applies alongside the per-call token, so a request stops after 15
            // s even if options.TimeoutSeconds is larger.
            _httpClient.Timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        }

        private void InitializeStatistics()
        {
            _statistics["total_requests"] = 0;
            _statistics["successful_requests"] = 0;
            _statistics["blocked_requests"] = 0;
            _statistics["rate_limited_requests"] = 0;
            _statistics["timeout_requests"] = 0;
            _statistics["cancelled_requests"] = 0;
            _statistics["http_errors"] = 0;
            _statistics["unexpected_errors"] = 0;
            _statistics["oversized_responses"] = 0;
            _statistics["start_time"] = DateTime.UtcNow;
        }

        private void IncrementStatistic(string key)
        {
            // An unseen key starts at 1; existing values are unboxed as int, which is why
            // InitializeStatistics seeds ints.
            _statistics.AddOrUpdate(key, 1, (_, value) => (int)value + 1);
        }

        private void RecordRateLimitUsage(string domain)
        {
            var rateLimitInfo = _rateLimits.GetOrAdd(domain, _ => new RateLimitInfo());
            lock (rateLimitInfo.Requests)
            {
                // Appending the current time keeps the list in ascending order, which
                // GetRateLimitDelayAsync relies on.
                rateLimitInfo.Requests.Add(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Lit le contenu de manière sécurisée avec protection contre les gros fichiers
        /// </summary>
        private async Task<string> ReadContentSafelyAsync(HttpResponseMessage response, long maxSize, Encoding encoding, CancellationToken cancellationToken)
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var memoryStream = new MemoryStream();

            // The body is read in 8 KB chunks, and the running total is checked before each chunk
            // is written. With a 10 MB cap, the chunk that pushes the total past 10485760 bytes
            // throws before it is stored.
            var buffer = new byte[8192];
            var totalRead = 0L;

            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                totalRead += bytesRead;

                if (totalRead > maxSize)
                {
                    throw new InvalidOperationException($"Contenu trop volumineux: {totalRead} bytes (max: {maxSize})");
                }

                await memoryStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
            }

            var content = memoryStream.ToArray();

            // Utiliser l'encodage détecté ou détecter depuis le contenu
            if (encoding != null)
            {
                return encoding.GetString(content);
            }

            // Essayer de détecter l'encodage depuis les premiers bytes (très basique)
            var sampleText = Encoding.ASCII.GetString(content, 0, Math.Min(200, content.Length));
            var encodingMatch = System.Text.RegularExpressions.Regex.Match(sampleText,
                @"encoding\s*=\s*[""']([^""']+)[""']",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (encodingMatch.Success)
            {
                try
                {
                    var detectedEncoding = Encoding.GetEncoding(encodingMatch.Groups[1].Value);
                    _logger.LogInformation($"[SECURE_HTTP] Encoding détecté depuis XML: {detectedEncoding.WebName}");
                    return detectedEncoding.GetString(content);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"[SECURE_HTTP] Impossible d'utiliser l'encoding XML: {encodingMatch.Groups[1].Value} - {ex.Message}");
                }
            }

            // Fallback: UTF-8
            return Encoding.UTF8.GetString(content);
        }

        /// <summary>
        /// Détecte l'encodage depuis le contenu (très basique)
        /// </summary>
        private string DetectEncoding(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return "UTF-8";
            }

            // Recherche de déclaration XML encoding
            if (content.Contains("<?xml") && content.Contains("encoding="))
            {
                // IndexOf returns -1 when only single quotes are used, giving 9, so the check
                // below rejects that case; only double-quoted values are read.
                var startIndex = content.IndexOf("encoding=\"") + 10;
                if (startIndex > 9)
                {
                    var endIndex = content.IndexOf("\"", startIndex);
                    if (endIndex > startIndex)
                    {
                        return content.Substring(startIndex, endIndex - startIndex).ToUpperInvariant();
                    }
                }
            }

            return "UTF-8"; // Par défaut
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            // The injected HttpClient is disposed too, so whoever supplied it must not use it
            // afterwards.
            _httpClient?.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Informations de rate limiting par domaine
        /// </summary>
        private class RateLimitInfo
        {
            /// <summary>
            /// UTC timestamps in ascending order; callers lock this list itself before any read or
            /// write.
            /// </summary>
            public List<DateTime> Requests { get; } = new List<DateTime>();
        }

        #endregion
    }
}
