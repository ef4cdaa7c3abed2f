using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Correspondance URL d'origine / fichier local des médias d'un RecordSet
    /// </summary>
    public interface IRssMediaMappingService
    {
        Task<RssMediaInfo?> GetMediaByUrlAsync(int recordSetId, string mediaUrl);

        Task AddOrUpdateMediaAsync(int recordSetId, string mediaUrl, string localFileName, long fileSize, string contentType);
    }
}
