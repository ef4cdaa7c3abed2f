namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// An event of the hub: Mapping, Heartbeat, Access or Cleanup.
    /// </summary>
    public class DataHubActivity
    {
        public DateTime Timestamp { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public string? ServerId { get; set; }
        public int? MappingId { get; set; }
        public string Description { get; set; } = string.Empty;
        public string? Details { get; set; }
    }
}
