using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Container;

namespace NorraRia.Datas.Common.Services.Implementations.RSS;

/// <summary>
/// Service de gestion du mapping RSS avec support des namespaces multiples, Atom XML et RDF.
/// </summary>
public class RssMappingService : IRssMappingService
{
    // Namespaces standards
    private static readonly XNamespace DublinCore = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace MediaRss = "http://search.yahoo.com/mrss/";
    private static readonly XNamespace Content = "http://purl.org/rss/1.0/modules/content/";
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    private readonly string _cacheBasePath;
    private readonly ILogger<RssMappingService> _logger;

    /// <summary>
    /// Initialisation du service avec configuration.
    /// </summary>
    public RssMappingService(
        ITVToolsConfiguration config,
        ILogger<RssMappingService> logger)
    {
        // Utilisation MediasDir/misc/cache/rss pour centraliser tous les fichiers RSS
        _cacheBasePath = Path.Combine(config.MediasDir, "misc", "cache", "rss");
        _logger = logger;
    }

    /// <summary>
    /// Charge le mapping personnalisé pour un RecordSet depuis le fichier JSON.
    /// </summary>
    public async Task<RssMappingModel?> LoadMappingAsync(int recordSetId)
    {
        var mappingPath = Path.Combine(_cacheBasePath, recordSetId.ToString(), "metadata.json");

        if (!File.Exists(mappingPath))
        {
            _logger.LogDebug($"Pas de metadata.json pour RecordSet {recordSetId}");
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(mappingPath);
            using var doc = JsonDocument.Parse(json);

            // A file that exists but has no "mapping" object returns null, the same as a missing
            // file. Parse errors are logged and also return null.
            if (doc.RootElement.TryGetProperty("mapping", out var mappingElement))
            {
                var mapping = new RssMappingModel();

                // Lecture de chaque propriété du mapping
                if (mappingElement.TryGetProperty("Title", out var title))
                    mapping.Title = title.GetString();

                if (mappingElement.TryGetProperty("Description", out var description))
                    mapping.Description = description.GetString();

                if (mappingElement.TryGetProperty("Link", out var link))
                    mapping.Link = link.GetString();

                if (mappingElement.TryGetProperty("PubDate", out var pubDate))
                    mapping.PubDate = pubDate.GetString();

                if (mappingElement.TryGetProperty("Category", out var category))
                    mapping.Category = category.GetString();

                if (mappingElement.TryGetProperty("Rights", out var rights))
                    mapping.Rights = rights.GetString();

                if (mappingElement.TryGetProperty("Enclosure", out var enclosure))
                    mapping.Enclosure = enclosure.GetString();

                if (mappingElement.TryGetProperty("FeedType", out var feedType))
                    mapping.FeedType = feedType.GetString();

                _logger.LogInformation($"[RSS_MAPPING] Mapping chargé pour RecordSet {recordSetId}: " +
                    $"FeedType='{mapping.FeedType}', Title='{mapping.Title}', Description='{mapping.Description}', Link='{mapping.Link}', " +
                    $"PubDate='{mapping.PubDate}', Category='{mapping.Category}', Rights='{mapping.Rights}', " +
                    $"Enclosure='{mapping.Enclosure}'");

                return mapping;
            }

            _logger.LogWarning($"[RSS_MAPPING] Pas de section 'mapping' dans metadata.json pour RecordSet {recordSetId}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"[RSS_MAPPING] Erreur chargement mapping RecordSet {recordSetId}");
        }

        return null;
    }

    /// <summary>
    /// Sauvegarde le mapping pour un RecordSet dans metadata.json (cache local par RecordSet).
    /// </summary>
    public async Task SaveMappingAsync(int recordSetId, RssMappingModel mapping)
    {
        if (mapping == null)
        {
            _logger.LogWarning($"[RSS_MAPPING] Tentative de sauvegarde d'un mapping null pour RecordSet {recordSetId}");
            return;
        }

        var cacheDir = Path.Combine(_cacheBasePath, recordSetId.ToString());
        Directory.CreateDirectory(cacheDir);

        var metadataPath = Path.Combine(cacheDir, "metadata.json");

        try
        {
            // Lecture du metadata.json existant ou création d'un nouveau
            var metadata = new Dictionary<string, object>();

            if (File.Exists(metadataPath))
            {
                var existingJson = await File.ReadAllTextAsync(metadataPath);
                using var existingDoc = JsonDocument.Parse(existingJson);

                // Préserver les propriétés existantes
                foreach (var prop in existingDoc.RootElement.EnumerateObject())
                {
                    // Every top-level key except "mapping" is copied back, so other data stored in
                    // metadata.json survives a save. The old "mapping" is dropped and rebuilt
                    // below.
                    if (prop.Name != "mapping")
                    {
                        // Values pass through DeserializeJsonValue, so they are re-serialized as
                        // plain CLR values rather than as JsonElement, which would be invalid once
                        // existingDoc is disposed.
                        metadata[prop.Name] = DeserializeJsonValue(prop.Value);
                    }
                }
            }

            // Ajouter/mettre à jour le mapping
            var mappingSection = new Dictionary<string, string>
            {
                ["Title"] = mapping.Title ?? "",
                ["Description"] = mapping.Description ?? "",
                ["Link"] = mapping.Link ?? "",
                ["PubDate"] = mapping.PubDate ?? "",
                ["Category"] = mapping.Category ?? "",
                ["Rights"] = mapping.Rights ?? "",
                ["Enclosure"] = mapping.Enclosure ?? "",
                ["FeedType"] = mapping.FeedType ?? "rss"
            };

            metadata["mapping"] = mappingSection;

            // Extraction et ajout des champs disponibles du flux source
            var sourceXmlPath = Path.Combine(cacheDir, "source.xml");
            if (File.Exists(sourceXmlPath))
            {
                try
                {
                    var availableFields = await ExtractAvailableFieldsFromSourceXmlAsync(sourceXmlPath, mapping.FeedType ?? "rss");
                    // "availableFields" is written only when extraction yields at least one field.
                    // Otherwise the value read back from the existing file is kept, since it was
                    // not filtered out above.
                    if (availableFields.Any())
                    {
                        metadata["availableFields"] = availableFields;
                        _logger.LogInformation($"[RSS_MAPPING] {availableFields.Count} champs disponibles extraits et sauvegardés");
                    }
                }
                catch (Exception ex)
                {
                    // A failure while extracting fields is logged but does not stop the mapping
                    // from being saved.
                    _logger.LogWarning(ex, "[RSS_MAPPING] Erreur lors de l'extraction des champs disponibles");
                }
            }

            // Sauvegarde
            var options = new JsonSerializerOptions { WriteIndented = true };
            var updatedJson = JsonSerializer.Serialize(metadata, options);
            await File.WriteAllTextAsync(metadataPath, updatedJson);

            _logger.LogInformation($"[RSS_MAPPING] Mapping sauvegardé pour RecordSet {recordSetId} dans metadata.json");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"[RSS_MAPPING] Erreur sauvegarde mapping RecordSet {recordSetId}");
            // Unlike the load path, save errors are rethrown after logging, so callers see failed
            // writes.
            throw;
        }
    }

