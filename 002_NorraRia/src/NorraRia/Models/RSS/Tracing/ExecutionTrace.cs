/*
 * Records one RSS execution: its identifier, URL, timing, outcome, mode, recordset, the steps and
 * plugins involved, and its context. Duration and statistics are computed on each read from the
 * current state, so they change as steps are added or EndTime is set.
 */
namespace NorraRia.Models.RSS.Tracing
{
    /// <summary>
    /// Trace principal de uma execução RSS
    /// </summary>
    public class ExecutionTrace
    {
        public string TraceId { get; set; } = Guid.NewGuid().ToString();

        public string Url { get; set; }

        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// While EndTime is null this measures up to the current UTC time, so repeated reads grow;
        /// once EndTime is set the value is fixed.
        /// </summary>
        public long TotalDuration => this.EndTime.HasValue
            ? (long)(this.EndTime.Value - this.StartTime).TotalMilliseconds
            : (long)(DateTime.UtcNow - this.StartTime).TotalMilliseconds;

        public bool Success { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public ProcessingMode Mode { get; set; }

        public int RecordSetId { get; set; }

        public List<StepTrace> Steps { get; set; } = new();

        public Dictionary<string, PluginTrace> Plugins { get; set; } = new();

        public ExecutionContext Context { get; set; } = new();

        /// <summary>
        /// A step counts as failed whenever Success is false, even if it is also skipped. The
        /// average duration is 0 when there are no steps and is truncated otherwise; for example,
        /// durations of 100 and 251 give 175.
        /// </summary>
        public TraceStatistics Statistics => new()
        {
            TotalSteps = this.Steps.Count,
            SuccessfulSteps = this.Steps.Count(s => s.Success && !s.Skipped),
            FailedSteps = this.Steps.Count(s => !s.Success),
            SkippedSteps = this.Steps.Count(s => s.Skipped),
            TotalPlugins = this.Plugins.Count,
            TotalDuration = this.TotalDuration,
            AverageStepDuration = this.Steps.Any() ? (long)this.Steps.Average(s => s.Duration) : 0,
            TotalMemoryUsedMB = this.Steps.Where(s => s.Metrics != null).Sum(s => s.Metrics.MemoryUsedMB),
            TotalNetworkCalls = this.Steps.Where(s => s.Metrics != null).Sum(s => s.Metrics.NetworkCalls),
            CacheUsed = this.Steps.Any(s => s.Metrics?.CacheHit == true)
        };
    }
}
