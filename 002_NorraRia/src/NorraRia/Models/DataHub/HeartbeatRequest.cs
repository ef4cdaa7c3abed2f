namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// A client server's heartbeat: the mappings it still uses.
    /// </summary>
    public class HeartbeatRequest
    {
        public List<int> ActiveMappingIds { get; set; } = new();
    }

    public class HeartbeatResponse
    {
        public bool Success { get; set; }
        public DateTime ServerTime { get; set; }
        public List<int> UpdatedMappings { get; set; } = new();
    }
}
