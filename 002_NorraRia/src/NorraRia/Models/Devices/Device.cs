/*
 * Maps a row of the player table and unpacks the packed string in CustomField6 into typed
 * properties through ExtractProperties. The computed properties keep their defaults until
 * ExtractProperties runs. Running it again overwrites every one of them from the current
 * CustomField6, so it must be called again after CustomField6 changes. Each slot is read by its
 * position number through basicParametersClass.getArgument.
 */
using QuaviZo.sources;

namespace NorraRia.Models.Devices
{
    /// <summary>
    /// A player of the devices database (table Computers). S1 to S6 are stored in ScheduleLevel,
    /// CustomField2, LastActivityDate, ConnectionInfo, DeviceInfo and CustomField6.
    /// </summary>
    public class Device
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? MachineCode { get; set; }
        public int Type { get; set; }
        public int CompanyId { get; set; }
        public string? Description { get; set; }
        public int MaintenanceType { get; set; }
        public string? MaintenanceLogin { get; set; }
        public string? MaintenancePassword { get; set; }
        public string? MaintenanceName { get; set; }
        public string? ScheduleLevel { get; set; }
        public string? CustomField2 { get; set; }
        public string? LastActivityDate { get; set; }
        public string? ConnectionInfo { get; set; }
        public string? DeviceInfo { get; set; }
        public string? CustomField6 { get; set; }
        public int Level { get; set; }

        // Propriétés calculées par ExtractProperties
        public bool DoNotSendAlarm { get; set; }
        public int Picture { get; set; }
        public int Flag1 { get; set; }
        public string? IpAddress { get; set; }
        public string? GeoLocationInfo { get; set; }
        public string? Latitude { get; set; }
        public string? Longitude { get; set; }
        public int RdpWidth { get; set; }
        public int RdpHeight { get; set; }
        public string? Kasa1 { get; set; }
        public string? Kasa2 { get; set; }
        public string? Kasa3 { get; set; }
        public string? SelectedDevices { get; set; }
        public string? MacAddress { get; set; }
        public long FreeSpace { get; set; }
        public string? LocalIpAddress { get; set; }
        public bool LicenseProblem { get; set; }
        public string? Variable0 { get; set; }
        public string? Variable1 { get; set; }
        public string? Variable2 { get; set; }
        public bool HasAlarm { get; set; }

        /// <summary>
        /// Reads the extended properties packed in CustomField6 ("1,value¤2,value…", slots in the
        /// order of the properties above). A missing or non-numeric slot gives "" or 0.
        /// </summary>
        public void ExtractProperties()
        {
            // A null CustomField6 is read as an empty string, so the local helpers never pass null
            // to getArgument.
            string s = CustomField6 ?? "";
            string Arg(int n) => basicParametersClass.getArgument(s, n);
            // A slot that is empty or not an integer yields 0: "12" gives 12, "abc" gives 0, and
            // "3000000000" gives 0 because it overflows int.
            int Int(int n) => int.TryParse(Arg(n), out int v) ? v : 0;
            // These flags are true only for exactly "1"; "true", "2" or " 1" all give false.
            DoNotSendAlarm = Arg(1) == "1";
            Picture = Int(2);
            Flag1 = Int(3);
            IpAddress = Arg(4);
            GeoLocationInfo = Arg(5);
            Latitude = Arg(6);
            Longitude = Arg(7);
            RdpWidth = Int(8);
            RdpHeight = Int(9);
            Kasa1 = Arg(10);
            Kasa2 = Arg(11);
            Kasa3 = Arg(12);
            SelectedDevices = Arg(13);
            MacAddress = Arg(14);
            // Parsed as long so that large sizes survive: "3000000000" is kept intact here, where
            // Int would give 0.
            FreeSpace = long.TryParse(Arg(15), out long f) ? f : 0;
            LocalIpAddress = Arg(16);
            LicenseProblem = Arg(17) == "1";
            Variable0 = Arg(18);
            Variable1 = Arg(19);
            Variable2 = Arg(20);
            HasAlarm = Arg(21) == "1";
        }
    }
}
