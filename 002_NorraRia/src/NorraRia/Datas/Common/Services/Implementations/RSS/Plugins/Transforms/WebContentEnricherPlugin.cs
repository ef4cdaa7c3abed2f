using System.Net;
using System.Xml.Linq;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Transforms
{
    /// <summary>
    /// Plugin de transformation RSS qui complète les descriptions absentes ou trop courtes
    /// avec le texte de la page liée, choisi par un sélecteur XPath propre à chaque site
    /// </summary>
    public class WebContentEnricherPlugin : IRssTransformPlugin
    {
        /// <summary>
        /// Descriptions of at least this many characters after trimming are kept as they are.
        /// </summary>
        private const int MinDescriptionLength = 50;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<WebContentEnricherPlugin> _logger;
        private readonly Dictionary<string, string> _xpathSelectors = new()
        {
            { "votrexpert.com", "//p[@class='texte']" },
            { "infos.votrexpert.com", "//p[@class='texte']" }
        };

        public string PluginId => "web-content-enricher";
        public string Name => "Web Content Enricher";
        public string Description => "Enrichit les flux RSS en récupérant le contenu depuis les pages web liées";
        public string Version => "1.0.0";
        public int Priority => 50;
        public bool IsEnabled => true;

        public WebContentEnricherPlugin(IHttpClientFactory httpClientFactory, ILogger<WebContentEnricherPlugin> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public bool CanTransform(XDocument document, string sourceUrl)
        {
            return document?.Root != null && GetXPath(sourceUrl) != null;
        }

        public async Task<RssTransformResult> TransformAsync(XDocument document, RssTransformContext context)
        {
            var xpath = GetXPath(context.SourceUrl);
            if (xpath == null)
                return RssTransformResult.CreateFailure($"Aucun sélecteur XPath pour {context.SourceUrl}");

            // Changes go to this copy, so the caller's document stays as it was.
            var result = new XDocument(document);
            var client = _httpClientFactory.CreateClient("SecureDownload");
            var enriched = 0;
            // Items are matched by local name at any depth, whatever their namespace; the list
            // also supplies the total reported in metadata.
            var items = result.Descendants().Where(e => e.Name.LocalName == "item").ToList();

            foreach (var item in items)
            {
                // Checked before each item and passed to the page request; cancellation is the one
                // exception not swallowed below.
                context.CancellationToken.ThrowIfCancellationRequested();
                var description = item.Elements().FirstOrDefault(e => e.Name.LocalName == "description");
                var link = item.Elements().FirstOrDefault(e => e.Name.LocalName == "link")?.Value.Trim();
                // A 30-character description with a link is enriched; a 60-character one, or any
                // item without a link, is left alone.
                if ((description?.Value.Trim().Length ?? 0) >= MinDescriptionLength || string.IsNullOrEmpty(link))
                    continue;

                try
                {
                    var html = new HtmlDocument();
                    html.LoadHtml(await client.GetStringAsync(link, context.CancellationToken));
                    // SelectNodes returns null when nothing matches, hence the empty fallback;
                    // empty texts are dropped before joining.
                    var text = string.Join("\n", (html.DocumentNode.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>())
                        .Select(n => WebUtility.HtmlDecode(n.InnerText).Trim())
                        .Where(t => t.Length > 0));
                    // A page yielding no text leaves the item unchanged and uncounted.
                    if (text.Length == 0)
                        continue;

                    // An item without a description gets a new description element with no
                    // namespace, appended as its last child.
                    if (description == null)
                        item.Add(description = new XElement("description"));
                    description.Value = text;
                    enriched++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed request or parse leaves the item unchanged and moves on to the next
                    // one.
                    _logger.LogWarning(ex, "Page {Link} non récupérée pour l'enrichissement", link);
                }
            }

            var transformResult = RssTransformResult.CreateSuccess(result);
            transformResult.Metadata["itemsEnriched"] = enriched;
            transformResult.Metadata["totalItems"] = items.Count;
            return transformResult;
        }

        private string? GetXPath(string sourceUrl)
        {
            // Relative or malformed URLs get no selector, which also makes CanTransform return
            // false.
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
                return null;

            var host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www."))
                host = host.Substring(4);
            return _xpathSelectors.TryGetValue(host, out var xpath) ? xpath : null;
        }
    }
}
