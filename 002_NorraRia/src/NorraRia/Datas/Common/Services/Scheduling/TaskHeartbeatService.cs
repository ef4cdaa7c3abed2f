/*
 * Keeps a task execution's record alive by calling the UpdateTaskHeartbeat stored procedure with
 * the execution ID, once at start and then every 30 seconds, from a thread-pool timer.
 * StartHeartbeat replaces any running timer and sets the execution ID that each tick reads, and
 * StopHeartbeat and Dispose clear both. A tick that updates no rows stops the heartbeat on its
 * own, while database errors are only logged and ticking goes on. TaskHeartbeatFactory hands out a
 * new, already started instance per execution, which the caller must dispose to stop its timer.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Implementierung: Periodischer Heartbeat für Task-Ausführung
/// Sendet alle 30 Sekunden Update an SQL SP
/// </summary>
public class TaskHeartbeatService : ITaskHeartbeatService, IDisposable
{
    private readonly string _connectionString;
    private readonly ILogger<TaskHeartbeatService> _logger;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Null means no execution is tracked, and SendHeartbeatAsync skips ticks while it is null.
    /// </summary>
    private int? _currentExecutionId;
    private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);

    public TaskHeartbeatService(
        ITVToolsConfiguration configuration,
        ILogger<TaskHeartbeatService> logger)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        _connectionString = configuration.ConnectionString ?? throw new ArgumentNullException(nameof(configuration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Startet Heartbeat für Task-Execution
    /// </summary>
    public void StartHeartbeat(int executionId)
    {
        // Stopping first keeps at most one timer per instance, so a second StartHeartbeat call
        // switches to the new execution instead of sending for both.
        StopHeartbeat();
        _currentExecutionId = executionId;

        // A due time of zero sends the first heartbeat at once. The timer does not wait for the
        // async callback, so if a send takes longer than 30 seconds the next tick can run
        // alongside it.
        _heartbeatTimer = new Timer(
            async _ => await SendHeartbeatAsync(),
            null,
            TimeSpan.Zero,
            _heartbeatInterval);

        _logger.LogDebug($"Started heartbeat for execution {executionId}");
    }

    /// <summary>
    /// Stoppt Heartbeat
    /// </summary>
    public void StopHeartbeat()
    {
        if (_heartbeatTimer != null)
        {
            _heartbeatTimer.Dispose();
            _heartbeatTimer = null;

            // The execution ID is cleared only when a timer existed, so calling this while already
            // stopped does nothing.
            if (_currentExecutionId.HasValue)
            {
                _logger.LogDebug($"Stopped heartbeat for execution {_currentExecutionId}");
                _currentExecutionId = null;
            }
        }
    }

    /// <summary>
    /// Sendet Heartbeat-Update an Datenbank
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        if (!_currentExecutionId.HasValue)
            return;

        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand("UpdateTaskHeartbeat", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@ExecutionId", _currentExecutionId.Value);

                    int rowsAffected = await command.ExecuteNonQueryAsync();
                    
                    if (rowsAffected == 0)
                    {
                        _logger.LogWarning($"Heartbeat update failed for execution {_currentExecutionId} - execution may have ended");
                        // Zero updated rows is taken to mean the execution is gone, so the service
                        // stops itself instead of retrying every 30 seconds.
                        StopHeartbeat();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The timer is left running here, so the next tick simply tries again.
            _logger.LogError(ex, $"Error sending heartbeat for execution {_currentExecutionId}");
            // Heartbeat-Fehler sind nicht kritisch - Task läuft weiter
        }
    }

    /// <summary>
    /// Cleanup
    /// </summary>
    public void Dispose()
    {
        StopHeartbeat();
    }
}

/// <summary>
/// Factory für TaskHeartbeatService
/// </summary>
public class TaskHeartbeatFactory : ITaskHeartbeatFactory
{
    private readonly ITVToolsConfiguration _configuration;
    private readonly ILogger<TaskHeartbeatService> _logger;

    public TaskHeartbeatFactory(
        ITVToolsConfiguration configuration,
        ILogger<TaskHeartbeatService> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ITaskHeartbeatService CreateHeartbeat(int executionId)
    {
        // Each call builds a separate instance with its own timer from the factory's configuration
        // and logger, and the caller owns that instance.
        var heartbeat = new TaskHeartbeatService(_configuration, _logger);
        heartbeat.StartHeartbeat(executionId);
        return heartbeat;
    }
}
