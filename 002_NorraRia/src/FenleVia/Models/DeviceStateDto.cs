namespace FenleVia.Models
{
    /// <summary>
    /// Connectivity of one player: Green, Orange or Red with the reason.
    /// </summary>
    public class DeviceStateDto
    {
        public int DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public int DeviceType { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public int SecondsSinceLastUpdate { get; set; }
        public string Status { get; set; } = "";
        public string StatusReason { get; set; } = "";
    }
}
