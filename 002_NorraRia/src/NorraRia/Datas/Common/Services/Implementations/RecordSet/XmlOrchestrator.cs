/*
 * Downloads an XML source, checks that it parses, passes it to the parser service and writes the
 * results into a per-RecordSet folder under MediasDir/misc/cache/xml/<id>. That folder holds three
 * files: source.xml with the raw download, recordset.xml in the legacy format, and metadata.json.
 * The folder is the only state shared between calls. RefreshXmlAsync needs the metadata.json left
 * by an earlier successful ProcessXmlAsync, and GeneratePreviewAsync needs its recordset.xml.
 * Every public method reports failure through its return value instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Xml.Linq;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
using NorraRia.Datas.Common.Services.Shared;
using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet;

public class XmlOrchestrator : IXmlOrchestrator
{
    private readonly ILogger<XmlOrchestrator> _logger;
    private readonly ITVToolsConfiguration _configuration;
    private readonly ISecureDownloadService _downloadService;
    private readonly ITVToolsDataTransformer _dataTransformer;
    private readonly IDataParserService _parserService;
    
    /// <summary>
    /// Root for every per-RecordSet folder; each method appends the RecordSet id to it, so all
    /// methods for one id work on the same directory.
    /// </summary>
    private readonly string _cacheBasePath;

    public XmlOrchestrator(
        ILogger<XmlOrchestrator> logger,
        ITVToolsConfiguration configuration,
        ISecureDownloadService downloadService,
        ITVToolsDataTransformer dataTransformer,
        IDataParserService parserService)
    {
        _logger = logger;
        _configuration = configuration;
        _downloadService = downloadService;
        _dataTransformer = dataTransformer;
        _parserService = parserService;
        
        // Utiliser le chemin de configuration pour le cache
        _cacheBasePath = Path.Combine(configuration.MediasDir, "misc", "cache", "xml");
    }

    /// <summary>
    /// Runs download, validation, parsing, trimming and the file writes in that order, and returns
    /// at the first step that fails. A failure before step 5 leaves the existing cache files
    /// untouched.
    /// </summary>
    public async Task<XmlProcessingResult> ProcessXmlAsync(string xmlUrl, int recordSetId, XmlProcessingOptions? options = null)
    {
        // A null options argument is replaced by a default instance, so options is never null
        // below.
        options ??= new XmlProcessingOptions();
        
        try
        {
            _logger.LogInformation($"[XML_ORCHESTRATOR] Début du traitement XML pour RecordSet {recordSetId}");

            // 1. Téléchargement sécurisé
            var downloadResult = await _downloadService.DownloadRssAsync(xmlUrl);
            if (!downloadResult.Success)
            {
                return new XmlProcessingResult
                {
                    Success = false,
                    Message = $"Échec du téléchargement : {downloadResult.ErrorMessage}"
                };
            }

            // 2. Validation XML
            var validationResult = await ValidateXmlAsync(downloadResult.Content);
            if (!validationResult.IsValid)
            {
                return new XmlProcessingResult
                {
                    Success = false,
                    Message = $"XML invalide : {string.Join(", ", validationResult.Errors)}"
                };
            }

            // 3. Parsing avec DataParserService
            var cachePath = Path.Combine(_cacheBasePath, recordSetId.ToString());
            // The parser receives the RecordSet's cache folder path as well as the downloaded
            // text.
            var items = await _parserService.ParseXmlAsync(downloadResult.Content, cachePath);

            // 4. Application des limites
            if (options.MaxItems > 0 && items.Count > options.MaxItems)
            {
                items = items.Take(options.MaxItems).ToList();
            }

            // 5. Sauvegarde du cache
            Directory.CreateDirectory(cachePath);
            var cacheFile = Path.Combine(cachePath, "source.xml");
            // The raw download is stored unchanged, so it can still contain items that were
            // dropped by the limit above.
            await File.WriteAllTextAsync(cacheFile, downloadResult.Content);

            // 6. Transformation et sauvegarde au format Legacy UNIQUEMENT
            var rssItems = items.Select(item => new RssItem
            {
                Title = item.Title,
                Description = item.Description,
                PubDate = item.PublishDate,
                Enclosure = item.ImageUrl,
                Link = item.Fields.ContainsKey("link") ? item.Fields["link"]?.ToString() : "",
                Category = item.Fields.ContainsKey("category") ? item.Fields["category"]?.ToString() : "",
                Author = item.Fields.ContainsKey("author") ? item.Fields["author"]?.ToString() : "",
                Guid = item.Fields.ContainsKey("guid") ? item.Fields["guid"]?.ToString() : ""
            }).ToList();

            // Only the legacy format is produced; recordset.xml is the file that
            // GeneratePreviewAsync later reads.
            var transformedXml = _dataTransformer.TransformToXml(rssItems);
            
            var outputFile = Path.Combine(cachePath, "recordset.xml");
            await File.WriteAllTextAsync(outputFile, transformedXml);

            // 7. Sauvegarde des métadonnées
            var metadata = new
            {
                RecordSetId = recordSetId,
                Source = new { Url = xmlUrl, Type = "xml", Encoding = options.Encoding },
                Processing = new 
                { 
                    Timestamp = DateTime.UtcNow, 
                    ItemsCount = items.Count, 
                    XPath = options.XPath 
                }
            };

            var metadataFile = Path.Combine(cachePath, "metadata.json");
            var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            await File.WriteAllTextAsync(metadataFile, JsonSerializer.Serialize(metadata, jsonOptions));

            _logger.LogInformation($"[XML_ORCHESTRATOR] Traitement terminé : {items.Count} items traités");

            return new XmlProcessingResult
            {
                Success = true,
                Message = "Traitement XML réussi",
                ItemsProcessed = items.Count,
                OutputPath = outputFile
            };
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, including file I/O, becomes a failure result,
            // and its message is copied into Error.
            _logger.LogError(ex, $"[XML_ORCHESTRATOR] Erreur lors du traitement XML pour RecordSet {recordSetId}");
            return new XmlProcessingResult
            {
                Success = false,
                Message = "Erreur lors du traitement XML",
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Reuses the URL stored by the last successful processing run and calls ProcessXmlAsync again
    /// with the new options. The options from the earlier run are not restored.
    /// </summary>
    public async Task<XmlProcessingResult> RefreshXmlAsync(int recordSetId, XmlRefreshOptions? options = null)
    {
        options ??= new XmlRefreshOptions();
        
        try
        {
            _logger.LogInformation($"[XML_ORCHESTRATOR] Rafraîchissement du RecordSet {recordSetId}");

            // Charger les métadonnées existantes
            var metadataFile = Path.Combine(_cacheBasePath, recordSetId.ToString(), "metadata.json");
            // A missing metadata.json means this id has no cache from an earlier successful run.
            if (!File.Exists(metadataFile))
            {
                return new XmlProcessingResult
                {
                    Success = false,
                    Message = $"RecordSet {recordSetId} introuvable"
                };
            }

            var metadataJson = await File.ReadAllTextAsync(metadataFile);
            var metadata = JsonDocument.Parse(metadataJson);
            // GetProperty throws if Source or Url is absent; the catch block below turns that into
            // a failure result.
            var xmlUrl = metadata.RootElement.GetProperty("Source").GetProperty("Url").GetString();

            // Retraiter avec les options
            return await ProcessXmlAsync(xmlUrl!, recordSetId, options);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"[XML_ORCHESTRATOR] Erreur lors du rafraîchissement du RecordSet {recordSetId}");
            return new XmlProcessingResult
            {
                Success = false,
                Message = "Erreur lors du rafraîchissement",
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Returns at most maxItems Item elements from the cached legacy file, or null when the file is
    /// missing or cannot be parsed.
    /// </summary>
    public async Task<string?> GeneratePreviewAsync(int recordSetId, int maxItems = 3)
    {
        try
        {
            var cachedFile = Path.Combine(_cacheBasePath, recordSetId.ToString(), "recordset.xml");
            
            if (!File.Exists(cachedFile))
            {
                _logger.LogWarning($"[XML_ORCHESTRATOR] Fichier recordset.xml introuvable pour RecordSet {recordSetId}");
                return null;
            }

            var xmlContent = await File.ReadAllTextAsync(cachedFile);
            
            var doc = XDocument.Parse(xmlContent);

            // 2. Sélectionner les balises <Item> à l'intérieur de <Items>
            var items = doc.Root?
                .Element("Items")?
                .Elements("Item")
                .Take(maxItems)
                .ToList();

            // 3. Retourner les premiers items            
            if (items == null || !items.Any())
                return xmlContent;
            
            // The selected elements still belong to the parsed document, so LINQ to XML copies
            // them when it places them in this new TVToolsDatas/Items wrapper.
            var resultDoc = new XDocument(
                new XElement("TVToolsDatas", new XElement("Items", items))
            );
            
            return resultDoc.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"[XML_ORCHESTRATOR] Erreur lors de la génération de l'aperçu pour RecordSet {recordSetId}");
            return null;
        }
    }

    /// <summary>
    /// Checks only that the content is well-formed XML. ItemCount counts every element, including
    /// the root; for example, &lt;rss&gt;&lt;channel&gt;&lt;item/&gt;&lt;/channel&gt;&lt;/rss&gt;
    /// gives 3.
    /// </summary>
    public async Task<XmlValidationResult> ValidateXmlAsync(string xmlContent)
    {
        // The parse runs on a thread-pool thread, and its exception text becomes the single entry
        // in Errors.
        return await Task.Run(() =>
        {
            try
            {
                var doc = XDocument.Parse(xmlContent);
                var root = doc.Root?.Name.LocalName;
                var itemCount = doc.Descendants().Count();

                return new XmlValidationResult
                {
                    IsValid = true,
                    RootElement = root,
                    ItemCount = itemCount,
                    Errors = []
                };
            }
            catch (Exception ex)
            {
                return new XmlValidationResult
                {
                    IsValid = false,
                    Errors = new[] { ex.Message }
                };
            }
        });
    }
}