    /// <summary>
    /// Vérifie si un RecordSet a un mapping personnalisé sauvegardé.
    /// </summary>
    public async Task<bool> HasMappingAsync(int recordSetId)
    {
        var mapping = await LoadMappingAsync(recordSetId);
        // True only when a mapping was loaded and its IsValid reports true. Load errors count as
        // "no mapping".
        return mapping?.IsValid == true;
    }

    /// <summary>
    /// Crée un mapping par défaut selon le type de source détecté (RSS/Atom/RDF).
    /// </summary>
    public RssMappingModel CreateDefaultMapping(string sourceType)
    {
        var mapping = new RssMappingModel();
        
        // Définir le type de flux
        mapping.FeedType = sourceType?.ToLower() ?? "rss";
        
        switch (sourceType?.ToLower())
        {
            case "atom":
                mapping.Title = "title";
                mapping.Description = "summary";
                mapping.Link = "link[@rel='alternate']/@href";
                mapping.PubDate = "updated";
                mapping.Category = "category/@term";
                mapping.Rights = "rights";
                mapping.Enclosure = "link[@rel='enclosure']/@href";
                break;

            case "rdf":
            // "rss1" is accepted as an alias for "rdf" here, though DetectFeedType never returns
            // it.
            case "rss1":
                mapping.Title = "title";
                mapping.Description = "description";
                mapping.Link = "link";
                // In this mapping Rights points at dc:creator, the author element, because no
                // dedicated rights field is chosen for RDF.
                mapping.PubDate = "dc:date"; // RDF utilise souvent Dublin Core
                mapping.Category = "dc:subject";
                mapping.Rights = "dc:creator";
                mapping.Enclosure = "";
                break;

            default: // RSS 2.0
                mapping.Title = "title";
                mapping.Description = "description";
                mapping.Link = "link";
                mapping.PubDate = "pubDate";
                mapping.Category = "category";
                mapping.Rights = "";
                mapping.Enclosure = "enclosure/@url";
                break;
        }

        _logger.LogInformation($"[RSS_MAPPING] Mapping par défaut créé pour type '{sourceType}'");
        return mapping;
    }

