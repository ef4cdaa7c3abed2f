/*
 * Holds the plain counters and error texts of one enrichment run. Nothing here ties
 * DevicesUpdated, DevicesUnchanged and ParseErrors to TotalDevicesProcessed.
 */
namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Totals of one device enrichment run.
    /// </summary>
    public class DeviceEnrichmentResult
    {
        public bool Success { get; set; }
        public int TotalDevicesProcessed { get; set; }
        public int DevicesUpdated { get; set; }
        public int DevicesUnchanged { get; set; }
        public int ParseErrors { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public long ElapsedMilliseconds { get; set; }
    }
}
