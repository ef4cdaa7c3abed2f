using NorraRia.Datas.Common.Services.AI;

namespace NorraRia.Datas.Databases.AI
{
    /// <summary>
    /// Rows of AIUsageMetrics, one per AI call, found again by RequestId.
    /// </summary>
    public interface IAIUsageRepository
    {
        Task<int> InsertAsync(AIUsageMetric metric);
        /// <summary>
        /// Sets the columns named by the non-null public properties of <paramref name="updates"/>.
        /// </summary>
        Task UpdateAsync(Guid requestId, object updates);
        Task<AIUsageStats> GetDailyStatsAsync(DateTime date, string? provider = null);
        Task<AIUsageStats> GetMonthlyStatsAsync(int year, int month, string? provider = null);
        Task<List<AIUsageByModel>> GetStatsByModelAsync(DateTime startDate, DateTime endDate);
    }
}