    /// <summary>
    /// Détecte automatiquement un mapping optimal à partir d'un échantillon XML avec support des namespaces.
    /// </summary>
    public async Task<RssMappingModel?> DetectOptimalMappingAsync(string sourceXml)
    {
        if (string.IsNullOrWhiteSpace(sourceXml))
        {
            _logger.LogWarning("[RSS_MAPPING] XML source vide pour la détection de mapping");
            // Empty input and any parse or detection error both return the RSS 2.0 default rather
            // than null.
            return CreateDefaultMapping("rss");
        }

        try
        {
            var xDoc = XDocument.Parse(sourceXml);
            var root = xDoc.Root;

            // Détection du type de flux
            string detectedType = DetectFeedType(root);
            _logger.LogInformation($"[RSS_MAPPING] Type de flux détecté: {detectedType}");

            // Adaptation selon le type détecté
            var mapping = CreateDefaultMapping(detectedType);

            // Détection des namespaces courants
            if (HasDublinCore(root))
            {
                _logger.LogInformation("[RSS_MAPPING] Dublin Core détecté, adaptation du mapping");
                // Dublin Core handling runs before the Media RSS check, so the Enclosure override
                // below always wins over whatever EnhanceWithDublinCore copied.
                mapping = EnhanceWithDublinCore(mapping, root);
            }

            // Media RSS is detected only from a namespace declaration on the root element, unlike
            // Dublin Core, which also scans descendants.
            if (HasMediaRss(root))
            {
                _logger.LogInformation("[RSS_MAPPING] Media RSS détecté");
                // Override Enclosure mapping for Media RSS content
                mapping.Enclosure = "media:content/@url";
                _logger.LogInformation("[RSS_MAPPING] Mapping Enclosure forcé sur 'media:content/@url' pour Media RSS");
            }

            // Validation du mapping généré
            await ValidateMappingWithSample(mapping, root);

            return mapping;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[RSS_MAPPING] Erreur lors de la détection du mapping optimal");
            return CreateDefaultMapping("rss");
        }
    }

