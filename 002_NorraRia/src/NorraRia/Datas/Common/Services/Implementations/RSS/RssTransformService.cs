/*
 * Turns RSS 2.0, RSS 1.0 (RDF) and Atom feed text into a fixed TVToolsDatas XML document, plus
 * optional JSON and a deduplicated media list. TransformAsync drives the flow. It detects the feed
 * type unless the caller supplies one, then cleans and parses the XML. It extracts items through
 * either a caller-supplied field mapping or built-in defaults, renders XML, JSON and media, and
 * finally validates its own XML output. Per-item work runs through ExtractItem, which picks the
 * mapped or default path, then gathers extra media in both cases and drops items with no title,
 * description, link or media. Apart from the logger and static lookup values, the class keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Models.Container;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Implements IRssTransformService. The three public helper methods run their XML work inside
    /// Task.Run and catch exceptions around it. They report failure through logged errors and
    /// fallback values (rss, false, an empty array) instead of passing the exception on.
    /// </summary>
    public class RssTransformService : IRssTransformService
    {
        /// <summary>
        /// Used by every method for diagnostic output; it is the only per-instance field.
        /// </summary>
        private readonly ILogger<RssTransformService> _logger;

        // Namespaces XML utilisés dans les flux RSS
        private static readonly XNamespace DublinCore = "http://purl.org/dc/elements/1.1/";
        /// <summary>
        /// Media RSS namespace. It is used for media:group, media:content and media:thumbnail
        /// lookups, and for mappings that start with media:.
        /// </summary>
        private static readonly XNamespace MediaRss = "http://search.yahoo.com/mrss/";
        /// <summary>
        /// RSS content module namespace. content:encoded is both a description candidate in the
        /// default path and a source of inline images when an item has no other media.
        /// </summary>
        private static readonly XNamespace Content = "http://purl.org/rss/1.0/modules/content/";
        /// <summary>
        /// Atom namespace. Detection calls a feed root Atom only when it sits in exactly this
        /// namespace, and Atom field lookups in the mapped path search only this namespace.
        /// </summary>
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        /// <summary>
        /// RSS 1.0 namespace. It is tried after the unqualified name for titles, links and
        /// descriptions, because RDF feeds place their item children in this default namespace.
        /// </summary>
        private static readonly XNamespace Rss10 = "http://purl.org/rss/1.0/";

        public RssTransformService(ILogger<RssTransformService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Transforme un flux RSS/ATOM en XML TVToolsDatas
        /// </summary>
        public async Task<TransformResult> TransformAsync(TransformRequest request)
        {
            // Rejects a null request or a blank source with a single error and no Metadata, before
            // any logging or parsing; a whitespace-only string counts as blank.
            if (request == null || string.IsNullOrWhiteSpace(request.SourceXml))
            {
                return new TransformResult
                {
                    Success = false,
                    Errors = new List<string> { "Requête invalide ou XML source vide" }
                };
            }

            // Metadata is filled before the try block, so it survives a later parse failure. A
            // non-null SourceType is used verbatim and skips detection, so passing "atom" makes
            // extraction look for entry elements even in an RSS document. Detection parses the XML
            // on its own, and the source is parsed a second time below.
            var result = new TransformResult
            {
                Metadata = new TransformMetadata
                {
                    SourceFormat = request.SourceType ?? await DetectFeedTypeAsync(request.SourceXml),
                    SourceEncoding = DetectEncoding(request.SourceXml)
                }
            };

            try
            {
                // A mapping counts as custom only when Mapping.IsValid is true. A null mapping, or
                // one that is not valid, falls back to the default extraction rules, both here and
                // in ExtractItem.
                _logger.LogInformation("[RSS_TRANSFORM] Début transformation - Type: {Type}, Mapping: {Mapping}",
                    result.Metadata.SourceFormat,
                    request.Mapping?.IsValid == true ? "Personnalisé" : "Par défaut");

                // Log détaillé du mapping si présent
                if (request.Mapping?.IsValid == true)
                {
                    _logger.LogInformation(
                        "[RSS_TRANSFORM] Détails du mapping - Description: '{Description}', PubDate: '{PubDate}', Category: '{Category}'",
                        request.Mapping.Description, request.Mapping.PubDate, request.Mapping.Category);
                }

                // Charger et parser le XML avec gestion des erreurs de namespace
                var cleanedXml = CleanXmlContent(request.SourceXml);
                // CleanXmlContent repairs a few known malformations before parsing. Any remaining
                // parse error throws here and lands in the catch below, which leaves Success false
                // with the exception message in Errors.
                var doc = XDocument.Parse(cleanedXml);

                // Extraire les items avec mapping personnalisé (10 items par défaut)
                var maxItems = request.Options?.MaxItems ?? 10;
                // A missing Options or MaxItems means 10 items. ExtractItemsAsync ignores zero or
                // negative limits, so MaxItems = 0 keeps every valid item.
                var items = await ExtractItemsAsync(doc, result.Metadata.SourceFormat, request.Mapping, maxItems);
                result.Items = items;
                // ItemCount is the count after empty items were dropped and the limit applied, not
                // the number of raw item elements in the feed.
                result.Metadata.ItemCount = items.Count;

                // Générer le XML TVToolsDatas
                result.TransformedXml = await GenerateTVToolsXmlAsync(items, request.Options);

                // Générer JSON si demandé
                if (request.Options?.IncludeJson != false)
                {
                    // JSON is produced unless IncludeJson is explicitly false, so a null Options
                    // or a null IncludeJson both yield JSON.
                    result.TransformedJson = await GenerateJsonAsync(items);
                }

                // Extraire les médias
                result.MediaItems = ExtractMediaItems(items);
                // MediaCount counts distinct URLs across all items, so a channel image copied into
                // several items is counted once.
                result.Metadata.MediaCount = result.MediaItems.Count;

                // Valider le résultat si demandé
                if (request.Options?.ValidateOutput != false)
                {
                    // Validation runs unless ValidateOutput is explicitly false. A failed
                    // validation sets Success false without adding anything to Errors; the reason
                    // appears only in the log.
                    result.Success = await ValidateTransformedXmlAsync(result.TransformedXml);
                }
                else
                {
                    result.Success = true;
                }

                _logger.LogInformation("[RSS_TRANSFORM] Transformation terminée - {Count} items, {MediaCount} médias",
                    result.Metadata.ItemCount, result.Metadata.MediaCount);
            }
            catch (Exception ex)
            {
                // An exception ends the pipeline at the failing step. Values assigned before it,
                // such as Items or TransformedXml, stay on the returned result alongside the
                // error.
                _logger.LogError(ex, "[RSS_TRANSFORM] Erreur lors de la transformation");
                result.Success = false;
                result.Errors.Add($"Erreur de transformation: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Détecte automatiquement le type de flux (RSS 2.0, RSS 1.0, ATOM)
        /// </summary>
        public async Task<string> DetectFeedTypeAsync(string sourceXml)
        {
            // Checks run in a fixed order and the first match wins. First comes a feed root in the
            // Atom namespace, then any root whose local name is rdf or whose namespace URI
            // contains "rdf", then an rss root. For example, rdf:RDF lowercases to rdf and yields
            // "rdf", while rss with version 2.0 yields "rss". A feed root outside the Atom
            // namespace matches none of these and falls to the default "rss", as does any parse
            // failure.
            return await Task.Run(() =>
            {
                try
                {
                    var cleanedXml = CleanXmlContent(sourceXml);
                    var doc = XDocument.Parse(cleanedXml);
                    var root = doc.Root;

                    // Vérifier si c'est du ATOM
                    if (root.Name.LocalName.ToLower() == "feed" && root.Name.Namespace == Atom)
                    {
                        _logger.LogDebug("[RSS_TRANSFORM] Type détecté: Atom");
                        return "atom";
                    }

                    // Vérifier si c'est du RSS 1.0 (RDF)
                    if (root.Name.LocalName.ToLower() == "rdf" || root.Name.NamespaceName.Contains("rdf"))
                    {
                        _logger.LogDebug("[RSS_TRANSFORM] Type détecté: RDF/RSS 1.0");
                        return "rdf";
                    }

                    // Vérifier si c'est du RSS standard
                    if (root.Name.LocalName.ToLower() == "rss")
                    {
                        var version = root.Attribute("version")?.Value;
                        // An rss root declaring version 1.0 is treated like RDF; any other or
                        // missing version value gives rss.
                        var detectedType = version == "1.0" ? "rdf" : "rss";
                        _logger.LogDebug($"[RSS_TRANSFORM] Type détecté: RSS {version}");
                        return detectedType;
                    }

                    // Par défaut, considérer comme RSS 2.0
                    _logger.LogDebug("[RSS_TRANSFORM] Type par défaut: RSS 2.0");
                    return "rss";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_TRANSFORM] Erreur détection du type de flux");
                    // The parse error is not passed on. The caller receives rss, and the same
                    // error is raised again when TransformAsync parses the same cleaned text.
                    return "rss";
                }
            });
        }

        /// <summary>
        /// Valide le XML transformé
        /// </summary>
        public async Task<bool> ValidateTransformedXmlAsync(string transformedXml)
        {
            // Checks only the generated shape and the titles. The root must be TVToolsDatas, a
            // document with no Item passes, and the document fails only when every Item lacks a
            // non-blank Title. For example, 4 items with one untitled pass with a warning, while 3
            // items that are all untitled fail. Unparsable input returns false.
            return await Task.Run(() =>
            {
                try
                {
                    var doc = XDocument.Parse(transformedXml);

                    // Vérifier la structure de base
                    if (doc.Root?.Name.LocalName != "TVToolsDatas")
                    {
                        _logger.LogWarning("[RSS_TRANSFORM] XML transformé n'a pas la racine TVToolsDatas");
                        return false;
                    }

                    // Vérifier qu'il y a au moins un item (peut être vide si le flux est vide)
                    var items = doc.Root.Descendants("Item").ToList();
                    if (!items.Any())
                    {
                        _logger.LogWarning("[RSS_TRANSFORM] Aucun item valide trouvé (flux vide ou items filtrés)");
                        return true; // Considérer comme valide si le flux est légitiment vide
                    }

                    // Valider la structure des items - ne pas bloquer si certains items n'ont pas de titre
                    var invalidItems = 0;
                    foreach (var item in items)
                    {
                        var title = item.Element("Title")?.Value;
                        if (string.IsNullOrWhiteSpace(title))
                        {
                            invalidItems++;
                            _logger.LogWarning("[RSS_TRANSFORM] Item sans titre trouvé - toléré");
                        }
                    }

                    // Ne bloquer que si TOUS les items n'ont pas de titre
                    if (invalidItems == items.Count)
                    {
                        _logger.LogError("[RSS_TRANSFORM] Aucun item n'a de titre - flux rejeté");
                        return false;
                    }

                    if (invalidItems > 0)
                    {
                        _logger.LogWarning($"[RSS_TRANSFORM] {invalidItems}/{items.Count} items sans titre - accepté");
                    }

                    _logger.LogDebug($"[RSS_TRANSFORM] Validation réussie - {items.Count} items");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_TRANSFORM] Erreur validation XML transformé");
                    return false;
                }
            });
        }

        /// <summary>
        /// Extrait les URLs des médias d'un XML transformé
        /// </summary>
        public async Task<string[]> ExtractMediaUrlsAsync(string transformedXml)
        {
            // Gathers candidate URLs from the text of every Enclosure element and of every element
            // whose local name starts with the case-sensitive prefix Media, in any namespace. A
            // value counts only if it is an absolute, well-formed URI, so an empty Enclosure or a
            // relative path is skipped. Distinct keeps the first occurrence of each exact string,
            // so enclosure URLs come before Media element URLs in the result.
            return await Task.Run(() =>
            {
                try
                {
                    var doc = XDocument.Parse(transformedXml);
                    var urls = new List<string>();

                    // Extraire les enclosures
                    var enclosures = doc.Descendants("Enclosure");
                    foreach (var enclosure in enclosures)
                    {
                        var url = enclosure.Value?.Trim();
                        // Enclosure text is trimmed before the check; the type attribute written
                        // by GenerateTVToolsXmlAsync is not consulted.
                        if (!string.IsNullOrWhiteSpace(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        {
                            urls.Add(url);
                        }
                    }

                    // Extraire les URLs des éléments dont le nom commence par Media
                    var mediaElements = doc.Descendants()
                        .Where(e => e.Name.LocalName.StartsWith("Media") && !string.IsNullOrWhiteSpace(e.Value));

                    foreach (var element in mediaElements)
                    {
                        var url = element.Value.Trim();
                        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        {
                            urls.Add(url);
                        }
                    }

                    return urls.Distinct().ToArray();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_TRANSFORM] Erreur extraction URLs médias");
                    return Array.Empty<string>();
                }
            });
        }

        #region Private Methods

        /// <summary>
        /// Works in three stages. It finds a channel-level image, converts every item or entry
        /// element through ExtractItem, then applies the item limit. Any exception is logged and
        /// the items collected so far are returned, so a failure part-way through gives a shorter
        /// list instead of an error.
        /// </summary>
        private async Task<List<RssItem>> ExtractItemsAsync(XDocument doc, string feedType, RssMappingModel mapping, int? maxItems = null)
        {
            return await Task.Run(() =>
            {
                var items = new List<RssItem>();

                try
                {
                    // Extraire l'image du channel RSS
                    string channelImageUrl = null;
                    // Only a channel element with no namespace is found, so an RDF channel in the
                    // RSS 1.0 namespace gets no channel image. Image sources are tried in order:
                    // media:thumbnail url, then itunes:image href, then the text of image/url; the
                    // first non-empty one is kept.
                    var channelElement = doc.Descendants("channel").FirstOrDefault();
                    if (channelElement != null)
                    {
                        // Chercher différents formats d'image pour le channel
                        var imageElement = channelElement.Element(MediaRss + "thumbnail");
                        if (imageElement != null)
                        {
                            channelImageUrl = imageElement.Attribute("url")?.Value;
                            _logger.LogDebug("[RSS_TRANSFORM] Image du channel trouvée (media:thumbnail): {Url}", channelImageUrl);
                        }
                        
                        // Si pas de media:thumbnail, chercher itunes:image
                        if (string.IsNullOrEmpty(channelImageUrl))
                        {
                            var itunesNs = XNamespace.Get("http://www.itunes.com/dtds/podcast-1.0.dtd");
                            var itunesImage = channelElement.Element(itunesNs + "image");
                            if (itunesImage != null)
                            {
                                channelImageUrl = itunesImage.Attribute("href")?.Value;
                                _logger.LogDebug("[RSS_TRANSFORM] Image du channel trouvée (itunes:image): {Url}", channelImageUrl);
                            }
                        }
                        
                        // Si toujours rien, chercher l'élément image standard
                        if (string.IsNullOrEmpty(channelImageUrl))
                        {
                            var imageUrlElement = channelElement.Element("image")?.Element("url");
                            if (imageUrlElement != null)
                            {
                                channelImageUrl = imageUrlElement.Value;
                                _logger.LogDebug("[RSS_TRANSFORM] Image du channel trouvée (image/url): {Url}", channelImageUrl);
                            }
                        }
                    }

                    // Every feed type other than "atom", including "rdf", searches for item
                    // elements.
                    string itemElementName = feedType == "atom" ? "entry" : "item";

                    // Matching uses the lowercased local name in any namespace and at any depth.
                    // RSS 1.0 items in their namespace are therefore found, and an element spelled
                    // Item or ENTRY would match too.
                    var itemsList = doc.Descendants()
                        .Where(e => e.Name.LocalName.ToLower() == itemElementName)
                        .ToList();

                    _logger.LogDebug("[RSS_TRANSFORM] {Count} items trouvés", itemsList.Count);

                    // Traiter tous les items et filtrer à la fin
                    var emptyItemCount = 0;

                    foreach (var itemElement in itemsList)
                    {
                        var rssItem = ExtractItem(itemElement, feedType, mapping);
                        if (rssItem != null)
                        {
                            // Appliquer l'image du channel si l'item n'a pas de média
                            if (!rssItem.Media.Any() && !string.IsNullOrEmpty(channelImageUrl))
                            {
                                _logger.LogDebug("[RSS_TRANSFORM] Item sans média - utilisation de l'image du channel comme fallback");
                                // The channel image is added only after ExtractItem has already
                                // judged the item non-empty, so it never keeps an item that has no
                                // title, description, link or media of its own. It is typed
                                // image/jpeg, so GenerateTVToolsXmlAsync will choose it as the
                                // item's enclosure.
                                rssItem.Media.Add(new MediaItem
                                {
                                    Url = channelImageUrl,
                                    Type = "image/jpeg",
                                    IsChannelImage = true // Marquer comme image du channel
                                });
                            }
                            items.Add(rssItem);
                        }
                        else
                        {
                            emptyItemCount++;
                        }
                    }

                    if (emptyItemCount > 0)
                    {
                        _logger.LogInformation("[RSS_TRANSFORM VERSION 1.0.7] {EmptyCount} items vides filtrés sur {Total} - {Valid} items valides conservés",
                            emptyItemCount, itemsList.Count, items.Count);
                    }

                    // Appliquer le limit maximum si spécifié
                    if (maxItems.HasValue && maxItems.Value > 0 && items.Count > maxItems.Value)
                    {
                        // The limit keeps the newest items by PublishDate, and undated items sort
                        // as DateTime.MinValue, so they are dropped first. For example, with 15
                        // valid items and a limit of 10, the 10 most recent survive and the list
                        // becomes newest-first. OrderByDescending is stable, so equal dates keep
                        // document order. When no trimming is needed, the list stays in document
                        // order.
                        items = items.OrderByDescending(item => item.PublishDate ?? DateTime.MinValue)
                                   .Take(maxItems.Value)
                                   .ToList();
                        _logger.LogInformation("[RSS_TRANSFORM] Limitation appliquée - {MaxItems} items gardés sur {Total} trouvés",
                            maxItems.Value, itemsList.Count);
                    }

                    // Log d'échantillon pour vérifier l'extraction
                    if (items.Any())
                    {
                        var sample = items.First();
                        _logger.LogDebug("[RSS_TRANSFORM] Échantillon transformé - " +
                            "Title: {Title}..., " +
                            "Description: {Description}",
                            sample.Title?.Substring(0, Math.Min(50, sample.Title.Length)),
                            string.IsNullOrEmpty(sample.Description) ? "VIDE" : "OK");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_TRANSFORM] Erreur extraction des items");
                }

                return items;
            });
        }

        /// <summary>
        /// With a valid mapping, each field is read through ExtractFieldWithMapping and Author is
        /// left unset; otherwise ExtractItemDefault reads the standard elements. Both paths then
        /// add standard media and apply the emptiness rule. Returning null tells the caller to
        /// count the item as empty. An exception is treated the same way, so one malformed item
        /// does not stop the others.
        /// </summary>
        private RssItem ExtractItem(XElement itemElement, string feedType, RssMappingModel mapping)
        {
            try
            {
                var rssItem = new RssItem();

                if (mapping?.IsValid == true)
                {
                    // Utiliser le mapping personnalisé
                    _logger.LogDebug("[RSS_TRANSFORM] Extraction avec mapping - Element: {ElementName}, Title mapping: {TitleMapping}",
                        itemElement.Name, mapping.Title);

                    // Log détaillé des colonnes de mapping
                    _logger.LogDebug("[RSS_TRANSFORM] Mapping complet - Title: '{Title}', Description: '{Description}', " +
                        "Link: '{Link}', Category: '{Category}', PubDate: '{PubDate}', Rights: '{Rights}'",
                        mapping.Title, mapping.Description, mapping.Link, mapping.Category, mapping.PubDate, mapping.Rights);

                    rssItem.Title = ExtractFieldWithMapping(itemElement, mapping.Title, feedType);
                    rssItem.Description = ExtractFieldWithMapping(itemElement, mapping.Description, feedType);
                    rssItem.Link = ExtractFieldWithMapping(itemElement, mapping.Link, feedType);
                    rssItem.Category = ExtractFieldWithMapping(itemElement, mapping.Category, feedType);
                    rssItem.Rights = ExtractFieldWithMapping(itemElement, mapping.Rights, feedType);

                    var pubDateStr = ExtractFieldWithMapping(itemElement, mapping.PubDate, feedType);
                    // A missing or unparsable date leaves PublishDate null, which later places the
                    // item last when the item limit is applied.
                    rssItem.PublishDate = ParseDate(pubDateStr);

                    // Extraction des médias avec mapping
                    var enclosureUrl = ExtractFieldWithMapping(itemElement, mapping.Enclosure, feedType);

                    // Log pour debugging
                    _logger.LogInformation("[RSS_TRANSFORM] Extraction enclosure - Mapping: '{Mapping}', URL extraite: '{Url}'",
                        mapping.Enclosure, enclosureUrl ?? "NULL");

                    if (!string.IsNullOrWhiteSpace(enclosureUrl))
                    {
                        // A mapped enclosure URL is stored as image/jpeg whatever its real type,
                        // so GenerateTVToolsXmlAsync picks it first. ExtractAdditionalMedia later
                        // skips a standard enclosure with the same URL, because media are
                        // deduplicated by URL.
                        rssItem.Media.Add(new MediaItem
                        {
                            Url = enclosureUrl,
                            Type = "image/jpeg"
                        });
                        _logger.LogInformation("[RSS_TRANSFORM] Media ajouté avec URL: {Url}", enclosureUrl);
                    }
                    else
                    {
                        // Diagnostic : chercher directement l'élément enclosure
                        var enclosureElement = itemElement.Element("enclosure");
                        // This branch only logs; it never adds the enclosure, which is left to
                        // ExtractAdditionalMedia below.
                        if (enclosureElement != null)
                        {
                            var directUrl = enclosureElement.Attribute("url")?.Value;
                            _logger.LogWarning("[RSS_TRANSFORM] Enclosure trouvée mais non extraite - URL attribut: '{Url}', Mapping: '{Mapping}'",
                                directUrl ?? "NULL", mapping.Enclosure);
                        }
                        else
                        {
                            _logger.LogWarning("[RSS_TRANSFORM] Pas d'élément enclosure trouvé dans l'item");
                        }
                    }
                }
                else
                {
                    // Utiliser le mapping par défaut
                    rssItem = ExtractItemDefault(itemElement, feedType);
                }

                // Extraire les médias additionnels standards RSS
                ExtractAdditionalMedia(itemElement, rssItem);

                // Validation : vérifier que l'item n'est pas complètement vide
                if (IsItemEmpty(rssItem))
                {
                    _logger.LogWarning("[RSS_TRANSFORM] Item vide détecté (pas de titre ni contenu) - ignoré");
                    return null;
                }

                return rssItem;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RSS_TRANSFORM] Erreur extraction item");
                return null;
            }
        }

        /// <summary>
        /// An item is kept when any one of title, description, link or media is present;
        /// whitespace-only text counts as missing. A null item is treated as empty.
        /// </summary>
        private bool IsItemEmpty(RssItem item)
        {
            if (item == null) return true;

            bool hasTitle = !string.IsNullOrWhiteSpace(item.Title);
            bool hasDescription = !string.IsNullOrWhiteSpace(item.Description);
            bool hasLink = !string.IsNullOrWhiteSpace(item.Link);
            bool hasMedia = item.Media != null && item.Media.Any();

            // Un item doit avoir au moins un titre, une description, un lien ou un média pour être valide
            return !hasTitle && !hasDescription && !hasLink && !hasMedia;
        }

        /// <summary>
        /// Decodes entities first, then returns plain text in one of three ways. Text with no angle
        /// bracket comes back trimmed. When preserveImportantInfo is set and a pattern matches, a
        /// short summary from ExtractSmartTextFromHtml is returned. Otherwise every tag is replaced
        /// by a space and whitespace runs are collapsed. For example,
        /// "&lt;p&gt;Hello&lt;/p&gt;&lt;p&gt;world&lt;/p&gt;" becomes "Hello world". On an
        /// exception the original input comes back untouched.
        /// </summary>
        private string ConvertHtmlToText(string htmlContent, bool preserveImportantInfo = true)
        {
            if (string.IsNullOrWhiteSpace(htmlContent))
                return htmlContent;

            try
            {
                var decoded = WebUtility.HtmlDecode(htmlContent);

                // Pas de balises : simple texte
                if (!decoded.Contains('<') && !decoded.Contains('>'))
                    return decoded.Trim();

                // Essayer d'extraire un texte significatif
                if (preserveImportantInfo)
                {
                    // When a summary pattern matches, the rest of the HTML is discarded, so a long
                    // article containing one titled link reduces to that link's text and title.
                    var smartText = ExtractSmartTextFromHtml(decoded);
                    if (!string.IsNullOrEmpty(smartText))
                        return smartText;
                }

                // Supprimer les balises et normaliser les espaces
                var text = Regex.Replace(decoded, "<[^>]+>", " ");
                text = Regex.Replace(text, @"\s+", " ");
                return text.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RSS_TRANSFORM] Erreur lors de la conversion HTML vers texte");
                return htmlContent;
            }
        }

        /// <summary>
        /// Every field read through a mapping passes here. Entities are decoded, and the text is
        /// converted to plain text only when ShouldConvertHtmlToText agrees. Otherwise the decoded
        /// string is returned, so entity-escaped markup such as &amp;lt;b&amp;gt; becomes a literal
        /// &lt;b&gt; in the value. Blank input, null included, is returned as is.
        /// </summary>
        private string ProcessFieldContent(string content, string fieldMapping)
        {
            if (string.IsNullOrWhiteSpace(content))
                return content;

            try
            {
                var decoded = WebUtility.HtmlDecode(content);

                if (ShouldConvertHtmlToText(fieldMapping, decoded))
                {
                    var converted = ConvertHtmlToText(decoded, true);
                    // The before and after previews are built only when debug logging is enabled,
                    // so no substring work happens otherwise. Each side is cut to 100 characters
                    // plus an ellipsis.
                    if (decoded != converted && _logger.IsEnabled(LogLevel.Debug))
                    {
                        var before = decoded.Length > 100 ? decoded.Substring(0, 100) + "..." : decoded;
                        var after = converted.Length > 100 ? converted.Substring(0, 100) + "..." : converted;
                        _logger.LogDebug("[RSS_TRANSFORM] HTML converti pour '{Field}': '{Before}' -> '{After}'",
                            fieldMapping, before, after);
                    }
                    return converted;
                }

                return decoded;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RSS_TRANSFORM] Erreur lors du traitement du champ '{Field}'", fieldMapping);
                return content;
            }
        }

        /// <summary>
        /// Content needs both &lt; and &gt; to qualify. It is then converted when the mapping name
        /// contains content, summary or description (so content:encoded and dc:description
        /// qualify), when it looks like a photo post, or when it has three or more tags. For
        /// example, a field mapped as "title" holding "&lt;b&gt;x&lt;/b&gt;" has only two tags and
        /// keeps its markup.
        /// </summary>
        private bool ShouldConvertHtmlToText(string fieldMapping, string content)
        {
            if (!content.Contains('<') || !content.Contains('>'))
                return false;

            // Champs de contenu textuel
            var htmlFields = new[] { "content", "summary", "description" };
            // fieldMapping is non-blank here, because ExtractFieldWithMapping returns before any
            // call when the mapping is blank.
            var fieldName = fieldMapping.ToLowerInvariant();
            if (htmlFields.Any(f => fieldName.Contains(f)))
                return true;

            // Cas des publications de photos
            if (content.Contains("posted a photo:") && content.Contains("<img"))
                return true;

            // Contenu riche en balises
            var tagCount = Regex.Matches(content, "<[^>]+>").Count;
            return tagCount >= 3;
        }

        /// <summary>
        /// Tries three patterns in order and returns the first hit. These are a photo post (anchor
        /// text, the words posted a photo, then an img alt), then any anchor with a title
        /// attribute, then any img with an alt. For example, an anchor with text More and title
        /// Read more gives "More: Read more", and an img with alt Sunset alone gives "Image:
        /// Sunset". Null means no pattern matched, and regex errors also yield null.
        /// </summary>
        private string ExtractSmartTextFromHtml(string html)
        {
            try
            {
                // "X posted a photo:" avec texte alternatif de l'image
                var photoPattern = @"<a[^>]*>([^<]+)</a>\s*posted\s+a\s+photo:.*?<img[^>]*alt=[""']([^""']+)[""'][^>]*>";
                // The .*? part runs without Singleline, so the photo pattern fails when a newline
                // sits between the posted a photo text and the img tag.
                var photoMatch = Regex.Match(html, photoPattern, RegexOptions.IgnoreCase);
                if (photoMatch.Success)
                {
                    var author = photoMatch.Groups[1].Value.Trim();
                    var alt = photoMatch.Groups[2].Value.Trim();
                    return author + " posted a photo: " + alt;
                }

                // Lien avec attribut title
                var linkPattern = @"<a[^>]*title=[""']([^""']+)[""'][^>]*>([^<]*)</a>";
                var linkMatch = Regex.Match(html, linkPattern, RegexOptions.IgnoreCase);
                if (linkMatch.Success)
                {
                    var title = linkMatch.Groups[1].Value.Trim();
                    var text = linkMatch.Groups[2].Value.Trim();
                    // An anchor with empty text returns the title alone.
                    return string.IsNullOrEmpty(text) ? title : text + ": " + title;
                }

                // Image avec texte alternatif
                var imgPattern = @"<img[^>]*alt=[""']([^""']+)[""'][^>]*>";
                var imgMatch = Regex.Match(html, imgPattern, RegexOptions.IgnoreCase);
                if (imgMatch.Success)
                {
                    var alt = imgMatch.Groups[1].Value.Trim();
                    if (!string.IsNullOrEmpty(alt))
                        return "Image: " + alt;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Routes a mapping string by its shape, in this order. Anything containing @ goes to
        /// ExtractWithXPath, and the dc:, media: and content: prefixes read that namespace. Atom
        /// feeds then read only the Atom namespace, and everything else tries the unqualified
        /// element before the RSS 1.0 one. Only direct children of the item are searched. A blank
        /// mapping gives null, and any exception is logged and also gives null.
        /// </summary>
        private string ExtractFieldWithMapping(XElement item, string mapping, string feedType)
        {
            if (string.IsNullOrWhiteSpace(mapping))
                return null;

            try
            {
                // Gestion des attributs XML
                if (mapping.Contains("@"))
                {
                    // Because @ is tested first, media:content/@url is handled as an attribute
                    // path, not by the media: branch. Attribute results are entity-decoded there
                    // but not passed through ProcessFieldContent.
                    return ExtractWithXPath(item, mapping, feedType);
                }
                // Gestion des namespaces
                else if (mapping.StartsWith("dc:"))
                {
                    // Substring(3) strips the dc: prefix, so dc:creator reads the creator element
                    // in the Dublin Core namespace.
                    var elementName = mapping.Substring(3);
                    var dcElement = item.Element(DublinCore + elementName);
                    var dcValue = dcElement?.Value;
                    
                    // Whitespace-only values are returned here without processing, while the
                    // media: and content: branches process any non-null value. ProcessFieldContent
                    // returns blank input unchanged, so the outcome is the same.
                    if (!string.IsNullOrWhiteSpace(dcValue))
                    {
                        _logger.LogTrace("[RSS_TRANSFORM] Dublin Core '{Mapping}' = '{Value}'...", mapping,
                            dcValue.Substring(0, Math.Min(50, dcValue.Length)));
                        dcValue = ProcessFieldContent(dcValue, mapping);
                    }
                    
                    return dcValue;
                }
                else if (mapping.StartsWith("media:"))
                {
                    var elementName = mapping.Substring(6);
                    var mediaValue = item.Element(MediaRss + elementName)?.Value;
                    
                    if (mediaValue != null)
                    {
                        mediaValue = ProcessFieldContent(mediaValue, mapping);
                    }
                    
                    return mediaValue;
                }
                else if (mapping.StartsWith("content:"))
                {
                    var elementName = mapping.Substring(8);
                    var contentValue = item.Element(Content + elementName)?.Value;
                    
                    if (contentValue != null)
                    {
                        contentValue = ProcessFieldContent(contentValue, mapping);
                    }
                    
                    return contentValue;
                }
                // Gestion spéciale pour ATOM
                else if (feedType == "atom")
                {
                    // Chercher dans le namespace Atom
                    var atomValue = item.Element(Atom + mapping)?.Value;
                    // For Atom the unqualified name is never tried, so a mapping of title only
                    // finds the Atom-namespaced title.
                    if (atomValue != null)
                    {
                        _logger.LogDebug("[RSS_TRANSFORM] Trouvé '{Field}' dans namespace Atom", mapping);
                        atomValue = ProcessFieldContent(atomValue, mapping);
                    }
                    return atomValue;
                }
                else
                {
                    // Namespace par défaut - essayer direct puis RSS 1.0
                    var value = item.Element(mapping)?.Value;
                    if (value == null)
                    {
                        // The RSS 1.0 lookup runs only when the unqualified element is absent. An
                        // element that is present but empty returns its empty value without trying
                        // RSS 1.0.
                        value = item.Element(Rss10 + mapping)?.Value;
                        if (value != null)
                        {
                            _logger.LogDebug("[RSS_TRANSFORM] Trouvé '{Field}' dans namespace RSS 1.0", mapping);
                        }
                    }
                    
                    if (value != null)
                    {
                        value = ProcessFieldContent(value, mapping);
                    }
                    
                    return value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[RSS_TRANSFORM] Erreur extraction champ '{Mapping}': {Error}", mapping, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Not a general XPath evaluator: only five exact strings are recognised. Any other text,
        /// including the same path written with double quotes or extra spaces, returns null. Each
        /// branch looks only at the item's direct children, takes the first matching element and
        /// entity-decodes the attribute value.
        /// </summary>
        private string ExtractWithXPath(XElement item, string xpath, string feedType)
        {
            // Gestion des XPath simples pour les attributs

            // Cas spécial pour le lien alternate
            if (xpath == "link[@rel='alternate']/@href")
            {
                XElement linkElement;
                // For Atom only Atom-namespaced link elements are examined, and for other feeds
                // only unqualified ones, so an atom:link inside an RSS item is not seen.
                if (feedType == "atom")
                {
                    // ATOM: lien alternate en namespace
                    linkElement = item.Elements(Atom + "link")
                        .FirstOrDefault(e => e.Attribute("rel")?.Value == "alternate");
                }
                else
                {
                    // RSS: lien alternate standard
                    linkElement = item.Elements("link")
                        .FirstOrDefault(e => e.Attribute("rel")?.Value == "alternate");
                }

                var linkValue = linkElement?.Attribute("href")?.Value;
                return linkValue != null ? WebUtility.HtmlDecode(linkValue) : null;
            }

            // Cas enclosure/@url : chercher directement l'attribut url de enclosure
            if (xpath == "enclosure/@url")
            {
                // Only the first enclosure is read, even when an item carries several.
                var enclosureElement = item.Element("enclosure");
                var enclosureUrl = enclosureElement?.Attribute("url")?.Value;
                return enclosureUrl != null ? WebUtility.HtmlDecode(enclosureUrl) : null;
            }

            // Cas media:content/@url : chercher dans media:content
            if (xpath == "media:content/@url")
            {
                var mediaElement = item.Element(MediaRss + "content");
                var mediaUrl = mediaElement?.Attribute("url")?.Value;
                return mediaUrl != null ? WebUtility.HtmlDecode(mediaUrl) : null;
            }

            // Cas link[@rel='enclosure']/@href : chercher le lien enclosure alternatif
            if (xpath == "link[@rel='enclosure']/@href")
            {
                XElement linkElement;
                if (feedType == "atom")
                {
                    linkElement = item.Elements(Atom + "link")
                        .FirstOrDefault(e => e.Attribute("rel")?.Value == "enclosure");
                }
                else
                {
                    linkElement = item.Elements("link")
                        .FirstOrDefault(e => e.Attribute("rel")?.Value == "enclosure");
                }

                var enclosureValue = linkElement?.Attribute("href")?.Value;
                return enclosureValue != null ? WebUtility.HtmlDecode(enclosureValue) : null;
            }

            // Cas category/@term : catégorie avec attribut
            if (xpath == "category/@term")
            {
                XElement categoryElement;
                if (feedType == "atom")
                {
                    categoryElement = item.Element(Atom + "category");
                }
                else
                {
                    categoryElement = item.Element("category");
                }

                var categoryValue = categoryElement?.Attribute("term")?.Value;
                return categoryValue != null ? WebUtility.HtmlDecode(categoryValue) : null;
            }

            return null;
        }

        /// <summary>
        /// Reads the standard element for each field, with fallbacks, and does no entity decoding
        /// or HTML conversion, so a description can still hold raw HTML here. Atom fills title,
        /// summary, link, updated and category term but no author. RSS and RDF items also fill
        /// Author from author or dc:creator.
        /// </summary>
        private RssItem ExtractItemDefault(XElement item, string feedType)
        {
            var rssItem = new RssItem();

            if (feedType == "atom")
            {
                // ATOM
                rssItem.Title = item.Element(Atom + "title")?.Value ?? item.Element("title")?.Value;
                rssItem.Description = item.Element(Atom + "summary")?.Value ?? item.Element("summary")?.Value;

                var atomLink = item.Elements(Atom + "link")?.FirstOrDefault(e => e.Attribute("rel")?.Value == "alternate")
                              ?.Attribute("href")?.Value;
                // The alternate link is preferred; otherwise the first Atom link, whatever its
                // rel, supplies the href.
                rssItem.Link = atomLink ?? item.Element(Atom + "link")?.Attribute("href")?.Value;

                // Atom dates come from updated only; published is not read.
                rssItem.PublishDate = ParseDate(item.Element(Atom + "updated")?.Value ?? item.Element("updated")?.Value);
                rssItem.Category = item.Element(Atom + "category")?.Attribute("term")?.Value;
            }
            else
            {
                // RSS 2.0 et RSS 1.0
                rssItem.Title = item.Element("title")?.Value ?? item.Element(Rss10 + "title")?.Value;

                // Pour la description, préférer content:encoded s'il contient plus de contenu
                var description = item.Element("description")?.Value
                                 ?? item.Element(Rss10 + "description")?.Value
                                 ?? item.Element(DublinCore + "description")?.Value;

                // content:encoded replaces the description when the description is blank or
                // shorter. For example, a 120-character description and a 2000-character
                // content:encoded give the 2000-character text, while equal lengths keep the
                // description.
                var contentEncoded = item.Element(Content + "encoded")?.Value;

                // Utiliser content:encoded s'il existe et est plus long que la description
                if (!string.IsNullOrWhiteSpace(contentEncoded))
                {
                    if (string.IsNullOrWhiteSpace(description) ||
                        contentEncoded.Length > description.Length)
                    {
                        _logger.LogDebug("[RSS_TRANSFORM] Utilisation de content:encoded ({LongLength} caractères) au lieu de description ({ShortLength} caractères)",
                            contentEncoded.Length, description?.Length ?? 0);
                        rssItem.Description = contentEncoded;
                    }
                    else
                    {
                        rssItem.Description = description;
                    }
                }
                else
                {
                    rssItem.Description = description;
                }

                // RDF items fall back to the RSS 1.0 namespace for title, description and link.
                // Dates and categories come only from pubDate or dc:date and from category or
                // dc:subject.
                rssItem.Link = item.Element("link")?.Value ?? item.Element(Rss10 + "link")?.Value;
                rssItem.PublishDate = ParseDate(item.Element("pubDate")?.Value ??
                                              item.Element(DublinCore + "date")?.Value);
                rssItem.Category = item.Element("category")?.Value ?? item.Element(DublinCore + "subject")?.Value;
                // Auteur / créateur
                rssItem.Author = item.Element("author")?.Value ?? item.Element(DublinCore + "creator")?.Value;
            }

            return rssItem;
        }

        /// <summary>
        /// Adds images to whatever the item already holds, skipping any URL already present.
        /// Sources are processed in order. First comes media:group (first image only) or, when
        /// there is no group, every image media:content. Then come every media:thumbnail as
        /// image/jpeg and the image enclosures. Images found in the HTML content are used only when
        /// nothing at all was collected.
        /// </summary>
        private void ExtractAdditionalMedia(XElement item, RssItem rssItem)
        {
            // media:group prioritaire
            var mediaGroup = item.Element(MediaRss + "group");
            // When a group exists, media:content elements outside it are ignored.
            if (mediaGroup != null)
            {
                // Prendre seulement la première image valide
                var mediaContents = mediaGroup.Elements(MediaRss + "content");
                foreach (var content in mediaContents)
                {
                    var mediaType = content.Attribute("type")?.Value ?? "";
                    var mediaUrl = content.Attribute("url")?.Value ?? "";

                    if (IsImageMedia(mediaType, mediaUrl))
                    {
                        var mediaItem = new MediaItem
                        {
                            Url = mediaUrl,
                            Type = mediaType,
                            Size = long.TryParse(content.Attribute("fileSize")?.Value, out var size) ? size : (long?)null,
                            Width = int.TryParse(content.Attribute("width")?.Value, out var w) ? w : (int?)null,
                            Height = int.TryParse(content.Attribute("height")?.Value, out var h) ? h : (int?)null
                        };

                        if (!string.IsNullOrWhiteSpace(mediaItem.Url) &&
                            !rssItem.Media.Any(m => m.Url == mediaItem.Url))
                        {
                            // The break sits inside the add check. An image whose URL is already
                            // present therefore does not end the loop, and the next image can
                            // still be taken.
                            rssItem.Media.Add(mediaItem);
                            // Arrêter après la première image
                            break;
                        }
                    }
                }
            }
            else
            {
                // Fallback: extraire media:content seulement si pas de media:group
                var mediaContents = item.Elements(MediaRss + "content");
                foreach (var content in mediaContents)
                {
                    var mediaType = content.Attribute("type")?.Value ?? "";
                    var mediaUrl = content.Attribute("url")?.Value ?? "";

                    if (IsImageMedia(mediaType, mediaUrl))
                    {
                        var mediaItem = new MediaItem
                        {
                            Url = mediaUrl,
                            Type = mediaType,
                            Size = long.TryParse(content.Attribute("fileSize")?.Value, out var size) ? size : (long?)null,
                            Width = int.TryParse(content.Attribute("width")?.Value, out var w) ? w : (int?)null,
                            Height = int.TryParse(content.Attribute("height")?.Value, out var h) ? h : (int?)null
                        };

                        if (!string.IsNullOrWhiteSpace(mediaItem.Url) &&
                            !rssItem.Media.Any(m => m.Url == mediaItem.Url))
                        {
                            rssItem.Media.Add(mediaItem);
                        }
                    }
                }
            }

            // Extraire les media:thumbnail
            var mediaThumbnails = item.Elements(MediaRss + "thumbnail");
            foreach (var thumbnail in mediaThumbnails)
            {
                var url = thumbnail.Attribute("url")?.Value;
                // Thumbnails bypass IsImageMedia and are always typed image/jpeg; only a blank or
                // duplicate URL is skipped.
                if (!string.IsNullOrWhiteSpace(url) && !rssItem.Media.Any(m => m.Url == url))
                {
                    rssItem.Media.Add(new MediaItem
                    {
                        Url = url,
                        Type = "image/jpeg",
                        Width = int.TryParse(thumbnail.Attribute("width")?.Value, out var width) ? width : (int?)null,
                        Height = int.TryParse(thumbnail.Attribute("height")?.Value, out var height) ? height : (int?)null
                    });
                }
            }

            // Extraire les enclosures
            var enclosures = item.Elements("enclosure");
            foreach (var enclosure in enclosures)
            {
                var url = enclosure.Attribute("url")?.Value ?? "";
                var type = enclosure.Attribute("type")?.Value ?? "";

                // Audio enclosures are only logged here. IsImageMedia rejects the audio/ type
                // below, so they are never added.
                if (type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("[RSS_TRANSFORM] Enclosure audio ignorée: {Type} - {Url}...", type, url.Substring(0, Math.Min(50, url.Length)));
                }

                // An enclosure with no type and no recognised extension still passes IsImageMedia,
                // so a bare URL ending in /download is stored as an image.
                if (IsImageMedia(type, url))
                {
                    if (!string.IsNullOrWhiteSpace(url) && !rssItem.Media.Any(m => m.Url == url))
                    {
                        rssItem.Media.Add(new MediaItem
                        {
                            Url = url,
                            Type = type,
                            Size = long.TryParse(enclosure.Attribute("length")?.Value, out var length) ? length : (long?)null
                        });
                    }
                }
            }

            // Si aucun média trouvé, essayer d'extraire des images du contenu HTML
            if (!rssItem.Media.Any())
            {
                ExtractImagesFromContent(item, rssItem);
            }
        }

        private bool IsAudioVideoMedia(string mimeType, string url)
        {
            // Vérifier par type MIME
            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("mp3", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("mp4", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Vérifier par extension d'URL
            if (!string.IsNullOrWhiteSpace(url))
            {
                var lowerUrl = url.ToLowerInvariant();
                var audioVideoExtensions = new[] { ".mp3", ".mp4", ".m4a", ".wav", ".avi", ".mov", ".wmv", ".flv", ".webm", ".ogg", ".mpeg", ".mpg" };
                if (audioVideoExtensions.Any(ext => lowerUrl.Contains(ext)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides in this order. An image/ type accepts, while an audio/ or video/ type, or one
        /// mentioning mp3 or mp4, rejects. Next the URL is searched for an image extension, which
        /// accepts, or an audio or video extension, which rejects. Failing both, only an empty type
        /// accepts. Extensions are matched anywhere in the lowercased URL, so a query holding
        /// f=a.png counts as an image. For example, type application/octet-stream with a URL ending
        /// /clip gives false, while the same URL with no type gives true.
        /// </summary>
        private bool IsImageMedia(string mimeType, string url)
        {
            // Exclure explicitement l'audio et la vidéo
            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                // Accepter les types image/
                if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Exclure explicitement audio et vidéo
                if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("mp3", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("mp4", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Vérifier par extension d'URL
            if (!string.IsNullOrWhiteSpace(url))
            {
                var lowerUrl = url.ToLowerInvariant();

                // Extensions d'images autorisées
                var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".svg", ".bmp", ".ico" };
                if (imageExtensions.Any(ext => lowerUrl.Contains(ext)))
                    return true;

                // Rejeter explicitement les extensions audio/vidéo
                var excludedExtensions = new[] { ".mp3", ".mp4", ".m4a", ".wav", ".avi", ".mov", ".wmv", ".flv", ".webm" };
                if (excludedExtensions.Any(ext => lowerUrl.Contains(ext)))
                    return false;
            }

            // Accepter si aucun MIME type n'est spécifié (peut être une image sans type)
            return string.IsNullOrWhiteSpace(mimeType);
        }

        /// <summary>
        /// content:encoded is searched first, and the description only if that found nothing. In
        /// the mapped path the description may already be plain text, so only image URLs written in
        /// its visible text can still match.
        /// </summary>
        private void ExtractImagesFromContent(XElement item, RssItem rssItem)
        {
            // Essayer de récupérer des images depuis content:encoded si disponible
            var contentEncoded = item.Element(Content + "encoded")?.Value;
            if (!string.IsNullOrWhiteSpace(contentEncoded))
            {
                ExtractImagesFromHtml(contentEncoded, rssItem);
            }

            // Sinon essayer de récupérer depuis description HTML
            if (!rssItem.Media.Any() && !string.IsNullOrWhiteSpace(rssItem.Description))
            {
                ExtractImagesFromHtml(rssItem.Description, rssItem);
            }
        }

        /// <summary>
        /// Collects img src values, entity-decoded, and accepts any that IsImageMedia passes with
        /// an empty type; that rejects only URLs with an audio or video extension and no image
        /// extension. Collection stops once the item holds three media entries. When no img tag
        /// yields anything, the first bare http or https URL with a jpg, jpeg, png, gif or webp
        /// extension is taken instead.
        /// </summary>
        private void ExtractImagesFromHtml(string html, RssItem rssItem)
        {
            if (string.IsNullOrWhiteSpace(html))
                return;

            // Regex pour extraire les src des images
            var imgPattern = @"<img[^>]+src\s*=\s*[""']([^""']+)[""'][^>]*>";
            var matches = Regex.Matches(html, imgPattern, RegexOptions.IgnoreCase);

            foreach (Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    var url = match.Groups[1].Value;
                    url = WebUtility.HtmlDecode(url);

                    if (!string.IsNullOrWhiteSpace(url) && IsImageMedia("", url) && !rssItem.Media.Any(m => m.Url == url))
                    {
                        rssItem.Media.Add(new MediaItem
                        {
                            Url = url,
                            Type = "image/jpeg" // Type par défaut
                        });

                        // Limiter à 3 images max
                        if (rssItem.Media.Count >= 3)
                            break;
                    }
                }
            }

            // Recherche supplémentaire d'URLs d'images directes si pas trouvé via img tags
            if (!rssItem.Media.Any())
            {
                // Each match ends at the extension, so for an address ending /a.png?w=200 the
                // stored URL stops at .png and loses the query.
                var urlPattern = @"https?://[^\s<>""']+\.(?:jpg|jpeg|png|gif|webp)";
                var urlMatches = Regex.Matches(html, urlPattern, RegexOptions.IgnoreCase);

                foreach (Match match in urlMatches)
                {
                    var url = match.Value;

                    if (!rssItem.Media.Any(m => m.Url == url))
                    {
                        rssItem.Media.Add(new MediaItem
                        {
                            Url = url,
                            Type = "image/jpeg"
                        });

                        // Count >= 1 is true right after the first add, so this fallback stores
                        // exactly one URL.
                        if (rssItem.Media.Count >= 1) // Une seule image en fallback
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the output by string concatenation and writes every element for every item, even
        /// when empty, so all items share the same layout. Text fields go through XmlEncode. The
        /// date uses the invariant culture and holds only letters, digits, spaces, commas and
        /// colons, so it is written without escaping.
        /// </summary>
        private async Task<string> GenerateTVToolsXmlAsync(List<RssItem> items, TransformOptions options)
        {
            return await Task.Run(() =>
            {
                _logger.LogInformation("[RSS_TRANSFORM] Génération XML TVToolsDatas pour {Count} items", items.Count);

                // Générer directement le XML de manière simple et prévisible
                var xmlBuilder = new StringBuilder();
                xmlBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                xmlBuilder.AppendLine("<TVToolsDatas>");
                xmlBuilder.AppendLine("  <Items>");

                var itemsToProcess = items;

                foreach (var item in itemsToProcess)
                {
                    xmlBuilder.AppendLine("    <Item>");
                    xmlBuilder.AppendLine($"      <Title>{XmlEncode(item.Title)}</Title>");
                    xmlBuilder.AppendLine($"      <Description>{XmlEncode(item.Description)}</Description>");
                    xmlBuilder.AppendLine($"      <Category>{XmlEncode(item.Category)}</Category>");
                    xmlBuilder.AppendLine($"      <Link>{XmlEncode(item.Link)}</Link>");

                    // Chercher juste UNE image
                    string imageUrl = "";
                    string imageType = "";
                    
                    if (item.Media.Any())
                    {
                        // PRIORITÉ 1: Image avec type MIME explicite (image/*)
                        var explicitImage = item.Media.FirstOrDefault(m => m.Type?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true);
                        
                        if (explicitImage == null)
                        {
                            // PRIORITÉ 2: Image sans type MIME détectée par extension
                            explicitImage = item.Media.FirstOrDefault(m => 
                                string.IsNullOrEmpty(m.Type) && IsImageUrl(m.Url));
                        }
                        
                        if (explicitImage != null)
                        {
                            imageUrl = explicitImage.Url ?? "";
                            imageType = explicitImage.Type ?? "";
                        }
                        else
                        {
                            // Log pour debugger - média non-image ignoré
                            var firstMedia = item.Media.FirstOrDefault();
                            if (firstMedia != null)
                            {
                                _logger.LogDebug("[RSS_TRANSFORM] Média non-image ignoré - Type: {Type}, URL: {Url}...", 
                                    firstMedia.Type, firstMedia.Url?.Substring(0, Math.Min(50, firstMedia.Url?.Length ?? 0)));
                            }
                        }
                    }

                    // Ajouter une seule Enclosure avec l'image correcte ou vide
                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        if (!string.IsNullOrEmpty(imageType))
                        {
                            xmlBuilder.AppendLine($"      <Enclosure type=\"{XmlEncode(imageType)}\">{XmlEncode(imageUrl)}</Enclosure>");
                        }
                        else
                        {
                            xmlBuilder.AppendLine($"      <Enclosure>{XmlEncode(imageUrl)}</Enclosure>");
                        }
                    }
                    else
                    {
                        // Pas d'image valide trouvée
                        xmlBuilder.AppendLine("      <Enclosure></Enclosure>");
                    }

                    // Format de date RSS
                    var pubDate = "";
                    if (item.PublishDate.HasValue)
                    {
                        // The stored value is printed as is, with a literal GMT suffix, and no
                        // time-zone conversion happens here. The form is short day name, two-digit
                        // day, short month name, four-digit year and 24-hour time. A missing date
                        // leaves PubDate empty.
                        pubDate = item.PublishDate.Value.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
                    }

                    xmlBuilder.AppendLine($"      <PubDate>{pubDate}</PubDate>");
                    xmlBuilder.AppendLine($"      <Rights>{XmlEncode(item.Rights)}</Rights>");
                    xmlBuilder.AppendLine("    </Item>");
                }

                xmlBuilder.AppendLine("  </Items>");
                xmlBuilder.AppendLine("</TVToolsDatas>");

                var xmlContent = xmlBuilder.ToString();
                _logger.LogInformation("[RSS_TRANSFORM] XML généré: {Length} caractères", xmlContent.Length);
                _logger.LogDebug("[RSS_TRANSFORM] Aperçu XML: {Preview}...", xmlContent.Substring(0, Math.Min(500, xmlContent.Length)));

                return xmlContent;
            });
        }

        /// <summary>
        /// Serialises an anonymous projection of each item. Media carry only Url, Type and Size, so
        /// width, height and the channel-image flag are absent. UnsafeRelaxedJsonEscaping leaves
        /// accented letters and characters such as &lt; and &amp; unescaped. The projection is lazy
        /// and runs inside Serialize, so errors raised by it are caught too and yield "[]".
        /// </summary>
        private async Task<string> GenerateJsonAsync(List<RssItem> items)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var jsonItems = items.Select(item => new
                    {
                        Title = item.Title,
                        Description = item.Description,
                        Link = item.Link,
                        PublishDate = item.PublishDate?.ToString("yyyy-MM-dd HH:mm:ss"),
                        Category = item.Category,
                        Author = item.Author,
                        Rights = item.Rights,
                        Media = item.Media.Select(m => new
                        {
                            Url = m.Url,
                            Type = m.Type,
                            Size = m.Size
                        })
                    });

                    return JsonSerializer.Serialize(jsonItems, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RSS_TRANSFORM] Erreur génération JSON");
                    return "[]";
                }
            });
        }

        /// <summary>
        /// Flattens media in item order and keeps the first entry per URL via MediaItemComparer.
        /// Duplicates across items, such as a shared channel image, therefore appear once, with the
        /// properties of their first occurrence.
        /// </summary>
        private List<MediaItem> ExtractMediaItems(List<RssItem> items)
        {
            var mediaItems = new List<MediaItem>();

            foreach (var item in items)
            {
                mediaItems.AddRange(item.Media);
            }

            // Supprimer les doublons
            return mediaItems.Distinct(new MediaItemComparer()).ToList();
        }

        /// <summary>
        /// Reports the first encoding value in single or double quotes found anywhere in the text,
        /// matched case-insensitively, and defaults to UTF-8. The value is only recorded in
        /// Metadata. The source is already a .NET string, so the value has no effect on parsing.
        /// </summary>
        private string DetectEncoding(string xml)
        {
            try
            {
                var match = Regex.Match(xml, @"encoding\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[1].Value : "UTF-8";
            }
            catch
            {
                return "UTF-8";
            }
        }

        private static readonly string[] DateFormats = new[]
        {
            "ddd, dd MMM yyyy HH:mm:ss zzz",
            "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd'T'HH:mm:ss.fffK",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd",
            "dd/MM/yyyy HH:mm:ss",
            "dd/MM/yyyy"
        };

        /// <summary>
        /// Delegates to RssDateParser and logs a warning only when non-blank text yields null.
        /// </summary>
        private DateTime? ParseDate(string dateStr)
        {
            var result = RssDateParser.ParseDate(dateStr);

            if (result == null && !string.IsNullOrWhiteSpace(dateStr))
            {
                _logger.LogWarning("[RSS_TRANSFORM] Impossible de parser la date: '{DateStr}'", dateStr);
            }

            return result;
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and the double quote for use inside the generated XML, while
        /// keeping already-escaped entities and two formatting markers intact. Null or empty input
        /// gives an empty string. For example, "Salt &amp; pepper &lt;b&gt;" becomes "Salt
        /// &amp;amp; pepper &amp;lt;b&amp;gt;", and "A &amp;amp; B" stays "A &amp;amp; B" instead
        /// of becoming "&amp;amp;amp;". The apostrophe is left as is, which element content and the
        /// double-quoted type attribute both allow.
        /// </summary>
        private string XmlEncode(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // 1. Protéger les séquences spécifiques qui doivent rester intactes
            text = text.Replace("<TVTPar />", "{{TVTPAR_PLACEHOLDER}}")
                       .Replace("<TVTPar/>", "{{TVTPAR_PLACEHOLDER}}")
                       .Replace("\\par ", "{{RTFPAR_PLACEHOLDER}}");
            
            // 2. Marquer les entités existantes pour éviter de les double-échapper
            var existingEntities = new Dictionary<string, string>
            {
                {"&amp;", "{{AMP_ENTITY}}"},
                {"&lt;", "{{LT_ENTITY}}"},
                {"&gt;", "{{GT_ENTITY}}"},
                {"&quot;", "{{QUOT_ENTITY}}"},
                {"&apos;", "{{APOS_ENTITY}}"}
            };
            
            // 3. Remplacer les entités existantes par des placeholders
            foreach (var entity in existingEntities)
            {
                // Replacement runs in dictionary order; "&amp;" goes first, so "&amp;lt;" becomes
                // "{{AMP_ENTITY}}lt;" and is restored unchanged rather than read as "&lt;".
                text = text.Replace(entity.Key, entity.Value);
            }
            
            // 4. Échapper les caractères XML de base
            text = text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;");
                       
            // 5. Restaurer les entités existantes (sans double échappement)
            foreach (var entity in existingEntities)
            {
                // Restoring runs after escaping. The placeholders contain none of the escaped
                // characters, so they pass through unchanged and turn back into the original
                // entities.
                text = text.Replace(entity.Value, entity.Key);
            }
            
            // 6. Restaurer les séquences spécifiques originales
            text = text.Replace("{{TVTPAR_PLACEHOLDER}}", "<TVTPar />")
                       .Replace("{{RTFPAR_PLACEHOLDER}}", "\\par ");

            // A TVTPar marker in the input comes back as raw, unescaped markup, so it becomes a
            // real child element inside the generated field. Both spellings, with and without the
            // space, end up as <TVTPar />.
            return text;
        }

        /// <summary>
        /// Applies three text-level repairs so that XDocument.Parse accepts some malformed feeds:
        /// an atom:link carrying ref="self" gets rel="self", a declaration missing its leading &lt;
        /// gets one, and a title that wraps a single anchor keeps only the anchor text. For
        /// example, &lt;title&gt;&lt;a href="x"&gt;News&lt;/a&gt;&lt;/title&gt; becomes
        /// &lt;title&gt;News&lt;/title&gt;, while an anchor with nested markup is left alone.
        /// TransformAsync and DetectFeedTypeAsync both call this, so detection and extraction see
        /// the same text; blank input is returned unchanged.
        /// </summary>
        private string CleanXmlContent(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                return xmlContent;

            // Corriger atom:link avec ref au lieu de rel
            xmlContent = System.Text.RegularExpressions.Regex.Replace(
                xmlContent,
                @"<atom:link([^>]*)\sref=""self""",
                @"<atom:link$1 rel=""self""");

            // Restaurer le '<' manquant devant la déclaration XML
            if (xmlContent.StartsWith("?xml version="))
            {
                // Fires only when the text starts exactly with ?xml version=; leading whitespace
                // or a byte-order mark prevents it.
                xmlContent = "<" + xmlContent;
            }

            // Supprimer les liens non échappés dans les titres : <title><a...
            xmlContent = System.Text.RegularExpressions.Regex.Replace(
                xmlContent,
                @"<title>\s*<a[^>]*>([^<]*)</a>\s*</title>",
                @"<title>$1</title>");

            return xmlContent;
        }

        /// <summary>
        /// Requires an absolute URI; a relative or malformed one makes the Uri constructor throw
        /// and the method returns false. Only the ending of the path is checked, so an address
        /// ending /a.png?w=200 is an image while one ending /image?id=3 is not. Unlike
        /// IsImageMedia, tiff and tif also count here.
        /// </summary>
        private bool IsImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".svg", ".tiff", ".tif", ".ico" };

            try
            {
                var uri = new Uri(url);
                var path = uri.AbsolutePath.ToLowerInvariant();

                foreach (var ext in imageExtensions)
                {
                    if (path.EndsWith(ext))
                        return true;
                }

                // Rejeter les extensions audio/vidéo
                var excludedExtensions = new[] { ".mp3", ".mp4", ".m4a", ".wav", ".avi", ".mov", ".wmv", ".flv", ".webm", ".ogg", ".m4v" };
                foreach (var ext in excludedExtensions)
                {
                    if (path.EndsWith(ext) || url.ToLowerInvariant().Contains(ext))
                        return false;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Two media are equal when their Url strings match exactly with ordinal, case-sensitive
        /// comparison, so URLs differing only in letter case stay distinct. Two null Urls, or two
        /// null items, are equal and hash to 0.
        /// </summary>
        private class MediaItemComparer : IEqualityComparer<MediaItem>
        {
            public bool Equals(MediaItem x, MediaItem y)
            {
                return x?.Url == y?.Url;
            }

            public int GetHashCode(MediaItem obj)
            {
                return obj?.Url?.GetHashCode() ?? 0;
            }
        }
    }
}
