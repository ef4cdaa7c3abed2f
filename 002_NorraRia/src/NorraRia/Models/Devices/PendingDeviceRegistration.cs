namespace NorraRia.Models.Devices
{
    /// <summary>
    /// A row of DeviceRegistrationCodes: a code a player shows until an operator validates it.
    /// Status 0 is pending, 1 validated.
    /// </summary>
    public class PendingDeviceRegistration
    {
        public int id { get; set; }
        public string registrationCode { get; set; } = "";
        public string? machineCode { get; set; }
        public string? ipAddress { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime expiresAt { get; set; }
        public double timeLeftMinutes { get; set; }
        public int? deviceType { get; set; }
        public string? deviceName { get; set; }
        public int? scheduleLevelId { get; set; }
        public string? scheduleLevelName { get; set; }
        public int status { get; set; }
        public int companyId { get; set; }
        public DateTime? validatedAt { get; set; }
        public int? deviceId { get; set; }
    }
}
