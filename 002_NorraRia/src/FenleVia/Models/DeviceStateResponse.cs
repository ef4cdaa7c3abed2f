namespace FenleVia.Models
{
    /// <summary>
    /// State of the players at the schedule level of a playlist. Summary holds Total, Green,
    /// Orange and Red; Message is set only when no player uses the playlist.
    /// </summary>
    public class DeviceStateResponse
    {
        public int PlaylistId { get; set; }
        public string PlaylistPath { get; set; } = "";
        public int ScheduleLevelId { get; set; }
        public List<DeviceStateDto> Devices { get; set; } = new List<DeviceStateDto>();
        public object? Summary { get; set; }
        public DateTime RetrievedAt { get; set; }
        public string? Message { get; set; }
    }
}
