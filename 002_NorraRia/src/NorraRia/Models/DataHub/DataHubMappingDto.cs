namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// One row of DataHubMappings: the source URL (and its hash) of a client server's RecordSet and
    /// the hub's RecordSet that holds it.
    /// </summary>
    public class DataHubMappingDto
    {
        public int Id { get; set; }
        public string ClientServerId { get; set; } = string.Empty;
        public int ClientRecordSetId { get; set; }
        public int ServerRecordSetId { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public string SourceHash { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime? LastAccessedAt { get; set; }
        public int AccessCount { get; set; }
        public string CreatedByServerId { get; set; } = string.Empty;
    }
}
