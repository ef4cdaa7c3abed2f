namespace NorraRia.Datas.Common.Services.Scheduling.Tasks;

/// <summary>
/// Result of a scheduled task execution
/// </summary>
public class TaskExecutionResult
{
    /// <summary>
    /// Whether the task executed successfully
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if task failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of items processed during execution
    /// </summary>
    public int ItemsProcessed { get; set; }

    /// <summary>
    /// Additional details about the execution (e.g., processed devices count)
    /// </summary>
    public string? Details { get; set; }
}
