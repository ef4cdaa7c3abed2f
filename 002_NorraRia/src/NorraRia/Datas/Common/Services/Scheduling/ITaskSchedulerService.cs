using NorraRia.Models.Scheduling;

namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Planificateur des tâches de la table ScheduledTasks
/// </summary>
public interface ITaskSchedulerService
{
    Task<List<ScheduledTask>> GetAllTasksAsync();

    /// <summary>
    /// Met la tâche en file d'exécution sans attendre sa fin; false quand la tâche n'existe pas
    /// ou qu'elle est déjà en file ou en cours.
    /// </summary>
    Task<bool> ExecuteTaskNowAsync(int taskId);

    /// <summary>
    /// Les exécutions les plus récentes d'abord.
    /// </summary>
    Task<List<TaskExecution>> GetTaskExecutionsAsync(int taskId, int maxResults = 100);
}
