/*
 * Manages RecordSetCache rows through the repository and reads a RecordSet's cached output file
 * from disk. A lookup or creation by URL returns an existing row and refreshes its last-access
 * time, or creates a row with an empty title and flags it IsNew. Temporary RecordSets get the
 * caller's session id after creation. The remaining methods pass straight to the repository.
 */
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// RecordSets partagés : une ligne RecordSetCache par URL, et leur cache MediasDir/misc/cache/rss/{id}
    /// </summary>
    public class RecordSetCacheService : IRecordSetCacheService
    {
        private readonly IRecordsetCacheRepository _repository;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<RecordSetCacheService> _logger;

        public RecordSetCacheService(IRecordsetCacheRepository repository, ITVToolsConfiguration configuration, ILogger<RecordSetCacheService> logger)
        {
            _repository = repository;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// A hit returns the stored row after touching its last access. The IsNew flag is not set
        /// on it.
        /// </summary>
        public async Task<RecordSetCacheModel?> GetOrCreateRecordSetAsync(string sourceUrl, string sourceType)
        {
            var existing = await _repository.GetByUrlAsync(sourceUrl);
            if (existing != null)
            {
                await _repository.UpdateLastAccessAsync(existing.Id);
                return existing;
            }

            // An id of zero or less is treated as a failed creation and yields null.
            var id = await _repository.CreateRecordSetAsync(sourceUrl, "", sourceType, null);
            if (id <= 0)
            {
                _logger.LogError("[RecordSetCache] Création impossible pour {Url}", sourceUrl);
                return null;
            }

            // The row is read back after creation so the caller gets the stored values. IsNew is
            // set only on this path.
            var created = await _repository.GetRecordSetByIdAsync(id);
            if (created != null)
            {
                created.IsNew = true;
            }
            return created;
        }

        public async Task<int> CreateTemporaryRecordSetAsync(string sourceUrl, string sourceType, string sessionId)
        {
            // The session id is attached only when creation returned a positive id. The id is
            // returned either way, so callers must check that it is greater than 0.
            var id = await _repository.CreateTemporaryRecordSetAsync(sourceUrl, "", sourceType, null);
            if (id > 0)
            {
                await _repository.UpdateRecordSetSessionIdAsync(id, sessionId);
            }
            return id;
        }

        public async Task<string?> GetRecordSetDataAsync(int recordSetId, string format)
        {
            // Example: id 42 and format "xml" give MediasDir/misc/cache/rss/42/recordset.xml. A
            // missing file returns null instead of throwing.
            var path = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", recordSetId.ToString(), $"recordset.{format}");
            return File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
        }

        /// <summary>
        /// 0 means no RecordSet exists for this URL.
        /// </summary>
        public async Task<int> GetRecordSetIdByUrlAsync(string sourceUrl) =>
            (await _repository.GetByUrlAsync(sourceUrl))?.Id ?? 0;

        /// <summary>
        /// Un RecordSet permanent n'a plus de date d'expiration.
        /// </summary>
        public Task MarkRecordSetAsPermanentAsync(int recordSetId) =>
            _repository.SetExpirationDateAsync(recordSetId, null);

        public Task<bool> UpdateRecordSetSourceTypeAsync(int recordSetId, string sourceType) =>
            _repository.UpdateRecordSetSourceTypeAsync(recordSetId, sourceType);

        public Task<bool> UpdateRecordSetTitleAsync(int recordSetId, string title) =>
            _repository.UpdateRecordSetTitleAsync(recordSetId, title);
    }
}
