/*
 * Holds one row of the SolumLabelHistory table, one operation sent to a label with its type,
 * outcome, image paths, schedule window, logs and duration. Only LabelCode, OperationDate,
 * OperationType and Success are non-nullable; every other property may be left null.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Une opération envoyée à un label Solum (table SolumLabelHistory)
    /// </summary>
    public class SolumLabelHistoryModel
    {
        public int Id { get; set; }
        public string LabelCode { get; set; } = string.Empty;
        public DateTime OperationDate { get; set; }
        public SolumOperationType OperationType { get; set; }
        public string? UserEmail { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? CurrentImagePath { get; set; }
        public string? NextImagePath { get; set; }
        public DateTime? ScheduleStartTime { get; set; }
        public DateTime? ScheduleEndTime { get; set; }
        public string? CustomBatchId { get; set; }
        public string? DetailedLogs { get; set; }
        public int? ExecutionTimeMs { get; set; }
    }
}
