/*
 * Keeps, per record set, a JSON file that maps original media URLs to the local file downloaded
 * for each, inside that record set's folder in the RSS cache. Every read loads the file again and
 * looks the URL up without regard to case. Writes load the file, update one entry and rewrite the
 * whole file inside a single process-wide lock, so concurrent updates in this process do not lose
 * each other's entries.
 */
using System.Text.Json;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Correspondance URL / fichier local des médias d'un RecordSet, gardée dans media_mapping.json de son cache
    /// </summary>
    public class RssMediaMappingService : IRssMediaMappingService
    {
        /// <summary>
        /// Static, so one lock covers every instance and every record set; GetMediaByUrlAsync reads
        /// without taking it.
        /// </summary>
        private static readonly SemaphoreSlim FileLock = new(1, 1);
        private readonly string _cacheBasePath;

        public RssMediaMappingService(ITVToolsConfiguration configuration)
        {
            _cacheBasePath = Path.Combine(configuration.MediasDir, "misc", "cache", "rss");
        }

        public async Task<RssMediaInfo?> GetMediaByUrlAsync(int recordSetId, string mediaUrl)
        {
            var mapping = await LoadAsync(recordSetId);
            // A missing file gives an empty mapping, so the lookup then returns null.
            return mapping.Mappings.TryGetValue(mediaUrl, out var info) ? info : null;
        }

        public async Task AddOrUpdateMediaAsync(int recordSetId, string mediaUrl, string localFileName, long fileSize, string contentType)
        {
            await FileLock.WaitAsync();
            try
            {
                var mapping = await LoadAsync(recordSetId);
                var now = DateTime.UtcNow;
                // The download date is set only when the URL is first added; later calls keep it
                // and refresh the other fields.
                if (!mapping.Mappings.TryGetValue(mediaUrl, out var info))
                {
                    info = new RssMediaInfo { OriginalUrl = mediaUrl, DownloadDate = now };
                    mapping.Mappings[mediaUrl] = info;
                }
                info.LocalFileName = localFileName;
                info.FileSize = fileSize;
                info.ContentType = contentType;
                info.LastUsedDate = now;
                // Every call adds one, including repeated calls for the same URL.
                info.ReferenceCount++;
                mapping.RecordSetId = recordSetId;
                mapping.LastUpdated = now;

                var path = GetPath(recordSetId);
                // The record set's folder may not exist before its first write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(mapping, new JsonSerializerOptions { WriteIndented = true }));
            }
            finally
            {
                FileLock.Release();
            }
        }

        private async Task<RssMediaMapping> LoadAsync(int recordSetId)
        {
            var path = GetPath(recordSetId);
            if (!File.Exists(path))
            {
                return new RssMediaMapping { RecordSetId = recordSetId };
            }

            // A file that deserializes to null becomes an empty mapping with id 0;
            // AddOrUpdateMediaAsync sets the id again before writing.
            var stored = JsonSerializer.Deserialize<RssMediaMapping>(await File.ReadAllTextAsync(path)) ?? new RssMediaMapping();
            // Le comparateur insensible à la casse du modèle est rétabli après lecture
            return new RssMediaMapping
            {
                RecordSetId = stored.RecordSetId,
                LastUpdated = stored.LastUpdated,
                Mappings = new Dictionary<string, RssMediaInfo>(stored.Mappings, StringComparer.OrdinalIgnoreCase)
            };
        }

        private string GetPath(int recordSetId) => Path.Combine(_cacheBasePath, recordSetId.ToString(), "media_mapping.json");
    }
}
