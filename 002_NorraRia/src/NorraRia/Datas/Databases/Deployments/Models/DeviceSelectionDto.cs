namespace NorraRia.Datas.Databases.Deployments.Models
{
    /// <summary>
    /// A player offered for, or placed in, a ring of an OTA deployment.
    /// </summary>
    public class DeviceSelectionDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Brand { get; set; }
        public string? Hardware { get; set; }
        public string? DisplayFirmware { get; set; }
        public string? ScheduleLevelPath { get; set; }
        public string? DeploymentStatus { get; set; }
        public int? AssignedRing { get; set; }
        public DateTime? LastOtaUpdate { get; set; }
        public int State { get; set; }
        public bool IsSelected { get; set; }
    }
}
