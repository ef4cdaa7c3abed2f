/*
 * Drives a step-by-step, session-based setup of a data container from an RSS or XML URL.
 * AnalyzeSourceAsync validates the URL, takes the feed text from the on-disk RecordSet cache or
 * downloads it, stores it in an in-memory session under a random id, and returns the detected
 * fields plus an HTML tree of the document. The later steps (ExtractFieldsAsync, both preview
 * methods, GetXmlTreeHtmlAsync, GetXmlDocumentAsync, SetEditMode) look that session up and reparse
 * its stored text on every call. SaveConfigurationAsync ends the flow: for RSS it creates or
 * reuses a RecordSet, processes the feed, writes metadata.json, and then removes the session. A
 * background loop also drops sessions older than 30 minutes, so every session-bound call must cope
 * with an unknown id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel.Syndication;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using NorraRia.Datas.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;     // Pour ITVToolsConfiguration
using System.Text.RegularExpressions;
using NorraRia.Models.Recordset;
using System.Web;
using NorraRia.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using NorraRia.Models.Recordset.Metadata; // Pour RecordSetMetadataV2 et autres
using System.CodeDom.Compiler;
using System.ComponentModel;



namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Sessions live in an instance field, so every step of one setup must reach the same instance
    /// of this class to find the session created by AnalyzeSourceAsync.
    /// </summary>
    public class ContainerConfigurationService : IContainerConfigurationService
    {
        /// <summary>
        /// Keyed by 32-digit hex GUID strings. A concurrent dictionary is used because the cleanup
        /// loop started in the constructor enumerates and removes entries on a pool thread while
        /// request calls add, read and remove them. The session objects themselves are mutated in
        /// place by several methods without any locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConfigurationSession> _configSessions = new ConcurrentDictionary<string, ConfigurationSession>();
        private readonly ISecurityValidator _securityValidator;
        private readonly ISecureDownloadService _secureDownloadService;
        private readonly NorraRia.Datas.Common.Services.Interfaces.IRssImageExtractor _rssImageExtractor;
        private readonly IRecordSetCacheService _recordSetCacheService;
        private readonly IRecordSetProcessorService _recordSetProcessorService;
        private readonly ILogger<ContainerConfigurationService> _logger;
        private readonly ITVToolsConfiguration _configuration;
        private readonly IRecordSetMetadataService _metadataService;
        private readonly IRecordsetCacheRepository _recordsetRepo;



        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException before any
        /// state is set up. The constructor then starts an endless cleanup task that is never
        /// awaited and has no cancellation. Each constructed instance therefore gets its own loop
        /// for the life of the process.
        /// </summary>
        public ContainerConfigurationService(
            ISecurityValidator securityValidator,
            ISecureDownloadService secureDownloadService,
            NorraRia.Datas.Common.Services.Interfaces.IRssImageExtractor rssImageExtractor,
            IRecordSetCacheService recordSetCacheService,
            IRecordSetProcessorService recordSetProcessorService,
            ILogger<ContainerConfigurationService> logger,
            ITVToolsConfiguration configuration,
            IRecordSetMetadataService metadataService,
            IRecordsetCacheRepository recordsetRepo)
        {
            _securityValidator = securityValidator ?? throw new ArgumentNullException(nameof(securityValidator));
            _secureDownloadService = secureDownloadService ?? throw new ArgumentNullException(nameof(secureDownloadService));
            _rssImageExtractor = rssImageExtractor ?? throw new ArgumentNullException(nameof(rssImageExtractor));
            _recordSetCacheService = recordSetCacheService ?? throw new ArgumentNullException(nameof(recordSetCacheService));
            _recordSetProcessorService = recordSetProcessorService ?? throw new ArgumentNullException(nameof(recordSetProcessorService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _metadataService = metadataService ?? throw new ArgumentNullException(nameof(metadataService));
            _recordsetRepo = recordsetRepo ?? throw new ArgumentNullException(nameof(recordsetRepo));

            // Nettoyage périodique des sessions expirées
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // The delay comes before the first sweep, so the first cleanup runs five
                    // minutes after construction. Combined with the 30-minute threshold in
                    // CleanExpiredSessions, a session can survive for up to about 35 minutes.
                    await Task.Delay(TimeSpan.FromMinutes(5));
                    CleanExpiredSessions();
                }
            });
        }

        #region Main Methods

        /// <summary>
        /// The exact, case-sensitive string "rss" selects RSS validation, download handling and
        /// analysis. Any other value, including "RSS" or null, takes the XML path. Every failure is
        /// reported through a result with Success false rather than by an exception, because the
        /// outer catch turns any exception into an error message.
        /// </summary>
        public async Task<SourceAnalysisResult> AnalyzeSourceAsync(string sourceUrl, string sourceType)
        {
            _logger.LogInformation($"Analyzing source: {sourceUrl}, Type: {sourceType}");

            try
            {
                // Validation de sécurité
                var validationResult = sourceType == "rss"
                    ? _securityValidator.ValidateRssUrl(sourceUrl)
                    : _securityValidator.ValidateMediaUrl(sourceUrl);
                // An invalid URL stops here, before any cache lookup, download or session
                // creation.
                if (!validationResult.IsValid)
                {
                    return new SourceAnalysisResult
                    {
                        Success = false,
                        ErrorMessage = validationResult.ErrorMessage
                    };
                }

                // Stays null unless the cache or the download fills it. An empty cached file also
                // leaves it empty, so the download branch below still runs.
                string xmlContent = null;

                // Toujours vérifier s'il existe déjà un source.xml pour cette URL
                try
                {
                    // Only ids greater than zero count as an existing RecordSet. For such an id,
                    // the cached copy is read from MediasDir/misc/cache/rss/{id}/source.xml. This
                    // is the same directory where SaveConfigurationAsync later writes
                    // metadata.json.
                    var recordSetId = await _recordSetCacheService.GetRecordSetIdByUrlAsync(sourceUrl);
                    if (recordSetId > 0)
                    {
                        // Vérifier s'il existe un source.xml dans ce RecordSet
                        _logger.LogInformation($"RecordSet existant trouvé (ID: {recordSetId}), utilisation de source.xml du cache");

                        // Construire le chemin vers le cache
                        if (string.IsNullOrEmpty(_configuration?.MediasDir))
                        {
                            // Here a missing MediasDir aborts the whole analysis. The debug save
                            // further down only logs a warning for the same condition.
                            _logger.LogError("Configuration.MediasDir est null ou vide. Impossible de lire le cache.");
                            return new SourceAnalysisResult
                            {
                                Success = false,
                                ErrorMessage = "Configuration MediasDir manquante"
                            };
                        }

                        var cachePath = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", recordSetId.ToString());
                        var sourceXmlPath = Path.Combine(cachePath, "source.xml");

                        // A missing file leaves xmlContent null, so the code falls through to the
                        // network download instead of failing.
                        if (File.Exists(sourceXmlPath))
                        {
                            xmlContent = await File.ReadAllTextAsync(sourceXmlPath);
                            _logger.LogInformation($"source.xml chargé depuis le cache: {sourceXmlPath}, taille: {xmlContent.Length}");

                            if (!string.IsNullOrEmpty(xmlContent))
                            {
                                // Log du contenu pour debug
                                var preview = xmlContent.Length > 200 ? xmlContent.Substring(0, 200) : xmlContent;
                                _logger.LogInformation($"Aperçu du contenu cache : {preview}...");
                            }
                        }
                        else
                        {
                            _logger.LogWarning($"source.xml introuvable dans le cache: {sourceXmlPath}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the id lookup or the file read, such as a database
                    // error, is downgraded to a warning. The URL is then downloaded as if no cache
                    // existed.
                    _logger.LogWarning(ex, "Erreur lors de la vérification du cache, téléchargement depuis l'URL");
                }

                // Si pas de cache, télécharger depuis l'URL
                if (string.IsNullOrEmpty(xmlContent))
                {
                    // Reached when the cache gave nothing usable: there is no RecordSet, the file
                    // is missing, the file is empty, or the cache step threw.
                    _logger.LogInformation($"Téléchargement du flux depuis l'URL");

                    // Télécharger le contenu
                    if (sourceType == "rss")
                    {
                        // A failed download ends the analysis with the download service's own
                        // error message, and no session is created.
                        var downloadResult = await _secureDownloadService.DownloadRssAsync(sourceUrl);
                        if (!downloadResult.Success)
                        {
                            return new SourceAnalysisResult
                            {
                                Success = false,
                                ErrorMessage = downloadResult.ErrorMessage
                            };
                        }
                        xmlContent = downloadResult.Content;
                    }
                    else
                    {
                        // The non-RSS branch uses the same RSS download call. The source type only
                        // changes validation and analysis, not how the bytes are fetched.
                        var downloadResult = await _secureDownloadService.DownloadRssAsync(sourceUrl);
                        if (!downloadResult.Success)
                        {
                            return new SourceAnalysisResult
                            {
                                Success = false,
                                ErrorMessage = downloadResult.ErrorMessage
                            };
                        }
                        xmlContent = downloadResult.Content;
                    }

                    // IMPORTANT: Sauvegarder AUSSI le contenu téléchargé pour debug
                    // (Ce fichier sera différent du source.xml du cache car il contient le contenu original avant nettoyage)
                    try
                    {
                        // Vérification critique pour éviter la nullité
                        if (string.IsNullOrEmpty(_configuration?.MediasDir))
                        {
                            _logger.LogWarning("Configuration.MediasDir est null ou vide. Impossible de sauvegarder le fichier temporaire.");
                        }
                        else
                        {
                            // Debug copies go into a folder per local calendar day, for example
                            // .../temp/sessions/2024-01-31. CreateDirectory does nothing if the
                            // folder already exists.
                            var tempPath = Path.Combine(_configuration.MediasDir, "misc", "cache", "temp", "sessions", DateTime.Now.ToString("yyyy-MM-dd"));
                            Directory.CreateDirectory(tempPath);

                            // The file name key is the first 8 bytes of the SHA-256 hash of the
                            // URL, written as 16 lowercase hex characters. Each byte becomes two
                            // digits through "x2". The Ticks suffix keeps repeated downloads of
                            // the same URL from overwriting each other.
                            var urlHash = string.Concat(System.Security.Cryptography.SHA256.Create()
                                .ComputeHash(System.Text.Encoding.UTF8.GetBytes(sourceUrl))
                                .Take(8)
                                .Select(b => b.ToString("x2")));

                            var sourceXmlPath = Path.Combine(tempPath, $"debug_{urlHash}_{DateTime.Now.Ticks}.xml");
                            await File.WriteAllTextAsync(sourceXmlPath, xmlContent);
                            _logger.LogInformation($"Contenu téléchargé sauvegardé pour debug dans : {sourceXmlPath}");

                            // Log d'un aperçu du contenu
                            if (!string.IsNullOrEmpty(xmlContent))
                            {
                                var preview = xmlContent.Length > 500 ? xmlContent.Substring(0, 500) : xmlContent;
                                _logger.LogInformation($"Aperçu du contenu téléchargé : {preview}...");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to write the debug copy is logged and ignored. Analysis
                        // continues with the downloaded text.
                        _logger.LogWarning(ex, "Erreur lors de la sauvegarde du fichier de debug");
                    }
                }

                // Sauvegarder en session
                var sessionId = Guid.NewGuid().ToString("N");
                // The session is stored before analysis runs. A failed analysis therefore still
                // leaves an entry that lives until SaveConfigurationAsync or the cleanup loop
                // removes it. CreatedAt is in UTC because CleanExpiredSessions compares it with
                // DateTime.UtcNow.
                var session = new ConfigurationSession
                {
                    SessionId = sessionId,
                    SourceUrl = sourceUrl,
                    SourceType = sourceType,
                    XmlContent = xmlContent,
                    CreatedAt = DateTime.UtcNow
                };
                _configSessions[sessionId] = session;

                // Analyser selon le type
                if (sourceType == "rss")
                {
                    // Either analyzer fills the session's fields and repeat element as a side
                    // effect. Later steps depend on those values.
                    return await AnalyzeRssContentAsync(session);
                }
                else
                {
                    return AnalyzeXmlContent(session);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing source");
                return new SourceAnalysisResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Feeds are read twice. SyndicationFeed, or the tolerant parser as a fallback, supplies
        /// the title, the item count and the image counts. A separate XDocument pass over the first
        /// channel/item element supplies the selectable fields. The HTML tree is built from the
        /// uncleaned session text. Any exception not handled by the inner fallbacks, including one
        /// from the tolerant parser, becomes a failed result.
        /// </summary>
        private async Task<SourceAnalysisResult> AnalyzeRssContentAsync(ConfigurationSession session)
        {
            try
            {
                // Pré-traiter le contenu pour corriger les formats invalides
                var cleanedContent = CleanInvalidRssContent(session.XmlContent);

                // Détecter si c'est du Atom
                bool isAtom = cleanedContent.Contains("<feed") && cleanedContent.Contains("xmlns=\"http://www.w3.org/2005/Atom\"");
                // Atom detection is a plain substring test: both "<feed" and the Atom namespace
                // URI must appear in the cleaned text. It only adds a log entry and a note in the
                // description. It does not change which parser is used.
                if (isAtom)
                {
                    _logger.LogInformation("Format Atom détecté");
                }

                // After the try/catch below, feed is never null. It is either the loaded feed or a
                // minimal one built from the tolerant parser's feed info. tolerantItems is
                // non-null only on the fallback path, and later code uses that to choose its data
                // source.
                SyndicationFeed feed = null;
                List<RssItem> tolerantItems = null;
                bool usedTolerantParser = false;

                // Essayer d'abord avec SyndicationFeed pour obtenir les images depuis ElementExtensions
                try
                {
                    // XmlReader.Create with default settings prohibits DTDs. A feed that carries a
                    // DOCTYPE declaration therefore fails here and goes to the tolerant parser.
                    using (var stringReader = new StringReader(cleanedContent))
                    using (var reader = XmlReader.Create(stringReader))
                    {
                        feed = SyndicationFeed.Load(reader);
                        _logger.LogInformation($"SyndicationFeed successfully parsed RSS");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SyndicationFeed failed, using tolerant parser");
                    usedTolerantParser = true;

                    // Parser tolérant
                    var feedInfo = TolerantRssParser.GetFeedInfo(cleanedContent);
                    // The minimal feed built below has an empty Items collection. That is why
                    // ItemCount and the image counts later read tolerantItems instead of the feed.
                    tolerantItems = TolerantRssParser.ParseRss(cleanedContent);

                    // Créer un feed minimal pour les métadonnées
                    feed = new SyndicationFeed
                    {
                        Title = new TextSyndicationContent(feedInfo.Title),
                        Description = new TextSyndicationContent(feedInfo.Description)
                    };
                }

                // Analyser la structure pour détecter les champs avec gestion robuste
                var fields = new List<FieldDefinition>();

                // Field detection does not depend on which parser succeeded above. It has its own
                // parse, and if that parse fails the four default fields are used.
                try
                {
                    var xml = XDocument.Parse(cleanedContent);
                    // Only the first item of the first channel is inspected, following the RSS 2.0
                    // layout rss/channel/item. For layouts where no such element exists, such as
                    // Atom, item is null and the default fields are used.
                    var item = xml.Root?.Element("channel")?.Element("item");

                    if (item != null)
                    {
                        _logger.LogInformation("=== Analyse des champs RSS du flux ====");

                        // Collecter les définitions de namespace au niveau du document
                        var namespaceDefinitions = new Dictionary<string, string>();
                        // Builds a map from namespace URI to prefix using the root's xmlns:*
                        // declarations. For xmlns:dc the attribute's local name is "dc". The
                        // default-namespace attribute has local name "xmlns" and is skipped. If
                        // one URI is declared twice, the later prefix wins.
                        foreach (var attr in xml.Root.Attributes())
                        {
                            if (attr.IsNamespaceDeclaration)
                            {
                                var prefix = attr.Name.LocalName;
                                if (prefix != "xmlns") // Ignorer le namespace par défaut
                                {
                                    namespaceDefinitions[attr.Value] = prefix;
                                    _logger.LogInformation($"Namespace détecté: {prefix} = {attr.Value}");
                                }
                            }
                        }

                        // Each direct child of the item gives at most one field. The enclosure
                        // element can give a second field for its url attribute.
                        foreach (var element in item.Elements())
                        {
                            // Utiliser Name.LocalName au lieu de ToString() pour avoir le nom sans namespace
                            var localName = element.Name.LocalName;
                            var namespaceName = element.Name.NamespaceName;
                            // Returns the prefix bound to this element's namespace in scope. It is
                            // null for elements in no namespace and for elements in a default
                            // namespace without a prefix.
                            var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);

                            _logger.LogInformation($"Analyse de l'élément: LocalName='{localName}', Namespace='{namespaceName}', Prefix='{prefix ?? "null"}'");

                            // Construire le path complet avec préfixe si nécessaire
                            string path;
                            string displayName;

                            // Path rules: an in-scope prefix gives "prefix:local". A namespace
                            // without a prefix uses "dc:" for the Dublin Core URI, then the root's
                            // declarations, then another prefix lookup, and otherwise the bare
                            // local name. For example, <dc:creator> with xmlns:dc declared becomes
                            // path "dc:creator" with display name "creator".
                            if (!string.IsNullOrEmpty(prefix))
                            {
                                // Si le namespace a un préfixe (comme dc:, media:), l'utiliser
                                path = $"{prefix}:{localName}";
                                displayName = localName; // Afficher juste le nom local pour l'interface utilisateur
                            }
                            else if (!string.IsNullOrEmpty(namespaceName))
                            {
                                // Pour les namespaces connus
                                // Check known namespaces
                                if (namespaceName == "http://purl.org/dc/elements/1.1/")
                                {
                                    path = $"dc:{localName}";
                                    displayName = localName;
                                }
                                else if (namespaceDefinitions.ContainsKey(namespaceName))
                                {
                                    // Utiliser le préfixe défini dans le document
                                    var definedPrefix = namespaceDefinitions[namespaceName];
                                    path = $"{definedPrefix}:{localName}";
                                    displayName = localName;
                                    _logger.LogInformation($"Utilisation du préfixe défini: {definedPrefix} pour {namespaceName}");
                                }
                                else
                                {
                                    // Essayer de détecter le préfixe via LINQ
                                    var detectedPrefix = element.GetPrefixOfNamespace(System.Xml.Linq.XNamespace.Get(namespaceName));
                                    if (!string.IsNullOrEmpty(detectedPrefix))
                                    {
                                        path = $"{detectedPrefix}:{localName}";
                                    }
                                    else
                                    {
                                        // Si pas de préfixe connu, juste utiliser le local name
                                        path = localName;
                                    }
                                    displayName = localName;
                                }
                            }
                            else
                            {
                                // Pas de namespace, path = localName
                                path = localName;
                                displayName = localName;
                            }

                            var dataType = "text";
                            var defaultSelected = false;

                            // Déterminer le type et la sélection par défaut basés sur la structure RSS standard
                            var lowerName = localName.ToLower();

                            // Matching uses the lowercased local name, so "pubDate" and "dc:date"
                            // both become date fields. Any name not listed keeps type "text" and
                            // is not selected by default.
                            switch (lowerName)
                            {
                                case "title":
                                    defaultSelected = true;
                                    break;
                                case "description":
                                    defaultSelected = true;
                                    break;
                                case "link":
                                    defaultSelected = true;
                                    dataType = "url";
                                    break;
                                case "date":
                                case "pubdate":
                                    dataType = "date";
                                    defaultSelected = true;
                                    break;
                                case "subject":
                                case "category":
                                    defaultSelected = true;
                                    break;
                                case "creator":
                                case "author":
                                    defaultSelected = true;
                                    break;
                                case "enclosure":
                                    // Vérifier si c'est une image
                                    if (element.Attribute("url") != null)
                                    {
                                        // Any enclosure with a url attribute is marked as an
                                        // image. Its type attribute is not checked here.
                                        dataType = "image";
                                        defaultSelected = true;
                                    }
                                    break;
                            }

                            // Toujours ajouter le champ, même s'il n'est pas sélectionné par défaut
                            if (!fields.Any(f => f.Path == path))
                            {
                                // When a name repeats, for example several <category> elements,
                                // only the first one is kept, and its value supplies the sample.
                                fields.Add(new FieldDefinition
                                {
                                    Path = path,
                                    DisplayName = displayName,
                                    DataType = dataType,
                                    DefaultSelected = defaultSelected,
                                    SampleValue = TruncateValue(element.Value)
                                });
                                _logger.LogInformation($"Champ détecté: Path='{path}', DisplayName='{displayName}', Type='{dataType}', Selected={defaultSelected}");
                            }

                            // Pour enclosure, ajouter aussi l'attribut url s'il existe
                            if ((lowerName == "enclosure") && element.Attribute("url") != null)
                            {
                                // Adds the attribute form, for example "enclosure/@url".
                                // GetRssFieldValue and the default mapping in
                                // SaveConfigurationAsync both recognise this path.
                                var urlPath = $"{path}/@url";
                                if (!fields.Any(f => f.Path == urlPath))
                                {
                                    fields.Add(new FieldDefinition
                                    {
                                        Path = urlPath,
                                        DisplayName = "image",
                                        DataType = "image",
                                        DefaultSelected = true,
                                        SampleValue = TruncateValue(element.Attribute("url")?.Value)
                                    });
                                }
                            }
                        }

                        // Si aucun champ n'a été trouvé, ajouter les champs RSS standards
                        if (!fields.Any())
                        {
                            // Reached only when the first item exists but has no child elements.
                            _logger.LogWarning("Aucun champ détecté, ajout des champs RSS standards");
                            fields.AddRange(new[]
                            {
                                new FieldDefinition { Path = "title", DisplayName = "title", DataType = "text", DefaultSelected = true },
                                new FieldDefinition { Path = "description", DisplayName = "description", DataType = "text", DefaultSelected = true },
                                new FieldDefinition { Path = "link", DisplayName = "link", DataType = "url", DefaultSelected = true },
                                new FieldDefinition { Path = "pubDate", DisplayName = "pubDate", DataType = "date", DefaultSelected = true }
                            });
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Impossible de trouver le premier item RSS");
                        // Ajouter les champs RSS standards en fallback
                        fields.AddRange(new[]
                        {
                            new FieldDefinition { Path = "title", DisplayName = "title", DataType = "text", DefaultSelected = true },
                            new FieldDefinition { Path = "description", DisplayName = "description", DataType = "text", DefaultSelected = true },
                            new FieldDefinition { Path = "link", DisplayName = "link", DataType = "url", DefaultSelected = true },
                            new FieldDefinition { Path = "pubDate", DisplayName = "pubDate", DataType = "date", DefaultSelected = true }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // This catch also receives XDocument parse errors. A feed that only the
                    // tolerant parser can read still offers the standard title, description, link
                    // and pubDate fields.
                    _logger.LogWarning(ex, "Erreur lors de l'analyse des champs, utilisation des champs par défaut");
                    // En cas d'erreur, ajouter les champs RSS standards
                    fields.AddRange(new[]
                    {
                        new FieldDefinition { Path = "title", DisplayName = "title", DataType = "text", DefaultSelected = true },
                        new FieldDefinition { Path = "description", DisplayName = "description", DataType = "text", DefaultSelected = true },
                        new FieldDefinition { Path = "link", DisplayName = "link", DataType = "url", DefaultSelected = true },
                        new FieldDefinition { Path = "pubDate", DisplayName = "pubDate", DataType = "date", DefaultSelected = true }
                    });
                }

                _logger.LogInformation($"=== Total des champs disponibles: {fields.Count} ===");
                foreach (var field in fields)
                {
                    _logger.LogInformation($"Champ: Path='{field.Path}', DisplayName='{field.DisplayName}', Type='{field.DataType}', Selected={field.DefaultSelected}");
                }

                // Construire SourceInfo depuis feed ou tolerantItems
                var sourceInfo = new SourceInfo
                {
                    Title = feed.Title?.Text ?? "Sans titre",
                    Description = feed.Description?.Text ?? "Sans description",
                    ItemCount = tolerantItems?.Count ?? feed.Items.Count(),
                    UsedTolerantParser = usedTolerantParser
                };

                // Ajouter une note sur le format Atom si détecté
                if (isAtom)
                {
                    // Missing titles and descriptions fall back to the French placeholders. With
                    // the Atom note added, a feed without a description shows "Format Atom détecté
                    // - Sans description".
                    sourceInfo.Description = $"Format Atom détecté - {sourceInfo.Description}";
                }

                // Ajouter des informations sur les images depuis tolerantItems
                if (tolerantItems != null)
                {
                    // On the tolerant path, an item counts as having an image when its Enclosure
                    // is non-empty, so HasImages and ImageCount always agree. ImageCount is later
                    // reported as MediasDownloaded by SaveConfigurationAsync.
                    sourceInfo.HasImages = tolerantItems.Any(item => !string.IsNullOrEmpty(item.Enclosure));
                    sourceInfo.ImageCount = tolerantItems.Count(item => !string.IsNullOrEmpty(item.Enclosure));

                    var firstItem = tolerantItems.FirstOrDefault();
                    if (firstItem != null)
                    {
                        // A null PubDate leaves an empty value after "Date: ". Otherwise the date
                        // is formatted as yyyy-MM-dd HH:mm.
                        sourceInfo.FirstItemExample = $"Titre: {firstItem.Title}, Date: {firstItem.PubDate?.ToString("yyyy-MM-dd HH:mm")}";
                    }
                }
                else
                {
                    // Vérifier si au moins un item a une image avec ElementExtensions
                    var firstItem = feed.Items.FirstOrDefault();
                    if (firstItem != null)
                    {
                        // HasImages looks only at the first item, while ImageCount runs the
                        // extractor over every item. A feed whose first item has no image can
                        // therefore report HasImages false with a non-zero ImageCount.
                        var firstImage = _rssImageExtractor.ExtractImageUrl(firstItem);
                        sourceInfo.HasImages = !string.IsNullOrEmpty(firstImage);
                        sourceInfo.ImageCount = feed.Items.Count(item => !string.IsNullOrEmpty(_rssImageExtractor.ExtractImageUrl(item)));
                        sourceInfo.FirstItemExample = $"Titre: {firstItem.Title?.Text}";
                    }
                }

                // Générer l'arbre XML
                string xmlTreeHtml = "";
                try
                {
                    // The tree is built from the uncleaned session text, so it can fail where the
                    // cleaned parse above succeeded. Highlight paths are built from local names
                    // starting at the root, so "rss/channel/item" matches the single item that
                    // GenerateXmlTree draws for the repeated group.
                    var xml = XDocument.Parse(session.XmlContent);
                    // Highlight le premier item
                    xmlTreeHtml = GenerateXmlTree(xml.Root, "rss/channel/item");
                }
                catch (Exception treeEx)
                {
                    _logger.LogWarning(treeEx, "Erreur lors de la génération de l'arbre XML, utilisation du format simplifié");
                    // Use a basic RSS info HTML as fallback
                    xmlTreeHtml = GenerateRssInfoHtml(sourceInfo, usedTolerantParser);
                }

                // These session values are read later by SaveConfigurationAsync for the item
                // count, the default mappings and IsStandardRss. The RSS preview methods do not
                // use RepeatElement.
                session.AvailableFields = fields;
                session.SourceInfo = sourceInfo;
                session.RepeatElement = "rss:item";

                return new SourceAnalysisResult
                {
                    Success = true,
                    SessionId = session.SessionId,
                    SourceType = "rss",
                    SourceInfo = sourceInfo,
                    AvailableFields = fields,
                    XmlTreeHtml = xmlTreeHtml,
                    IsRss = true,
                    RepeatElement = "rss:item"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing RSS content");
                return new SourceAnalysisResult
                {
                    Success = false,
                    ErrorMessage = $"Erreur lors de l'analyse RSS : {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Picks a repeat element automatically, draws the tree with it highlighted, and takes the
        /// fields from its first occurrence. When no element repeats, AvailableFields is null and
        /// the session's RepeatElement stays unset, so the user has to choose one through
        /// ExtractFieldsAsync before an XML preview can work.
        /// </summary>
        private SourceAnalysisResult AnalyzeXmlContent(ConfigurationSession session)
        {
            try
            {
                var xml = XDocument.Parse(session.XmlContent);

                // Détecter les éléments répétitifs
                var repeatableElements = DetectRepeatableElements(xml.Root);

                // Générer un arbre XML HTML simple pour l'affichage
                string xmlTreeHtml = "";
                string suggestedRepeatElement = null;
                string suggestedMessage = "Structure XML chargée avec succès.";

                if (repeatableElements.Any())
                {
                    // The ordering matches the one in DetectRepeatableElements: the highest count
                    // wins, and the shallower element wins a tie. For example, catalog/product ×10
                    // at depth 1 is chosen over catalog/product/tag ×3 at depth 2.
                    suggestedRepeatElement = repeatableElements
                        .OrderByDescending(re => re.Count)
                        .ThenBy(re => re.Depth)
                        .First().Path;
                    // The message contains HTML markup and is meant to be shown as-is in the
                    // page's description area.
                    suggestedMessage += $" Élément répétitif détecté : <strong>{suggestedRepeatElement}</strong> ({repeatableElements.First(re => re.Path == suggestedRepeatElement).Count} occurrences).";
                }
                else
                {
                    suggestedMessage += " <span class='text-warning'>Aucun élément répétitif détecté automatiquement. Sélectionnez manuellement l'élément qui se répète.</span>";
                }

                xmlTreeHtml = GenerateXmlTree(xml.Root, suggestedRepeatElement);

                // Extraire les champs disponibles (champs simples du document)
                List<FieldDefinition> availableFields = null;

                // Si un élément répétitif est suggéré, extraire les champs de ses enfants
                if (!string.IsNullOrEmpty(suggestedRepeatElement))
                {
                    // The suggested path starts with the root's local name, for example
                    // "catalog/product". FindElementsByPath drops that leading segment before
                    // walking the children.
                    var repeatElements = FindElementsByPath(xml.Root, suggestedRepeatElement);
                    var firstRepeatElement = repeatElements.FirstOrDefault();

                    if (firstRepeatElement != null)
                    {
                        availableFields = ExtractFieldsFromElement(firstRepeatElement).ToList();

                        // Mettre à jour la session
                        session.AvailableFields = availableFields;
                        session.RepeatElement = suggestedRepeatElement;
                    }
                }

                // With no suggestion, the lookup finds no entry and ItemCount falls back to 0.
                return new SourceAnalysisResult
                {
                    Success = true,
                    SessionId = session.SessionId,
                    SourceType = "xml",
                    XmlTreeHtml = xmlTreeHtml,
                    IsRss = false,
                    RepeatElement = suggestedRepeatElement,
                    AvailableFields = availableFields,
                    SourceInfo = new SourceInfo
                    {
                        Title = "Document XML",
                        Description = suggestedMessage,
                        ItemCount = repeatableElements.FirstOrDefault(re => re.Path == suggestedRepeatElement)?.Count ?? 0
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing XML content");
                return new SourceAnalysisResult
                {
                    Success = false,
                    ErrorMessage = "Erreur lors de l'analyse XML : " + ex.Message
                };
            }
        }

        /// <summary>
        /// Lets the user pick another repeat element from the tree. The stored text is reparsed,
        /// fields come only from the first element that matches the path, and the session's repeat
        /// element and fields are replaced. The method contains no await and completes
        /// synchronously.
        /// </summary>
        public async Task<FieldExtractionResult> ExtractFieldsAsync(string sessionId, string repeatElementPath)
        {
            _logger.LogInformation($"Extracting fields - SessionId: {sessionId}, Path: {repeatElementPath}");

            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return new FieldExtractionResult
                {
                    Success = false,
                    ErrorMessage = "Session expirée"
                };
            }

            try
            {
                var xml = XDocument.Parse(session.XmlContent);
                var elements = FindElementsByPath(xml.Root, repeatElementPath);

                // On an empty match the method returns before touching the session, so the
                // previous repeat element and fields stay in place.
                if (!elements.Any())
                {
                    return new FieldExtractionResult
                    {
                        Success = false,
                        ErrorMessage = $"Aucun élément trouvé pour le chemin : {repeatElementPath}"
                    };
                }

                // Elements later in the list that have extra children or attributes add no fields.
                // Only the first match is inspected.
                var firstElement = elements.First();
                var fields = ExtractFieldsFromElement(firstElement).ToList();

                // Mettre à jour la session
                session.RepeatElement = repeatElementPath;
                session.AvailableFields = fields;

                return new FieldExtractionResult
                {
                    Success = true,
                    Fields = fields,
                    UpdatedXmlTreeHtml = GenerateXmlTree(xml.Root, repeatElementPath)
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error extracting fields");
                return new FieldExtractionResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// The branch follows the session's source type. The XML branch depends on a repeat element
        /// set earlier by AnalyzeXmlContent or ExtractFieldsAsync. If it is still null, splitting
        /// the path throws, and the catch below reports that as a failure.
        /// </summary>
        public async Task<PreviewResult> GeneratePreviewAsync(string sessionId, List<FieldSelection> selectedFields, int maxItems = 3)
        {
            _logger.LogInformation($"Generating preview - SessionId: {sessionId}");

            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return new PreviewResult
                {
                    Success = false,
                    ErrorMessage = "Session expirée"
                };
            }

            try
            {
                string previewHtml;
                int itemCount;

                if (session.SourceType == "rss")
                {
                    (previewHtml, itemCount) = await GenerateRssPreviewAsync(session.XmlContent, selectedFields, maxItems);
                }
                else
                {
                    (previewHtml, itemCount) = GenerateXmlPreview(session.XmlContent, session.RepeatElement, selectedFields, maxItems);
                }

                // HasTruncatedValues is set unconditionally. It does not depend on whether any
                // value was actually shortened.
                return new PreviewResult
                {
                    Success = true,
                    PreviewHtml = previewHtml,
                    ItemCount = itemCount,
                    HasTruncatedValues = true // Les valeurs longues sont tronquées pour l'aperçu
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating preview");
                return new PreviewResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// The branch is chosen by the configuration's SourceType, not the session's. Only "rss"
        /// persists anything: a RecordSet, an optional title change, the processed feed, and
        /// metadata.json. Any other type returns success without saving. Once the session has been
        /// found, the finally block removes it on every outcome, including failures, so a retry
        /// needs a new AnalyzeSourceAsync.
        /// </summary>
        public async Task<SaveResult> SaveConfigurationAsync(string sessionId, ContainerConfiguration configuration)
        {
            _logger.LogInformation($"Saving configuration - SessionId: {sessionId}");

            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return new SaveResult
                {
                    Success = false,
                    ErrorMessage = "Session expirée"
                };
            }

            try
            {
                // Déterminer le type de source et traiter en conséquence

                if (configuration.SourceType == "rss")
                {
                    // 1. Créer ou récupérer le RecordSet CENTRALISÉ
                    var recordSet = await _recordSetCacheService.GetOrCreateRecordSetAsync(
                        configuration.SourceUrl, "rss");

                    // Nothing has been written yet at this point, but the session is still removed
                    // by the finally block.
                    if (recordSet == null)
                    {
                        return new SaveResult
                        {
                            Success = false,
                            ErrorMessage = "Erreur lors de la création du RecordSet"
                        };
                    }

                    // 2. Mettre à jour le titre SEULEMENT s'il est vide ou si c'est un nouveau RecordSet
                    // OU si c'est une modification de l'admin
                    var shouldUpdateTitle = false;
                    // Admin mode is on when SetEditMode marked the session, or when the submitted
                    // mappings contain the "__AdminMode__" key. Title rules: in admin mode or for
                    // a new RecordSet, any non-blank title is written. Otherwise a title is
                    // written only when the stored one is blank. For example, an existing
                    // RecordSet titled "News" keeps that title on a normal save with "Actu".
                    var isAdminModification = session.IsEditMode ||
                                             (configuration.FieldMappings?.ContainsKey("__AdminMode__") ?? false);
                    if (isAdminModification)
                    {
                        // Modification admin : mettre à jour le titre
                        shouldUpdateTitle = !string.IsNullOrWhiteSpace(configuration.Title);
                        _logger.LogInformation("Mode admin détecté - Mise à jour du titre autorisée");
                    }
                    else if (recordSet.IsNew)
                    {
                        shouldUpdateTitle = !string.IsNullOrWhiteSpace(configuration.Title);
                    }
                    else
                    {
                        shouldUpdateTitle = !string.IsNullOrWhiteSpace(configuration.Title) &&
                                          string.IsNullOrWhiteSpace(recordSet.Title);
                    }

                    if (shouldUpdateTitle)
                    {
                        await _recordSetCacheService.UpdateRecordSetTitleAsync(recordSet.Id, configuration.Title);
                        // Keeps the in-memory RecordSet in line with the stored title.
                        recordSet.Title = configuration.Title;
                        _logger.LogInformation("Titre mis à jour pour RecordSet {RecordSetId}: '{Title}'",
                            recordSet.Id, configuration.Title);
                    }
                    else if (!recordSet.IsNew && !string.IsNullOrWhiteSpace(recordSet.Title))
                    {
                        _logger.LogInformation("Titre existant conservé pour RecordSet {RecordSetId}: '{Title}'",
                            recordSet.Id, recordSet.Title);
                    }


                    // 3. Traiter le flux RSS avec le service des converters v2
                    var xmlContent = await _recordSetProcessorService.ProcessRssFeedAsync(
                        configuration.SourceUrl, recordSet.Id, true);

                    // An empty result aborts before the metadata step. A title update above has
                    // already been persisted by then.
                    if (string.IsNullOrEmpty(xmlContent))
                    {
                        return new SaveResult
                        {
                            Success = false,
                            ErrorMessage = "Erreur lors du traitement du flux RSS"
                        };
                    }

                    // 4. Créer les métadonnées modernes v2.0
                    var metadata = await _metadataService.CreateMetadataFromConfigurationAsync(
                        recordSet.Id, configuration);

                    // 5. Enrichir les métadonnées avec les informations d'analyse
                    if (session.SourceInfo != null)
                    {
                        // The item count comes from the analysis step, not from the freshly
                        // processed feed. IsStandardRss requires default-selected fields with the
                        // exact paths "rss:title" and "rss:description". The "== true" comparison
                        // makes a null field list count as false.
                        metadata.RecordSet.ItemCount = session.SourceInfo.ItemCount;
                        metadata.Source.IsStandardRss = session.SourceType == "rss" &&
                            session.AvailableFields?.Any(f => f.Path == "rss:title" && f.DefaultSelected) == true &&
                            session.AvailableFields?.Any(f => f.Path == "rss:description" && f.DefaultSelected) == true;
                    }

                    // 5.1. IMPORTANT: Ajouter les mappings utilisés pour l'import
                    if (configuration.FieldMappings != null && configuration.FieldMappings.Any())
                    {
                        // Caller mappings replace the whole dictionary as given. An
                        // "__AdminMode__" marker key therefore stays in the saved mapping.
                        metadata.FieldMapping = configuration.FieldMappings;
                    }
                    else if (session.AvailableFields != null)
                    {
                        // Créer les mappings par défaut à partir des champs sélectionnés
                        metadata.FieldMapping = new Dictionary<string, string>();
                        // Builds the default mapping from the default-selected analysed fields.
                        // The comparison is case-insensitive, and a later field overwrites an
                        // earlier one for the same target. For example, "enclosure" and then
                        // "enclosure/@url" both map to Enclosure, and the attribute path, added
                        // second during analysis, is the one kept.
                        foreach (var field in session.AvailableFields.Where(f => f.DefaultSelected))
                        {
                            // Mapper les champs RSS standards vers les propriétés du RecordSet
                            var fieldPath = field.Path.ToLower();
                            if (fieldPath == "title" || fieldPath == "dc:title")
                                metadata.FieldMapping["Title"] = field.Path;
                            else if (fieldPath == "description" || fieldPath == "dc:description")
                                metadata.FieldMapping["Description"] = field.Path;
                            else if (fieldPath == "link" || fieldPath == "dc:identifier")
                                metadata.FieldMapping["Link"] = field.Path;
                            else if (fieldPath == "pubdate" || fieldPath == "date" || fieldPath == "dc:date")
                                metadata.FieldMapping["PubDate"] = field.Path;
                            else if (fieldPath == "category" || fieldPath == "dc:subject")
                                metadata.FieldMapping["Category"] = field.Path;
                            else if (fieldPath == "author" || fieldPath == "creator" || fieldPath == "dc:creator" || fieldPath == "dc:rights")
                                metadata.FieldMapping["Rights"] = field.Path;
                            else if (fieldPath == "enclosure" || fieldPath == "enclosure/@url" || fieldPath == "image")
                                metadata.FieldMapping["Enclosure"] = field.Path;
                        }

                        // Mappings par défaut si aucun champ sélectionné
                        if (!metadata.FieldMapping.ContainsKey("Title"))
                            metadata.FieldMapping["Title"] = "title";
                        // Fills in only Title, Description, Link and an empty Enclosure. PubDate,
                        // Category and Rights stay absent unless a field supplied them.
                        if (!metadata.FieldMapping.ContainsKey("Description"))
                            metadata.FieldMapping["Description"] = "description";
                        if (!metadata.FieldMapping.ContainsKey("Link"))
                            metadata.FieldMapping["Link"] = "link";
                        if (!metadata.FieldMapping.ContainsKey("Enclosure"))
                            metadata.FieldMapping["Enclosure"] = "";
                    }
                    else
                    {
                        // Mappings RSS standards de base
                        metadata.FieldMapping = new Dictionary<string, string>
                        {
                            ["Title"] = "title",
                            ["Description"] = "description",
                            ["Link"] = "link",
                            ["PubDate"] = "pubDate",
                            ["Category"] = "category",
                            ["Rights"] = "author",
                            ["Enclosure"] = ""
                        };
                    }

                    // Vérification critique pour éviter la nullité
                    if (string.IsNullOrEmpty(_configuration?.MediasDir))
                    {
                        // This check runs after the feed was processed and the metadata object was
                        // built. A missing MediasDir therefore leaves processed data without a
                        // metadata.json.
                        _logger.LogError("Configuration.MediasDir est null ou vide. Impossible de sauvegarder les métadonnées.");
                        return new SaveResult
                        {
                            Success = false,
                            ErrorMessage = "Configuration MediasDir manquante"
                        };
                    }

                    // The same per-RecordSet folder that AnalyzeSourceAsync reads source.xml from.
                    var cachePath = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", recordSet.Id.ToString());
                    var metadataPath = Path.Combine(cachePath, "metadata.json");

                    // 6. Sauvegarder les métadonnées v2.0
                    await _metadataService.WriteMetadataAsync(metadata, metadataPath);

                    // 7. Récupérer le répertoire de données
                    var dataDir = await _recordSetCacheService.GetRecordSetDataAsync(recordSet.Id, "xml");

                    // 8. Retourner le résultat avec les informations v2.0
                    var mediasDownloaded = session.SourceInfo?.ImageCount ?? 0;
                    // Novelty here comes from the reference count, not from the IsNew flag that
                    // the title logic uses, so the two can disagree.
                    var isNewRecordSet = recordSet.RefCount <= 1; // Si RefCount <= 1, c'est probablement nouveau

                    // The sample holds at most the first 500 characters of what
                    // GetRecordSetDataAsync returned. A null value stays null because of the
                    // null-conditional call.
                    return new SaveResult
                    {
                        Success = true,
                        RecordSetId = recordSet.Id,
                        IsNewRecordSet = isNewRecordSet,
                        ProcessingDetails = $"Données générées ({xmlContent.Length} caractères)",
                        MediasDownloaded = mediasDownloaded,
                        XmlDataSample = dataDir?.Substring(0, Math.Min(dataDir.Length, 500))
                    };
                }
                else
                {
                    // Pour les XML, garder l'ancien comportement
                    return new SaveResult
                    {
                        Success = true,
                        ProcessingDetails = "Configuration XML sauvegardée"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving configuration");
                return new SaveResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
            finally
            {
                // Nettoyer la session
                _configSessions.TryRemove(sessionId, out _);
            }
        }

        /// <summary>
        /// Returns an empty string both for an unknown or expired session and for text that cannot
        /// be parsed. The current repeat element, if any, is highlighted.
        /// </summary>
        public async Task<string> GetXmlTreeHtmlAsync(string sessionId)
        {
            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return "";
            }

            try
            {
                var xml = XDocument.Parse(session.XmlContent);
                return GenerateXmlTree(xml.Root, session.RepeatElement);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating XML tree");
                return "";
            }
        }

        /// <summary>
        /// Each call parses a new XDocument. Changes a caller makes to it never reach the stored
        /// session text. Null is returned for a missing session or a parse error.
        /// </summary>
        public async Task<XDocument> GetXmlDocumentAsync(string sessionId)
        {
            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return null;
            }

            try
            {
                return XDocument.Parse(session.XmlContent);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing XML document");
                return null;
            }
        }

        /// <summary>
        /// Unknown or expired ids are ignored without a log entry. To affect the title rule, the
        /// call must come after AnalyzeSourceAsync and before SaveConfigurationAsync removes the
        /// session.
        /// </summary>
        public void SetEditMode(string sessionId, bool isEditMode)
        {
            if (_configSessions.TryGetValue(sessionId, out var session))
            {
                session.IsEditMode = isEditMode;
                _logger.LogInformation($"Session {sessionId} - Mode édition défini à : {isEditMode}");
            }
        }

        /// <summary>
        /// Returns raw string values as dictionaries instead of HTML. Rows are keyed by field path,
        /// while ColumnNames holds display names in the same selection order. For example, with 12
        /// matching items and maxItems 5, five rows come back with TotalItems 12 and HasMoreItems
        /// true.
        /// </summary>
        public async Task<PreviewDataResult> GeneratePreviewDataAsync(string sessionId, List<FieldSelection> selectedFields, int maxItems = 5)
        {
            _logger.LogInformation($"Generating preview data - SessionId: {sessionId}");

            if (!_configSessions.TryGetValue(sessionId, out var session))
            {
                return new PreviewDataResult
                {
                    Success = false,
                    ErrorMessage = "Session expirée"
                };
            }

            try
            {
                var items = new List<Dictionary<string, object>>();
                var columnNames = selectedFields.Where(f => f.Selected).Select(f => f.DisplayName).ToList();
                var totalItems = 0;

                if (session.SourceType == "rss")
                {
                    (items, totalItems) = await GenerateRssPreviewDataAsync(session.XmlContent, selectedFields, maxItems);
                }
                else
                {
                    (items, totalItems) = GenerateXmlPreviewData(session.XmlContent, session.RepeatElement, selectedFields, maxItems);
                }

                return new PreviewDataResult
                {
                    Success = true,
                    Items = items,
                    ColumnNames = columnNames,
                    TotalItems = totalItems,
                    HasMoreItems = totalItems > maxItems
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating preview data");
                return new PreviewDataResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Génère un aperçu HTML simple des informations RSS
        /// </summary>
        private string GenerateRssInfoHtml(SourceInfo sourceInfo, bool usedTolerantParser)
        {
            // The title, description and example are HTML-encoded. The numeric counts are inserted
            // directly.
            var html = new StringBuilder();

            html.Append("<div class='alert alert-info'>Structure RSS détectée</div>");

            if (usedTolerantParser)
            {
                html.Append("<div class='alert alert-warning'>Note : Parser tolérant utilisé car le flux RSS contient des erreurs de format</div>");
            }

            html.Append("<div style='font-family: monospace; background: #f5f5f5; padding: 1rem;'>");
            html.Append($"<strong>Flux RSS :</strong> {HttpUtility.HtmlEncode(sourceInfo.Title)}<br>");
            html.Append($"<strong>Description :</strong> {HttpUtility.HtmlEncode(sourceInfo.Description)}<br>");
            html.Append($"<strong>Nombre d'articles :</strong> {sourceInfo.ItemCount}<br>");

            if (!string.IsNullOrEmpty(sourceInfo.FirstItemExample))
            {
                html.Append($"<br><strong>Exemple du premier article :</strong><br>");
                html.Append($"{HttpUtility.HtmlEncode(sourceInfo.FirstItemExample)}<br>");
            }

            if (sourceInfo.HasImages)
            {
                html.Append($"<br><strong>Images détectées :</strong> {sourceInfo.ImageCount} articles avec images<br>");
            }

            html.Append("</div>");

            return html.ToString();
        }

        /// <summary>
        /// Génère un arbre XML simple avec des blocs HTML
        /// </summary>
        private string GenerateXmlTree(XElement element, string highlightPath, string currentPath = "")
        {
            // Recursive renderer. currentPath joins local names from the root with "/", leaving
            // prefixes out, for example "rss/channel/item". The highlight check is an exact,
            // case-sensitive comparison, unlike the case-insensitive matching in
            // FindElementsByPath.
            if (string.IsNullOrEmpty(currentPath))
            {
                currentPath = element.Name.LocalName;
            }
            else
            {
                currentPath = $"{currentPath}/{element.Name.LocalName}";
            }

            var isSelected = !string.IsNullOrEmpty(highlightPath) && currentPath == highlightPath;
            var nodeClass = isSelected ? "xml-node selected" : "xml-node";

            // Check if this element is repeatable
            var isRepeatable = false;
            // Siblings are compared by full expanded name, namespace included. The root has no
            // parent, so it is never marked repeatable.
            if (element.Parent != null)
            {
                var siblings = element.Parent.Elements(element.Name);
                var count = siblings.Count();
                isRepeatable = count > 1;
            }

            // data-path carries the same slash-separated, root-first format that
            // FindElementsByPath and the highlight comparison accept.
            var html = new StringBuilder();

            // Add data-repeatable attribute instead of CSS class
            html.Append($"<div class='{nodeClass}' data-path='{currentPath}' data-repeatable='{isRepeatable.ToString().ToLower()}' title='Cliquez pour sélectionner cet élément'>");

            // Element with namespace prefix
            if (!string.IsNullOrEmpty(element.Name.NamespaceName))
            {
                // The prefix is shown only when one is bound in scope. Elements in a default
                // namespace show their local name alone.
                var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
                if (!string.IsNullOrEmpty(prefix))
                {
                    html.Append($"<span class='xml-element'>&lt;{prefix}:{element.Name.LocalName}</span>");
                }
                else
                {
                    html.Append($"<span class='xml-element'>&lt;{element.Name.LocalName}</span>");
                }
            }
            else
            {
                html.Append($"<span class='xml-element'>&lt;{element.Name.LocalName}</span>");
            }

            // Attributes
            foreach (var attr in element.Attributes())
            {
                html.Append($" <span class='xml-attribute'>{HttpUtility.HtmlEncode(attr.Name.ToString())}</span>=<span class='xml-value'>\"{HttpUtility.HtmlEncode(attr.Value)}\"</span>");
            }

            html.Append("<span class='xml-element'>&gt;</span>");

            // Children or value
            if (element.HasElements)
            {
                html.Append("<div style='margin-left: 20px;'>");

                // Grouper les éléments par nom
                var elementGroups = element.Elements().GroupBy(e => e.Name.ToString());

                // Children are grouped by expanded name in order of first occurrence. A repeated
                // group draws only its first element plus a count badge, so 50 <item> elements
                // appear as one subtree marked ×50. This keeps the output roughly proportional to
                // the number of distinct names, not to the document size.
                foreach (var group in elementGroups)
                {
                    var count = group.Count();

                    if (count > 1)
                    {
                        // Plusieurs éléments avec le même nom = répétitifs
                        html.Append("<div class='repeatable-indicator'>");

                        // Afficher le premier élément
                        var firstElement = group.First();
                        html.Append(GenerateXmlTree(firstElement, highlightPath, currentPath));

                        // Ajouter l'indicateur du nombre
                        html.Append($"<small class='badge bg-info ms-2'>×{count} éléments répétitifs</small>");

                        html.Append("</div>");
                    }
                    else
                    {
                        // Un seul élément
                        html.Append(GenerateXmlTree(group.First(), highlightPath, currentPath));
                    }
                }

                html.Append("</div>");
            }
            else if (!string.IsNullOrEmpty(element.Value))
            {
                // Leaf text is trimmed and cut to 100 characters followed by "...". Elements that
                // have child elements never show their own text here.
                var value = element.Value.Trim();
                if (value.Length > 100)
                    value = value.Substring(0, 100) + "...";
                html.Append($" <span class='xml-text'>{HttpUtility.HtmlEncode(value)}</span>");
            }

            // Closing tag
            if (!string.IsNullOrEmpty(element.Name.NamespaceName))
            {
                var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
                if (!string.IsNullOrEmpty(prefix))
                {
                    html.Append($"<span class='xml-element'>&lt;/{prefix}:{element.Name.LocalName}&gt;</span>");
                }
                else
                {
                    html.Append($"<span class='xml-element'>&lt;/{element.Name.LocalName}&gt;</span>");
                }
            }
            else
            {
                html.Append($"<span class='xml-element'>&lt;/{element.Name.LocalName}&gt;</span>");
            }

            html.Append("</div>");

            return html.ToString();
        }

        /// <summary>
        /// Empty segments are dropped, so "/a//b/" becomes ["a","b"], and an empty path returns the
        /// root alone. A first segment equal to the root's name is skipped, so "catalog/product"
        /// and "product" both resolve to the root's product children. Segments are compared whole,
        /// case-insensitively, with local names, so a segment such as "dc:x" never matches. A null
        /// path throws.
        /// </summary>
        private IEnumerable<XElement> FindElementsByPath(XElement root, string path)
        {
            var pathParts = path.Split('/').Where(p => !string.IsNullOrEmpty(p)).ToArray();

            if (pathParts.Length == 0)
                return new[] { root };

            // Le premier élément du path doit être le root
            if (pathParts[0].Equals(root.Name.LocalName, StringComparison.OrdinalIgnoreCase))
            {
                pathParts = pathParts.Skip(1).ToArray();
            }

            var currentElements = new[] { root };

            foreach (var part in pathParts)
            {
                // Each step collects matching children across every current branch. The result
                // holds all matches at the final depth, in document order within each parent.
                currentElements = currentElements
                    .SelectMany(e => e.Elements()
                        .Where(el => el.Name.LocalName.Equals(part, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            }

            return currentElements;
        }

        private IEnumerable<FieldDefinition> ExtractFieldsFromElement(XElement element)
        {
            var fields = new List<FieldDefinition>();

            // Extraire les attributs
            foreach (var attr in element.Attributes())
            {
                if (!attr.IsNamespaceDeclaration && attr.Name.LocalName != "xmlns")
                {
                    fields.Add(new FieldDefinition
                    {
                        Path = $"@{attr.Name.LocalName}",
                        DisplayName = FormatFieldName(attr.Name.LocalName),
                        DataType = DetectDataType(attr.Value),
                        DefaultSelected = IsImportantAttribute(attr.Name.LocalName),
                        SampleValue = TruncateValue(attr.Value)
                    });
                }
            }

            // Extraire les éléments enfants
            foreach (var child in element.Elements())
            {
                var localName = child.Name.LocalName;
                var namespaceName = child.Name.NamespaceName;

                // Si l'élément a un préfixe, l'utiliser dans le path
                var prefix = child.GetPrefixOfNamespace(child.Name.Namespace);
                // Unlike the RSS analysis, there is no Dublin Core or root-declaration fallback
                // here. A child in a default namespace gets its bare local name.
                var elementPath = !string.IsNullOrEmpty(prefix) ? $"{prefix}:{localName}" : localName;

                // Cas spécial pour les éléments importants (enclosure, content, thumbnail)
                var isMediaElement = !string.IsNullOrEmpty(namespaceName) &&
                                   (localName.Equals("content", StringComparison.OrdinalIgnoreCase) ||
                                    localName.Equals("thumbnail", StringComparison.OrdinalIgnoreCase));
                // Media elements are namespaced elements named content or thumbnail. An enclosure
                // counts in any namespace. Both need a url attribute to get the media treatment.
                var isEnclosure = localName.Equals("enclosure", StringComparison.OrdinalIgnoreCase);
                var isLink = localName.Equals("link", StringComparison.OrdinalIgnoreCase);

                if ((isEnclosure || isMediaElement) && child.Attribute("url") != null)
                {
                    // Ajouter l'élément lui-même
                    var urlAttr = child.Attribute("url");
                    var typeAttr = child.Attribute("type");
                    // A missing type attribute counts as an image. For example, type "image/jpeg"
                    // gives an Image field, while "video/mp4" gives a Média field of type "media".
                    var isImage = typeAttr?.Value?.StartsWith("image/") ?? true;

                    fields.Add(new FieldDefinition
                    {
                        Path = $"{elementPath}/@url",
                        DisplayName = isImage ? "Image" : "Média",
                        DataType = isImage ? "image" : "media",
                        DefaultSelected = true,
                        SampleValue = TruncateValue(urlAttr.Value)
                    });

                    // Ajouter aussi les dimensions si disponibles
                    var width = child.Attribute("width");
                    var height = child.Attribute("height");
                    // "@dimensions" is a combined display field, shown as "{width}x{height}".
                    // GetXmlFieldValue resolves that path as a lookup of an attribute named
                    // dimensions.
                    if (width != null && height != null)
                    {
                        fields.Add(new FieldDefinition
                        {
                            Path = $"{elementPath}/@dimensions",
                            DisplayName = "Dimensions",
                            DataType = "dimensions",
                            DefaultSelected = false,
                            SampleValue = $"{width.Value}x{height.Value}"
                        });
                    }
                }
                else if (isLink && child.Attribute("href") != null)
                {
                    // Cas spécial pour les liens
                    fields.Add(new FieldDefinition
                    {
                        Path = $"{elementPath}/@href",
                        DisplayName = "Lien",
                        DataType = "url",
                        DefaultSelected = true,
                        SampleValue = TruncateValue(child.Attribute("href").Value)
                    });
                }
                else
                {
                    // Cas général pour les autres éléments
                    // Si l'élément n'a pas d'enfants mais a des attributs, traiter les attributs
                    if (!child.HasElements && string.IsNullOrWhiteSpace(child.Value) && child.HasAttributes)
                    {
                        // An empty child with no element content but with attributes gives one
                        // field per attribute, for example "author/@name" shown as "Author -
                        // Name". An empty child with neither content nor attributes gives no field
                        // at all.
                        foreach (var attr in child.Attributes())
                        {
                            if (!attr.IsNamespaceDeclaration)
                            {
                                fields.Add(new FieldDefinition
                                {
                                    Path = $"{elementPath}/@{attr.Name.LocalName}",
                                    DisplayName = $"{FormatFieldName(localName)} - {FormatFieldName(attr.Name.LocalName)}",
                                    DataType = DetectDataType(attr.Value),
                                    DefaultSelected = IsImportantAttribute(attr.Name.LocalName),
                                    SampleValue = TruncateValue(attr.Value)
                                });
                            }
                        }
                    }
                    else if (!child.HasElements && !string.IsNullOrWhiteSpace(child.Value))
                    {
                        // Élément simple avec du contenu
                        fields.Add(new FieldDefinition
                        {
                            Path = elementPath,
                            DisplayName = FormatFieldName(localName),
                            DataType = DetectDataType(child.Value),
                            DefaultSelected = IsImportantField(localName),
                            SampleValue = TruncateValue(child.Value.Trim())
                        });
                    }
                    else if (child.HasElements)
                    {
                        // Element avec sous-éléments - extraire le texte direct si il y en a
                        var directText = string.Join(" ", child.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim())).Trim();
                        // Despite the name, every descendant text node is gathered and joined with
                        // spaces. GetXmlFieldValue later splits "elem/text()" into "elem" and
                        // "text()". Because "text()" does not start with "@", it returns the
                        // element's whole trimmed value.
                        if (!string.IsNullOrWhiteSpace(directText))
                        {
                            fields.Add(new FieldDefinition
                            {
                                Path = $"{elementPath}/text()",
                                DisplayName = $"{FormatFieldName(localName)} (texte)",
                                DataType = "text",
                                DefaultSelected = false,
                                SampleValue = TruncateValue(directText)
                            });
                        }
                    }
                }
            }

            // Déduplication finale des paths
            var uniqueFields = new List<FieldDefinition>();
            // HashSet.Add returns false for a path already seen. For example, two <category>
            // children both produce path "category", and only the first one's sample is kept.
            var seenPaths = new HashSet<string>();

            foreach (var field in fields)
            {
                if (seenPaths.Add(field.Path))
                {
                    uniqueFields.Add(field);
                }
            }

            return uniqueFields;
        }

        /// <summary>
        /// Splits on underscore, hyphen and dot, then capitalises each word and lowercases the
        /// rest. "pub_date" becomes "Pub Date", while "pubDate" becomes "Pubdate". Empty segments,
        /// as in "a__b", leave double spaces.
        /// </summary>
        private string FormatFieldName(string name)
        {
            // Formater les noms de champs pour l'affichage
            var words = name.Split('_', '-', '.');
            return string.Join(" ", words.Select(w => string.IsNullOrEmpty(w) ? "" : char.ToUpper(w[0]) + w.Substring(1).ToLower()));
        }

        private bool IsImportantAttribute(string attrName)
        {
            var important = new[] { "id", "name", "title", "url", "href", "src", "type" };
            // The comparison is exact after lowercasing, so "ID" matches but "itemId" does not.
            return important.Contains(attrName.ToLower());
        }

        private bool IsImportantField(string fieldName)
        {
            var important = new[] { "title", "name", "description", "content", "date", "link", "url", "image" };
            // The test is a substring match, so "subtitle", "updated" and "thumbnail_url" are all
            // selected by default.
            return important.Any(imp => fieldName.ToLower().Contains(imp));
        }

        /// <summary>
        /// Null or empty input gives "". Longer values are cut to 80 characters followed by "...",
        /// so the result is at most 83 characters.
        /// </summary>
        private string TruncateValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.Length <= 80)
                return value;
            return value.Substring(0, 80) + "...";
        }

        private string FormatPreviewValue(string value, string fieldPath)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // Si c'est une image, afficher avec miniature
            var isImageField = fieldPath.ToLower().Contains("image") ||
                              fieldPath.ToLower().Contains("thumbnail") ||
                              fieldPath.ToLower().Contains("enclosure") ||
                              fieldPath.ToLower().Contains("media") ||
                              IsImageUrl(value);

            if (isImageField)
            {
                // Construire l'URL pour l'image
                var imageUrl = value;

                // Si c'est une image téléchargée dans le dossier cache
                if (value.StartsWith("TVTCloud:"))
                {
                    // The storage prefix and any leading slashes are removed, and the rest is
                    // served through the media file endpoint.
                    var relativePath = value.Replace("TVTCloud:", "").TrimStart('/');
                    imageUrl = $"/api/Media/file/{relativePath}";
                }
                else if (value.StartsWith("/api/Media/file/"))
                {
                    imageUrl = value;
                }
                else if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
                {
                    // Si ce n'est pas une URL absolue, probablement un chemin relatif
                    imageUrl = $"/api/Media/file/{value.TrimStart('/')}";
                }

                // Afficher avec lien cliquable vers l'image complète
                return $"<a href='{HttpUtility.HtmlEncode(imageUrl)}' target='_blank' title='Cliquer pour voir en taille réelle'>" +
                       $"<img src='{HttpUtility.HtmlEncode(imageUrl)}' alt='Image' style='max-width: 150px; max-height: 100px; object-fit: cover;' />" +
                       $"</a>";
            }

            // Si c'est une URL, la rendre cliquable
            if (Uri.IsWellFormedUriString(value, UriKind.Absolute) &&
                (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                // The link text is cut to 50 characters, while the href and the tooltip keep the
                // full URL.
                var displayValue = value.Length > 50 ? value.Substring(0, 50) + "..." : value;
                return $"<a href='{HttpUtility.HtmlEncode(value)}' target='_blank' title='{HttpUtility.HtmlEncode(value)}'>{HttpUtility.HtmlEncode(displayValue)}</a>";
            }

            // Si c'est du HTML (content encoded), le nettoyer pour l'affichage
            if (value.Contains("<") && value.Contains(">"))
            {
                // Enlever les balises HTML pour l'aperçu
                var cleanText = System.Text.RegularExpressions.Regex.Replace(value, @"<.*?>", " ").Trim();
                if (cleanText.Length > 150)
                    cleanText = cleanText.Substring(0, 150) + "...";
                return $"<span class='text-muted' title='Contenu HTML'>{HttpUtility.HtmlEncode(cleanText)}</span>";
            }

            // Limiter la longueur pour l'aperçu normal
            if (value.Length > 150)
                value = value.Substring(0, 150) + "...";

            return HttpUtility.HtmlEncode(value);
        }

        private bool IsImageUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            // Only the end of the string is tested, so a URL with a query string, such as
            // "a.jpg?w=100", is not recognised.
            return url.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   url.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   url.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                   url.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
                   url.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ||
                   url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The order of the checks decides the type: URL, date, number, boolean, email, HTML.
        /// Because the number check runs first, "0" and "1" come back as "number", so only "true"
        /// and "false" reach "boolean". DateTime.TryParse uses the current culture and runs before
        /// the number check. The image extensions here do not include .svg, unlike IsImageUrl.
        /// </summary>
        private string DetectDataType(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "text";

            // Détection d'URL et type de média
            if (Uri.IsWellFormedUriString(value, UriKind.Absolute))
            {
                if (value.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    return "image";

                if (value.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                    return "video";

                if (value.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    return "audio";

                return "url";
            }

            // Détection de date
            if (DateTime.TryParse(value, out _) ||
                System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}") ||
                System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{2}/\d{2}/\d{4}"))
                return "date";

            // Détection de nombre
            if (int.TryParse(value, out _) || decimal.TryParse(value, out _))
                return "number";

            // Détection de booléen
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                value == "0" || value == "1")
                return "boolean";

            // Détection d'email
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return "email";

            // Détection de HTML
            if (value.Contains("<") && value.Contains(">") && System.Text.RegularExpressions.Regex.IsMatch(value, @"<[^>]+>"))
                return "html";

            return "text";
        }

        /// <summary>
        /// The method contains no await. The stored text is cleaned the same way as in the
        /// analysis, and any SyndicationFeed failure switches to the tolerant parser. Cells already
        /// hold HTML from FormatPreviewValue and are not encoded again. The returned count is the
        /// number of rows rendered, at most maxItems.
        /// </summary>
        private async Task<(string html, int itemCount)> GenerateRssPreviewAsync(string xmlContent, List<FieldSelection> selectedFields, int maxItems)
        {
            // Pré-traiter le contenu pour corriger les formats invalides
            var cleanedContent = CleanInvalidRssContent(xmlContent);

            // Parser directement le flux RSS (pas de wrapper XML avec items)
            List<RssItem> items = null;
            SyndicationFeed feed = null;

            try
            {
                using (var stringReader = new StringReader(cleanedContent))
                using (var reader = XmlReader.Create(stringReader))
                {
                    feed = SyndicationFeed.Load(reader);
                }
            }
            catch
            {
                // If the tolerant parser throws too, the exception reaches GeneratePreviewAsync
                // and becomes a failed result.
                items = TolerantRssParser.ParseRss(cleanedContent);
            }

            // Générer le HTML de prévisualisation
            var html = new StringBuilder();
            html.Append("<table class='table table-striped table-sm'>");

            // Header
            html.Append("<thead><tr>");
            foreach (var field in selectedFields.Where(f => f.Selected))
            {
                html.Append($"<th>{HttpUtility.HtmlEncode(field.DisplayName)}</th>");
            }
            html.Append("</tr></thead><tbody>");

            // Body - utiliser les items directement du flux RSS
            var itemCount = 0;
            // Exactly one of items and feed is set at this point, so only one of the two loops
            // runs.
            if (items != null)
            {
                // Parser tolérant
                foreach (var item in items.Take(maxItems))
                {
                    html.Append("<tr>");
                    foreach (var field in selectedFields.Where(f => f.Selected))
                    {
                        var value = GetRssFieldValue(item, field.Path);
                        var displayValue = FormatPreviewValue(value, field.Path);
                        html.Append($"<td>{displayValue}</td>");
                    }
                    html.Append("</tr>");
                    itemCount++;
                }
            }
            else if (feed != null)
            {
                // SyndicationFeed standard
                foreach (var item in feed.Items.Take(maxItems))
                {
                    html.Append("<tr>");
                    foreach (var field in selectedFields.Where(f => f.Selected))
                    {
                        var value = GetSyndicationFieldValue(item, field.Path);
                        var displayValue = FormatPreviewValue(value, field.Path);
                        html.Append($"<td>{displayValue}</td>");
                    }
                    html.Append("</tr>");
                    itemCount++;
                }
            }

            html.Append("</tbody></table>");

            return (html.ToString(), itemCount);
        }

        private (string, int) GenerateXmlPreview(string xmlContent, string repeatElement, List<FieldSelection> selectedFields, int maxItems)
        {
            var xml = XDocument.Parse(xmlContent);
            // Take limits the rows, and the count returned is the number of rows rendered, not the
            // total number of matches.
            var items = FindElementsByPath(xml.Root, repeatElement).Take(maxItems);

            var html = new StringBuilder();
            html.Append("<table class='table table-striped table-sm'>");

            // Header
            html.Append("<thead><tr>");
            foreach (var field in selectedFields.Where(f => f.Selected))
            {
                html.Append($"<th>{HttpUtility.HtmlEncode(field.DisplayName)}</th>");
            }
            html.Append("</tr></thead><tbody>");

            // Body
            var itemCount = 0;
            foreach (var item in items)
            {
                html.Append("<tr>");
                foreach (var field in selectedFields.Where(f => f.Selected))
                {
                    var value = GetXmlFieldValue(item, field.Path);
                    var displayValue = FormatPreviewValue(value, field.Path);
                    html.Append($"<td>{displayValue}</td>");
                }
                html.Append("</tr>");
                itemCount++;
            }

            html.Append("</tbody></table>");

            return (html.ToString(), itemCount);
        }

        private string GetRssFieldValue(RssItem item, string path)
        {
            // Supporter les deux notations :
            // - "rss:title" pour les éléments dans le flux original
            // - "title" pour les éléments sans préfixe

            var fieldName = path.StartsWith("rss:") ? path.Substring(4) : path;

            return fieldName switch
            {
                "title" => item.Title ?? "",
                "description" => item.Description ?? "",
                "link" => item.Link ?? "",
                "pubDate" => item.PubDate?.ToString("yyyy-MM-dd HH:mm") ?? "",
                "guid" => item.Guid ?? "",
                "category" => item.Category ?? "",
                "author" => item.Author ?? "",
                "image" => item.Enclosure ?? "",
                "enclosure" => item.Enclosure ?? "",
                "enclosure/@url" => item.Enclosure ?? "",
                "dc:date" => item.PubDate?.ToString("yyyy-MM-dd HH:mm") ?? "",
                "dc:description" => item.Description ?? "",
                "dc:creator" => item.Author ?? "",
                "dc:subject" => item.Category ?? "",
                "dc:identifier" => item.Guid ?? "",
                "dc:link" => item.Link ?? "",
                _ => ""
            };
        }

        /// <summary>
        /// A "dc:" path is first looked up among the item's extension elements by exact namespace
        /// and name. If nothing is found, it falls through to the switch, where no "dc:" key
        /// exists, so it gives "". Any exception, for example from reading an extension that
        /// contains child elements, also gives "".
        /// </summary>
        private string GetSyndicationFieldValue(SyndicationItem item, string path)
        {
            try
            {
                // Gestion spéciale pour les champs Dublin Core
                if (path.StartsWith("dc:"))
                {
                    var dcFieldName = path.Substring(3); // Enlever "dc:"
                    var elementExtension = item.ElementExtensions.FirstOrDefault(ext =>
                        ext.OuterNamespace == "http://purl.org/dc/elements/1.1/" &&
                        ext.OuterName == dcFieldName);

                    if (elementExtension != null)
                    {
                        var reader = elementExtension.GetReader();
                        return reader.ReadElementContentAsString();
                    }
                }

                // Supporter les deux notations
                var fieldName = path.StartsWith("rss:") ? path.Substring(4) : path;

                return fieldName switch
                {
                    "title" => item.Title?.Text ?? "",
                    "description" => item.Summary?.Text ?? "",
                    "link" => item.Links?.FirstOrDefault()?.Uri?.ToString() ?? "",
                    "pubDate" => item.PublishDate.ToString("yyyy-MM-dd HH:mm"),
                    "guid" => item.Id ?? "",
                    "category" => string.Join(", ", item.Categories?.Select(c => c.Name) ?? new string[0]),
                    "author" => string.Join(", ", item.Authors?.Select(a => a.Name) ?? new string[0]),
                    "image" => _rssImageExtractor.ExtractImageUrl(item),
                    "enclosure" => _rssImageExtractor.ExtractImageUrl(item),
                    "enclosure/@url" => _rssImageExtractor.ExtractImageUrl(item),
                    // Ces champs ne sont pas standards dans SyndicationFeed mais peuvent être ajoutés
                    _ => ""
                };
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reports whether the image extractor finds a non-empty URL for the item.
        /// </summary>
        private bool HasRssImage(SyndicationItem item)
        {
            // Utiliser le service dédié pour vérifier la présence d'image
            return !string.IsNullOrEmpty(_rssImageExtractor.ExtractImageUrl(item));
        }

        private string GetXmlFieldValue(XElement element, string path)
        {
            try
            {
                // Gérer les attributs
                if (path.StartsWith("@"))
                {
                    return element.Attribute(path.Substring(1))?.Value ?? "";
                }

                // Gérer les chemins avec attributs
                if (path.Contains("/"))
                {
                    var parts = path.Split('/');
                    var elementName = parts[0];

                    // Gérer les namespaces pour media:
                    XElement targetElement = null;

                    if (elementName.StartsWith("media:"))
                    {
                        var localName = elementName.Substring(6);
                        // "media:" is not tied to a namespace URI here. The first child with that
                        // local name in any namespace is used.
                        targetElement = element.Elements()
                            .FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase) &&
                                               !string.IsNullOrEmpty(e.Name.NamespaceName));
                    }
                    else if (elementName.StartsWith("dc:"))
                    {
                        var localName = elementName.Substring(3);
                        targetElement = element.Elements()
                            .FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase) &&
                                               e.Name.NamespaceName == "http://purl.org/dc/elements/1.1/");
                    }
                    else
                    {
                        // Element(string) builds an XName in no namespace with an exact,
                        // case-sensitive name. A prefixed path such as "content:encoded" is not a
                        // valid XName, so it throws, and the catch gives "".
                        targetElement = element.Element(elementName);
                    }

                    if (targetElement != null)
                    {
                        // Only the first two segments are used. In "a/b/@c", the "@c" part is
                        // never read.
                        if (parts.Length > 1)
                        {
                            var attrName = parts[1];
                            if (attrName.StartsWith("@"))
                            {
                                return targetElement.Attribute(attrName.Substring(1))?.Value ?? "";
                            }
                        }

                        return targetElement.Value?.Trim() ?? "";
                    }

                    return "";
                }

                // Gérer les champs Dublin Core pour les XML directs
                if (path.StartsWith("dc:"))
                {
                    var localName = path.Substring(3);
                    var dcElement = element.Elements()
                        .FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase) &&
                                           e.Name.NamespaceName == "http://purl.org/dc/elements/1.1/");
                    return dcElement?.Value?.Trim() ?? "";
                }

                // Gérer les chemins relatifs simples
                return element.Element(path)?.Value?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// total counts every item in the feed, not just the rows built. Rows hold the raw strings
        /// keyed by field path, and if two selected fields share a path, the later one overwrites
        /// the earlier.
        /// </summary>
        private async Task<(List<Dictionary<string, object>> items, int total)> GenerateRssPreviewDataAsync(string xmlContent, List<FieldSelection> selectedFields, int maxItems)
        {
            // Pré-traiter le contenu pour corriger les formats invalides
            var cleanedContent = CleanInvalidRssContent(xmlContent);

            // Parser directement le flux RSS (pas de wrapper XML avec items)
            var items = new List<Dictionary<string, object>>();
            List<RssItem> tolerantItems = null;
            SyndicationFeed feed = null;
            var total = 0;

            // Tenter de parser avec SyndicationFeed
            try
            {
                using (var stringReader = new StringReader(cleanedContent))
                using (var reader = XmlReader.Create(stringReader))
                {
                    feed = SyndicationFeed.Load(reader);
                    total = feed.Items.Count();
                }
            }
            catch
            {
                // Utiliser le parser tolérant
                tolerantItems = TolerantRssParser.ParseRss(cleanedContent);
                // On the tolerant path, total is the tolerant parser's item count. An exception
                // from that parser propagates to GeneratePreviewDataAsync.
                total = tolerantItems.Count;
            }

            // Si on a utilisé le parser tolérant
            if (tolerantItems != null)
            {
                foreach (var item in tolerantItems.Take(maxItems))
                {
                    var row = new Dictionary<string, object>();
                    foreach (var field in selectedFields.Where(f => f.Selected))
                    {
                        var value = GetRssFieldValue(item, field.Path);
                        row[field.Path] = value;
                    }
                    items.Add(row);
                }
            }
            // Sinon utiliser SyndicationFeed
            else if (feed != null)
            {
                foreach (var item in feed.Items.Take(maxItems))
                {
                    var row = new Dictionary<string, object>();
                    foreach (var field in selectedFields.Where(f => f.Selected))
                    {
                        var value = GetSyndicationFieldValue(item, field.Path);
                        row[field.Path] = value;
                    }
                    items.Add(row);
                }
            }

            return (items, total);
        }

        private (List<Dictionary<string, object>> items, int total) GenerateXmlPreviewData(string xmlContent, string repeatElement, List<FieldSelection> selectedFields, int maxItems)
        {
            var xml = XDocument.Parse(xmlContent);
            // Materialising the matches once gives the full total and the limited rows from a
            // single walk of the tree.
            var elements = FindElementsByPath(xml.Root, repeatElement).ToList();
            var total = elements.Count;

            var items = new List<Dictionary<string, object>>();

            foreach (var item in elements.Take(maxItems))
            {
                var row = new Dictionary<string, object>();
                foreach (var field in selectedFields.Where(f => f.Selected))
                {
                    var value = GetXmlFieldValue(item, field.Path);
                    row[field.Path] = value;
                }
                items.Add(row);
            }

            return (items, total);
        }

        /// <summary>
        /// The expired entries are copied to a list before any removal. Concurrent requests can
        /// keep adding or removing sessions while the sweep runs. Age is measured from creation,
        /// not from last use, so an active session is still dropped once it is more than 30 minutes
        /// old, for example at the first sweep 31 minutes after analysis.
        /// </summary>
        private void CleanExpiredSessions()
        {
            var expiredSessions = _configSessions.Where(kvp =>
                (DateTime.UtcNow - kvp.Value.CreatedAt).TotalMinutes > 30).ToList();

            foreach (var session in expiredSessions)
            {
                _configSessions.TryRemove(session.Key, out _);
            }

            if (expiredSessions.Count > 0)
            {
                _logger.LogInformation($"Cleaned {expiredSessions.Count} expired configuration sessions");
            }
        }

        private List<RepeatableElement> DetectRepeatableElements(XElement root)
        {
            var repeatableElements = new List<RepeatableElement>();
            // The recursion starts at depth 0 with an empty parent path, so the root's own name
            // becomes the first path segment.
            DetectRepeatableElementsRecursive(root, "", 0, repeatableElements);

            // Filtrer les éléments avec au moins 2 occurrences et trier par nombre décroissant
            return repeatableElements
                .Where(re => re.Count >= 2)
                .OrderByDescending(re => re.Count)
                .ThenBy(re => re.Depth) // Préférer les éléments moins profonds en cas d'égalité
                .ToList();
        }

        /// <summary>
        /// Children are grouped by expanded name, which takes the form "{uri}local" for namespaced
        /// names. Splitting on "}" keeps only the local name for the path. Only the first element
        /// of each group is explored further, so a repeat that appears only in later siblings is
        /// not seen. For example, &lt;catalog&gt; with three &lt;product&gt; children yields path
        /// "catalog/product", count 3, depth 1.
        /// </summary>
        private void DetectRepeatableElementsRecursive(XElement element, string parentPath, int depth, List<RepeatableElement> repeatableElements)
        {
            // Chemin actuel
            var currentPath = string.IsNullOrEmpty(parentPath) ? element.Name.LocalName : $"{parentPath}/{element.Name.LocalName}";

            // Grouper les éléments enfants par nom
            var childGroups = element.Elements().GroupBy(e => e.Name.ToString());

            foreach (var group in childGroups)
            {
                // Analyser le nom du groupe (format XNamespace)
                if (group.Count() > 1)
                {
                    // Extraire le nom local sans le namespace
                    var elementName = $"{currentPath}/{group.Key.Split('}').Last()}";

                    repeatableElements.Add(new RepeatableElement
                    {
                        Path = elementName,
                        Count = group.Count(),
                        Depth = depth + 1,
                        ElementName = group.Key.Split('}').Last()
                    });
                }

                // Récursif sur le premier élément du groupe pour les niveaux imbriqués
                var firstElement = group.First();
                if (firstElement.HasElements)
                {
                    DetectRepeatableElementsRecursive(firstElement, currentPath, depth + 1, repeatableElements);
                }
            }
        }

        /// <summary>
        /// Working record for one repeated child group. Count is the number of siblings with the
        /// same name under one parent, and Depth is 1 for children of the root.
        /// </summary>
        private class RepeatableElement
        {
            public string Path { get; set; }
            public string ElementName { get; set; }
            public int Count { get; set; }
            public int Depth { get; set; }
        }

        /// <summary>
        /// Mutable state shared by all steps of one setup. XmlContent holds the text exactly as
        /// loaded, and the RSS cleaning is applied again on every parse. RepeatElement,
        /// AvailableFields and SourceInfo stay null until an analysis or extraction step sets them.
        /// </summary>
        private class ConfigurationSession
        {
            public string SessionId { get; set; }
            public string SourceUrl { get; set; }
            public string SourceType { get; set; }
            public string XmlContent { get; set; }
            public DateTime CreatedAt { get; set; }
            public string RepeatElement { get; set; }
            public List<FieldDefinition> AvailableFields { get; set; }
            public SourceInfo SourceInfo { get; set; }
            public bool IsEditMode { get; set; }
        }

        /// <summary>
        /// Nettoie le contenu RSS pour corriger les formats invalides courants des flux malformés
        /// </summary>
        private string CleanInvalidRssContent(string xmlContent)
        {
            // Corriger les liens hypertexte directement dans les éléments title
            // Pattern: <title><a href="url">texte</a></title> -> <title>texte</title>
            var linkPattern = @"<title>\s*<a[^>]*>([^<]*)</a>\s*</title>";
            // Replaces a title that wraps a single link with the link's plain text, but only when
            // the link text contains no further tags and the title has no attributes. For example,
            // <title><a href="u">Hello</a></title> becomes <title>Hello</title>. A null input
            // makes Regex.Replace throw ArgumentNullException.
            xmlContent = Regex.Replace(xmlContent, linkPattern, "<title>$1</title>");

            return xmlContent;
        }

        #endregion
    }
}
