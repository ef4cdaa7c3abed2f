using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// RecordSets partagés de la table RecordSetCache et leur cache disque
    /// </summary>
    public interface IRecordSetCacheService
    {
        Task<RecordSetCacheModel?> GetOrCreateRecordSetAsync(string sourceUrl, string sourceType);

        Task<int> CreateTemporaryRecordSetAsync(string sourceUrl, string sourceType, string sessionId);

        /// <summary>
        /// Contenu de recordset.{format} du cache, ou null.
        /// </summary>
        Task<string?> GetRecordSetDataAsync(int recordSetId, string format);

        /// <summary>
        /// 0 quand aucun RecordSet n'a cette URL.
        /// </summary>
        Task<int> GetRecordSetIdByUrlAsync(string sourceUrl);

        Task MarkRecordSetAsPermanentAsync(int recordSetId);

        Task<bool> UpdateRecordSetSourceTypeAsync(int recordSetId, string sourceType);

        Task<bool> UpdateRecordSetTitleAsync(int recordSetId, string title);
    }
}
