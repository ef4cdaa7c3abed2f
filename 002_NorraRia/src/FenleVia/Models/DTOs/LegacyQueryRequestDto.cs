namespace FenleVia.Models.DTOs
{
    /// <summary>
    /// A read-only SQL query for the diagnostic explorer.
    /// </summary>
    public class LegacyQueryRequestDto
    {
        public string Query { get; set; } = "";
    }
}
