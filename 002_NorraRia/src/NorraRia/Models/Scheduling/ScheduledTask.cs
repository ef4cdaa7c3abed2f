namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of ScheduledTasks. StartTime/EndTime bound the daily window (server local time),
    /// IntervalMinutes repeats the task inside it (0: once per day), DaysOfWeek lists the allowed
    /// days for Weekly ("1,3,5", 0 = Sunday; empty = every day), DayOfMonth the day for Monthly.
    /// Dates are UTC.
    /// </summary>
    public class ScheduledTask
    {
        public int Id { get; set; }
        public string TaskName { get; set; } = "";
        public TaskType TaskType { get; set; }
        public string? Description { get; set; }
        public bool IsEnabled { get; set; }
        public RecurrenceType RecurrenceType { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int IntervalMinutes { get; set; }
        public string? DaysOfWeek { get; set; }
        public int? DayOfMonth { get; set; }
        public string? CustomParameters { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? LastExecutionDate { get; set; }
        public DateTime? NextExecutionDate { get; set; }
        public int ConsecutiveFailures { get; set; }
    }
}