    /// <summary>
    /// Fusionne un mapping personnalisé avec un mapping par défaut.
    /// </summary>
    public RssMappingModel MergeWithDefaults(RssMappingModel? customMapping, RssMappingModel? defaultMapping)
    {
        if (customMapping == null)
            return defaultMapping!;

        if (defaultMapping == null)
            return customMapping;

        // Whitespace-only custom values count as empty and take the default value. Each field is
        // chosen on its own.
        var merged = new RssMappingModel
        {
            Title = !string.IsNullOrWhiteSpace(customMapping.Title) ? customMapping.Title : defaultMapping.Title,
            Description = !string.IsNullOrWhiteSpace(customMapping.Description) ? customMapping.Description : defaultMapping.Description,
            Link = !string.IsNullOrWhiteSpace(customMapping.Link) ? customMapping.Link : defaultMapping.Link,
            PubDate = !string.IsNullOrWhiteSpace(customMapping.PubDate) ? customMapping.PubDate : defaultMapping.PubDate,
            Category = !string.IsNullOrWhiteSpace(customMapping.Category) ? customMapping.Category : defaultMapping.Category,
            Rights = !string.IsNullOrWhiteSpace(customMapping.Rights) ? customMapping.Rights : defaultMapping.Rights,
            Enclosure = !string.IsNullOrWhiteSpace(customMapping.Enclosure) ? customMapping.Enclosure : defaultMapping.Enclosure,
            FeedType = !string.IsNullOrWhiteSpace(customMapping.FeedType) ? customMapping.FeedType : defaultMapping.FeedType
        };

        _logger.LogDebug("[RSS_MAPPING] Mapping fusionné créé");
        return merged;
    }

    /// <summary>
    /// Désérialise une valeur JSON en objet C# natif.
    /// </summary>
    private object? DeserializeJsonValue(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt32(out var intVal) ? intVal : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Array => element.EnumerateArray().Select(DeserializeJsonValue).ToArray(),
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => DeserializeJsonValue(p.Value)),
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// Détecte le type de flux RSS/Atom à partir du document XML.
    /// </summary>
    private string DetectFeedType(XElement root)
    {
        var name = root.Name.LocalName.ToLower();

        // Atom
        if (name == "feed" && root.Name.Namespace == Atom)
            return "atom";

        // RDF
        if (name == "rdf" || root.Name.NamespaceName.Contains("rdf"))
            return "rdf";

        // RSS
        if (name == "rss")
        {
            var version = root.Attribute("version")?.Value;
            // An "rss" root with version "1.0" maps to "rdf", so it gets the Dublin Core-style
            // defaults instead of the RSS 2.0 ones.
            if (version == "1.0")
                return "rdf"; // RSS 1.0 utilise RDF
            return "rss";
        }

        return "rss"; // Par défaut
    }

    /// <summary>
    /// Vérifie si le namespace Dublin Core est présent.
    /// </summary>
    private bool HasDublinCore(XElement root)
    {
        // Vérifier les attributs de namespace
        var hasDcNamespace = root.Attributes()
            .Where(a => a.IsNamespaceDeclaration && a.Value == DublinCore.NamespaceName)
            .Any();

        if (hasDcNamespace) return true;

        // Vérifier si des éléments dc: sont présents
        return root.Descendants().Any(e => e.Name.Namespace == DublinCore);
    }

    /// <summary>
    /// Vérifie si le namespace Media RSS est présent.
    /// </summary>
    private bool HasMediaRss(XElement root)
    {
        return root.Attributes()
            .Where(a => a.IsNamespaceDeclaration && a.Value == MediaRss.NamespaceName)
            .Any();
    }

