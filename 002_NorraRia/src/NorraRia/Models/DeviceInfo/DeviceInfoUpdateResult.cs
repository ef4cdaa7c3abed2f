/*
 * Holds the outcome for one player, normally built through three factories. CreateSuccess sets
 * Success; CreateFailure leaves both Success and IsSkipped false; CreateSkipped sets IsSkipped.
 * The batch counts rely on exactly this combination of flags. Failure and skip results are stamped
 * complete at creation. A success result comes back with CompletedAt still null until Complete is
 * called. StartedAt is taken when the object is built, so for factory results it equals the
 * creation time.
 */
namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// Outcome of the device info update of one player: success, failure or skip.
    /// </summary>
    public class DeviceInfoUpdateResult
    {
        public int DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public bool Success { get; set; }
        public bool IsSkipped { get; set; }
        public string? ErrorMessage { get; set; }
        public DeviceInfo? DeviceInfo { get; set; }
        public int FieldsUpdated { get; set; }
        /// <summary>
        /// HasChanges is stored separately from ChangedFields, so the two are only as consistent as
        /// the values the caller passes in.
        /// </summary>
        public bool HasChanges { get; set; }
        public List<string> ChangedFields { get; set; } = new List<string>();
        public Dictionary<string, CommandExecutionDetail> CommandDetails { get; set; } = new();
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }

        public void Complete()
        {
            CompletedAt = DateTime.UtcNow;
        }

        public static DeviceInfoUpdateResult CreateSuccess(int deviceId, string deviceName, DeviceInfo deviceInfo,
            int fieldsUpdated, bool hasChanges, List<string> changedFields)
        {
            return new DeviceInfoUpdateResult
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                Success = true,
                DeviceInfo = deviceInfo,
                FieldsUpdated = fieldsUpdated,
                HasChanges = hasChanges,
                ChangedFields = changedFields ?? new List<string>()
            };
        }

        public static DeviceInfoUpdateResult CreateFailure(int deviceId, string deviceName, string errorMessage)
        {
            // Success and IsSkipped keep their false defaults, and that pair is what the batch
            // counts as a failure.
            var result = new DeviceInfoUpdateResult { DeviceId = deviceId, DeviceName = deviceName, ErrorMessage = errorMessage };
            result.Complete();
            return result;
        }

        /// <summary>
        /// A skip is neither a success nor a failure; its reason goes in ErrorMessage.
        /// </summary>
        public static DeviceInfoUpdateResult CreateSkipped(int deviceId, string deviceName, string reason)
        {
            // The reason is stored in ErrorMessage, so a skip and a failure both carry a message;
            // only IsSkipped tells them apart.
            var result = new DeviceInfoUpdateResult { DeviceId = deviceId, DeviceName = deviceName, IsSkipped = true, ErrorMessage = reason };
            result.Complete();
            return result;
        }
    }
}
