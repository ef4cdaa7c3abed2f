namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Totals of one update of the eligibility columns of Computers.
    /// </summary>
    public class OtaEligibilityUpdateResult
    {
        public int TotalDevices { get; set; }
        public int OtaEligibleDevices { get; set; }
        public int ReportsEligibleDevices { get; set; }
        public int AlarmsEligibleDevices { get; set; }
        public string Mode { get; set; } = "";
        public int ParseErrors { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }
}
