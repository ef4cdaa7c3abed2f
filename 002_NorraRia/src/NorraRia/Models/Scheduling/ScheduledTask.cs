namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of ScheduledTasks (members come with the scheduler).
    /// </summary>
    public class ScheduledTask
    {
    }
}
