namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Outcome of the validation of a registration code.
    /// </summary>
    public class DeviceRegistrationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int DeviceId { get; set; }
        public int DeviceType { get; set; }
        public string? DeviceName { get; set; }
        public int Level { get; set; }
        public string? ScheduleLevel { get; set; }
    }
}
