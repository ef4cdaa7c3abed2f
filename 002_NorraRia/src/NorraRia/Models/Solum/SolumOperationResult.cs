/*
 * Reports the outcome of one send to a label: overall success and messages, mode and duration,
 * upload flags, sizes and skip reasons for each of the two pages, and whether a schedule was
 * created or skipped, with its page and time window. Two factory methods build the plain success
 * and error cases.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Résultat d'un envoi vers un label Solum (pages uploadées, schedule, raisons de skip)
    /// </summary>
    public class SolumOperationResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Mode { get; set; }
        public long DurationMs { get; set; }
        public string? CurrentImageHash { get; set; }

        public bool Page1Uploaded { get; set; }
        public int Page1Size { get; set; }
        public string? Page1SkipReason { get; set; }
        public bool Page2Uploaded { get; set; }
        public int Page2Size { get; set; }
        public string? Page2SkipReason { get; set; }

        public bool ScheduleCreated { get; set; }
        public bool ScheduleSkipped { get; set; }
        public string? ScheduleSkipReason { get; set; }
        public int? SchedulePage { get; set; }
        public DateTime? ScheduleStartTime { get; set; }
        public DateTime? ScheduleEndTime { get; set; }

        public static SolumOperationResult CreateSuccess(string message)
        {
            return new SolumOperationResult { Success = true, Message = message };
        }

        public static SolumOperationResult CreateError(string errorMessage)
        {
            // The error text goes into both Message and ErrorMessage, so code that displays only
            // Message still shows the error.
            return new SolumOperationResult { Success = false, Message = errorMessage, ErrorMessage = errorMessage };
        }
    }
}
