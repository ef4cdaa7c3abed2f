/*
 * Reads feed XML (RSS 2.0 channel items, RSS 1.0 items in the purl namespace, a TVToolsDatas
 * Items/Item layout, or Atom entries), and from the first item builds a preview HTML fragment, a
 * list of FieldDefinition entries with guessed data types, and summary counts in SourceInfo.
 * ExtractFieldsFromSourceXml types each field through DetermineDataType, and
 * AutoSelectAndMapFields then fills the seven slots of an RssMappingModel from those fields and
 * flags the chosen ones as DefaultSelected. SaveMappingConfigurationAsync writes that mapping into
 * metadata.json under MediasDir/misc/cache/rss/<recordSetId>, and LoadMappingConfigurationAsync
 * reads the same file back. The only state is the media path fixed at construction. Most public
 * methods catch every exception, log it, and return false, an empty list, a fallback object or
 * null instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Container;

namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Service partagé pour la gestion des conversions XML/RSS des containers
    /// </summary>
    public class ContainerConfigSharedService : IContainerConfigSharedService
    {
        private readonly ILogger<ContainerConfigSharedService> _logger;
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Copied once from the configuration in the constructor, so later changes to MediasDir are
        /// not seen; both metadata methods build their per-record-set paths from this value.
        /// </summary>
        private readonly string _mediaPath;

        /// <summary>
        /// Throws ArgumentNullException for a null logger or configuration and
        /// InvalidOperationException when MediasDir is null or empty, so any constructed instance
        /// has a non-empty media path.
        /// </summary>
        public ContainerConfigSharedService(
            ILogger<ContainerConfigSharedService> logger,
            ITVToolsConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Les chemins sont fournis par le WebApi Configuration service
            // Ils sont déjà calculés et validés
            if (string.IsNullOrEmpty(_configuration?.MediasDir))
            {
                throw new InvalidOperationException("Configuration.MediasDir is required but not set.");
            }

            _mediaPath = _configuration.MediasDir;
        }

        /// <summary>
        /// Vérifie si les données XML sont au format RSS standard
        /// </summary>
        public async Task<bool> CheckIfStandardRssAsync(string xmlData)
        {
            // Returns true only when the root is TVToolsDatas, or rss with a channel, at least one
            // item exists, and the first item has both a title and a description child in no
            // namespace. Only the first item is inspected; an item with <title> and
            // <dc:description> gives false because the dc element carries a namespace. Malformed
            // XML is caught and also gives false.
            try
            {
                var doc = XDocument.Parse(xmlData);
                bool isKnownFormat = false;
                IEnumerable<XElement> items = null;

                if (doc.Root?.Name.LocalName == "TVToolsDatas")
                {
                    // Format TVToolsDatas (Items/Item)
                    isKnownFormat = true;
                    // A TVToolsDatas root without Items still counts as a known format but yields
                    // an empty sequence, which returns false below.
                    items = doc.Root.Element("Items")?.Elements("Item") ?? Enumerable.Empty<XElement>();
                }
                else if (doc.Root?.Name.LocalName == "rss")
                {
                    // Format RSS standard avec namespace default
                    var channel = doc.Root.Element("channel");
                    // An rss root with no channel leaves the format unknown, so the method returns
                    // false.
                    if (channel != null)
                    {
                        isKnownFormat = true;
                        items = channel.Elements("item");
                    }
                }

                // items is null only when no format matched; the || short-circuit keeps Any() from
                // running on null.
                if (!isKnownFormat || !items.Any())
                    return false;

                // Vérifier les éléments du premier item pour voir s'il a la structure standard
                var firstItem = items.First();
                bool hasStandardTitle = false;
                bool hasStandardDescription = false;

                // Parcourir les éléments pour cet item
                foreach (var element in firstItem.Elements())
                {
                    // Vérifier uniquement les éléments sans namespace (standard RSS)
                    if (element.Name.Namespace == XNamespace.None || element.Name.Namespace == "")
                    {
                        string localName = element.Name.LocalName;
                        // The comparison ignores case, so TITLE, Title and title all set the flag.
                        if (localName.Equals("title", StringComparison.OrdinalIgnoreCase) ||
                            localName.Equals("Title", StringComparison.OrdinalIgnoreCase))
                        {
                            hasStandardTitle = true;
                        }
                        if (localName.Equals("description", StringComparison.OrdinalIgnoreCase) ||
                            localName.Equals("Description", StringComparison.OrdinalIgnoreCase))
                        {
                            hasStandardDescription = true;
                        }
                    }
                }

                _logger.LogInformation($"CheckIfStandardRss: hasStandardTitle={hasStandardTitle}, hasStandardDescription={hasStandardDescription}");
                // Both flags are needed; an item with only a title is treated as non-standard.
                return hasStandardTitle && hasStandardDescription;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la vérification RSS standard");
                return false;
            }
        }

        /// <summary>
        /// Génère le HTML de preview depuis le XML source
        /// </summary>
        public string GenerateSourceXmlHtml(string xmlData)
        {
            // Looks for a sample item in a fixed order (channel/item, RSS 1.0 item under the root,
            // Items/Item, Atom entry) and the first hit wins. When none is found, the whole tree
            // is drawn through RenderXmlNode instead. A parse failure returns an alert-danger div
            // rather than throwing.
            try
            {
                var doc = XDocument.Parse(xmlData);
                var html = new StringBuilder();

                html.Append("<div class='alert alert-info'>Structure XML source du flux</div>");
                html.Append("<div style='font-family: monospace; background: #f5f5f5; padding: 1rem; max-height: 400px; overflow-y: auto;'>");

                // Essayer de trouver la structure d'un item
                XElement itemElement = null;
                // The label printed around the sample; it stays "item" for both RSS lookups and
                // becomes "Item" or "entry" only when those later branches run, the last
                // assignment winning when nothing is found.
                string itemPath = "item";

                // Chercher dans RSS standard
                itemElement = doc.Root?.Element("channel")?.Element("item");

                // Si pas trouvé, chercher avec namespace
                if (itemElement == null)
                {
                    var ns = doc.Root?.GetDefaultNamespace();
                    // Uses the namespace bound to an "rss" prefix on the root if one is declared,
                    // otherwise the RSS 1.0 namespace, and looks for items as direct children of
                    // the root as RDF-style feeds place them.
                    var rssNs = doc.Root?.GetNamespaceOfPrefix("rss") ?? XNamespace.Get("http://purl.org/rss/1.0/");
                    itemElement = doc.Root?.Elements(rssNs + "item").FirstOrDefault();
                }

                // Si pas trouvé, chercher dans TVToolsDatas
                if (itemElement == null)
                {
                    itemElement = doc.Root?.Element("Items")?.Element("Item");
                    itemPath = "Item";
                }

                // Si pas trouvé, chercher Atom
                if (itemElement == null)
                {
                    var atomNs = XNamespace.Get("http://www.w3.org/2005/Atom");
                    itemElement = doc.Root?.Elements(atomNs + "entry").FirstOrDefault();
                    itemPath = "entry";
                }

                if (itemElement != null)
                {
                    html.Append($"<strong>&lt;{itemPath}&gt;</strong><br/>");

                    // Afficher les sous-éléments de l'item
                    foreach (var child in itemElement.Elements())
                    {
                        // The prefix comes from the declarations in scope for the child; it is
                        // empty for the default namespace or no namespace, so only the local name
                        // is shown.
                        var prefix = child.GetPrefixOfNamespace(child.Name.Namespace);
                        var displayName = !string.IsNullOrEmpty(prefix) ? $"{prefix}:{child.Name.LocalName}" : child.Name.LocalName;
                        // Value joins all descendant text, so a child with nested elements shows
                        // their text run together.
                        var value = child.Value?.Trim();

                        // Keeps the preview short: a 150-character description shows its first 100
                        // characters followed by "...".
                        if (value?.Length > 100)
                        {
                            value = value.Substring(0, 100) + "...";
                        }

                        html.Append($"&nbsp;&nbsp;<span style='color: #0066cc;'>&lt;{displayName}&gt;</span>");
                        // Feed text is HTML-encoded so markup inside a value is displayed as text
                        // rather than rendered.
                        html.Append($"<span style='color: #666;'>{System.Web.HttpUtility.HtmlEncode(value)}</span>");
                        html.Append($"<span style='color: #0066cc;'>&lt;/{displayName}&gt;</span><br/>");

                        // Afficher les attributs si présents
                        foreach (var attr in child.Attributes())
                        {
                            // Each attribute goes on its own deeper-indented line under the
                            // element, shown by local name only.
                            html.Append($"&nbsp;&nbsp;&nbsp;&nbsp;<span style='color: #008000;'>@{attr.Name.LocalName}=\"{System.Web.HttpUtility.HtmlEncode(attr.Value)}\"</span><br/>");
                        }
                    }

                    html.Append($"<strong>&lt;/{itemPath}&gt;</strong>");
                }
                else
                {
                    // Afficher la structure générale du document
                    html.Append("<strong>Structure du document :</strong><br/>");
                    // No item was found in any known layout, so the raw structure is drawn with a
                    // depth and width limit.
                    RenderXmlNode(doc.Root, html, 0);
                }

                html.Append("</div>");
                return html.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la génération du HTML de structure");
                return "<div class='alert alert-danger'>Erreur lors de l'affichage de la structure XML</div>";
            }
        }

        /// <summary>
        /// Extrait les champs disponibles d'un XML RSS source
        /// </summary>
        public List<FieldDefinition> ExtractFieldsFromSourceXml(string xmlData)
        {
            // Uses the same item search as the preview, except the RSS 1.0 lookup always uses the
            // fixed purl namespace. Returns one field per direct child of the first item plus one
            // per attribute, or an empty list when no item exists or parsing fails.
            var fields = new List<FieldDefinition>();

            try
            {
                var doc = XDocument.Parse(xmlData);

                // Trouver le premier item (RSS standard ou Atom)
                XElement itemElement = null;

                // Essayer RSS standard d'abord
                itemElement = doc.Root?.Element("channel")?.Element("item");

                // Si pas trouvé, essayer avec namespace (rdf:RDF pour RSS 1.0)
                if (itemElement == null)
                {
                    var rdfNs = XNamespace.Get("http://www.w3.org/1999/02/22-rdf-syntax-ns#");
                    var rssNs = XNamespace.Get("http://purl.org/rss/1.0/");
                    // Items are searched as direct children of the root in the RSS 1.0 namespace,
                    // which is where RDF-style feeds put them.
                    itemElement = doc.Root?.Elements(rssNs + "item").FirstOrDefault();
                }

                // Essayer TVToolsDatas (Items/Item)
                if (itemElement == null)
                {
                    itemElement = doc.Root?.Element("Items")?.Element("Item");
                }

                // Essayer Atom (entry)
                if (itemElement == null)
                {
                    var atomNs = XNamespace.Get("http://www.w3.org/2005/Atom");
                    itemElement = doc.Root?.Elements(atomNs + "entry").FirstOrDefault();
                }

                if (itemElement == null)
                {
                    _logger.LogWarning("Aucun item trouvé dans le flux");
                    // Callers receive the same empty list for a feed without items as for
                    // unparseable XML.
                    return fields;
                }

                // Parcourir tous les éléments du premier item
                foreach (var element in itemElement.Elements())
                {
                    // Only direct children become fields; nested elements are not listed on their
                    // own, and two children with the same name (two category elements, say) give
                    // two fields with the same Path.
                    var field = new FieldDefinition();

                    // Définir le chemin avec préfixe simplifié
                    var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
                    // Path and DisplayName are always identical here; a declared prefix gives
                    // names such as "dc:creator".
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        field.Path = $"{prefix}:{element.Name.LocalName}";
                        field.DisplayName = $"{prefix}:{element.Name.LocalName}";
                    }
                    else if (element.Name.Namespace?.NamespaceName == "http://purl.org/rss/1.0/modules/content/")
                    {
                        // content:encoded est un cas spécial
                        field.Path = $"content:{element.Name.LocalName}";
                        field.DisplayName = $"content:{element.Name.LocalName}";
                    }
                    else
                    {
                        field.Path = element.Name.LocalName;
                        field.DisplayName = element.Name.LocalName;
                    }

                    // Déterminer le type
                    field.DataType = DetermineDataType(element);

                    // Exemple de valeur
                    field.SampleValue = element.Value?.Trim();
                    // Sample values are capped at 200 characters plus "...".
                    if (field.SampleValue?.Length > 200)
                    {
                        field.SampleValue = field.SampleValue.Substring(0, 200) + "...";
                    }

                    // Par défaut non sélectionné (sera mis à jour par AutoSelectAndMapFields)
                    field.DefaultSelected = false;

                    fields.Add(field);

                    // Si l'élément a des attributs, les ajouter aussi
                    foreach (var attr in element.Attributes())
                    {
                        // Attribute fields look like Path "enclosure/@url" and DisplayName
                        // "enclosure (@url)", and are always typed text whatever the value holds.
                        var attrField = new FieldDefinition
                        {
                            Path = $"{field.Path}/@{attr.Name.LocalName}",
                            DisplayName = $"{field.DisplayName} (@{attr.Name.LocalName})",
                            DataType = "text",
                            SampleValue = attr.Value,
                            DefaultSelected = false
                        };
                        fields.Add(attrField);
                    }
                }

                _logger.LogInformation($"Champs extraits du XML source: {string.Join(", ", fields.Select(f => f.DisplayName))}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'extraction des champs source");
            }

            return fields;
        }

        /// <summary>
        /// Sélectionne et mappe automatiquement les champs
        /// </summary>
        public void AutoSelectAndMapFields(List<FieldDefinition> availableFields, RssMappingModel mapping)
        {
            // A null list or mapping leaves everything untouched. Otherwise all seven slots are
            // cleared first, so any previous mapping is discarded rather than merged.
            if (availableFields == null || mapping == null)
                return;

            // Réinitialiser les mappings existants
            mapping.Title = "";
            mapping.Description = "";
            mapping.Link = "";
            mapping.Enclosure = "";
            mapping.PubDate = "";
            mapping.Category = "";
            mapping.Rights = "";

            // Définir les correspondances possibles pour chaque champ RSS standard
            var fieldMappings = new Dictionary<string, string[]>
            {
                ["Title"] = new[] { "title", "titre", "headline", "heading", "name", "nom", "subject", "sujet", "dc:title" },
                ["Description"] = new[] { "description", "desc", "summary", "resume", "content", "contenu", "body", "text", "texte", "abstract", "dc:description", "content:encoded", "encoded" },
                ["Link"] = new[] { "link", "lien", "url", "href", "permalink", "source", "dc:identifier" },
                ["Enclosure"] = new[] { "enclosure", "image", "img", "thumbnail", "thumb", "media", "picture", "photo", "imageurl", "image_url" },
                ["PubDate"] = new[] { "pubdate", "date", "published", "publishedat", "published_at", "created", "createdat", "created_at", "datetime", "timestamp", "dc:date" },
                ["Category"] = new[] { "category", "categorie", "tag", "tags", "section", "type", "dc:subject" },
                ["Rights"] = new[] { "rights", "copyright", "license", "licence", "author", "auteur", "creator", "dc:rights", "dc:creator" }
            };

            // Parcourir tous les champs disponibles et essayer de les mapper
            foreach (var field in availableFields)
            {
                // Lowercases and strips underscores and hyphens before matching, e.g. "Image_URL"
                // becomes "imageurl".
                var fieldNameLower = field.DisplayName.ToLower().Replace("_", "").Replace("-", "");

                // Enlever le préfixe pour avoir le nom local
                var localFieldName = fieldNameLower.Contains(":") ? fieldNameLower.Split(':').Last() : fieldNameLower;

                // Matching is by substring against both forms, so a field can match several slots;
                // it is claimed by the first slot in enumeration order whose synonym appears and
                // which is still empty.
                foreach (var kvp in fieldMappings)
                {
                    var rssField = kvp.Key;
                    var possibleNames = kvp.Value;

                    // Vérifier si ce champ RSS n'est pas déjà mappé
                    string currentMapping = rssField switch
                    {
                        "Title" => mapping.Title,
                        "Description" => mapping.Description,
                        "Link" => mapping.Link,
                        "Enclosure" => mapping.Enclosure,
                        "PubDate" => mapping.PubDate,
                        "Category" => mapping.Category,
                        "Rights" => mapping.Rights,
                        _ => null
                    };

                    // A filled slot is skipped, so the earliest field in the list wins each slot.
                    if (string.IsNullOrEmpty(currentMapping))
                    {
                        // Chercher une correspondance (avec et sans préfixe)
                        var match = possibleNames.Any(name => fieldNameLower.Contains(name) || localFieldName.Contains(name));

                        if (match)
                        {
                            // Appliquer le mapping
                            switch (rssField)
                            {
                                case "Title":
                                    mapping.Title = field.Path;
                                    field.DefaultSelected = true;
                                    break;
                                case "Description":
                                    mapping.Description = field.Path;
                                    field.DefaultSelected = true;
                                    break;
                                case "Link":
                                    // Link takes the field only when it is typed url or its name
                                    // contains "http"; a name match alone is not enough.
                                    if (field.DataType == "url" || fieldNameLower.Contains("http"))
                                    {
                                        mapping.Link = field.Path;
                                        field.DefaultSelected = true;
                                    }
                                    break;
                                case "Enclosure":
                                    // Enclosure needs an image or url type.
                                    if (field.DataType == "image" || field.DataType == "url")
                                    {
                                        mapping.Enclosure = field.Path;
                                        field.DefaultSelected = true;
                                    }
                                    break;
                                case "PubDate":
                                    // Among these two types DetermineDataType produces only
                                    // "date".
                                    if (field.DataType == "date" || field.DataType == "datetime")
                                    {
                                        mapping.PubDate = field.Path;
                                        field.DefaultSelected = true;
                                    }
                                    break;
                                case "Category":
                                    mapping.Category = field.Path;
                                    field.DefaultSelected = true;
                                    break;
                                case "Rights":
                                    mapping.Rights = field.Path;
                                    field.DefaultSelected = true;
                                    break;
                            }
                            // Leaves the slot loop after the first name match even when the type
                            // test rejected the field. For example "enclosure (@url)" matches only
                            // Link and Enclosure by name, is typed text, fails both tests, and
                            // stays unmapped unless a fallback below picks it.
                            break; // Passer au champ suivant
                        }
                    }
                }
            }

            // Si certains champs obligatoires ne sont pas mappés, essayer une approche plus générique
            if (string.IsNullOrEmpty(mapping.Title))
            {
                // Title fallback: the first text field not already selected. Fields mapped to
                // other slots have DefaultSelected set, so they are skipped.
                var firstTextField = availableFields.FirstOrDefault(f =>
                    f.DataType == "text" && !f.DefaultSelected);
                if (firstTextField != null)
                {
                    mapping.Title = firstTextField.Path;
                    firstTextField.DefaultSelected = true;
                }
            }

            if (string.IsNullOrEmpty(mapping.Description))
            {
                // The Path check keeps Description off the title's path even when a duplicate
                // child shares it, since duplicates produce identical paths.
                var secondTextField = availableFields.FirstOrDefault(f =>
                    f.DataType == "text" && !f.DefaultSelected && f.Path != mapping.Title);
                if (secondTextField != null)
                {
                    mapping.Description = secondTextField.Path;
                    secondTextField.DefaultSelected = true;
                }
            }
        }

        /// <summary>
        /// Crée un objet SourceInfo depuis le XML
        /// </summary>
        public SourceInfo CreateSourceInfoFromXml(string xmlData)
        {
            // The title is read from channel/title under any root name, and a missing or empty
            // title gives "Flux RSS/XML".
            var sourceInfo = new SourceInfo();

            try
            {
                var doc = XDocument.Parse(xmlData);

                // Déterminer le titre
                var title = doc.Root?.Element("channel")?.Element("title")?.Value;
                if (!string.IsNullOrEmpty(title))
                {
                    sourceInfo.Title = title;
                }
                else
                {
                    sourceInfo.Title = "Flux RSS/XML";
                }

                // Compter les items et vérifier les images
                IEnumerable<XElement> items = null;

                // Déterminer le type de document et extraire les items
                if (doc.Root?.Name.LocalName == "rss")
                {
                    // Format RSS standard
                    items = doc.Root?.Element("channel")?.Elements("item");
                }
                else if (doc.Root?.Name.LocalName == "TVToolsDatas")
                {
                    // Format TVToolsDatas enrichi
                    items = doc.Root?.Element("Items")?.Elements("Item");
                }
                else
                {
                    // Autres formats RSS (RDF ou Atom) - avec namespace
                    var ns = XNamespace.Get("http://purl.org/rss/1.0/");
                    items = doc.Root?.Elements(ns + "item");
                }

                // items is null when an rss root has no channel or a TVToolsDatas root has no
                // Items; the counts then keep SourceInfo's initial values.
                if (items != null)
                {
                    sourceInfo.ItemCount = items.Count();

                    // Vérifier s'il y a des images (simpliste)
                    int imageCount = 0;
                    foreach (var item in items)
                    {
                        // An item counts when any direct child's name contains "enclosure" or
                        // "image" (any case) or its text contains ".jpg" or ".png" (exact case).
                        // Attributes are not read, so an empty <media:thumbnail url="..."/> does
                        // not count. ImageCount counts items, so an item with three pictures adds
                        // one.
                        var hasImage = item.Elements().Any(e =>
                            e.Name.LocalName.ToLower().Contains("enclosure") ||
                            e.Name.LocalName.ToLower().Contains("image") ||
                            e.Value?.Contains(".jpg") == true ||
                            e.Value?.Contains(".png") == true);

                        if (hasImage)
                            imageCount++;
                    }

                    sourceInfo.HasImages = imageCount > 0;
                    sourceInfo.ImageCount = imageCount;
                }

                // Informations sur le parser utilisé (debug)
                sourceInfo.UsedTolerantParser = xmlData.Contains("xmlns:") || xmlData.Contains("rdf:RDF");
            }
            catch (Exception ex)
            {
                // Only the title and item count are reset; the other properties keep whatever
                // values they had when parsing failed.
                _logger.LogError(ex, "Erreur lors de la création de SourceInfo");
                sourceInfo.Title = "Flux RSS/XML";
                sourceInfo.ItemCount = 0;
            }

            return sourceInfo;
        }

        /// <summary>
        /// Sauvegarde la configuration du mapping RSS dans metadata.json
        /// </summary>
        public async Task SaveMappingConfigurationAsync(
            int recordSetId,
            RssMappingModel mapping,
            string sourceType,
            bool isStandardRss,
            string sourceEncoding)
        {
            try
            {
                // The file lives at MediasDir/misc/cache/rss/<recordSetId>/metadata.json; this
                // method does not create the directory, and any I/O error is logged and not
                // rethrown.
                var baseDir = Path.Combine(_mediaPath, "misc", "cache", "rss", recordSetId.ToString());
                var metadataPath = Path.Combine(baseDir, "metadata.json");

                // Charger le metadata.json existant ou créer un nouveau
                Dictionary<string, object> metadata = new Dictionary<string, object>();
                if (File.Exists(metadataPath))
                {
                    var existingJson = await File.ReadAllTextAsync(metadataPath);
                    // Invalid JSON, or a root that is not an object (EnumerateObject then throws),
                    // is caught here and the file is rebuilt from scratch, so its earlier
                    // top-level keys are lost.
                    try
                    {
                        using var doc = JsonDocument.Parse(existingJson);
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            // Every other top-level key is carried over, so data written by other
                            // code survives a mapping save.
                            if (prop.Name != "mapping") // On va recréer la section mapping
                            {
                                // Values are rebuilt as plain objects so they serialize again; a
                                // number that fits in an int reloads as int (42), others as double
                                // (2.5).
                                metadata[prop.Name] = DeserializeJsonValue(prop.Value);
                            }
                        }
                    }
                    catch
                    {
                        // Si erreur de parsing, on crée un nouveau fichier
                        metadata = new Dictionary<string, object>();
                    }
                }

                // Ajouter la configuration du mapping
                var mappingData = new Dictionary<string, string>
                {
                    ["Title"] = mapping?.Title ?? "",
                    ["Description"] = mapping?.Description ?? "",
                    ["Link"] = mapping?.Link ?? "",
                    ["Enclosure"] = mapping?.Enclosure ?? "",
                    ["PubDate"] = mapping?.PubDate ?? "",
                    ["Category"] = mapping?.Category ?? "",
                    ["Rights"] = mapping?.Rights ?? ""
                };

                // The mapping section is always rewritten whole; a null mapping stores seven empty
                // strings. The four keys after it overwrite any carried-over values of the same
                // names.
                metadata["mapping"] = mappingData;
                metadata["sourceType"] = sourceType;
                metadata["isStandardRss"] = isStandardRss;
                metadata["sourceEncoding"] = sourceEncoding;
                metadata["lastConfigUpdate"] = DateTime.UtcNow;

                // Sauvegarder le metadata.json
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                var json = JsonSerializer.Serialize(metadata, options);
                await File.WriteAllTextAsync(metadataPath, json, Encoding.UTF8);

                _logger.LogInformation($"Configuration du mapping sauvegardée dans {metadataPath}");
                _logger.LogInformation($"Mapping: Title={mappingData["Title"]}, Description={mappingData["Description"]}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la sauvegarde de la configuration du mapping");
            }
        }

        /// <summary>
        /// Charge la configuration du mapping depuis metadata.json
        /// </summary>
        public async Task<RssMappingModel> LoadMappingConfigurationAsync(int recordSetId)
        {
            // Returns null when the file is missing, has no "mapping" key, or cannot be read.
            // Invalid JSON, a non-object root or mapping, or a slot value that is neither a string
            // nor null all throw inside the try, so they also end as null.
            try
            {
                var baseDir = Path.Combine(_mediaPath, "misc", "cache", "rss", recordSetId.ToString());
                var metadataPath = Path.Combine(baseDir, "metadata.json");

                if (!File.Exists(metadataPath))
                {
                    _logger.LogInformation($"Aucune configuration trouvée pour RecordSet {recordSetId}");
                    return null;
                }

                var json = await File.ReadAllTextAsync(metadataPath);
                var metadata = JsonSerializer.Deserialize<JsonElement>(json);

                if (metadata.TryGetProperty("mapping", out var mappingProp))
                {
                    // Slots missing from the file keep RssMappingModel's initial values; a JSON
                    // null gives a null string.
                    var mapping = new RssMappingModel();

                    if (mappingProp.TryGetProperty("Title", out var title))
                        mapping.Title = title.GetString();
                    if (mappingProp.TryGetProperty("Description", out var description))
                        mapping.Description = description.GetString();
                    if (mappingProp.TryGetProperty("Link", out var link))
                        mapping.Link = link.GetString();
                    if (mappingProp.TryGetProperty("Enclosure", out var enclosure))
                        mapping.Enclosure = enclosure.GetString();
                    if (mappingProp.TryGetProperty("PubDate", out var pubDate))
                        mapping.PubDate = pubDate.GetString();
                    if (mappingProp.TryGetProperty("Category", out var category))
                        mapping.Category = category.GetString();
                    if (mappingProp.TryGetProperty("Rights", out var rights))
                        mapping.Rights = rights.GetString();

                    _logger.LogInformation($"Configuration chargée pour RecordSet {recordSetId}");
                    return mapping;
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du chargement de la configuration du mapping");
                return null;
            }
        }

        /// <summary>
        /// Détermine le type de données d'un élément XML
        /// </summary>
        public string DetermineDataType(XElement element)
        {
            var value = element.Value?.Trim() ?? "";
            var elementName = element.Name.LocalName.ToLower();

            // Types possibles : text, number, date, url, html, image
            if (elementName.Contains("date") || elementName.Contains("time") ||
                elementName == "pubdate" || elementName == "published" ||
                elementName == "created" || elementName == "updated")
            {
                return "date";
            }
            else if (elementName.Contains("url") || elementName.Contains("link") ||
                     elementName.Contains("href") || elementName == "guid" ||
                     elementName == "identifier")
            {
                return "url";
            }
            else if (elementName.Contains("image") || elementName.Contains("img") ||
                     elementName.Contains("photo") || elementName.Contains("picture") ||
                     elementName.Contains("thumbnail") || elementName == "enclosure" ||
                     elementName.Contains("media"))
            {
                // An enclosure is typed image with or without a url attribute.
                if (elementName == "enclosure")
                {
                    var urlAttr = element.Attribute("url");
                    if (urlAttr != null)
                    {
                        return "image";
                    }
                }
                return "image";
            }
            else if (Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                if (value.Contains(".jpg") || value.Contains(".jpeg") ||
                    value.Contains(".png") || value.Contains(".gif") ||
                    value.Contains(".webp") || value.Contains("/image"))
                {
                    return "image";
                }
                return "url";
            }
            else if (DateTime.TryParse(value, out _))
            {
                return "date";
            }
            else if (value.StartsWith("<") && value.EndsWith(">") && value.Contains("</"))
            {
                return "html";
            }

            return "text";
        }

        /// <summary>
        /// Rendu récursif d'un nœud XML pour le HTML
        /// </summary>
        private void RenderXmlNode(XElement element, StringBuilder html, int level)
        {
            // Depth stops after level 3, so the root plus three nested levels are drawn, and at
            // most five children per element; anything beyond is dropped without a marker.
            if (element == null || level > 3) return;

            // Two non-breaking spaces per level. For example, level 2 gives four &nbsp; entities.
            var indent = new string('&', level * 2).Replace("&", "&nbsp;");
            var elementName = element.Name.LocalName;

            html.Append($"{indent}<span style='color: #0066cc;'>&lt;{elementName}</span>");

            // Afficher les attributs
            foreach (var attr in element.Attributes())
            {
                html.Append($" <span style='color: #008000;'>{attr.Name.LocalName}=\"{System.Web.HttpUtility.HtmlEncode(attr.Value)}\"</span>");
            }

            html.Append("<span style='color: #0066cc;'>&gt;</span>");

            // Si l'élément a une valeur directe
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
            {
                // Leaf text is cut to 50 characters plus "...", shorter than the item preview's
                // 100.
                var value = element.Value.Trim();
                if (value.Length > 50)
                {
                    value = value.Substring(0, 50) + "...";
                }
                html.Append($"<span style='color: #666;'>{System.Web.HttpUtility.HtmlEncode(value)}</span>");
            }

            // Afficher les enfants
            if (element.HasElements)
            {
                html.Append("<br/>");
                foreach (var child in element.Elements().Take(5)) // Limiter à 5 enfants par niveau
                {
                    RenderXmlNode(child, html, level + 1);
                }
                // After the children's lines, the closing tag gets the same indent as its opening
                // tag.
                html.Append($"{indent}");
            }

            html.Append($"<span style='color: #0066cc;'>&lt;/{elementName}&gt;</span><br/>");
        }

        /// <summary>
        /// Désérialise une valeur JSON en objet C#
        /// </summary>
        private object DeserializeJsonValue(JsonElement element)
        {
            // Turns a JsonElement into plain values: strings, int or double, bool, null, object[]
            // for arrays and Dictionary<string, object> for objects, recursing into nested arrays
            // and objects.
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out int intVal))
                        return intVal;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(DeserializeJsonValue).ToArray();
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var prop in element.EnumerateObject())
                    {
                        dict[prop.Name] = DeserializeJsonValue(prop.Value);
                    }
                    return dict;
                default:
                    return element.GetRawText();
            }
        }
    }
}
