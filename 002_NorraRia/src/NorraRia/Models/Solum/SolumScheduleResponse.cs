/*
 * Maps the schedule list returned by the labels schedule endpoint and turns each item's start and
 * end strings into UTC times. IsActiveNow uses both parsed values to tell whether a schedule
 * covers the current instant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Réponse de GET /labels/schedule
    /// </summary>
    public class SolumScheduleResponse
    {
        public List<SolumScheduleItem>? ScheduleList { get; set; }
    }

    /// <summary>
    /// Un schedule de page ; l'API renvoie les heures en UTC
    /// </summary>
    public class SolumScheduleItem
    {
        public int DisplayPage { get; set; }
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }

        public DateTime? GetStartTimeUtc() => ParseUtc(StartTime);

        public DateTime? GetEndTimeUtc() => ParseUtc(EndTime);

        public bool IsActiveNow()
        {
            var now = DateTime.UtcNow;
            var start = GetStartTimeUtc();
            var end = GetEndTimeUtc();
            // Half-open window: active from the start included up to the end excluded; a missing
            // or unparsable bound makes it inactive.
            return start.HasValue && end.HasValue && start.Value <= now && now < end.Value;
        }

        private static DateTime? ParseUtc(string? value)
        {
            // AssumeUniversal reads a string without an offset as UTC and AdjustToUniversal
            // returns it with Kind Utc; a null or unparsable string yields null.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt) ? dt : null;
        }
    }
}
