/*
 * Builds the user-facing error texts for failed RSS fetches, with one static method per failure
 * kind. Each method asks the passed localization service for a key under RSS.Errors and passes an
 * English text as the default. Two of the methods also put a caller-supplied fragment in front of
 * that text. No state is kept, so the methods can be called in any order and from any thread that
 * owns a usable localization service.
 */
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Localization
{
    /// <summary>
    /// Helper class pour les messages d'erreur RSS localisés
    /// </summary>
    public static class RssErrorMessages
    {
        /// <summary>
        /// Message pour erreur 403 Access Denied
        /// </summary>
        public static string GetAccessDeniedMessage(ILocalizationService localizationService)
        {
            // The first argument is the lookup key and the second is the default handed to the
            // service; each method uses its own key, so a translation for one block type never
            // shows up for another.
            return localizationService.GetStringOrDefault("RSS.Errors.AccessDenied",
                "Access Denied - Usually caused by anti-bot protection. The server may require specific headers or block automated requests.");
        }

        /// <summary>
        /// Message pour erreur 403 Forbidden
        /// </summary>
        public static string GetForbiddenMessage(ILocalizationService localizationService)
        {
            return localizationService.GetStringOrDefault("RSS.Errors.Forbidden",
                "403 Forbidden - Access denied by server. This could be due to geographic restriction, anti-bot protection, or insufficient permissions.");
        }

        /// <summary>
        /// Message pour blocage Cloudflare
        /// </summary>
        public static string GetCloudflareMessage(ILocalizationService localizationService)
        {
            return localizationService.GetStringOrDefault("RSS.Errors.Cloudflare",
                "Blocked by Cloudflare - Anti-bot protection active. The server uses Cloudflare which detects and blocks automated requests. Try using a standard browser User-Agent.");
        }

        /// <summary>
        /// Message pour blocage Akamai
        /// </summary>
        public static string GetAkamaiMessage(ILocalizationService localizationService)
        {
            return localizationService.GetStringOrDefault("RSS.Errors.Akamai",
                "Blocked by Akamai - CDN protection active. The server uses Akamai which may block automated requests. Authentication or specific headers may be required.");
        }

        /// <summary>
        /// Message pour blocage Akamai EdgeSuite
        /// </summary>
        public static string GetEdgeSuiteMessage(ILocalizationService localizationService)
        {
            return localizationService.GetStringOrDefault("RSS.Errors.EdgeSuite",
                "Blocked by Akamai EdgeSuite - CDN protection active. The server uses EdgeSuite which detects and blocks automated requests. Consider using an official API if available.");
        }

        /// <summary>
        /// Message pour permission refusée
        /// </summary>
        public static string GetPermissionDeniedMessage(ILocalizationService localizationService, string detail)
        {
            // The localized or default text is resolved first, so the caller's detail is joined to
            // it rather than being localized itself.
            var defaultMessage = localizationService.GetStringOrDefault("RSS.Errors.PermissionDenied",
                "The server denies access. Verify that the URL is correct and publicly accessible.");

            // A null or empty detail returns the text alone. Otherwise the detail comes first,
            // joined by " - ": for example, detail "HTTP 403" gives "HTTP 403 - The server denies
            // access. Verify that the URL is correct and publicly accessible." when the default
            // text is used.
            return string.IsNullOrEmpty(detail) ? defaultMessage : $"{detail} - {defaultMessage}";
        }

        /// <summary>
        /// Message pour blocage générique
        /// </summary>
        public static string GetGenericBlockedMessage(ILocalizationService localizationService, string title)
        {
            var baseMessage = localizationService.GetStringOrDefault("RSS.Errors.GenericBlocked",
                "Possibly anti-bot protection or access restriction");

            // Same joining rule as the permission message but with a page title: a null or empty
            // title yields the base text alone, and title "Access denied" yields "Access denied -
            // Possibly anti-bot protection or access restriction".
            return string.IsNullOrEmpty(title) ? baseMessage : $"{title} - {baseMessage}";
        }

        /// <summary>
        /// Message pour une page HTML reçue au lieu d'un RSS
        /// </summary>
        public static string GetHtmlInsteadOfRssMessage(ILocalizationService localizationService)
        {
            // The key is separate from the XML variant below, so the two HTML cases can carry
            // different localized texts.
            return localizationService.GetStringOrDefault("RSS.Errors.HtmlInsteadOfRss",
                "The server returned an HTML page instead of the RSS feed. This may indicate server blocking (anti-bot protection, geo-restriction, etc.)");
        }

        /// <summary>
        /// Message pour une page HTML reçue au lieu d'un XML valide
        /// </summary>
        public static string GetHtmlInsteadOfXmlMessage(ILocalizationService localizationService)
        {
            return localizationService.GetStringOrDefault("RSS.Errors.HtmlInsteadOfXml",
                "The server returned HTML content instead of the expected RSS feed. Verify that the URL points to a valid RSS feed.");
        }
    }
}
