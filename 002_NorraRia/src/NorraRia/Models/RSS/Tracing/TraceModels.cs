namespace NorraRia.Models.RSS.Tracing
{
    /// <summary>
    /// Trace of one step of an RSS execution.
    /// </summary>
    public class StepTrace
    {
        public bool Success { get; set; }

        public bool Skipped { get; set; }

        public long Duration { get; set; }

        public StepMetrics Metrics { get; set; }
    }

    /// <summary>
    /// Resources a step used.
    /// </summary>
    public class StepMetrics
    {
        public double MemoryUsedMB { get; set; }

        public int NetworkCalls { get; set; }

        public bool CacheHit { get; set; }
    }

    /// <summary>
    /// Trace of one plugin of an RSS execution.
    /// </summary>
    public class PluginTrace
    {
    }

    /// <summary>
    /// Context in which a trace was taken.
    /// </summary>
    public class ExecutionContext
    {
    }

    /// <summary>
    /// Totals computed from a trace.
    /// </summary>
    public class TraceStatistics
    {
        public int TotalSteps { get; set; }

        public int SuccessfulSteps { get; set; }

        public int FailedSteps { get; set; }

        public int SkippedSteps { get; set; }

        public int TotalPlugins { get; set; }

        public long TotalDuration { get; set; }

        public long AverageStepDuration { get; set; }

        public double TotalMemoryUsedMB { get; set; }

        public int TotalNetworkCalls { get; set; }

        public bool CacheUsed { get; set; }
    }
}
