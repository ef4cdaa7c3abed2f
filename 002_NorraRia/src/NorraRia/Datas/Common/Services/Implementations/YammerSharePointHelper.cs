/*
 * Static helpers that tell whether a Yammer or Engage image URL is SharePoint-hosted, parse its
 * path and query into SharePointImageInfo, and derive candidate download URLs and a
 * DownloadStrategy from that parse. GenerateAlternativeUrls and DetermineStrategy both go through
 * ParseSharePointUrl, whose IsSharePoint flag picks their branch. IsSharePointImage uses a looser
 * substring test and does no parsing, so the two can disagree for the same URL. No method here
 * makes a network call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.Implementations
{
    public static class YammerSharePointHelper
    {
        /// <summary>
        /// Vérifie si une URL est hébergée sur SharePoint
        /// </summary>
        public static bool IsSharePointImage(string url)
        {
            // Substring tests on the raw text, so a null url throws. A URL with "/uploaded_files/"
            // and "preview" anywhere in it counts, even without a storage parameter.
            return url.Contains("storage=SHAREPOINT") || 
                   url.Contains("api.engage.cloud.microsoft") ||
                   (url.Contains("/uploaded_files/") && url.Contains("preview"));
        }

        /// <summary>
        /// Parse une URL SharePoint pour extraire les informations
        /// </summary>
        public static SharePointImageInfo ParseSharePointUrl(string url)
        {
            // Requires an absolute URL; a relative or malformed one throws UriFormatException.
            var uri = new Uri(url);
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            
            return new SharePointImageInfo
            {
                FileId = ExtractFileId(uri.AbsolutePath),
                NetworkId = query["network_id"],
                UserId = query["uid"],
                Storage = query["storage"],
                IsSharePoint = query["storage"] == "SHAREPOINT",
                OriginalUrl = url
            };
        }

        /// <summary>
        /// Génère des URLs alternatives pour SharePoint
        /// </summary>
        public static string[] GenerateAlternativeUrls(string originalUrl)
        {
            var info = ParseSharePointUrl(originalUrl);
            
            // Only an exact, case-sensitive storage=SHAREPOINT query value leads to alternatives;
            // every other URL comes back alone.
            if (!info.IsSharePoint)
            {
                return new[] { originalUrl };
            }

            // Five candidates in a fixed order. When "/preview" is absent, the two Replace
            // variants equal the original, so duplicates are possible.
            var alternatives = new[]
            {
                // URL d'origine
                originalUrl,

                // URL nettoyée sans paramètres de requête
                originalUrl.Split('?')[0],
                
                // Version download au lieu de preview
                originalUrl.Replace("/preview", "/download"),
                
                // API officielle Yammer
                $"https://www.yammer.com/api/v1/uploaded_files/{info.FileId}/download",
                
                // Version image
                originalUrl.Replace("/preview", "/image")
            };

            return alternatives;
        }

        /// <summary>
        /// Détermine la stratégie de téléchargement pour SharePoint
        /// </summary>
        public static DownloadStrategy DetermineStrategy(string url)
        {
            var info = ParseSharePointUrl(url);
            
            // SharePoint storage is tied to session cookies here; RequiresBearer is false in both
            // branches.
            if (info.IsSharePoint)
            {
                return new DownloadStrategy
                {
                    RequiresCookies = true,
                    RequiresBearer = false,
                    Message = "Cette image SharePoint nécessite des cookies de session Yammer",
                    RecommendedMethod = "DownloadYammerMediaWithCookiesAsync",
                    AlternativeMessage = "Alternative : Utiliser Microsoft Graph API avec permissions Files.Read.All"
                };
            }
            
            // AlternativeMessage is left unset (null) for public images.
            return new DownloadStrategy
            {
                RequiresCookies = false,
                RequiresBearer = false,
                Message = "Image publique, téléchargement direct possible",
                RecommendedMethod = "DownloadMediaAsync"
            };
        }

        private static string ExtractFileId(string path)
        {
            // Takes the digits after "uploaded_files/": "/api/v1/uploaded_files/12345/preview"
            // gives "12345". Without a numeric id the result is an empty string.
            var match = Regex.Match(path, @"uploaded_files/(\d+)");
            return match.Success ? match.Groups[1].Value : "";
        }
    }

    /// <summary>
    /// Informations sur une image SharePoint
    /// </summary>
    public class SharePointImageInfo
    {
        /// <summary>
        /// Empty string when the path has no numeric id after "uploaded_files/".
        /// </summary>
        public string FileId { get; set; }
        /// <summary>
        /// Null when the network_id query parameter is absent, as with UserId and Storage.
        /// </summary>
        public string NetworkId { get; set; }
        public string UserId { get; set; }
        public string Storage { get; set; }
        /// <summary>
        /// True only when the storage value is exactly "SHAREPOINT" in that case.
        /// </summary>
        public bool IsSharePoint { get; set; }
        public string OriginalUrl { get; set; }
    }

    /// <summary>
    /// Stratégie de téléchargement pour une URL
    /// </summary>
    public class DownloadStrategy
    {
        public bool RequiresCookies { get; set; }
        public bool RequiresBearer { get; set; }
        public string Message { get; set; }
        public string RecommendedMethod { get; set; }
        /// <summary>
        /// Set only for SharePoint URLs.
        /// </summary>
        public string AlternativeMessage { get; set; }
    }
}
