/*
 * Downloads two kinds of resources. Feeds are fetched through the secure HTTP client and returned
 * in memory. Media files are first checked by the URL validator and then streamed to disk through
 * the named "SecureDownload" client, with a size cap. Media bytes go to a ".part" file that is
 * moved onto the target path only when complete, so an oversized download never appears at the
 * final path. Failures in media downloads come back as failed DownloadResults instead of
 * exceptions.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Security.Http;
using NorraRia.Datas.Common.Security.Validation;
using SecurityConfiguration = NorraRia.Datas.Configuration.SecurityConfiguration;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Téléchargement des flux (client HTTP sécurisé) et des médias (URL validée, taille bornée)
    /// </summary>
    public class SecureDownloadService : ISecureDownloadService
    {
        private readonly ISecureHttpClient _secureHttpClient;
        private readonly IUrlValidator _urlValidator;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly SecurityConfiguration _securityConfiguration;
        private readonly ILogger<SecureDownloadService> _logger;

        public SecureDownloadService(
            ISecureHttpClient secureHttpClient,
            IUrlValidator urlValidator,
            IHttpClientFactory httpClientFactory,
            IOptions<SecurityConfiguration> securityConfiguration,
            ILogger<SecureDownloadService> logger)
        {
            _secureHttpClient = secureHttpClient;
            _urlValidator = urlValidator;
            _httpClientFactory = httpClientFactory;
            _securityConfiguration = securityConfiguration.Value;
            _logger = logger;
        }

        public async Task<DownloadResult> DownloadRssAsync(string url, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            var response = await _secureHttpClient.GetAsync(url, null, cancellationToken);
            // The status code is read from the client's metadata, and 0 is used when it is absent.
            // The request fails when the client reports failure or the code is 400 or above. The
            // error text is the client's joined errors, otherwise for example "HTTP 404".
            var statusCode = response.Metadata.TryGetValue("status_code", out var code) ? (int)code : 0;
            if (!response.Success || statusCode >= 400)
            {
                var error = response.Errors.Any() ? string.Join(", ", response.Errors) : $"HTTP {statusCode}";
                _logger.LogWarning("[SECURE_DOWNLOAD] Échec flux {Url} : {Error}", url, error);
                return DownloadResult.CreateFailure(error, url, statusCode);
            }

            // Url is the final URL when the client reports one, otherwise the requested URL.
            // Duration covers the whole fetch.
            return new DownloadResult
            {
                Success = true,
                Url = response.FinalUrl ?? url,
                StatusCode = statusCode,
                Content = response.Content,
                Encoding = response.DetectedEncoding,
                ContentType = response.ContentType,
                ContentLength = response.ContentLength,
                Duration = stopwatch.Elapsed
            };
        }

        public async Task<DownloadResult> DownloadMediaAsync(string url, string localPath)
        {
            var stopwatch = Stopwatch.StartNew();
            var validation = await _urlValidator.ValidateAsync(url);
            // The URL must be both valid and not blocked before any request is sent.
            if (!validation.IsValid || validation.IsBlocked)
            {
                return DownloadResult.CreateFailure($"URL bloquée: {validation.BlockedReason}", url, 0);
            }

            try
            {
                var client = _httpClientFactory.CreateClient("SecureDownload");
                // ResponseHeadersRead lets the Content-Length check run before any of the body is
                // read.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    return DownloadResult.CreateFailure($"HTTP {(int)response.StatusCode}", url, (int)response.StatusCode);
                }

                var maxBytes = _securityConfiguration.MaxMediaSizeBytes;
                // When no Content-Length is sent, the lifted comparison with null is false, and
                // the limit is enforced by counting bytes while streaming.
                if (response.Content.Headers.ContentLength > maxBytes)
                {
                    return DownloadResult.CreateFailure($"Média trop volumineux: {response.Content.Headers.ContentLength} octets", url, (int)response.StatusCode);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                var tempPath = localPath + ".part";
                long size = 0;
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var target = File.Create(tempPath))
                {
                    var buffer = new byte[81920];
                    int read;
                    // Bytes are counted before writing, so the chunk that crosses the limit is
                    // never written. Example: with a limit of 100000, after two 81920-byte reads
                    // size is 163840, and the loop breaks without writing the second chunk.
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        size += read;
                        if (size > maxBytes)
                        {
                            break;
                        }
                        await target.WriteAsync(buffer.AsMemory(0, read));
                    }
                }

                // The partial file is deleted only after both streams are closed by the using
                // block.
                if (size > maxBytes)
                {
                    File.Delete(tempPath);
                    return DownloadResult.CreateFailure($"Média trop volumineux (> {maxBytes} octets)", url, (int)response.StatusCode);
                }

                // Any existing file at localPath is overwritten.
                File.Move(tempPath, localPath, true);
                return DownloadResult.CreateSuccess(localPath, response.Content.Headers.ContentType?.MediaType, size, stopwatch.Elapsed, url);
            }
            catch (Exception ex)
            {
                // Any exception, including I/O errors, becomes a failure with status 0.
                _logger.LogWarning(ex, "[SECURE_DOWNLOAD] Échec média {Url}", url);
                return DownloadResult.CreateFailure(ex.Message, url, 0);
            }
        }
    }
}
