/*
 * Picks one image URL for a syndication item by trying three sources in order and returning the
 * first hit. The first source is an enclosure link with an image MIME type or image extension. The
 * second is media content, thumbnail or group extension elements. The last is the first img src
 * found in the item's HTML. An item with none of these, or a null item, yields null.
 */
using System.ServiceModel.Syndication;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Image d'un élément de flux : enclosure image, media:content / media:thumbnail, puis première balise img du contenu
    /// </summary>
    public class RssImageExtractor : IRssImageExtractor
    {
        /// <summary>
        /// Captures only a quoted src value, so an unquoted src attribute does not match.
        /// </summary>
        private static readonly Regex ImgSrc = new(@"<img[^>]+src\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };

        public string? ExtractImageUrl(SyndicationItem item)
        {
            if (item == null)
            {
                return null;
            }

            // The relationship type is compared case-sensitively with "enclosure". A link
            // qualifies through its MIME type or, failing that, through its URL extension.
            var enclosure = item.Links.FirstOrDefault(l =>
                l.RelationshipType == "enclosure" &&
                (l.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true || IsImageUrl(l.Uri?.ToString())));
            if (enclosure?.Uri != null)
            {
                return enclosure.Uri.ToString();
            }

            foreach (var extension in item.ElementExtensions)
            {
                var element = extension.GetObject<XElement>();
                // Only the local name is checked, so elements from any namespace named content,
                // thumbnail or group are examined. For a group element, its descendants are
                // searched.
                if (element.Name.LocalName is "content" or "thumbnail" or "group")
                {
                    // A thumbnail is accepted without further checks. A content element needs
                    // medium="image", an image/ type or an image extension. The first match in
                    // document order wins, and a match without a url moves on to the next
                    // extension.
                    var media = element.DescendantsAndSelf()
                        .Where(e => e.Name.LocalName is "content" or "thumbnail")
                        .FirstOrDefault(e => e.Attribute("medium")?.Value == "image"
                            || e.Attribute("type")?.Value.StartsWith("image/") == true
                            || e.Name.LocalName == "thumbnail"
                            || IsImageUrl(e.Attribute("url")?.Value));
                    var url = media?.Attribute("url")?.Value;
                    if (!string.IsNullOrEmpty(url))
                    {
                        return url;
                    }
                }
            }

            // The content text is used only when it is TextSyndicationContent, otherwise the
            // summary text is used.
            var html = (item.Content as TextSyndicationContent)?.Text ?? item.Summary?.Text;
            var match = html == null ? Match.Empty : ImgSrc.Match(html);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The query string is stripped before the check. Example: "a/b.JPG?w=200" becomes
        /// "a/b.JPG", which ends with ".jpg" ignoring case, so the result is true.
        /// </summary>
        private static bool IsImageUrl(string? url) =>
            url != null && ImageExtensions.Any(ext => url.Split('?')[0].EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }
}
