namespace FenleVia.Models.DTOs
{
    /// <summary>
    /// The result set of a diagnostic query: column names, then one list of values per row.
    /// </summary>
    public class LegacyQueryResultDto
    {
        public List<string> Columns { get; set; } = new();
        public List<List<object?>> Rows { get; set; } = new();
        public int RowCount { get; set; }
        public int ExecutionTimeMs { get; set; }
        public string Message { get; set; } = "";
    }
}
