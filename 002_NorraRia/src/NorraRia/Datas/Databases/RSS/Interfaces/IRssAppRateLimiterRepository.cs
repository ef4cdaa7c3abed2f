using NorraRia.Datas.Common.Services.Implementations.RSS;

namespace NorraRia.Datas.Databases.RSS.Interfaces
{
    /// <summary>
    /// Créneaux partagés entre processus pour les appels à RSS.app (table RssAppRateLimit)
    /// </summary>
    public interface IRssAppRateLimiterRepository
    {
        Task<bool> TryAcquireSlotAsync(string processId, string operationName, double minimumDelayMs);

        Task<RateLimiterStats> GetStatsAsync();

        Task<bool> ForceCleanupAsync();
    }
}
