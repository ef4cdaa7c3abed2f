namespace NorraRia.Models.Devices
{
    /// <summary>
    /// A row of the Companies table of the devices database.
    /// </summary>
    public class CompanyConfiguration
    {
        public int CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public string? LicenseKey { get; set; }
        public string? Parameters { get; set; }
        public string? FtpConfig { get; set; }
        public string? IptvConfig { get; set; }
    }
}
