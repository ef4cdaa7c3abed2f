namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of TaskExecutions: one run of a scheduled task. Times are UTC.
    /// </summary>
    public class TaskExecution
    {
        public int Id { get; set; }
        public int ScheduledTaskId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public long ExecutionTimeMs { get; set; }
        public TaskExecutionStatus Status { get; set; }
        public int ItemsProcessed { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ExecutionDetails { get; set; }
        public string? InstanceId { get; set; }
        public DateTime? LastHeartbeat { get; set; }
    }
}
