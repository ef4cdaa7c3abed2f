using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum;

/// <summary>
/// Service Solum ESL : token et mise à jour des images des labels
/// </summary>
public interface ISolumEslService
{
    Task<SolumTokenStatus> GetTokenStatusAsync();
    Task CheckAndRefreshTokenIfNeededAsync(bool forceRefresh = false);
    Task<int> CheckAndUpdateImagesAsync(string companyCode, string storeCode, SolumTaskExecutionMetrics? metricsCollector = null);
}
