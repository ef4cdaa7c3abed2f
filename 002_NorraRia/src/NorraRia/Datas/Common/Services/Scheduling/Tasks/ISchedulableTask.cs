using NorraRia.Models.Scheduling;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks;

/// <summary>
/// Une tâche que le planificateur exécute pour un type de ScheduledTasks
/// </summary>
public interface ISchedulableTask
{
    /// <summary>
    /// customParameters est la colonne CustomParameters de la tâche (JSON); execution est la
    /// ligne TaskExecutions de cette exécution, quand il y en a une.
    /// </summary>
    Task<TaskExecutionResult> ExecuteAsync(string customParameters, TaskExecution? execution = null, CancellationToken cancellationToken = default);
}
