namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// File d'attente des tâches planifiées à exécuter par le planificateur
/// </summary>
public interface IBackgroundTaskQueue
{
    ValueTask EnqueueAsync(BackgroundTaskQueueItem item);

    /// <summary>
    /// Attend qu'un item soit disponible.
    /// </summary>
    ValueTask<BackgroundTaskQueueItem> DequeueAsync();

    int GetQueueDepth();
}
