namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// A row of ComputersConfigIndex: one stored configuration file of a player.
    /// </summary>
    public class DeviceConfigMetadata
    {
        public int IndexId { get; set; }
        public int CompteurLANVORIX { get; set; }
        public string ConfigType { get; set; } = "";
        public string ContentHash { get; set; } = "";
        public string? FilePath { get; set; }
        public int? FileSize { get; set; }
        public bool HasChanges { get; set; }
        public string? ChangesSummary { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
