namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of TaskParameters: a named value of a scheduled task.
    /// </summary>
    public class TaskParameter
    {
        public int Id { get; set; }
        public int ScheduledTaskId { get; set; }
        public string ParameterName { get; set; } = "";
        public string? ParameterValue { get; set; }
        public bool IsEncrypted { get; set; }
    }
}
