using NorraRia.Models.Recordset;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Traitement d'un RecordSet selon son type de source
    /// </summary>
    public interface IRecordSetProcessorService
    {
        /// <summary>
        /// XML TVToolsDatas produit, ou null en cas d'échec.
        /// </summary>
        Task<string?> ProcessRssFeedAsync(string sourceUrl, int recordSetId, bool downloadMedia);

        Task<XmlProcessingResult> ProcessAsync(RecordSetCacheModel recordSet, bool limitToThreeItems);
    }
}
