namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Records each AI call in AIUsageMetrics: a row at the start, tokens and costs at the end.
    /// </summary>
    public interface IAIUsageTrackingService
    {
        Task<Guid> StartTrackingAsync(AIUsageContext context);
        Task UpdateTokensAsync(Guid requestId, int inputTokens, int outputTokens);
        Task CompleteTrackingAsync(Guid requestId, AIUsageResult result);
    }
}
