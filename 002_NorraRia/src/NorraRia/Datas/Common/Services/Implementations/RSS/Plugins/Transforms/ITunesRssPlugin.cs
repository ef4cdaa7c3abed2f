/*
 * Detects podcast feeds that declare an iTunes namespace and copies their iTunes-specific metadata
 * into standard RSS elements or into custom "tvtools-metadata" elements. CanTransform only scans
 * the root's namespace declarations. TransformAsync works on a copy of the document, resolves the
 * namespace through GetITunesNamespace, then runs ProcessChannelMetadata on the channel and
 * ProcessItemMetadata on each item, passing one shared counter by ref. An item counts as
 * transformed when at least one element was added or filled, and ParseDuration turns duration text
 * into seconds. Cancellation is checked before the work and before each item and is rethrown,
 * while any other exception becomes a failure result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Transforms
{
    /// <summary>
    /// Plugin de transformation RSS pour les flux iTunes/Apple Podcast
    /// 
    /// Ce plugin transforme les éléments iTunes-spécifiques des flux RSS de podcasts
    /// en éléments RSS standards.
    /// 
    /// Fonctionnalités:
    /// - Extraction des métadonnées spécifiques à iTunes (author, summary, duration, etc.)
    /// - Ajout des éléments RSS2 standards manquants si nécessaire
    /// - Support des épisodes, saisons et métadonnées enrichies
    /// </summary>
    public class ITunesRssPlugin : IRssTransformPlugin
    {
        /// <summary>
        /// GetITunesNamespace needs one of these two URIs exactly, tried in this order, whereas
        /// CanTransform only matches URI fragments.
        /// </summary>
        private const string ITUNES_NAMESPACE = "http://www.itunes.com/dtds/podcast-1.0.dtd";
        private const string ITUNES_NAMESPACE_ALT = "http://www.apple.com/itunes/dtds/podcast-1.0.dtd";
        
        public string PluginId => "itunes-rss-transform";
        public string Name => "iTunes Podcast RSS Transformer";
        public string Description => "Transforme les flux RSS de podcasts iTunes/Apple avec extraction des métadonnées iTunes (durée, auteur, catégories)";
        public string Version => "1.0.0";
        public int Priority => 100;
        public bool IsEnabled => true;

        /// <summary>
        /// Détecte si le flux RSS est un podcast iTunes
        /// </summary>
        public bool CanTransform(XDocument document, string sourceUrl)
        {
            // A null document or a document without a root element is never transformable.
            if (document?.Root == null)
                return false;

            try
            {
                // Vérifier la présence des namespaces iTunes
                var namespaceDecls = document.Root.Attributes()
                    .Where(a => a.IsNamespaceDeclaration)
                    .Select(a => a.Value)
                    .ToList();

                // This is a substring match, so CanTransform can return true for a URI that
                // GetITunesNamespace does not resolve; TransformAsync then returns a failure
                // unless the root also binds the "itunes" prefix.
                var hasItunesNamespace = namespaceDecls.Any(ns => 
                    ns.Contains("itunes.com") || ns.Contains("apple.com/itunes"));

                return hasItunesNamespace;
            }
            catch
            {
                // Any exception during the scan is treated as "not an iTunes feed" rather than
                // propagated.
                return false;
            }
        }

        /// <summary>
        /// Transforme le flux RSS iTunes en RSS standard enrichi
        /// </summary>
        public async Task<RssTransformResult> TransformAsync(XDocument document, RssTransformContext context)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                // The XDocument copy constructor makes a deep copy, so every edit below lands on
                // the copy and the caller's document stays unchanged.
                var result = new XDocument(document);
                var itunesNs = GetITunesNamespace(result);
                
                // If no namespace is resolved, the method returns a failure result without
                // changing anything.
                if (itunesNs == null)
                {
                    return RssTransformResult.CreateFailure("Namespace iTunes non trouvé");
                }

                var transformedItems = 0;
                var metadataExtracted = 0;

                // Traitement du channel principal
                var channel = result.Root?.Element("channel");
                // Only an un-namespaced channel that is a direct child of the root is processed;
                // if there is none, the items are still processed.
                if (channel != null)
                {
                    ProcessChannelMetadata(channel, itunesNs, ref metadataExtracted);
                }

                // Traitement des items
                var items = result.Descendants("item").ToList();
                
                foreach (var item in items)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    
                    // Items to which nothing was added are processed but do not count as
                    // transformed.
                    if (ProcessItemMetadata(item, itunesNs, ref metadataExtracted))
                    {
                        transformedItems++;
                    }
                }

                var transformResult = RssTransformResult.CreateSuccess(result);
                transformResult.TransformDurationMs = stopwatch.ElapsedMilliseconds;
                transformResult.Metadata["itemsTransformed"] = transformedItems;
                transformResult.Metadata["metadataExtracted"] = metadataExtracted;
                transformResult.Metadata["totalItems"] = items.Count;

                if (transformedItems > 0)
                {
                    // The summary line goes into Warnings even though the result is a success.
                    transformResult.Warnings.Add($"Transformé {transformedItems} items avec métadonnées iTunes");
                }

                context.Logger?.LogInformation("iTunes RSS transformé: {Items} items, {Metadata} métadonnées extraites en {Duration}ms",
                    transformedItems, metadataExtracted, stopwatch.ElapsedMilliseconds);

                return transformResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a failure result.
                throw;
            }
            catch (Exception ex)
            {
                context.Logger?.LogError(ex, "Erreur lors de la transformation iTunes RSS");
                // The partly modified copy is dropped, and only the exception message is kept in
                // the failure result.
                return RssTransformResult.CreateFailure($"Erreur de transformation: {ex.Message}");
            }
        }

        /// <summary>
        /// Récupère le namespace iTunes du document
        /// </summary>
        private XNamespace GetITunesNamespace(XDocument document)
        {
            var root = document.Root;
            if (root == null) return null;

            // Essayer les deux namespaces iTunes possibles
            var itunesNs = root.GetPrefixOfNamespace(ITUNES_NAMESPACE) ?? 
                          root.GetPrefixOfNamespace(ITUNES_NAMESPACE_ALT);

            if (!string.IsNullOrEmpty(itunesNs))
            {
                // The namespace is rebuilt from the prefix that was found, so it carries the same
                // URI.
                return root.GetNamespaceOfPrefix(itunesNs);
            }

            // Fallback: chercher dans les namespaces déclarés
            if (root.GetNamespaceOfPrefix("itunes") != null)
            {
                return root.GetNamespaceOfPrefix("itunes");
            }

            return null;
        }

        /// <summary>
        /// Traite les métadonnées du channel (flux principal)
        /// </summary>
        private void ProcessChannelMetadata(XElement channel, XNamespace itunesNs, ref int metadataCount)
        {
            // Auteur principal
            var author = channel.Element(itunesNs + "author")?.Value;
            // A blank managingEditor counts as missing, but the new element is appended next to it
            // rather than replacing it.
            if (!string.IsNullOrWhiteSpace(author))
            {
                var managingEditor = channel.Element("managingEditor")?.Value;
                if (string.IsNullOrWhiteSpace(managingEditor))
                {
                    channel.Add(new XElement("managingEditor", author));
                    metadataCount++;
                }
            }

            // Catégories iTunes
            var itunesCategories = channel.Elements(itunesNs + "category")
                .Select(c => c.Attribute("text")?.Value)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList();

            if (itunesCategories.Any())
            {
                foreach (var category in itunesCategories)
                {
                    // The comparison is exact and sees categories added on earlier passes, so the
                    // list "Tech", "Tech" adds only one category.
                    if (!channel.Elements("category").Any(c => c.Value == category))
                    {
                        channel.Add(new XElement("category", category));
                        metadataCount++;
                    }
                }
            }

            // Image du podcast
            var image = channel.Element(itunesNs + "image")?.Attribute("href")?.Value;
            // The podcast image is appended on every run without checking for an earlier
            // tvtools-metadata image.
            if (!string.IsNullOrWhiteSpace(image))
            {
                // Ajouter l'image comme métadonnée
                channel.Add(new XElement("tvtools-metadata", 
                    new XAttribute("type", "podcast-image"),
                    image));
                metadataCount++;
            }
        }

        /// <summary>
        /// Traite les métadonnées d'un item (épisode)
        /// </summary>
        private bool ProcessItemMetadata(XElement item, XNamespace itunesNs, ref int metadataCount)
        {
            // Any one of the six blocks below sets this, and it decides whether the item counts as
            // transformed.
            bool hasChanges = false;

            // Résumé/description iTunes
            var itunesSummary = item.Element(itunesNs + "summary")?.Value;
            
            if (!string.IsNullOrWhiteSpace(itunesSummary))
            {
                var existingDescription = item.Element("description")?.Value;
                // The summary is used only when description is missing or blank. It is wrapped in
                // CDATA so that HTML markup stays text.
                if (string.IsNullOrWhiteSpace(existingDescription))
                {
                    // Fills a blank existing description, or adds one when none exists.
                    var descriptionElement = item.Element("description");
                    if (descriptionElement != null)
                        descriptionElement.ReplaceNodes(new XCData(itunesSummary));
                    else
                        item.Add(new XElement("description", new XCData(itunesSummary)));
                    metadataCount++;
                    hasChanges = true;
                }
            }

            // Sous-titre iTunes
            var itunesSubtitle = item.Element(itunesNs + "subtitle")?.Value;
            // The subtitle is always appended, with no check for an existing tvtools-metadata
            // subtitle.
            if (!string.IsNullOrWhiteSpace(itunesSubtitle))
            {
                item.Add(new XElement("tvtools-metadata",
                    new XAttribute("type", "subtitle"),
                    itunesSubtitle));
                metadataCount++;
                hasChanges = true;
            }

            // Durée de l'épisode (format HH:MM:SS ou secondes)
            var duration = item.Element(itunesNs + "duration")?.Value;
            if (!string.IsNullOrWhiteSpace(duration))
            {
                var parsedDuration = ParseDuration(duration);
                // Only positive results are kept: "1:02:03" gives 3723 in the seconds attribute,
                // with the original text as content, while "0" or unparseable text adds nothing.
                if (parsedDuration > 0)
                {
                    item.Add(new XElement("tvtools-metadata",
                        new XAttribute("type", "duration"),
                        new XAttribute("seconds", parsedDuration),
                        duration));
                    metadataCount++;
                    hasChanges = true;
                }
            }

            // Auteur de l'épisode
            var author = item.Element(itunesNs + "author")?.Value;
            if (!string.IsNullOrWhiteSpace(author))
            {
                var existingAuthor = item.Element("author")?.Value;
                if (string.IsNullOrWhiteSpace(existingAuthor))
                {
                    item.Add(new XElement("author", author));
                    metadataCount++;
                    hasChanges = true;
                }
            }

            // Épisodes et saisons
            var episode = item.Element(itunesNs + "episode")?.Value;
            var season = item.Element(itunesNs + "season")?.Value;
            
            // One episode-info element is added when either value is present, and it carries only
            // the attributes that are non-blank.
            if (!string.IsNullOrWhiteSpace(episode) || !string.IsNullOrWhiteSpace(season))
            {
                var episodeInfo = new XElement("tvtools-metadata", 
                    new XAttribute("type", "episode-info"));
                
                if (!string.IsNullOrWhiteSpace(episode))
                {
                    episodeInfo.Add(new XAttribute("episode", episode));
                }
                if (!string.IsNullOrWhiteSpace(season))
                {
                    episodeInfo.Add(new XAttribute("season", season));
                }
                
                item.Add(episodeInfo);
                metadataCount++;
                hasChanges = true;
            }

            // Image de l'épisode
            var itunesImage = item.Element(itunesNs + "image")?.Attribute("href")?.Value;
            if (!string.IsNullOrWhiteSpace(itunesImage))
            {
                // Ajouter comme enclosure si ce n'est pas déjà fait
                bool hasImageEnclosure = item.Elements("enclosure")
                    .Any(e => e.Attribute("type")?.Value?.StartsWith("image/") == true);
                
                if (!hasImageEnclosure)
                {
                    item.Add(new XElement("enclosure",
                        new XAttribute("url", itunesImage),
                        new XAttribute("type", "image/jpeg")));
                    metadataCount++;
                    hasChanges = true;
                }
            }

            return hasChanges;
        }

        /// <summary>
        /// Parse une durée au format iTunes (HH:MM:SS ou secondes)
        /// </summary>
        private int ParseDuration(string duration)
        {
            // Blank input returns 0, which the caller treats as "no duration".
            if (string.IsNullOrWhiteSpace(duration))
                return 0;

            try
            {
                // Format direct en secondes
                if (int.TryParse(duration, out int seconds))
                    return seconds;

                // Format HH:MM:SS
                var parts = duration.Split(':');
                // For example, "01:02:03" gives 1*3600 + 2*60 + 3 = 3723.
                if (parts.Length == 3)
                {
                    int hours = int.Parse(parts[0]);
                    int minutes = int.Parse(parts[1]);
                    int secs = int.Parse(parts[2]);
                    return hours * 3600 + minutes * 60 + secs;
                }
                else if (parts.Length == 2)
                {
                    // For example, "12:30" gives 12*60 + 30 = 750.
                    int minutes = int.Parse(parts[0]);
                    int secs = int.Parse(parts[1]);
                    return minutes * 60 + secs;
                }
            }
            catch
            {
                // Ignorer les erreurs de parsing
            }

            // This is reached for any other number of colon parts, such as "1:2:3:4", or when
            // int.Parse throws on a non-numeric part.
            return 0;
        }
    }
}
