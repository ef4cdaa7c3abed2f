/*
 * Collects the outcomes of an update over many players and derives every total on demand from
 * Results, so each count reflects the list at the moment it is read. A caller sets
 * RequestedDevicesCount, passes each outcome to AddResult, and separately passes progress entries
 * to AddRecentDevice, which keeps a short rolling window. Calling Complete fixes Duration. Only
 * RecentDevices is guarded by a lock; Results is appended without one.
 */
namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// Totals of a device info update over many players, and the last players handled.
    /// </summary>
    public class DeviceInfoUpdateBatchResult
    {
        /// <summary>
        /// Size of the rolling progress window: adding an eleventh entry evicts the oldest one.
        /// </summary>
        private const int MaxRecentDevices = 10;

        public int RequestedDevicesCount { get; set; }
        public List<DeviceInfoUpdateResult> Results { get; } = new List<DeviceInfoUpdateResult>();
        public List<ProcessedDeviceInfo> RecentDevices { get; } = new List<ProcessedDeviceInfo>();
        public DateTime StartedAt { get; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; private set; }

        public int TotalDevices => Results.Count;
        public int SuccessCount => Results.Count(r => r.Success);
        public int SkippedCount => Results.Count(r => r.IsSkipped);
        /// <summary>
        /// A skipped result never counts as a failure, because FailureCount excludes both successes
        /// and skips.
        /// </summary>
        public int FailureCount => Results.Count(r => !r.Success && !r.IsSkipped);
        /// <summary>
        /// Changes are counted only on successful results, so HasChanges on a failed or skipped
        /// result is ignored.
        /// </summary>
        public int ChangesCount => Results.Count(r => r.Success && r.HasChanges);
        /// <summary>Players that were really updated or failed; skipped ones are left out.</summary>
        public int ProcessedDevices => SuccessCount + FailureCount;
        /// <summary>
        /// Until Complete is called, the end falls back to the current time, so Duration keeps
        /// growing. Example: StartedAt at 10:00:00 and CompletedAt at 10:00:12.5 give 12.5 seconds.
        /// </summary>
        public TimeSpan Duration => (CompletedAt ?? DateTime.UtcNow) - StartedAt;

        public void AddResult(DeviceInfoUpdateResult result)
        {
            Results.Add(result);
        }

        public void AddRecentDevice(int deviceId, string deviceName, bool success, bool skipped, int changesCount, string? errorMessage)
        {
            // Locks on the list itself, so concurrent progress reports cannot interleave the add
            // with the trim.
            lock (RecentDevices)
            {
                // In Status, success takes precedence over skipped: success=true with skipped=true
                // yields "Success", and both false yields "Failed".
                RecentDevices.Add(new ProcessedDeviceInfo
                {
                    DeviceId = deviceId,
                    DeviceName = deviceName,
                    Status = success ? "Success" : skipped ? "Skipped" : "Failed",
                    ProcessedAt = DateTime.UtcNow,
                    ChangesCount = changesCount,
                    ErrorMessage = errorMessage
                });
                // The oldest entry sits at index 0, so removing it keeps the last ten in arrival
                // order.
                if (RecentDevices.Count > MaxRecentDevices)
                    RecentDevices.RemoveAt(0);
            }
        }

        public void Complete()
        {
            CompletedAt = DateTime.UtcNow;
        }

        public List<DeviceInfoUpdateResult> GetFailures() => Results.Where(r => !r.Success && !r.IsSkipped).ToList();

        public List<DeviceInfoUpdateResult> GetDevicesWithChanges() => Results.Where(r => r.Success && r.HasChanges).ToList();

        public string GetSummary()
        {
            // Example: 8 results out of 10 requested, with 6 succeeded, 1 failed, 1 skipped and 4
            // with changes after 12.34 s, gives "8/10 devices: 6 succeeded, 1 failed, 1 skipped, 4
            // with changes in 12.3s".
            return $"{TotalDevices}/{RequestedDevicesCount} devices: {SuccessCount} succeeded, {FailureCount} failed, " +
                   $"{SkippedCount} skipped, {ChangesCount} with changes in {Duration.TotalSeconds:F1}s";
        }
    }
}