    /// <summary>
    /// Améliore le mapping avec les informations Dublin Core.
    /// </summary>
    private RssMappingModel EnhanceWithDublinCore(RssMappingModel baseMapping, XElement root)
    {
        // The returned object is new. Description, PubDate, Category and Rights are set below,
        // either from Dublin Core or copied from the base.
        var enhanced = new RssMappingModel
        {
            Title = baseMapping.Title,
            Link = baseMapping.Link,
            Enclosure = baseMapping.Enclosure,
            FeedType = baseMapping.FeedType
        };

        // Trouver le premier élément item/entry pour analyser
        var itemName = root.Name.LocalName.ToLower() == "feed" ? "entry" : "item";
        // Only the first item or entry in document order is inspected. Its Dublin Core children
        // decide the mapping for the whole feed.
        var firstItem = root.Descendants().FirstOrDefault(e => e.Name.LocalName.ToLower() == itemName);
        // If the feed has no items, the base mapping is returned unchanged.
        if (firstItem == null) return baseMapping;

        // Vérifier la présence d'éléments Dublin Core et ajuster
        if (firstItem.Element(DublinCore + "description") != null)
        {
            enhanced.Description = "dc:description";
            _logger.LogInformation("[RSS_MAPPING] Utilisation de dc:description pour la description");
        }
        else
        {
            enhanced.Description = baseMapping.Description;
        }

        if (firstItem.Element(DublinCore + "date") != null)
        {
            enhanced.PubDate = "dc:date";
            _logger.LogInformation("[RSS_MAPPING] Utilisation de dc:date pour la date");
        }
        else
        {
            enhanced.PubDate = baseMapping.PubDate;
        }

        if (firstItem.Element(DublinCore + "subject") != null)
        {
            enhanced.Category = "dc:subject";
            _logger.LogInformation("[RSS_MAPPING] Utilisation de dc:subject pour la catégorie");
        }
        else
        {
            enhanced.Category = baseMapping.Category;
        }

        if (firstItem.Element(DublinCore + "creator") != null)
        {
            enhanced.Rights = "dc:creator";
            _logger.LogInformation("[RSS_MAPPING] Utilisation de dc:creator pour les droits/auteur");
        }
        else
        {
            enhanced.Rights = baseMapping.Rights;
        }

        return enhanced;
    }

    /// <summary>
    /// Valide le mapping généré avec un échantillon du document.
    /// </summary>
    private async Task ValidateMappingWithSample(RssMappingModel mapping, XElement root)
    {
        // Validation only writes debug logs and never changes the mapping. Link and Enclosure are
        // not sampled.
        await Task.Run(() =>
        {
            var itemName = root.Name.LocalName.ToLower() == "feed" ? "entry" : "item";
            var firstItem = root.Descendants().FirstOrDefault(e => e.Name.LocalName.ToLower() == itemName);
            if (firstItem != null)
            {
                _logger.LogDebug("[RSS_MAPPING] Validation du mapping avec un échantillon");
                
                // Test de chaque mapping
                LogFieldValue(firstItem, "Title", mapping.Title);
                LogFieldValue(firstItem, "Description", mapping.Description);
                LogFieldValue(firstItem, "PubDate", mapping.PubDate);
                LogFieldValue(firstItem, "Category", mapping.Category);
            }
        });
    }

    /// <summary>
    /// Log la valeur d'un champ pour validation.
    /// </summary>
    private void LogFieldValue(XElement item, string fieldName, string? xpath)
    {
        if (string.IsNullOrWhiteSpace(xpath)) return;

        try
        {
            string? value = null;

            // Gestion des namespaces
            if (xpath.StartsWith("dc:"))
            {
                var elementName = xpath.Substring(3);
                var element = item.Element(DublinCore + elementName);
                value = element?.Value;
            }
            else
            {
                var element = item.Element(xpath);
                value = element?.Value;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                // Previews are capped at 50 characters plus "...", e.g. a 120-character
                // description logs its first 50 characters.
                var preview = value.Length > 50 ? value.Substring(0, 50) + "..." : value;
                _logger.LogDebug($"[RSS_MAPPING] {fieldName} ('{xpath}'): {preview}");
            }
        }
        catch
        {
            // Silent fail pour la validation
        }
    }

