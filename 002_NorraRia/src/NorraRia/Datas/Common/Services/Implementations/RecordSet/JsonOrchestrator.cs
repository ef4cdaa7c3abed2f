/*
 * Turns a JSON source at a URL into a per-recordset cache folder under
 * MediasDir/misc/cache/json/{id}. ProcessJsonAsync downloads the source, checks that it parses and
 * hands it to the parser service. It then writes source.json, recordset.xml (built by the data
 * transformer), recordset.json and metadata.json. The methods share state only through
 * metadata.json: RefreshJsonAsync reads the URL and path options back from it to rerun processing,
 * ConfigureMappingAsync adds a Mapping entry to it, and ProcessJsonAsync keeps that entry when it
 * rewrites the file, so refresh and mapping need a completed processing run first. Every public
 * method catches failures and reports them as a result object, false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Models.Recordset;
using TVTools.Plugins.Interfaces.Models;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
using NorraRia.Datas.Common.Services.Shared;
namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Orchestration du traitement des sources JSON pour les RecordSets
    /// </summary>
    public class JsonOrchestrator : IJsonOrchestrator
    {
        private readonly ILogger<JsonOrchestrator> _logger;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ISecureDownloadService _downloadService;
        private readonly ITVToolsDataTransformer _dataTransformer;
        private readonly IDataParserService _parserService;
        /// <summary>
        /// Root shared by all recordsets; each method appends the recordset id as a folder name, so
        /// id 12 maps to …/misc/cache/json/12.
        /// </summary>
        private readonly string _cacheBasePath;

        public JsonOrchestrator(
            ILogger<JsonOrchestrator> logger,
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
            // The base path is captured once from MediasDir here, so every method of this instance
            // works under the same root.
            _cacheBasePath = Path.Combine(configuration.MediasDir, "misc", "cache", "json");
        }

        /// <summary>
        /// Télécharge, valide et transforme une source JSON en RecordSet
        /// </summary>
        public async Task<JsonProcessingResult> ProcessJsonAsync(string jsonUrl, int recordSetId, JsonProcessingOptions options = null)
        {
            // RefreshJsonAsync passes its JsonRefreshOptions in here, which is how the RootPath
            // and ItemsPath recovered from metadata reach this method.
            if (options == null)
                options = new JsonProcessingOptions();

            try
            {
                _logger.LogInformation($"[JSON_ORCHESTRATOR] Début du traitement JSON pour RecordSet {recordSetId}");

                // No cancellation is possible. A failed download returns before anything is
                // written, so an existing cache folder for this id stays untouched.
                var downloadResult = await _downloadService.DownloadRssAsync(jsonUrl, CancellationToken.None);
                if (!downloadResult.Success)
                {
                    return new JsonProcessingResult
                    {
                        Success = false,
                        Message = "Échec du téléchargement : " + downloadResult.ErrorMessage
                    };
                }

                // Only IsValid and Errors are used here; the paths detected during validation are
                // not used by this method.
                var validation = await ValidateJsonAsync(downloadResult.Content);
                if (!validation.IsValid)
                {
                    return new JsonProcessingResult
                    {
                        Success = false,
                        Message = "JSON invalide : " + string.Join(", ", validation.Errors)
                    };
                }

                var cachePath = Path.Combine(_cacheBasePath, recordSetId.ToString());
                var items = await _parserService.ParseJsonAsync(downloadResult.Content, cachePath);

                // MaxItems of zero or less means no limit. With 50 parsed items and MaxItems 20,
                // the first 20 in parser order are kept, and that shortened list feeds the XML,
                // the JSON and ItemCount alike.
                if (options.MaxItems > 0 && items.Count > options.MaxItems)
                    items = items.Take(options.MaxItems).ToList();

                // CreateDirectory does nothing when the folder already exists, so a second run
                // overwrites the same files in place.
                Directory.CreateDirectory(cachePath);

                // Conservation du JSON source
                var sourcePath = Path.Combine(cachePath, "source.json");
                // The raw download is stored in full, even when MaxItems trimmed the items.
                await File.WriteAllTextAsync(sourcePath, downloadResult.Content);

                // Link, category, author and guid come from the item's Fields dictionary. A
                // missing key gives an empty string, while a key present with a null value gives
                // null.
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

                // Génération du XML TVTools
                var xml = _dataTransformer.TransformToXml(rssItems);
                // This path is the one returned to the caller as OutputPath.
                var outputPath = Path.Combine(cachePath, "recordset.xml");
                await File.WriteAllTextAsync(outputPath, xml);

                // Génération du JSON
                var json = ConvertItemsToJson(items);
                // Built straight from the parsed items rather than from rssItems, so the full
                // Fields dictionary and the raw description end up in recordset.json.
                var jsonPath = Path.Combine(cachePath, "recordset.json");
                await File.WriteAllTextAsync(jsonPath, json);

                // Métadonnées
                var metadata = new
                {
                    RecordSetId = recordSetId,
                    Source = new
                    {
                        Url = jsonUrl,
                        Type = "json",
                        Encoding = options.Encoding
                    },
                    Processing = new
                    {
                        LastProcessed = DateTime.UtcNow,
                        ItemCount = items.Count,
                        RootPath = options.RootPath,
                        ItemsPath = options.ItemsPath
                    }
                };
                var metadataPath = Path.Combine(cachePath, "metadata.json");
                var metadataOptions = new JsonSerializerOptions { WriteIndented = true };
                // Rewriting metadata.json replaces the whole file, so a Mapping stored by
                // ConfigureMappingAsync is first carried over from the previous file.
                var metadataContent = JsonSerializer.Serialize(metadata, metadataOptions);
                // On a first run there is no previous file, and the freshly serialized metadata is
                // written as is.
                if (File.Exists(metadataPath))
                {
                    try
                    {
                        using (var existing = JsonDocument.Parse(await File.ReadAllTextAsync(metadataPath)))
                        {
                            if (existing.RootElement.ValueKind == JsonValueKind.Object
                                && existing.RootElement.TryGetProperty("Mapping", out var existingMapping))
                            {
                                // The anonymous object is round-tripped through a dictionary so
                                // that a key can be added. Its values come back as JsonElement and
                                // serialize unchanged.
                                var merged = JsonSerializer.Deserialize<Dictionary<string, object>>(metadataContent);
                                // Clone gives an element that no longer depends on the document
                                // disposed at the end of the using block.
                                merged["Mapping"] = existingMapping.Clone();
                                metadataContent = JsonSerializer.Serialize(merged, metadataOptions);
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        // Unreadable previous metadata: it is replaced as before.
                    }
                }
                // Write errors here, like any other non-JSON error above, fall through to the
                // outer catch. Files already written by this run stay on disk.
                await File.WriteAllTextAsync(metadataPath, metadataContent);

                _logger.LogInformation($"[JSON_ORCHESTRATOR] Traitement terminé : {items.Count} items traités");

                return new JsonProcessingResult
                {
                    Success = true,
                    Message = "Traitement JSON réussi",
                    ItemsProcessed = items.Count,
                    OutputPath = outputPath
                };
            }
            catch (Exception ex)
            {
                // Any exception ends the run with Success false. Error carries the exception
                // message, while Message stays generic.
                _logger.LogError(ex, $"[JSON_ORCHESTRATOR] Erreur lors du traitement JSON pour RecordSet {recordSetId}");
                return new JsonProcessingResult
                {
                    Success = false,
                    Message = "Erreur lors du traitement JSON",
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Rafraîchit un RecordSet à partir de la source enregistrée dans ses métadonnées
        /// </summary>
        public async Task<JsonProcessingResult> RefreshJsonAsync(int recordSetId, JsonRefreshOptions options = null)
        {
            if (options == null)
                options = new JsonRefreshOptions();

            try
            {
                _logger.LogInformation($"[JSON_ORCHESTRATOR] Rafraîchissement du RecordSet {recordSetId}");

                // metadata.json exists only once a ProcessJsonAsync run for this id has reached
                // its metadata step.
                var metadataPath = Path.Combine(_cacheBasePath, recordSetId.ToString(), "metadata.json");
                if (!File.Exists(metadataPath))
                {
                    return new JsonProcessingResult
                    {
                        Success = false,
                        Message = $"RecordSet {recordSetId} introuvable"
                    };
                }

                var metadataJson = await File.ReadAllTextAsync(metadataPath);
                var document = JsonDocument.Parse(metadataJson);
                var root = document.RootElement;
                // GetProperty throws when Source or Url is absent; the catch below turns that into
                // a failed result.
                var url = root.GetProperty("Source").GetProperty("Url").GetString();

                // Only the two path options are taken from metadata. Every other option keeps the
                // caller's value or its default, and the stored Encoding is not read back.
                if (root.TryGetProperty("Processing", out var processing))
                {
                    if (processing.TryGetProperty("RootPath", out var rootPath))
                        options.RootPath = rootPath.GetString();
                    if (processing.TryGetProperty("ItemsPath", out var itemsPath))
                        options.ItemsPath = itemsPath.GetString();
                }

                // Reprocessing rewrites every cache file, and the Mapping carry-over in
                // ProcessJsonAsync keeps a configured mapping. Errors inside that call are already
                // turned into a result there.
                return await ProcessJsonAsync(url, recordSetId, options);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[JSON_ORCHESTRATOR] Erreur lors du rafraîchissement du RecordSet {recordSetId}");
                return new JsonProcessingResult
                {
                    Success = false,
                    Message = "Erreur lors du rafraîchissement",
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Retourne le contenu XML généré pour un RecordSet
        /// </summary>
        public async Task<string> GeneratePreviewAsync(int recordSetId, int maxItems = 3)
        {
            try
            {
                // The whole recordset.xml from the last processing run is returned as text. A
                // missing file and a read error both give null, so only the log tells them apart.
                var xmlPath = Path.Combine(_cacheBasePath, recordSetId.ToString(), "recordset.xml");
                if (!File.Exists(xmlPath))
                {
                    _logger.LogWarning($"[JSON_ORCHESTRATOR] Fichier recordset.xml introuvable pour RecordSet {recordSetId}");
                    return null;
                }

                return await File.ReadAllTextAsync(xmlPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[JSON_ORCHESTRATOR] Erreur lors de la génération de l'aperçu pour RecordSet {recordSetId}");
                return null;
            }
        }

        /// <summary>
        /// Valide un contenu JSON et détecte ses chemins
        /// </summary>
        public async Task<JsonValidationResult> ValidateJsonAsync(string jsonContent)
        {
            // The synchronous parse runs on the thread pool, so callers await it like the other
            // service calls.
            return await Task.Run(() =>
            {
                try
                {
                    using (var document = JsonDocument.Parse(jsonContent))
                    {
                        var root = document.RootElement;
                        var isArray = root.ValueKind == JsonValueKind.Array;
                        // A non-array root counts as one item. "[{},{}]" gives 2, an object gives
                        // 1, and a bare scalar such as 42 also gives 1 but yields no paths.
                        var itemCount = isArray ? root.GetArrayLength() : 1;
                        var paths = new List<string>();

                        // Paths are sampled from the first array element only. Keys that appear
                        // only in later elements are not listed, and an empty array yields no
                        // paths.
                        if (isArray && root.GetArrayLength() > 0)
                            ExtractPaths(root[0], "", paths);
                        else if (root.ValueKind == JsonValueKind.Object)
                            ExtractPaths(root, "", paths);

                        return new JsonValidationResult
                        {
                            IsValid = true,
                            IsArray = isArray,
                            ItemCount = itemCount,
                            DetectedPaths = paths.ToArray(),
                            Errors = Array.Empty<string>()
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure lands here; the exception message becomes the single
                    // error, and the other fields keep their defaults.
                    return new JsonValidationResult
                    {
                        IsValid = false,
                        Errors = new[] { ex.Message }
                    };
                }
            });
        }

        /// <summary>
        /// Enregistre la configuration de mapping dans les métadonnées du RecordSet
        /// </summary>
        public async Task<bool> ConfigureMappingAsync(int recordSetId, JsonMappingConfiguration mapping)
        {
            try
            {
                var cachePath = Path.Combine(_cacheBasePath, recordSetId.ToString());
                var metadataPath = Path.Combine(cachePath, "metadata.json");
                // A mapping can only be attached once processing has created the metadata file for
                // this id.
                if (!File.Exists(metadataPath))
                {
                    _logger.LogWarning($"[JSON_ORCHESTRATOR] Métadonnées introuvables pour RecordSet {recordSetId}");
                    return false;
                }

                var metadataJson = await File.ReadAllTextAsync(metadataPath);
                // Existing values deserialize as JsonElement and are written back unchanged. Only
                // the Mapping key is set, replacing any previous mapping.
                var metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(metadataJson);
                metadata["Mapping"] = mapping;

                var serializerOptions = new JsonSerializerOptions { WriteIndented = true };
                await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, serializerOptions));

                _logger.LogInformation($"[JSON_ORCHESTRATOR] Mapping configuré pour RecordSet {recordSetId}");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including unparsable metadata, is logged and reported as false.
                _logger.LogError(ex, $"[JSON_ORCHESTRATOR] Erreur lors de la configuration du mapping pour RecordSet {recordSetId}");
                return false;
            }
        }

        /// <summary>
        /// Extrait récursivement les chemins d'un élément JSON
        /// </summary>
        private void ExtractPaths(JsonElement element, string currentPath, List<string> paths)
        {
            // Depth-first walk that records every property path. For {"a":{"b":1},"c":[{"d":2}]}
            // it adds a, a.b, c, c[], c[].d; scalars add nothing of their own.
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        var path = string.IsNullOrEmpty(currentPath) ? property.Name : currentPath + "." + property.Name;
                        paths.Add(path);
                        ExtractPaths(property.Value, path, paths);
                    }
                    break;

                case JsonValueKind.Array:
                    if (element.GetArrayLength() > 0)
                    {
                        // Arrays get a "[]" suffix and only their first element is explored. A
                        // nested array therefore yields paths such as x[][], and an empty array
                        // adds no entry.
                        var arrayPath = currentPath + "[]";
                        paths.Add(arrayPath);
                        ExtractPaths(element[0], arrayPath, paths);
                    }
                    break;
            }
        }

        /// <summary>
        /// Convertit les items en JSON
        /// </summary>
        private string ConvertItemsToJson(List<PreviewItem> items)
        {
            // The link, category and author values appear twice, at top level and again inside
            // fields, because the whole Fields dictionary is serialized. A missing PublishDate
            // gives a null pubDate.
            var data = items.Select(item => new
            {
                title = item.Title,
                description = item.Description,
                link = item.Fields.ContainsKey("link") ? item.Fields["link"]?.ToString() : "",
                imageUrl = item.ImageUrl,
                pubDate = item.PublishDate?.ToString("yyyy-MM-dd HH:mm:ss"),
                category = item.Fields.ContainsKey("category") ? item.Fields["category"]?.ToString() : "",
                author = item.Fields.ContainsKey("author") ? item.Fields["author"]?.ToString() : "",
                fields = item.Fields
            });

            var serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            return JsonSerializer.Serialize(data, serializerOptions);
        }
    }
}
