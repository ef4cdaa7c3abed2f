/*
 * Carries one registry player's data and has no behaviour of its own. Every string property starts
 * as "", so an unset text value is empty rather than null.
 */
namespace FenleVia.Models.DTOs
{
    /// <summary>
    /// A player of the devices database (Device) as the API returns it.
    /// </summary>
    public class DeviceRegistryDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string MachineCode { get; set; } = "";
        public int Type { get; set; }
        public int CompanyId { get; set; }
        public string Description { get; set; } = "";
        public int MaintenanceType { get; set; }
        public string MaintenanceLogin { get; set; } = "";
        public string MaintenancePassword { get; set; } = "";
        public string MaintenanceName { get; set; } = "";
        public string ScheduleLevel { get; set; } = "";
        public string CustomField2 { get; set; } = "";
        /// <summary>
        /// LastActivityDate is text, not a DateTime, so this type does no date parsing.
        /// </summary>
        public string LastActivityDate { get; set; } = "";
        public string ConnectionInfo { get; set; } = "";
        public string DeviceInfo { get; set; } = "";
        public string CustomField6 { get; set; } = "";
        public int Level { get; set; }
        public bool DoNotSendAlarm { get; set; }
        public int Picture { get; set; }
        public int Flag1 { get; set; }
        public string IpAddress { get; set; } = "";
        public string GeoLocationInfo { get; set; } = "";
        /// <summary>
        /// Latitude and Longitude are also kept as text, not numbers.
        /// </summary>
        public string Latitude { get; set; } = "";
        public string Longitude { get; set; } = "";
        public int RdpWidth { get; set; }
        public int RdpHeight { get; set; }
        public string Kasa1 { get; set; } = "";
        public string Kasa2 { get; set; } = "";
        public string Kasa3 { get; set; } = "";
        public string SelectedDevices { get; set; } = "";
        public string MacAddress { get; set; } = "";
        /// <summary>
        /// FreeSpace is the only long here, so values beyond the int range fit.
        /// </summary>
        public long FreeSpace { get; set; }
        public string LocalIpAddress { get; set; } = "";
        public bool LicenseProblem { get; set; }
        /// <summary>
        /// There are three numbered variables, 0 to 2, each a separate text property.
        /// </summary>
        public string Variable0 { get; set; } = "";
        public string Variable1 { get; set; } = "";
        public string Variable2 { get; set; } = "";
        /// <summary>
        /// HasAlarm and DoNotSendAlarm are separate flags, and nothing in this type links them.
        /// </summary>
        public bool HasAlarm { get; set; }
    }
}