    /// <summary>
    /// Extrait les champs disponibles du flux RSS source pour permettre à l'utilisateur de les mapper.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> ExtractAvailableFieldsFromSourceXmlAsync(string sourceXmlPath, string feedType)
    {
        var fields = new List<Dictionary<string, object>>();

        try
        {
            var sourceXml = await File.ReadAllTextAsync(sourceXmlPath);
            var xDoc = XDocument.Parse(sourceXml);

            // Trouver le premier item/entry pour exemple
            XElement? firstItem = null;

            // Atom entries are looked up only as direct root children in the Atom namespace.
            if (feedType?.ToLower() == "atom")
            {
                firstItem = xDoc.Root?.Elements(Atom + "entry").FirstOrDefault();
            }
            else // RSS ou RDF
            {
                // Tries three places in turn: a child "item" of "channel" with no namespace (RSS
                // 2.0), an "item" in the RSS 1.0 namespace directly under the root (RDF), then any
                // direct root child whose local name is "item", whatever its namespace.
                firstItem = xDoc.Root?.Element("channel")?.Element("item")
                         ?? xDoc.Root?.Element("{http://purl.org/rss/1.0/}item")
                         ?? xDoc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "item");
            }

            if (firstItem != null)
            {
                ExtractFieldsFromElement(firstItem, "", fields);
            }

            // Read and parse errors are logged and an empty list is returned, so the caller treats
            // them as "no fields".
            _logger.LogInformation($"[RSS_MAPPING] {fields.Count} champs disponibles extraits depuis {sourceXmlPath}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"[RSS_MAPPING] Erreur lors de l'extraction des champs depuis {sourceXmlPath}");
        }

        return fields;
    }

    /// <summary>
    /// Extrait récursivement les champs d'un élément XML.
    /// </summary>
    private void ExtractFieldsFromElement(XElement element, string parentPath, List<Dictionary<string, object>> fields)
    {
        // Ensemble pour éviter les doublons sur le même niveau
        var processedPaths = new HashSet<string>();

        foreach (var child in element.Elements())
        {
            // Paths are built from local names only, joined with "/", so two children with the
            // same local name in different namespaces get the same path.
            var currentPath = string.IsNullOrEmpty(parentPath) ? child.Name.LocalName : $"{parentPath}/{child.Name.LocalName}";

            // Gestion des namespaces
            var displayName = child.Name.LocalName;
            if (!string.IsNullOrEmpty(child.Name.NamespaceName) && child.Name.NamespaceName != element.Name.NamespaceName)
            {
                var namespacePrefix = child.Name.NamespaceName.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                displayName = $"{child.Name.LocalName} ({namespacePrefix})";
            }

            // Si c'est un élément simple (pas de sous-éléments), on l'ajoute comme champ
            if (!child.HasElements && !processedPaths.Contains(currentPath))
            {
                // The sample is trimmed before processing, so whitespace-only text becomes "" and
                // is stored as is.
                var sampleValue = ProcessSampleValue(child.Value.Trim(), currentPath);
                var field = new Dictionary<string, object>
                {
                    ["Path"] = currentPath,
                    ["DisplayName"] = displayName,
                    ["SampleValue"] = sampleValue,
                    ["DefaultSelected"] = IsStandardField(child.Name.LocalName)
                };

                fields.Add(field);
                processedPaths.Add(currentPath);
            }
            // Si l'élément a des sous-éléments, on continue récursivement
            else if (child.HasElements)
            {
                ExtractFieldsFromElement(child, currentPath, fields);
            }
        }
    }

