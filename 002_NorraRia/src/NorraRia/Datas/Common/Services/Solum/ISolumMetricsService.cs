using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum;

/// <summary>
/// Métriques et historique des exécutions de la tâche Solum
/// </summary>
public interface ISolumMetricsService
{
    SolumTaskExecutionMetrics StartExecution(int? taskExecutionId = null);
    Task CompleteExecutionAsync(SolumTaskExecutionMetrics metrics, SolumTokenStatus tokenStatus);
}
