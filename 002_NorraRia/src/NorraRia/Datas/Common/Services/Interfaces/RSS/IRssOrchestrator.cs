using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Traitement complet d'un flux en RecordSet
    /// </summary>
    public interface IRssOrchestrator
    {
        Task<RssProcessingResult> ProcessRssFeedAsync(RssProcessingRequest request);

        Task<RssProcessingResult> ProcessRssFeedAsync(string url, int recordSetId);
    }
}
