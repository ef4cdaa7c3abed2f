/*
 * Gathers the metrics of one run of the Solum task, namely label counters, per-label results,
 * alarms and log lines, and derives skip rate, failure rate and average time per label from the
 * counters. SolumExecutionHistory, the content of solum_history.json, wraps the latest run, a list
 * of recent runs and a 24-hour summary. Each derived value returns 0 when its denominator is 0
 * instead of dividing by zero.
 */
using System;
using System.Collections.Generic;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Métriques d'une exécution de la tâche Solum
    /// </summary>
    public class SolumTaskExecutionMetrics
    {
        public string ExecutionId { get; set; } = string.Empty;
        public int? TaskExecutionId { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public int TotalDurationMs { get; set; }
        public SolumTokenStatus? TokenStatus { get; set; }

        public int TotalLabelsProcessed { get; set; }
        public int LabelsSuccess { get; set; }
        /// <summary>
        /// LabelsFailed over TotalLabelsProcessed gives FailureRate: 2 failed out of 8 processed
        /// gives 25.
        /// </summary>
        public int LabelsFailed { get; set; }
        /// <summary>
        /// TotalUploads and TotalSkips together form the SkipRate denominator: 3 uploads and 1 skip
        /// give 1 × 100 / 4 = 25.
        /// </summary>
        public int TotalUploads { get; set; }
        public int TotalSkips { get; set; }

        public List<SolumLabelExecutionResult> LabelResults { get; set; } = new List<SolumLabelExecutionResult>();
        public List<SolumAlarm> Alarms { get; set; } = new List<SolumAlarm>();
        public List<string> ExecutionLogs { get; set; } = new List<string>();

        /// <summary>
        /// Part des pages non renvoyées (cache), en % des uploads + skips
        /// </summary>
        public double SkipRate => TotalUploads + TotalSkips > 0
            ? TotalSkips * 100.0 / (TotalUploads + TotalSkips)
            : 0;

        /// <summary>
        /// Part des labels en échec, en % des labels traités
        /// </summary>
        public double FailureRate => TotalLabelsProcessed > 0
            ? LabelsFailed * 100.0 / TotalLabelsProcessed
            : 0;

        /// <summary>
        /// Example: 1000 ms over 4 labels gives 250; the cast to double keeps the fraction, so 1000
        /// ms over 3 labels gives 333.33 rather than 333.
        /// </summary>
        public double AverageTimePerLabel => TotalLabelsProcessed > 0
            ? (double)TotalDurationMs / TotalLabelsProcessed
            : 0;
    }

    /// <summary>
    /// Résultat du traitement d'un label dans une exécution
    /// </summary>
    public class SolumLabelExecutionResult
    {
        public string LabelCode { get; set; } = string.Empty;
        public int? BookingFileId { get; set; }
        /// <summary>
        /// Starts as Normal unless the caller sets another mode.
        /// </summary>
        public SolumExecutionMode ExecutionMode { get; set; } = SolumExecutionMode.Normal;
        public SolumLabelExecutionStatus Status { get; set; }
        /// <summary>
        /// Defaults to the UTC time at which the object is constructed, not when the label
        /// finished, unless set explicitly.
        /// </summary>
        public DateTime ProcessedAtUtc { get; set; } = DateTime.UtcNow;
        public int DurationMs { get; set; }
        public int UploadsCount { get; set; }
        public int SkipsCount { get; set; }
        public int? CurrentlyDisplayedPage { get; set; }
        public string? CurrentContent { get; set; }
        public string? NextContent { get; set; }
        public string? CurrentImageHash { get; set; }
        public string? NextImageHash { get; set; }
        public DateTime? ScheduledSwitchAtUtc { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class SolumAlarm
    {
        public SolumAlarmType Type { get; set; }
        public SolumAlarmSeverity Severity { get; set; }
        public string Message { get; set; } = string.Empty;
        public double? Value { get; set; }
        public double? Threshold { get; set; }
        public DateTime DetectedAtUtc { get; set; }
    }

    /// <summary>
    /// Contenu de solum_history.json
    /// </summary>
    public class SolumExecutionHistory
    {
        public SolumTaskExecutionMetrics? LastExecution { get; set; }
        public DateTime? LastUpdatedUtc { get; set; }
        public List<SolumTaskExecutionMetrics> RecentExecutions { get; set; } = new List<SolumTaskExecutionMetrics>();
        /// <summary>
        /// Statistics24h and both lists start as empty instances, so a new history holds no nulls
        /// there.
        /// </summary>
        public SolumStatistics24h Statistics24h { get; set; } = new SolumStatistics24h();
    }

    public class SolumStatistics24h
    {
        public int TotalExecutions { get; set; }
        public int TotalLabelsProcessed { get; set; }
        public int TotalUploads { get; set; }
        public int TotalSkips { get; set; }
        /// <summary>
        /// Plain stored values; nothing in this class computes these averages from the recent runs.
        /// </summary>
        public double AverageSkipRate { get; set; }
        public double AverageFailureRate { get; set; }
        public int TotalAlarms { get; set; }
        public DateTime CalculatedAtUtc { get; set; }
    }
}
