namespace NorraRia.Models.Devices
{
    /// <summary>
    /// One play of a media on a device.
    /// </summary>
    public class StatisticsEntry
    {
        public int Id { get; set; }
        public int DeviceId { get; set; }
        public int MediaId { get; set; }
        public DateTime PlayDate { get; set; }
        public string? AdditionalInfo { get; set; }
    }
}
