/*
 * Stores scheduled tasks, their execution records and their named parameters in SQL Server using
 * hand-written ADO.NET. Each public method builds its SQL text and a bind delegate, then passes
 * both to one of three private helpers. QueryAsync returns rows mapped by ReadTask, ReadExecution
 * or an inline lambda. ExecuteAsync returns affected-row counts, and ScalarAsync returns single
 * values such as new identities. Each helper opens its own connection, so no connection or
 * transaction spans two calls. The column order in TaskColumns and ExecutionColumns must match the
 * ordinal reads in the mappers.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Models.Scheduling;

namespace NorraRia.Datas.Databases.Scheduling.Implementations;

/// <summary>
/// Repository of the ScheduledTasks, TaskExecutions and TaskParameters tables of the main
/// database. Dates are UTC. SQL errors are logged and rethrown, so the scheduler sees them.
/// </summary>
public class ScheduledTaskRepository : IScheduledTaskRepository
{
    /// <summary>
    /// ReadTask reads ordinals 0 to 15 in exactly this order. Inserting or reordering a name here
    /// shifts every field that ReadTask reads.
    /// </summary>
    private const string TaskColumns = "Id, TaskName, TaskType, Description, IsEnabled, RecurrenceType, StartTime, EndTime, IntervalMinutes, DaysOfWeek, DayOfMonth, CustomParameters, CreatedDate, LastExecutionDate, NextExecutionDate, ConsecutiveFailures";
    /// <summary>
    /// Fixes ordinals 0 to 10 for ReadExecution in the same way.
    /// </summary>
    private const string ExecutionColumns = "Id, ScheduledTaskId, StartTime, EndTime, ExecutionTimeMs, Status, ItemsProcessed, ErrorMessage, ExecutionDetails, InstanceId, LastHeartbeat";

    /// <summary>
    /// Read once at construction. Every helper opens a new SqlConnection from it and relies on
    /// SqlClient's connection pooling.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<ScheduledTaskRepository> _logger;

    public ScheduledTaskRepository(ITVToolsConfiguration configuration, ILogger<ScheduledTaskRepository> logger)
    {
        // A missing connection string fails at construction instead of at the first query. nameof
        // here yields just "ConnectionString".
        _connectionString = configuration.ConnectionString ?? throw new ArgumentNullException(nameof(configuration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<List<ScheduledTask>> GetAllTasksAsync()
    {
        // Returns every task, enabled or not, ordered by Id.
        return QueryAsync($"SELECT {TaskColumns} FROM ScheduledTasks ORDER BY Id", null, ReadTask);
    }

    public async Task<ScheduledTask?> GetTaskByIdAsync(int taskId)
    {
        // No matching row gives an empty list, which FirstOrDefault turns into null.
        var tasks = await QueryAsync($"SELECT {TaskColumns} FROM ScheduledTasks WHERE Id = @Id", c => c.Parameters.Add("@Id", SqlDbType.Int).Value = taskId, ReadTask);
        return tasks.FirstOrDefault();
    }

    /// <summary>
    /// Enabled tasks never planned (NextExecutionDate NULL) or planned for now or earlier.
    /// </summary>
    public Task<List<ScheduledTask>> GetTasksReadyToExecuteAsync()
    {
        // NULLs sort first in ascending order in SQL Server, so never-planned tasks come before
        // overdue ones, and ties are broken by Id. @Now is UTC, so NextExecutionDate must be
        // stored in UTC. For example, 12:00 stored as local time in a UTC+2 zone becomes due only
        // when UTC reaches 12:00, two hours late.
        return QueryAsync($"SELECT {TaskColumns} FROM ScheduledTasks WHERE IsEnabled = 1 AND (NextExecutionDate IS NULL OR NextExecutionDate <= @Now) ORDER BY NextExecutionDate, Id",
            c => c.Parameters.Add("@Now", SqlDbType.DateTime2).Value = DateTime.UtcNow, ReadTask);
    }

    public async Task<ScheduledTask> CreateTaskAsync(ScheduledTask task)
    {
        // Overwrites any CreatedDate the caller set, before AddTaskParameters binds it.
        task.CreatedDate = DateTime.UtcNow;
        // The INSERT and the SELECT of SCOPE_IDENTITY run in one command, so the Id is the one
        // this insert generated, not one from a trigger or another session. The caller's object
        // gets the Id and is returned. @Id is also bound but is not referenced by this statement.
        task.Id = Convert.ToInt32(await ScalarAsync(@"INSERT INTO ScheduledTasks
            (TaskName, TaskType, Description, IsEnabled, RecurrenceType, StartTime, EndTime, IntervalMinutes, DaysOfWeek, DayOfMonth,
             CustomParameters, CreatedDate, LastExecutionDate, NextExecutionDate, ConsecutiveFailures)
            VALUES (@TaskName, @TaskType, @Description, @IsEnabled, @RecurrenceType, @StartTime, @EndTime, @IntervalMinutes, @DaysOfWeek, @DayOfMonth,
             @CustomParameters, @CreatedDate, @LastExecutionDate, @NextExecutionDate, @ConsecutiveFailures);
            SELECT CAST(SCOPE_IDENTITY() AS INT);", c => AddTaskParameters(c, task)));
        return task;
    }

    public async Task<ScheduledTask> UpdateTaskAsync(ScheduledTask task)
    {
        // Rewrites every column except CreatedDate and stamps ModifiedDate from the server clock.
        // The affected-row count is not checked: an Id with no row leaves the table unchanged, and
        // task is still returned.
        await ExecuteAsync(@"UPDATE ScheduledTasks SET TaskName = @TaskName, TaskType = @TaskType, Description = @Description, IsEnabled = @IsEnabled,
            RecurrenceType = @RecurrenceType, StartTime = @StartTime, EndTime = @EndTime, IntervalMinutes = @IntervalMinutes, DaysOfWeek = @DaysOfWeek,
            DayOfMonth = @DayOfMonth, CustomParameters = @CustomParameters, LastExecutionDate = @LastExecutionDate, NextExecutionDate = @NextExecutionDate,
            ConsecutiveFailures = @ConsecutiveFailures, ModifiedDate = GETUTCDATE()
            WHERE Id = @Id", c => AddTaskParameters(c, task));
        return task;
    }

    /// <summary>
    /// Removes the task with its parameters and executions.
    /// </summary>
    public async Task<bool> DeleteTaskAsync(int taskId)
    {
        // Parameters and executions are removed before the task, so no child row is left pointing
        // at a removed task. @@ROWCOUNT holds only the last DELETE's count, so the result says
        // whether the task row itself existed. A task row already gone but with 3 leftover
        // executions deletes those executions and returns false.
        var rows = await ScalarAsync(@"DELETE FROM TaskParameters WHERE ScheduledTaskId = @Id;
            DELETE FROM TaskExecutions WHERE ScheduledTaskId = @Id;
            DELETE FROM ScheduledTasks WHERE Id = @Id;
            SELECT @@ROWCOUNT;", c => c.Parameters.Add("@Id", SqlDbType.Int).Value = taskId);
        return Convert.ToInt32(rows) > 0;
    }

    public async Task<TaskExecution> LogExecutionAsync(TaskExecution execution)
    {
        // Uses the same identity pattern as CreateTaskAsync. The returned instance carries the new
        // Id, which UpdateExecutionAsync later matches on.
        execution.Id = Convert.ToInt32(await ScalarAsync(@"INSERT INTO TaskExecutions
            (ScheduledTaskId, StartTime, EndTime, ExecutionTimeMs, Status, ItemsProcessed, ErrorMessage, ExecutionDetails, InstanceId, LastHeartbeat)
            VALUES (@ScheduledTaskId, @StartTime, @EndTime, @ExecutionTimeMs, @Status, @ItemsProcessed, @ErrorMessage, @ExecutionDetails, @InstanceId, @LastHeartbeat);
            SELECT CAST(SCOPE_IDENTITY() AS INT);", c => AddExecutionParameters(c, execution)));
        return execution;
    }

    public async Task<TaskExecution> UpdateExecutionAsync(TaskExecution execution)
    {
        // Rewrites every column, including ScheduledTaskId and StartTime, so the execution passed
        // in must be fully populated, such as the instance LogExecutionAsync returned.
        await ExecuteAsync(@"UPDATE TaskExecutions SET ScheduledTaskId = @ScheduledTaskId, StartTime = @StartTime, EndTime = @EndTime,
            ExecutionTimeMs = @ExecutionTimeMs, Status = @Status, ItemsProcessed = @ItemsProcessed, ErrorMessage = @ErrorMessage,
            ExecutionDetails = @ExecutionDetails, InstanceId = @InstanceId, LastHeartbeat = @LastHeartbeat
            WHERE Id = @Id", c => AddExecutionParameters(c, execution));
        return execution;
    }

    public async Task UpdateExecutionDetailsAsync(int executionId, string executionDetails, int itemsProcessed)
    {
        // Touches only two columns and leaves Status, EndTime and LastHeartbeat as they are, so
        // progress can be written mid-run.
        await ExecuteAsync("UPDATE TaskExecutions SET ExecutionDetails = @ExecutionDetails, ItemsProcessed = @ItemsProcessed WHERE Id = @Id", c =>
        {
            // A C# null Value leaves a SqlParameter unsupplied and fails the command, so null is
            // mapped to DBNull.Value, which writes SQL NULL. The same pattern is used in the
            // binders below.
            c.Parameters.Add("@ExecutionDetails", SqlDbType.NVarChar, -1).Value = (object?)executionDetails ?? DBNull.Value;
            c.Parameters.Add("@ItemsProcessed", SqlDbType.Int).Value = itemsProcessed;
            c.Parameters.Add("@Id", SqlDbType.Int).Value = executionId;
        });
    }

    /// <summary>
    /// Most recent first.
    /// </summary>
    public Task<List<TaskExecution>> GetTaskExecutionsAsync(int taskId, int maxResults = 100)
    {
        // TOP accepts a bound value in parentheses. maxResults 0 returns no rows, and a negative
        // value makes SQL Server reject the query. Id DESC orders executions that share a
        // StartTime.
        return QueryAsync($"SELECT TOP (@Max) {ExecutionColumns} FROM TaskExecutions WHERE ScheduledTaskId = @TaskId ORDER BY StartTime DESC, Id DESC", c =>
        {
            c.Parameters.Add("@Max", SqlDbType.Int).Value = maxResults;
            c.Parameters.Add("@TaskId", SqlDbType.Int).Value = taskId;
        }, ReadExecution);
    }

    public Task<int> DeleteExecutionsOlderThanAsync(DateTime cutoffDate)
    {
        // Returns the number of deleted rows. The comparison is strict, so an execution starting
        // exactly at cutoffDate is kept.
        return ExecuteAsync("DELETE FROM TaskExecutions WHERE StartTime < @Cutoff", c => c.Parameters.Add("@Cutoff", SqlDbType.DateTime2).Value = cutoffDate);
    }

    public Task<List<TaskParameter>> GetTaskParametersAsync(int taskId)
    {
        // Returns rows in Id order. ParameterValue comes back as stored: IsEncrypted is only a
        // flag, and no decryption happens here. A NULL IsEncrypted reads as false.
        return QueryAsync("SELECT Id, ScheduledTaskId, ParameterName, ParameterValue, IsEncrypted FROM TaskParameters WHERE ScheduledTaskId = @TaskId ORDER BY Id",
            c => c.Parameters.Add("@TaskId", SqlDbType.Int).Value = taskId,
            r => new TaskParameter
            {
                Id = r.GetInt32(0),
                ScheduledTaskId = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                ParameterName = r.IsDBNull(2) ? "" : r.GetString(2),
                ParameterValue = r.IsDBNull(3) ? null : r.GetString(3),
                IsEncrypted = !r.IsDBNull(4) && r.GetBoolean(4)
            });
    }

    /// <summary>
    /// Inserts the parameter when its Id is 0, updates it otherwise.
    /// </summary>
    public async Task<TaskParameter> SaveParameterAsync(TaskParameter parameter)
    {
        // One binder serves both statements. Only the UPDATE references @Id.
        Action<SqlCommand> bind = c =>
        {
            c.Parameters.Add("@Id", SqlDbType.Int).Value = parameter.Id;
            c.Parameters.Add("@ScheduledTaskId", SqlDbType.Int).Value = parameter.ScheduledTaskId;
            c.Parameters.Add("@ParameterName", SqlDbType.NVarChar, 100).Value = parameter.ParameterName ?? "";
            c.Parameters.Add("@ParameterValue", SqlDbType.NVarChar, -1).Value = (object?)parameter.ParameterValue ?? DBNull.Value;
            c.Parameters.Add("@IsEncrypted", SqlDbType.Bit).Value = parameter.IsEncrypted;
        };

        // Id 0 selects an insert. A non-zero Id with no matching row updates nothing and is not
        // inserted; the parameter is returned unchanged.
        if (parameter.Id == 0)
        {
            // The new identity is written into the same object, so saving it again takes the
            // update branch instead of inserting a duplicate.
            parameter.Id = Convert.ToInt32(await ScalarAsync(@"INSERT INTO TaskParameters (ScheduledTaskId, ParameterName, ParameterValue, IsEncrypted)
                VALUES (@ScheduledTaskId, @ParameterName, @ParameterValue, @IsEncrypted); SELECT CAST(SCOPE_IDENTITY() AS INT);", bind));
        }
        else
        {
            await ExecuteAsync(@"UPDATE TaskParameters SET ScheduledTaskId = @ScheduledTaskId, ParameterName = @ParameterName,
                ParameterValue = @ParameterValue, IsEncrypted = @IsEncrypted WHERE Id = @Id", bind);
        }
        return parameter;
    }

    public async Task<bool> DeleteParameterAsync(int parameterId)
    {
        // An unknown Id deletes nothing and gives false, not an exception.
        return await ExecuteAsync("DELETE FROM TaskParameters WHERE Id = @Id", c => c.Parameters.Add("@Id", SqlDbType.Int).Value = parameterId) > 0;
    }

    /// <summary>
    /// Binds every task column for both the INSERT and the UPDATE, so these names must match the
    /// placeholders in both statements. A null TaskName is stored as an empty string, while
    /// nullable fields become NULL.
    /// </summary>
    private static void AddTaskParameters(SqlCommand c, ScheduledTask task)
    {
        c.Parameters.Add("@Id", SqlDbType.Int).Value = task.Id;
        c.Parameters.Add("@TaskName", SqlDbType.NVarChar, 100).Value = task.TaskName ?? "";
        // Enums are stored as their int values, so renumbering TaskType or RecurrenceType members
        // changes the meaning of existing rows.
        c.Parameters.Add("@TaskType", SqlDbType.Int).Value = (int)task.TaskType;
        c.Parameters.Add("@Description", SqlDbType.NVarChar, 500).Value = (object?)task.Description ?? DBNull.Value;
        c.Parameters.Add("@IsEnabled", SqlDbType.Bit).Value = task.IsEnabled;
        c.Parameters.Add("@RecurrenceType", SqlDbType.Int).Value = (int)task.RecurrenceType;
        c.Parameters.Add("@StartTime", SqlDbType.Time).Value = (object?)task.StartTime ?? DBNull.Value;
        c.Parameters.Add("@EndTime", SqlDbType.Time).Value = (object?)task.EndTime ?? DBNull.Value;
        c.Parameters.Add("@IntervalMinutes", SqlDbType.Int).Value = task.IntervalMinutes;
        c.Parameters.Add("@DaysOfWeek", SqlDbType.NVarChar, 20).Value = (object?)task.DaysOfWeek ?? DBNull.Value;
        c.Parameters.Add("@DayOfMonth", SqlDbType.Int).Value = (object?)task.DayOfMonth ?? DBNull.Value;
        c.Parameters.Add("@CustomParameters", SqlDbType.NVarChar, -1).Value = (object?)task.CustomParameters ?? DBNull.Value;
        c.Parameters.Add("@CreatedDate", SqlDbType.DateTime2).Value = task.CreatedDate;
        c.Parameters.Add("@LastExecutionDate", SqlDbType.DateTime2).Value = (object?)task.LastExecutionDate ?? DBNull.Value;
        c.Parameters.Add("@NextExecutionDate", SqlDbType.DateTime2).Value = (object?)task.NextExecutionDate ?? DBNull.Value;
        c.Parameters.Add("@ConsecutiveFailures", SqlDbType.Int).Value = task.ConsecutiveFailures;
    }

    /// <summary>
    /// Binds every execution column for both the INSERT and the UPDATE. ExecutionTimeMs is a BigInt
    /// to match the GetInt64 read in ReadExecution.
    /// </summary>
    private static void AddExecutionParameters(SqlCommand c, TaskExecution execution)
    {
        c.Parameters.Add("@Id", SqlDbType.Int).Value = execution.Id;
        c.Parameters.Add("@ScheduledTaskId", SqlDbType.Int).Value = execution.ScheduledTaskId;
        c.Parameters.Add("@StartTime", SqlDbType.DateTime2).Value = execution.StartTime;
        c.Parameters.Add("@EndTime", SqlDbType.DateTime2).Value = (object?)execution.EndTime ?? DBNull.Value;
        c.Parameters.Add("@ExecutionTimeMs", SqlDbType.BigInt).Value = execution.ExecutionTimeMs;
        c.Parameters.Add("@Status", SqlDbType.Int).Value = (int)execution.Status;
        c.Parameters.Add("@ItemsProcessed", SqlDbType.Int).Value = execution.ItemsProcessed;
        c.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar, -1).Value = (object?)execution.ErrorMessage ?? DBNull.Value;
        c.Parameters.Add("@ExecutionDetails", SqlDbType.NVarChar, -1).Value = (object?)execution.ExecutionDetails ?? DBNull.Value;
        c.Parameters.Add("@InstanceId", SqlDbType.NVarChar, 100).Value = (object?)execution.InstanceId ?? DBNull.Value;
        c.Parameters.Add("@LastHeartbeat", SqlDbType.DateTime2).Value = (object?)execution.LastHeartbeat ?? DBNull.Value;
    }

    /// <summary>
    /// Maps a row by the ordinals of TaskColumns. NULL falls back to Custom for TaskType, Interval
    /// for RecurrenceType, DateTime.MinValue for CreatedDate, 0 for counts and false for IsEnabled.
    /// Id has no null check, so a NULL there would throw.
    /// </summary>
    private static ScheduledTask ReadTask(SqlDataReader r) => new ScheduledTask
    {
        Id = r.GetInt32(0),
        TaskName = r.IsDBNull(1) ? "" : r.GetString(1),
        TaskType = r.IsDBNull(2) ? TaskType.Custom : (TaskType)r.GetInt32(2),
        Description = r.IsDBNull(3) ? null : r.GetString(3),
        IsEnabled = !r.IsDBNull(4) && r.GetBoolean(4),
        RecurrenceType = r.IsDBNull(5) ? RecurrenceType.Interval : (RecurrenceType)r.GetInt32(5),
        StartTime = r.IsDBNull(6) ? null : r.GetTimeSpan(6),
        EndTime = r.IsDBNull(7) ? null : r.GetTimeSpan(7),
        IntervalMinutes = r.IsDBNull(8) ? 0 : r.GetInt32(8),
        DaysOfWeek = r.IsDBNull(9) ? null : r.GetString(9),
        DayOfMonth = r.IsDBNull(10) ? null : r.GetInt32(10),
        CustomParameters = r.IsDBNull(11) ? null : r.GetString(11),
        CreatedDate = r.IsDBNull(12) ? DateTime.MinValue : r.GetDateTime(12),
        LastExecutionDate = r.IsDBNull(13) ? null : r.GetDateTime(13),
        NextExecutionDate = r.IsDBNull(14) ? null : r.GetDateTime(14),
        ConsecutiveFailures = r.IsDBNull(15) ? 0 : r.GetInt32(15)
    };

    /// <summary>
    /// Maps a row by the ordinals of ExecutionColumns. A NULL Status reads as Pending and a NULL
    /// StartTime as DateTime.MinValue.
    /// </summary>
    private static TaskExecution ReadExecution(SqlDataReader r) => new TaskExecution
    {
        Id = r.GetInt32(0),
        ScheduledTaskId = r.IsDBNull(1) ? 0 : r.GetInt32(1),
        StartTime = r.IsDBNull(2) ? DateTime.MinValue : r.GetDateTime(2),
        EndTime = r.IsDBNull(3) ? null : r.GetDateTime(3),
        ExecutionTimeMs = r.IsDBNull(4) ? 0 : r.GetInt64(4),
        Status = r.IsDBNull(5) ? TaskExecutionStatus.Pending : (TaskExecutionStatus)r.GetInt32(5),
        ItemsProcessed = r.IsDBNull(6) ? 0 : r.GetInt32(6),
        ErrorMessage = r.IsDBNull(7) ? null : r.GetString(7),
        ExecutionDetails = r.IsDBNull(8) ? null : r.GetString(8),
        InstanceId = r.IsDBNull(9) ? null : r.GetString(9),
        LastHeartbeat = r.IsDBNull(10) ? null : r.GetDateTime(10)
    };

    /// <summary>
    /// Returns an empty list when nothing matches. bind may be null for parameterless queries. The
    /// using declarations dispose the reader, command and connection when the method exits, on
    /// success or on exception.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Action<SqlCommand>? bind, Func<SqlDataReader, T> read)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(sql, connection);
            bind?.Invoke(command);
            using var reader = await command.ExecuteReaderAsync();
            var list = new List<T>();
            while (await reader.ReadAsync())
                list.Add(read(reader));
            return list;
        }
        catch (Exception ex)
        {
            // Logs the SQL text but not the bound values. throw; then rethrows with the original
            // stack trace.
            _logger.LogError(ex, "[ScheduledTaskRepository] Query failed: {Sql}", sql);
            throw;
        }
    }

    /// <summary>
    /// Returns the affected-row count, which DeleteExecutionsOlderThanAsync and
    /// DeleteParameterAsync pass on to their callers.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, Action<SqlCommand> bind)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(sql, connection);
            bind(command);
            return await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ScheduledTaskRepository] Command failed: {Sql}", sql);
            throw;
        }
    }

    /// <summary>
    /// Returns the first column of the first result set. The INSERT and DELETE statements earlier
    /// in a batch produce none, so the value comes from the trailing SELECT. When no row comes back
    /// the result is null, and Convert.ToInt32 turns null into 0.
    /// </summary>
    private async Task<object?> ScalarAsync(string sql, Action<SqlCommand> bind)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            using var command = new SqlCommand(sql, connection);
            bind(command);
            return await command.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ScheduledTaskRepository] Command failed: {Sql}", sql);
            throw;
        }
    }
}
