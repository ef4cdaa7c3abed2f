/*
 * Downloads Yammer attachments whose files live in SharePoint, reading the attachment JSON to find
 * the SharePoint URL and to choose a strategy. DownloadFromSharePointAsync first passes the URL to
 * the injected ISecureDownloadService. Only when that fails and a Graph token was given does it
 * fall back to DownloadViaGraphAsync. That method encodes the URL for the Microsoft Graph shares
 * endpoint and streams the response body to localPath. Both download methods return failures as
 * DownloadResult values built from caught exceptions or HTTP status codes, instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Service pour gérer les fichiers Yammer stockés dans SharePoint
    /// </summary>
    public class YammerSharePointService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<YammerSharePointService> _logger;
        private readonly ISecureDownloadService _downloadService;

        public YammerSharePointService(
            HttpClient httpClient,
            ILogger<YammerSharePointService> logger,
            ISecureDownloadService downloadService)
        {
            // Dependencies are stored without null checks, so a missing one surfaces at first use.
            _httpClient = httpClient;
            _logger = logger;
            _downloadService = downloadService;
        }

        /// <summary>
        /// Extrait l'URL SharePoint d'un fichier Yammer
        /// </summary>
        public string ExtractSharePointUrl(JObject attachment)
        {
            // Si le fichier est dans SharePoint, récupérer l'URL de téléchargement direct
            var sharepointUrl = attachment["sharepoint_web_url"]?.ToString();
            // A non-empty sharepoint_web_url is returned as is; an attachment without it, or a
            // null attachment token value, falls through.
            if (!string.IsNullOrEmpty(sharepointUrl))
            {
                _logger.LogInformation($"URL SharePoint trouvée: {sharepointUrl}");
                return sharepointUrl;
            }

            var sharepointId = attachment["sharepoint_id"]?.ToString();
            // A SharePoint id alone is only logged, because no URL can be built from it here, so
            // the method still returns null.
            if (!string.IsNullOrEmpty(sharepointId))
            {
                _logger.LogInformation($"SharePoint ID trouvé: {sharepointId}");
            }

            return null;
        }

        /// <summary>
        /// Télécharge un fichier depuis SharePoint avec authentification
        /// </summary>
        public async Task<DownloadResult> DownloadFromSharePointAsync(
            string sharePointUrl, 
            string localPath,
            string graphAccessToken)
        {
            try
            {
                _logger.LogInformation($"Téléchargement depuis SharePoint: {sharePointUrl}");

                // Méthode 1: Utiliser l'URL directement (peut fonctionner sans auth pour les fichiers publics)
                var result = await _downloadService.DownloadMediaAsync(sharePointUrl, localPath);
                
                // A successful direct download ends the method and the Graph path is never tried.
                if (result.Success)
                {
                    _logger.LogInformation("Téléchargement direct depuis SharePoint réussi");
                    return result;
                }

                // Méthode 2: Utiliser l'API Graph si on a un token
                if (!string.IsNullOrEmpty(graphAccessToken))
                {
                    // The Graph result replaces the direct attempt's result, whether or not Graph
                    // succeeds.
                    return await DownloadViaGraphAsync(sharePointUrl, localPath, graphAccessToken);
                }

                _logger.LogWarning("Impossible de télécharger depuis SharePoint, utilisation de l'URL Yammer");
                // Without a token, the caller receives the failed result from the direct attempt.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors du téléchargement SharePoint: {sharePointUrl}");
                // Passes 0 in the position where the Graph failure path passes the HTTP status
                // code, since no response exists here.
                return DownloadResult.CreateFailure(ex.Message, sharePointUrl, 0);
            }
        }

        /// <summary>
        /// Télécharge via l'API Microsoft Graph
        /// </summary>
        private async Task<DownloadResult> DownloadViaGraphAsync(
            string sharePointUrl, 
            string localPath, 
            string accessToken)
        {
            try
            {
                // Construire l'URL de partage pour Graph API
                var base64Url = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(sharePointUrl))
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');

                // The Graph shares endpoint takes a sharing URL as unpadded base64url with a "u!"
                // prefix. The URL is trimmed of "=" padding and "+" and "/" become "-" and "_", as
                // above, then /driveItem/content returns the file bytes.
                var graphUrl = $"https://graph.microsoft.com/v1.0/shares/u!{base64Url}/driveItem/content";

                _logger.LogInformation($"Téléchargement via Graph API: {graphUrl}");

                using var request = new HttpRequestMessage(HttpMethod.Get, graphUrl);
                // The token is sent as-is as a Bearer credential; an expired or wrong-scope token
                // shows up as a failing status code below.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    // FileMode.Create overwrites any existing file at localPath, and the directory
                    // must already exist.
                    using (var fileStream = new FileStream(localPath, FileMode.Create))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }

                    var fileInfo = new FileInfo(localPath);
                    _logger.LogInformation($"Fichier téléchargé via Graph: {fileInfo.Length} bytes");

                    // The file size is read back from disk after the stream closes. The duration
                    // argument is TimeSpan.Zero, since this path does not time the download.
                    return DownloadResult.CreateSuccess(
                        localPath,
                        response.Content.Headers.ContentType?.ToString(),
                        fileInfo.Length,
                        TimeSpan.Zero,
                        sharePointUrl);
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"Erreur Graph API: {response.StatusCode} - {error}");
                    
                    // The HTTP status code is passed as the third argument, and the response body
                    // goes only to the log.
                    return DownloadResult.CreateFailure(
                        $"Graph API error: {response.StatusCode}",
                        sharePointUrl,
                        (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du téléchargement via Graph");
                return DownloadResult.CreateFailure(ex.Message, sharePointUrl, 0);
            }
        }

        /// <summary>
        /// Détermine la stratégie de téléchargement pour un fichier Yammer
        /// </summary>
        public YammerDownloadStrategy DetermineStrategy(JObject attachment)
        {
            var storageType = attachment["storage_type"]?.ToString();
            var sharepointUrl = attachment["sharepoint_web_url"]?.ToString();

            // Both conditions must hold: storage_type exactly "SHAREPOINT" and a non-empty
            // sharepoint_web_url; otherwise the direct strategy applies.
            if (storageType == "SHAREPOINT" && !string.IsNullOrEmpty(sharepointUrl))
            {
                return new YammerDownloadStrategy
                {
                    Type = YammerDownloadType.SharePoint,
                    SharePointUrl = sharepointUrl,
                    YammerUrl = attachment["download_url"]?.ToString(),
                    RequiresGraphToken = true,
                    Message = "Fichier stocké dans SharePoint. Token Graph API recommandé."
                };
            }

            return new YammerDownloadStrategy
            {
                Type = YammerDownloadType.Direct,
                YammerUrl = attachment["download_url"]?.ToString(),
                RequiresGraphToken = false,
                Message = "Téléchargement direct depuis Yammer"
            };
        }
    }

    /// <summary>
    /// Stratégie de téléchargement pour un fichier Yammer
    /// </summary>
    public class YammerDownloadStrategy
    {
        public YammerDownloadType Type { get; set; }
        /// <summary>
        /// Set only by the SharePoint strategy; null for direct downloads.
        /// </summary>
        public string SharePointUrl { get; set; }
        public string YammerUrl { get; set; }
        public bool RequiresGraphToken { get; set; }
        public string Message { get; set; }
    }
}
