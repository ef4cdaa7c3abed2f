namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Verrou d'une tâche planifiée dans TaskLocks, pour qu'une seule instance l'exécute
/// </summary>
public interface IDistributedTaskLock
{
    /// <summary>
    /// False quand une autre instance tient le verrou ou en cas d'erreur.
    /// </summary>
    Task<bool> TryAcquireAsync(int taskId, string instanceId, TimeSpan duration);

    Task ReleaseAsync(int taskId, string instanceId);

    Task<bool> ExtendLockAsync(int taskId, string instanceId, TimeSpan duration);

    Task ForceReleaseAsync(int taskId);
}
