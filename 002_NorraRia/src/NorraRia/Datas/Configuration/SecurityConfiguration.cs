namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Règles de sécurité des RecordSets (section "RecordSetCache:Security")
    /// </summary>
    public class SecurityConfiguration
    {
        /// <summary>
        /// Vide : tous les domaines sont acceptés.
        /// </summary>
        public List<string> AllowedDomains { get; set; } = new();

        public List<string> AllowedMediaTypes { get; set; } = new()
        {
            "image/jpeg", "image/png", "image/gif", "image/webp", "image/svg+xml",
            "video/mp4", "video/webm", "audio/mpeg"
        };

        public List<string> BlockedExtensions { get; set; } = new()
        {
            ".exe", ".bat", ".cmd", ".com", ".scr", ".msi", ".dll", ".js", ".vbs", ".ps1"
        };

        public long MaxMediaSizeBytes { get; set; } = 50 * 1024 * 1024;
    }
}
