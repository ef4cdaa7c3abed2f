using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Databases.Recordset.Interfaces
{
    /// <summary>
    /// Contract for the cached data feeds, their reference counts, expiry and error state.
    /// Temporary entries can be reused across sessions by rebinding their source and session id.
    /// </summary>
    public interface IRecordsetCacheRepository
    {
        /// <summary>
        /// Fetches one cached feed by its key.
        /// </summary>
        Task<RecordSetCacheModel> GetRecordSetByIdAsync(int id);

        /// <summary>
        /// Returns the new feed id; a null update frequency is passed through as is.
        /// </summary>
        Task<int> CreateRecordSetAsync(string sourceUrl, string cachePath, string sourceType, int? updateFrequency);

        Task UpdateLastAccessAsync(int id);

        Task UpdateLastFetchAsync(int id);

        Task DeleteRecordSetAsync(int id);

        /// <summary>
        /// Increments the stored reference count; paired with DecrementRefCountAsync so shared
        /// feeds are counted once per user.
        /// </summary>
        Task IncrementRefCountAsync(int id);

        Task DecrementRefCountAsync(int id);

        /// <summary>
        /// Only entries flagged active, unlike GetAllRecordSetsAsync.
        /// </summary>
        Task<List<RecordSetCacheModel>> GetActiveRecordSetsAsync();

        Task<List<RecordSetCacheModel>> GetAllRecordSetsAsync();

        /// <summary>
        /// The threshold is a number of days, not a date.
        /// </summary>
        Task<List<RecordSetCacheModel>> GetExpiredRecordSetsAsync(int daysThreshold);

        /// <summary>
        /// Takes an absolute last-access date, unlike GetExpiredRecordSetsAsync which takes days.
        /// </summary>
        Task<List<RecordSetCacheModel>> GetUnusedRecordSetsAsync(DateTime lastAccessThreshold);

        Task<List<RecordSetCacheModel>> GetRecordSetsToUpdateAsync();

        /// <summary>
        /// A null expiresAt is accepted by the signature.
        /// </summary>
        Task SetExpirationDateAsync(int id, DateTime? expiresAt);

        Task<int> CreateTemporaryRecordSetAsync(string sourceUrl, string cachePath, string sourceType, int? updateFrequency);

        Task<List<RecordSetCacheModel>> GetTemporaryRecordSetsAsync();

        /// <summary>
        /// Sets the reference count outright instead of stepping it.
        /// </summary>
        Task UpdateRefCountAsync(int id, int refCount);

        /// <summary>
        /// Lookup by source URL, alongside GetRecordSetBySourceUrlAsync below.
        /// </summary>
        Task<RecordSetCacheModel> GetByUrlAsync(string sourceUrl);

        /// <summary>
        /// Recherche un RecordSet par son URL de source
        /// </summary>
        Task<RecordSetCacheModel> GetRecordSetBySourceUrlAsync(string sourceUrl);

        Task<bool> UpdateRecordSetTitleAsync(int recordSetId, string title);

        Task<bool> UpdateRecordSetVisibilityAsync(RecordSetCacheModel recordSet);

        Task<bool> UpdateRecordSetSourceTypeAsync(int recordSetId, string sourceType);

        Task<bool> UpdateRecordSetFrequencyAsync(int recordSetId, int frequencyMinutes);

        /// <summary>
        /// Récupère n'importe quel RecordSet temporaire disponible pour réutilisation
        /// </summary>
        Task<RecordSetCacheModel> GetAnyTemporaryRecordSetAsync();

        /// <summary>
        /// Met à jour la source (URL) et le type d'un RecordSet
        /// </summary>
        Task UpdateRecordSetSourceAsync(int recordSetId, string sourceUrl, string sourceType);

        /// <summary>
        /// Récupère un RecordSet temporaire pour une session spécifique
        /// </summary>
        Task<RecordSetCacheModel> GetTemporaryRecordSetForSessionAsync(string sessionId);

        /// <summary>
        /// Met à jour l'ID de session d'un RecordSet
        /// </summary>
        Task UpdateRecordSetSessionIdAsync(int recordSetId, string sessionId);

        /// <summary>
        /// Met à jour la date de dernier accès depuis un device pour déclencher la rétention de 30 jours
        /// </summary>
        Task UpdateLastDeviceAccessAsync(int recordSetId);

        /// <summary>
        /// Récupère les RecordSets mis en avant (featured) pour affichage côté device
        /// Utilisation: Table RecordSetCache, sources actives, featured = 1
        /// </summary>
        /// <returns>Liste des RecordSets featured avec leurs métadonnées</returns>
        Task<List<RecordSetCacheModel>> GetFeaturedAsync();

        /// <summary>
        /// Récupère tous les RecordSets liés à un MediaRoot (cascade)
        /// Utilisé pour désactiver les flux quand un MediaRoot est sauvegardé
        /// </summary>
        /// <param name="mediaRootId">ID du MediaRoot</param>
        /// <returns>Liste des RecordSets correspondant aux MediaItems de ce MediaRoot</returns>
        Task<List<RecordSetCacheModel>> GetByMediaRootIdAsync(int mediaRootId);

        /// <summary>
        /// The failure count and last error are written together so they stay consistent;
        /// lastErrorDate may be null.
        /// </summary>
        Task<bool> UpdateRecordSetErrorStateAsync(int recordSetId, int consecutiveFailures, string lastErrorMessage, DateTime? lastErrorDate);
        Task<bool> DeactivateRecordSetAsync(int recordSetId, string deactivationType, string reason);
        /// <summary>
        /// Applies one active flag to every feed and returns how many rows were changed.
        /// </summary>
        Task<int> SetAllActiveStatusAsync(bool isActive, string? deactivationType = null, string? reason = null);
        Task<bool> ReactivateRecordSetAsync(int recordSetId);
    }
}
