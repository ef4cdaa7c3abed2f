using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Scheduling.Tasks;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Models.Scheduling;

namespace NorraRia.Datas.Common.Services.Scheduling;

/// <summary>
/// Runs the tasks of ScheduledTasks. Every minute the enabled tasks whose NextExecutionDate has
/// come are put in the BackgroundTaskQueue; each queued task runs on its own, under the TaskLocks
/// lock of this instance, with a TaskExecutions row kept alive by a heartbeat, and then gets its
/// next date from its recurrence. Registered once as a singleton, as ITaskSchedulerService and as
/// a hosted service.
/// </summary>
public class TaskSchedulerService : BackgroundService, ITaskSchedulerService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(60);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IBackgroundTaskQueue _queue;
    private readonly ILogger<TaskSchedulerService> _logger;
    private readonly string _instanceId = $"{Environment.MachineName}:{Environment.ProcessId}";

    /// <summary>
    /// Tasks queued or running in this instance, so that a task is never queued twice.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _pending = new();

    public TaskSchedulerService(
        IServiceScopeFactory scopeFactory,
        IBackgroundTaskQueue queue,
        ILogger<TaskSchedulerService> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<ScheduledTask>> GetAllTasksAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>().GetAllTasksAsync();
    }

    public async Task<List<TaskExecution>> GetTaskExecutionsAsync(int taskId, int maxResults = 100)
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>().GetTaskExecutionsAsync(taskId, maxResults);
    }

    public async Task<bool> ExecuteTaskNowAsync(int taskId)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            if (await scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>().GetTaskByIdAsync(taskId) == null)
                return false;
        }
        return await EnqueueAsync(taskId);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var runner = RunQueueAsync(stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await QueueDueTasksAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SCHEDULER] Error reading the due tasks");
            }

            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        await runner;
    }

    private async Task<bool> EnqueueAsync(int taskId)
    {
        if (!_pending.TryAdd(taskId, 0))
            return false;
        await _queue.EnqueueAsync(new BackgroundTaskQueueItem(taskId));
        return true;
    }

    /// <summary>
    /// A task never planned gets its first date inside its window and runs only when that date
    /// is now.
    /// </summary>
    private async Task QueueDueTasksAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>();
        foreach (var task in await repository.GetTasksReadyToExecuteAsync())
        {
            if (task.NextExecutionDate == null)
            {
                var first = GetNextExecutionDate(task, DateTime.Now, false);
                if (first == null)
                    continue;
                if (first.Value > DateTime.Now)
                {
                    task.NextExecutionDate = first.Value.ToUniversalTime();
                    await repository.UpdateTaskAsync(task);
                    continue;
                }
            }
            await EnqueueAsync(task.Id);
        }
    }

    private async Task RunQueueAsync(CancellationToken stoppingToken)
    {
        var stopped = Task.Delay(Timeout.Infinite, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            var dequeue = _queue.DequeueAsync().AsTask();
            if (await Task.WhenAny(dequeue, stopped) != dequeue)
                break;
            var taskId = (await dequeue).TaskId;
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunTaskAsync(taskId, stoppingToken);
                }
                finally
                {
                    _pending.TryRemove(taskId, out _);
                }
            });
        }
    }

    /// <summary>
    /// Runs one task if this instance gets its lock; a task type with no implementation is only
    /// moved to its next date.
    /// </summary>
    internal async Task RunTaskAsync(int taskId, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IScheduledTaskRepository>();
        var task = await repository.GetTaskByIdAsync(taskId);
        if (task == null)
            return;

        var schedulable = CreateTask(scope.ServiceProvider, task.TaskType);
        if (schedulable == null)
        {
            _logger.LogWarning("[SCHEDULER] No implementation for task {TaskId} '{Name}' of type {Type}", task.Id, task.TaskName, task.TaskType);
            task.NextExecutionDate = GetNextExecutionDate(task, DateTime.Now, true)?.ToUniversalTime();
            await repository.UpdateTaskAsync(task);
            return;
        }

        // The lock and the heartbeats are taken per run, like the repository: the configuration
        // they need is only built when a task runs, so the host starts without it.
        var taskLock = scope.ServiceProvider.GetRequiredService<IDistributedTaskLock>();
        if (!await taskLock.TryAcquireAsync(task.Id, _instanceId, LockDuration))
        {
            _logger.LogInformation("[SCHEDULER] Task {TaskId} '{Name}' is locked by another instance", task.Id, task.TaskName);
            return;
        }

        try
        {
            var execution = await repository.LogExecutionAsync(new TaskExecution
            {
                ScheduledTaskId = task.Id,
                StartTime = DateTime.UtcNow,
                Status = TaskExecutionStatus.Running,
                InstanceId = _instanceId,
                LastHeartbeat = DateTime.UtcNow
            });

            _logger.LogInformation("[SCHEDULER] Task {TaskId} '{Name}' started (execution {ExecutionId})", task.Id, task.TaskName, execution.Id);
            var stopwatch = Stopwatch.StartNew();
            TaskExecutionResult result;
            using (scope.ServiceProvider.GetRequiredService<ITaskHeartbeatFactory>().CreateHeartbeat(execution.Id))
            {
                try
                {
                    result = await schedulable.ExecuteAsync(task.CustomParameters ?? "", execution, cancellationToken);
                }
                catch (Exception ex)
                {
                    result = new TaskExecutionResult { Success = false, ErrorMessage = ex.Message };
                }
            }

            execution.EndTime = DateTime.UtcNow;
            execution.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
            execution.Status = result.Success ? TaskExecutionStatus.Success : TaskExecutionStatus.Failed;
            execution.ItemsProcessed = result.ItemsProcessed;
            execution.ErrorMessage = result.ErrorMessage;
            execution.ExecutionDetails = result.Details;
            await repository.UpdateExecutionAsync(execution);

            task.LastExecutionDate = execution.EndTime;
            task.ConsecutiveFailures = result.Success ? 0 : task.ConsecutiveFailures + 1;
            task.NextExecutionDate = GetNextExecutionDate(task, DateTime.Now, true)?.ToUniversalTime();
            await repository.UpdateTaskAsync(task);

            _logger.LogInformation("[SCHEDULER] Task {TaskId} '{Name}' ended: {Status} in {Elapsed}ms", task.Id, task.TaskName, execution.Status, execution.ExecutionTimeMs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SCHEDULER] Error running task {TaskId} '{Name}'", task.Id, task.TaskName);
        }
        finally
        {
            await taskLock.ReleaseAsync(task.Id, _instanceId);
        }
    }

    private static ISchedulableTask? CreateTask(IServiceProvider services, TaskType taskType) => taskType switch
    {
        TaskType.RecordSetUpdate => ActivatorUtilities.GetServiceOrCreateInstance<RecordSetUpdateTask>(services),
        TaskType.DeviceEnrichment => ActivatorUtilities.GetServiceOrCreateInstance<DeviceEnrichmentTask>(services),
        TaskType.DeviceInfoUpdate => ActivatorUtilities.GetServiceOrCreateInstance<DeviceInfoUpdateTask>(services),
        TaskType.SolumManagement => ActivatorUtilities.GetServiceOrCreateInstance<SolumManagementTask>(services),
        _ => null
    };

    /// <summary>
    /// Next run in server local time, or null when the recurrence gives none (SpecificDates,
    /// whose dates are set from outside). After a run the task comes back IntervalMinutes later,
    /// or the next day when it has no interval; Continuous comes back at once. The time is then
    /// moved into the StartTime–EndTime window (a window may pass midnight) of an allowed day:
    /// DaysOfWeek for Weekly, DayOfMonth (at most the month's last day) for Monthly.
    /// </summary>
    internal static DateTime? GetNextExecutionDate(ScheduledTask task, DateTime from, bool afterRun)
    {
        if (task.RecurrenceType == RecurrenceType.Continuous)
            return from;
        if (task.RecurrenceType == RecurrenceType.SpecificDates)
            return null;

        var candidate = !afterRun ? from
            : task.IntervalMinutes > 0 ? from.AddMinutes(task.IntervalMinutes)
            : from.Date.AddDays(1);

        var windowStart = task.StartTime ?? TimeSpan.Zero;
        var windowEnd = task.EndTime ?? TimeSpan.FromDays(1);
        if (windowEnd <= windowStart)
            windowEnd += TimeSpan.FromDays(1);

        for (int i = -1; i <= 366; i++)
        {
            var day = candidate.Date.AddDays(i);
            if (!IsAllowedDay(task, day))
                continue;
            var start = day + windowStart;
            var next = candidate > start ? candidate : start;
            if (next <= day + windowEnd)
                return next;
        }
        return null;
    }

    private static bool IsAllowedDay(ScheduledTask task, DateTime day)
    {
        switch (task.RecurrenceType)
        {
            case RecurrenceType.Weekly:
                var days = (task.DaysOfWeek ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return days.Length == 0 || days.Contains(((int)day.DayOfWeek).ToString());
            case RecurrenceType.Monthly:
                return day.Day == Math.Min(task.DayOfMonth ?? 1, DateTime.DaysInMonth(day.Year, day.Month));
            default:
                return true;
        }
    }
}
