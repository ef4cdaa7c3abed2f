namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of TaskExecutions: one run of a scheduled task.
    /// </summary>
    public class TaskExecution
    {
        public int Id { get; set; }
        public int ScheduledTaskId { get; set; }
    }
}
