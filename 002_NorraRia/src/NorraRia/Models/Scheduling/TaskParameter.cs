namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// A row of TaskParameters (members come with the scheduler).
    /// </summary>
    public class TaskParameter
    {
    }
}
