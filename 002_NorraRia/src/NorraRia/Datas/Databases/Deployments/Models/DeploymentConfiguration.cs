/*
 * Plain data holder with settable properties and no behaviour. TargetVersion starts as an empty
 * string, while the other strings, StartDate and CurrentRing start as null.
 */
namespace NorraRia.Datas.Databases.Deployments.Models
{
    /// <summary>
    /// A row of DeploymentConfigurations: an OTA roll-out of one version in rings.
    /// </summary>
    public class DeploymentConfiguration
    {
        public int Id { get; set; }
        public int ScheduleLevelId { get; set; }
        public string? ScheduleLevelPath { get; set; }
        public string? ClientName { get; set; }
        public string TargetVersion { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime? StartDate { get; set; }
        public int InterRingDelayHours { get; set; }
        /// <summary>
        /// A decimal holds a value such as 0.1 exactly, where a binary floating type would not.
        /// </summary>
        public decimal MaxFailureRatePercent { get; set; }
        public int StoreLevelIndex { get; set; }
        public int DeviceType { get; set; }
        public string? Status { get; set; }
        public int? CurrentRing { get; set; }
        /// <summary>
        /// Plain counts; nothing here keeps UpdatedDevices or FailedDevices within TotalDevices.
        /// </summary>
        public int TotalDevices { get; set; }
        public int UpdatedDevices { get; set; }
        public int FailedDevices { get; set; }
    }
}
