using NorraRia.Models.Users;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Tables (databases) and playlists stored as XML under MediasDir/misc/Databases. Failures
    /// come back in the result objects.
    /// </summary>
    public interface ITvtDatabaseService
    {
        Task<TvtDatabaseSchemaResult> GetSchemaAsync(TVTUser? user, int databaseId, bool includeAllMetadata = false);

        Task<TvtPlaylistCreateResult> CreatePlaylistAsync(TVTUser? user, int parentId, string name, string? title = null);

        Task<TvtRecordListResult> GetRecordsAsync(TVTUser? user, int databaseId, int page, int pageSize, string? sortBy, string? sortDirection, string? filter, bool includeFields);

        /// <summary>
        /// Null when the record or the database is not found or not accessible.
        /// </summary>
        Task<TvtRecordResult?> GetRecordAsync(TVTUser? user, int databaseId, int recordId);

        Task<TvtRecordOperationResult> CreateRecordAsync(TVTUser? user, int databaseId, Dictionary<string, object?> values, int? insertAtOrder);

        Task<TvtRecordOperationResult> UpdateRecordAsync(TVTUser? user, int databaseId, int recordId, Dictionary<string, object?> values);

        Task<TvtDatabaseOperationResult> DeleteRecordAsync(TVTUser? user, int databaseId, int recordId);

        Task<TvtDatabaseOperationResult> DeleteRecordsAsync(TVTUser? user, int databaseId, List<int> recordIds);

        Task<TvtDatabaseOperationResult> DeleteAllRecordsAsync(TVTUser? user, int databaseId);

        Task<TvtDatabaseOperationResult> MoveRecordAsync(TVTUser? user, int databaseId, int recordId, string direction);

        Task<TvtDatabaseOperationResult> SetRecordsOrderAsync(TVTUser? user, int databaseId, List<int> orderedRecordIds);
    }
}
