namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// A device handled by a device task, as shown in its progress.
    /// </summary>
    public class ProcessedDeviceInfo
    {
        public int DeviceId { get; set; }
        public string DeviceName { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime ProcessedAt { get; set; }
        public int ChangesCount { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
