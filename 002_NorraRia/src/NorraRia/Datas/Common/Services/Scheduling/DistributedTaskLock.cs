/*
 * Coordinates which instance may run a scheduled task by keeping lock rows in a SQL Server
 * database, opening a new connection for every call. TryAcquireAsync and ReleaseAsync go through
 * the stored procedures TryAcquireTaskLock and ReleaseTaskLock, while ExtendLockAsync and
 * ForceReleaseAsync work on the TaskLocks table directly with inline SQL. The expected order is to
 * acquire the lock, optionally extend it while the task runs, then release it with the same task
 * and instance IDs. ForceReleaseAsync removes a lock no matter which instance holds it. Database
 * failures are logged and turned into false or a silent return, except in ForceReleaseAsync, which
 * rethrows.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Implementiert Distributed Lock via SQL Stored Procedures
/// Sichert, dass Tasks nur einmal pro System laufen können
/// </summary>
public class DistributedTaskLock : IDistributedTaskLock
{
    /// <summary>
    /// Read once from the configuration; each method opens and disposes its own connection with it,
    /// so no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DistributedTaskLock> _logger;

    public DistributedTaskLock(
        ITVToolsConfiguration configuration,
        ILogger<DistributedTaskLock> logger)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        // A null connection string fails construction here rather than on the first lock call.
        _connectionString = configuration.ConnectionString ?? throw new ArgumentNullException(nameof(configuration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Versucht einen Lock zu erwerben via SQL SP
    /// </summary>
    public async Task<bool> TryAcquireAsync(int taskId, string instanceId, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("Instance ID cannot be empty", nameof(instanceId));

        // Both bounds are inclusive: 90 seconds is 1.5 minutes and passes, while 59 seconds fails.
        // These checks sit outside the try, so the ArgumentException reaches the caller instead of
        // becoming false.
        if (duration.TotalMinutes < 1 || duration.TotalMinutes > 60)
            throw new ArgumentException("Lock duration must be between 1 and 60 minutes", nameof(duration));

        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand("TryAcquireTaskLock", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@TaskId", taskId);
                    command.Parameters.AddWithValue("@InstanceId", instanceId);
                    // Sent as whole seconds with the fraction truncated, e.g. 90.7 seconds becomes
                    // 90.
                    command.Parameters.AddWithValue("@LockDuration", (int)duration.TotalSeconds);

                    // The procedure's RETURN value is read through this parameter rather than a
                    // result set, so ExecuteNonQueryAsync is enough.
                    var returnParam = command.Parameters.Add("@ReturnValue", SqlDbType.Int);
                    returnParam.Direction = ParameterDirection.ReturnValue;

                    await command.ExecuteNonQueryAsync();

                    // Only a return value of exactly 1 counts as acquired; any other value is
                    // reported as the lock being held already.
                    bool acquired = (int)returnParam.Value == 1;
                    
                    if (acquired)
                    {
                        _logger.LogDebug($"Lock acquired for task {taskId} by instance {instanceId}");
                    }
                    else
                    {
                        _logger.LogDebug($"Failed to acquire lock for task {taskId} - already locked");
                    }

                    return acquired;
                }
            }
        }
        catch (Exception ex)
        {
            // Bei Fehlern (z.B. TaskLocks Tabelle existiert nicht) return false
            // → Task wird NICHT ausgeführt
            _logger.LogError(ex, $"Error acquiring lock for task {taskId}");
            return false;
        }
    }

    /// <summary>
    /// Gibt einen Lock frei via SQL SP
    /// </summary>
    public async Task ReleaseAsync(int taskId, string instanceId)
    {
        // Without an instance ID there is no owner to match, so the method returns without
        // touching the database and without throwing.
        if (string.IsNullOrWhiteSpace(instanceId))
            return;

        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand("ReleaseTaskLock", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@TaskId", taskId);
                    command.Parameters.AddWithValue("@InstanceId", instanceId);

                    // A count of zero only skips the debug log and is not treated as an error.
                    int rowsAffected = await command.ExecuteNonQueryAsync();
                    
                    if (rowsAffected > 0)
                    {
                        _logger.LogDebug($"Lock released for task {taskId} by instance {instanceId}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a caller releasing in a finally block is not
            // interrupted, but a row that failed to delete stays in the table.
            _logger.LogError(ex, $"Error releasing lock for task {taskId}");
        }
    }

    /// <summary>
    /// Erweitert die Dauer eines Locks
    /// </summary>
    public async Task<bool> ExtendLockAsync(int taskId, string instanceId, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return false;

        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                // The delete and insert share one transaction so they take effect together; any
                // return or exception before CommitAsync disposes the transaction uncommitted,
                // which rolls the delete back.
                using var transaction = connection.BeginTransaction();

                // Erst ausbuchen, dann neu einbuchen
                using (var releaseCommand = new SqlCommand(
                    "DELETE FROM TaskLocks WHERE TaskId = @TaskId AND LockedBy = @InstanceId",
                    connection, transaction))
                {
                    releaseCommand.Parameters.AddWithValue("@TaskId", taskId);
                    releaseCommand.Parameters.AddWithValue("@InstanceId", instanceId);
                    int deleted = await releaseCommand.ExecuteNonQueryAsync();

                    // Zero deleted rows means this instance holds no lock row for the task;
                    // returning here leaves the transaction uncommitted, so nothing changes.
                    if (deleted == 0)
                    {
                        _logger.LogWarning($"Cannot extend lock for task {taskId} - lock not held by {instanceId}");
                        return false;
                    }

                    // Neuen Lock acquire mit längerer Dauer
                    using (var acquireCommand = new SqlCommand(
                        @"INSERT INTO TaskLocks (TaskId, LockedBy, LockedAt, ExpiresAt)
                      VALUES (@TaskId, @InstanceId, GETUTCDATE(), DATEADD(MINUTE, @Minutes, GETUTCDATE()))",
                        connection, transaction))
                    {
                        acquireCommand.Parameters.AddWithValue("@TaskId", taskId);
                        acquireCommand.Parameters.AddWithValue("@InstanceId", instanceId);
                        // Minutes are truncated toward zero: 90 seconds gives 1, so the new
                        // ExpiresAt is one minute after the current UTC time, and LockedAt is
                        // reset to that time too.
                        acquireCommand.Parameters.AddWithValue("@Minutes", (int)duration.TotalMinutes);

                        await acquireCommand.ExecuteNonQueryAsync();
                        // Commit comes only after the insert succeeds; if the insert throws, the
                        // catch returns false and the rollback restores the old row.
                        await transaction.CommitAsync();
                        _logger.LogDebug($"Lock extended for task {taskId} by {duration.TotalMinutes} minutes");
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error extending lock for task {taskId}");
            return false;
        }
    }

    /// <summary>
    /// Erzwingt Freigabe (Admin, z.B. bei Absturz)
    /// </summary>
    public async Task ForceReleaseAsync(int taskId)
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand(
                    "DELETE FROM TaskLocks WHERE TaskId = @TaskId",
                    connection))
                {
                    // Matches on TaskId alone, so every lock row for the task is removed,
                    // whichever instance holds it.
                    command.Parameters.AddWithValue("@TaskId", taskId);
                    int rowsAffected = await command.ExecuteNonQueryAsync();
                    
                    if (rowsAffected > 0)
                    {
                        _logger.LogInformation($"Force released lock for task {taskId} ({rowsAffected} row(s) deleted)");
                    }
                    else
                    {
                        _logger.LogDebug($"No lock found to release for task {taskId}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error force releasing lock for task {taskId}");
            // Rethrown, unlike the other methods, so the caller learns that the forced release did
            // not happen.
            throw;
        }
    }
}
