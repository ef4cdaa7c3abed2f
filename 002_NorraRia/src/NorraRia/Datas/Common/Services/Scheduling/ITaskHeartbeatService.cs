namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Heartbeat périodique d'une exécution de tâche (TaskExecutions.LastHeartbeat)
/// </summary>
public interface ITaskHeartbeatService : IDisposable
{
    void StartHeartbeat(int executionId);

    void StopHeartbeat();
}

/// <summary>
/// Crée un heartbeat déjà démarré pour une exécution.
/// </summary>
public interface ITaskHeartbeatFactory
{
    ITaskHeartbeatService CreateHeartbeat(int executionId);
}
