namespace NorraRia.Datas.Databases.Scheduling.Interfaces
{
    /// <summary>
    /// Repository for scheduled tasks persistence (automated execution)
    /// </summary>
    public interface IScheduledTaskRepository
    {
        /// <summary>Get all scheduled tasks</summary>
        Task<List<NorraRia.Models.Scheduling.ScheduledTask>> GetAllTasksAsync();

        /// <summary>Get task by ID</summary>
        Task<NorraRia.Models.Scheduling.ScheduledTask?> GetTaskByIdAsync(int taskId);

        /// <summary>Get tasks ready for execution</summary>
        Task<List<NorraRia.Models.Scheduling.ScheduledTask>> GetTasksReadyToExecuteAsync();

        /// <summary>Create a new scheduled task</summary>
        Task<NorraRia.Models.Scheduling.ScheduledTask> CreateTaskAsync(NorraRia.Models.Scheduling.ScheduledTask task);

        /// <summary>Update task configuration</summary>
        Task<NorraRia.Models.Scheduling.ScheduledTask> UpdateTaskAsync(NorraRia.Models.Scheduling.ScheduledTask task);

        /// <summary>Delete a scheduled task</summary>
        Task<bool> DeleteTaskAsync(int taskId);

        /// <summary>Log task execution</summary>
        Task<NorraRia.Models.Scheduling.TaskExecution> LogExecutionAsync(NorraRia.Models.Scheduling.TaskExecution execution);

        /// <summary>Update task execution (on completion)</summary>
        Task<NorraRia.Models.Scheduling.TaskExecution> UpdateExecutionAsync(NorraRia.Models.Scheduling.TaskExecution execution);

        /// <summary>Update execution details (called during execution, can be called multiple times)</summary>
        Task UpdateExecutionDetailsAsync(int executionId, string executionDetails, int itemsProcessed);

        /// <summary>Get recent executions for a task</summary>
        Task<List<NorraRia.Models.Scheduling.TaskExecution>> GetTaskExecutionsAsync(int taskId, int maxResults = 100);

        /// <summary>Delete executions older than X days</summary>
        Task<int> DeleteExecutionsOlderThanAsync(DateTime cutoffDate);

        /// <summary>Get task parameters</summary>
        Task<List<NorraRia.Models.Scheduling.TaskParameter>> GetTaskParametersAsync(int taskId);

        /// <summary>Save task parameter</summary>
        Task<NorraRia.Models.Scheduling.TaskParameter> SaveParameterAsync(NorraRia.Models.Scheduling.TaskParameter parameter);

        /// <summary>Delete task parameter</summary>
        Task<bool> DeleteParameterAsync(int parameterId);
    }
}