    /// <summary>
    /// Traite une valeur d'exemple : décode les entités HTML, convertit le HTML en texte si approprié.
    /// </summary>
    private string ProcessSampleValue(string rawValue, string fieldPath)
    {
        // Null, empty or whitespace values are returned unchanged, without decoding.
        if (string.IsNullOrWhiteSpace(rawValue))
            return rawValue;

        try
        {
            // Décoder les entités HTML (&lt; &gt; &amp; etc.)
            var decodedValue = System.Net.WebUtility.HtmlDecode(rawValue);

            // Détecter si c'est du HTML et convertir si nécessaire pour l'affichage d'exemple
            if (ShouldConvertSampleValueHtmlToText(fieldPath, decodedValue))
            {
                var textValue = ConvertSampleHtmlToText(decodedValue);
                // The converted text is used only when it is non-empty and differs from the
                // decoded value. Otherwise the decoded value is returned.
                if (!string.IsNullOrEmpty(textValue) && textValue != decodedValue)
                {
                    _logger.LogDebug($"[RSS_MAPPING] Valeur d'exemple HTML convertie pour '{fieldPath}': '{decodedValue.Substring(0, Math.Min(50, decodedValue.Length))}...' -> '{textValue.Substring(0, Math.Min(50, textValue.Length))}...'");
                    return textValue;
                }
            }

            return decodedValue;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"[RSS_MAPPING] Erreur traitement valeur d'exemple pour '{fieldPath}'");
            return rawValue; // Retourner la valeur originale en cas d'erreur
        }
    }

    /// <summary>
    /// Détermine si une valeur d'exemple contient du HTML qui devrait être converti en texte.
    /// </summary>
    private bool ShouldConvertSampleValueHtmlToText(string fieldPath, string content)
    {
        // Toujours vérifier le contenu d'abord - si pas de HTML, pas de conversion
        if (!content.Contains('<') || !content.Contains('>'))
            return false;

        // Approche intelligente : détecter les patterns spécifiques de Facebook
        // Facebook utilise "posted a photo:" comme pattern universel pour les contenus mixtes

        // Si le contenu contient du HTML ET le pattern Facebook, alors convertir
        if (content.Contains("posted a photo:"))
            return true;

        // Ou si le contenu contient des balises HTML d'image, convertir aussi
        if (content.Contains("<img") || content.Contains("<a"))
            return true;

        // Convertir aussi si c'est dans un champ qui contient généralement du contenu
        var lowerPath = fieldPath.ToLowerInvariant();
        // The path test is a substring match, so "content/encoded" or "media:description" paths
        // also qualify.
        if (lowerPath.Contains("content") || lowerPath.Contains("summary") || lowerPath.Contains("description"))
            return true;

        // Et si le contenu contient plusieurs balises HTML (probablement du contenu à convertir)
        var htmlTagCount = System.Text.RegularExpressions.Regex.Matches(content, @"<[^>]+>").Count;
        // The final rule needs at least two tag-like matches, e.g. "<b>x</b>" counts two and is
        // converted.
        return htmlTagCount >= 2;
    }

    /// <summary>
    /// Convertit du HTML en texte propre avec préservation des informations importantes (commentaires Facebook, etc.).
    /// </summary>
    private string ConvertSampleHtmlToText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return html;

        try
        {
            // Traitement spécialisé pour Facebook RSS
            if (html.Contains("posted a photo:"))
            {
                // Extraire "Nom posted a photo: description" avec attribution
                var facebookPattern = @"<a[^>]*>([^<]+)</a>\s*posted\s+a\s+photo:.*?<img[^>]*alt=[""']([^""']+)[""'][^>]*>";
                var match = System.Text.RegularExpressions.Regex.Match(html, facebookPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    var author = match.Groups[1].Value.Trim();
                    var description = match.Groups[2].Value.Trim();
                    // Only the link text and the image alt text are kept. Any other text in the
                    // value is dropped.
                    return $"{author} posted a photo: {description}";
                }
            }

            // Conversion HTML générique
            var cleanText = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");

            // Nettoyer les espaces multiples
            cleanText = System.Text.RegularExpressions.Regex.Replace(cleanText, @"\s+", " ");

            return cleanText.Trim();
        }
        catch
        {
            // En cas d'erreur, retourner le HTML original
            return html;
        }
    }

    /// <summary>
    /// Marque les champs standards comme sélectionnés par défaut.
    /// </summary>
    private bool IsStandardField(string fieldName)
    {
        var standardFields = new[] { "title", "description", "link", "pubdate", "guid", "category", "author" };
        var atomFields = new[] { "title", "summary", "content", "link", "published", "updated", "id", "category", "author", "entry" };

        var lowerFieldName = fieldName.ToLower();
        // Both lists are checked, so Atom names like "entry" or "id" are also preselected for RSS
        // feeds.
        return standardFields.Contains(lowerFieldName) || atomFields.Contains(lowerFieldName);
    }
}
