/*
 * Saves a processed record set to files in its cache folder, then marks the cache row as fetched.
 * SaveAsync writes the source text when asked, the transformed XML, a JSON array derived from that
 * XML, and a metadata file whose other keys are kept. An id of zero or less is refused at once.
 * Any exception while writing is logged and returned as a failed result instead of being thrown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Écrit un RecordSet traité dans MediasDir/misc/cache/rss/{id} : source.xml, recordset.xml,
    /// recordset.json (tableau des éléments) et metadata.json, puis date la ligne RecordSetCache
    /// </summary>
    public class RssPersistenceService : IRssPersistenceService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly ITVToolsConfiguration _configuration;
        private readonly IRecordsetCacheRepository _repository;
        private readonly ILogger<RssPersistenceService> _logger;

        public RssPersistenceService(ITVToolsConfiguration configuration, IRecordsetCacheRepository repository, ILogger<RssPersistenceService> logger)
        {
            _configuration = configuration;
            _repository = repository;
            _logger = logger;
        }

        public async Task<RssPersistenceResult> SaveAsync(string sourceUrl, string sourceContent, string transformedXml, RssPersistenceOptions options)
        {
            if (options.RecordSetId <= 0)
            {
                return new RssPersistenceResult { Success = false, ErrorMessage = "RecordSet inconnu" };
            }

            try
            {
                var cacheDir = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", options.RecordSetId.ToString());
                // Created before any write; an existing folder is left as it is.
                Directory.CreateDirectory(cacheDir);
                var xmlPath = Path.Combine(cacheDir, "recordset.xml");

                if (options.CreateBackup && File.Exists(xmlPath))
                {
                    // The copy overwrites any older .bak, so only the previous version is kept.
                    File.Copy(xmlPath, xmlPath + ".bak", true);
                }
                // Written only when requested and non-empty; otherwise any earlier source.xml
                // stays on disk.
                if (options.SaveSource && !string.IsNullOrEmpty(sourceContent))
                {
                    await File.WriteAllTextAsync(Path.Combine(cacheDir, "source.xml"), sourceContent);
                }

                // If ToJsonRows then throws on this XML, recordset.xml is already replaced while
                // recordset.json and metadata.json keep their old content, and a failure is
                // returned.
                await File.WriteAllTextAsync(xmlPath, transformedXml);
                var rows = ToJsonRows(transformedXml);
                await File.WriteAllTextAsync(Path.Combine(cacheDir, "recordset.json"), rows.ToJsonString(JsonOptions));
                // The item count is the number of rows, so XML with 12 Item elements gives
                // itemCount 12.
                await UpdateMetadataAsync(Path.Combine(cacheDir, "metadata.json"), sourceUrl, rows.Count);

                if (options.UpdateLastModified)
                {
                    // The database row is updated last, only after every file was written.
                    await _repository.UpdateLastFetchAsync(options.RecordSetId);
                }

                return new RssPersistenceResult { Success = true, RecordSetId = options.RecordSetId, FilePath = xmlPath };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RSS_PERSIST] Écriture impossible du RecordSet {Id}", options.RecordSetId);
                return new RssPersistenceResult { Success = false, RecordSetId = options.RecordSetId, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Un objet par Item du XML TVToolsDatas, une propriété par élément enfant.
        /// </summary>
        public static JsonArray ToJsonRows(string transformedXml)
        {
            var rows = new JsonArray();
            // Item elements are found at any depth, but only by that exact name with no namespace.
            foreach (var item in XDocument.Parse(transformedXml).Descendants("Item"))
            {
                var row = new JsonObject();
                foreach (var field in item.Elements())
                {
                    // A repeated child name in one item keeps the last value, so two Category
                    // elements leave only the second.
                    row[field.Name.LocalName] = field.Value;
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Met à jour les clés du traitement ; les autres (mapping, Translation, ...) restent.
        /// </summary>
        private static async Task UpdateMetadataAsync(string metadataPath, string sourceUrl, int itemCount)
        {
            // An existing file whose JSON is not an object starts over as an empty object; invalid
            // JSON throws, and SaveAsync reports that as a failure.
            var metadata = File.Exists(metadataPath)
                ? JsonNode.Parse(await File.ReadAllTextAsync(metadataPath)) as JsonObject ?? new JsonObject()
                : new JsonObject();
            metadata["sourceUrl"] = sourceUrl;
            metadata["itemCount"] = itemCount;
            // Round-trip ISO 8601 format, in UTC.
            metadata["lastUpdate"] = DateTime.UtcNow.ToString("o");
            await File.WriteAllTextAsync(metadataPath, metadata.ToJsonString(JsonOptions));
        }
    }
}
