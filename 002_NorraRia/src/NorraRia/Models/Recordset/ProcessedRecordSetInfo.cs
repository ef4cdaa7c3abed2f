namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// A record set handled by the update task, as shown in its progress.
    /// </summary>
    public class ProcessedRecordSetInfo
    {
        public int RecordSetId { get; set; }
        public string RecordSetTitle { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime ProcessedAt { get; set; }
        public int ItemsCount { get; set; }
        public string SourceType { get; set; } = "";
        public string? ErrorMessage { get; set; }
    }
}
