namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// Outcome of copying the players of the devices database into TVTools.Computers.
    /// </summary>
    public class DeviceComputersSyncResult
    {
        public bool Success { get; set; }
        public int TotalDevicesFromLANVORIX { get; set; }
        public int DevicesCreated { get; set; }
        public int DevicesUpdated { get; set; }
        public int DevicesDeleted { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
