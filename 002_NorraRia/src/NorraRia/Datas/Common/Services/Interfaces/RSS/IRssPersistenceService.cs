using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Écriture d'un RecordSet traité dans son cache (MediasDir/misc/cache/rss/{id})
    /// </summary>
    public interface IRssPersistenceService
    {
        Task<RssPersistenceResult> SaveAsync(string sourceUrl, string sourceContent, string transformedXml, RssPersistenceOptions options);
    }
}
