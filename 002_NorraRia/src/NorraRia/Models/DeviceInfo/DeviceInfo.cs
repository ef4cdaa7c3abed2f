/*
 * One snapshot of a player, filled from the answers to three OTA commands; the properties are
 * grouped by the command that supplies them. Nearly every field is nullable, so a group stays null
 * when its command gives no answer or a value is missing. HasChanges and ChangesSummary, as in
 * DeviceConfigMetadata, flag and describe what differs in this snapshot.
 */
namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// What a player reports through the OTA commands 060¤info, 066¤GetIniFile and 092¤license.
    /// </summary>
    public class DeviceInfo
    {
        public int DeviceId { get; set; }
        public DateTime CollectedAt { get; set; }

        // 060¤info
        public string? Version { get; set; }
        public string? Brand { get; set; }
        public string? Display { get; set; }
        public string? Hardware { get; set; }
        public string? AndroidVersion { get; set; }
        public string? TVLauncher { get; set; }
        public string? TVService { get; set; }
        public string? MacAddress { get; set; }
        public string? IpAddress { get; set; }
        public long? AvailableStorage { get; set; }
        public long? TotalStorage { get; set; }
        public string? ScreenResolution { get; set; }
        /// <summary>
        /// The Raw properties keep the reported text as received, next to parsed values such as
        /// ScreenResolution.
        /// </summary>
        public string? RawScreenResolution { get; set; }
        public string? RawAudio { get; set; }
        public string? RawTimezone { get; set; }
        public string? RawLanInfo { get; set; }
        public bool? IsRooted { get; set; }
        public string? ScheduleLevelFullPath { get; set; }
        public string? Licence { get; set; }

        // 066¤GetIniFile
        public string? IniFileContent { get; set; }
        public int? IniFileSize { get; set; }
        /// <summary>
        /// Size and hash describe IniFileContent; the typed int settings below are values read from
        /// that file.
        /// </summary>
        public string? IniFileHash { get; set; }
        public int? ScreenOrientation { get; set; }
        public int? CacheUpdateDelay { get; set; }
        public int? StreamExoplayer { get; set; }
        public int? DisableExoplayer { get; set; }
        public int? VideoRenderMode { get; set; }
        public int? DisableWebSocket { get; set; }
        public int? EnableWebSocketServer { get; set; }
        public string? WebSocketServer { get; set; }
        /// <summary>
        /// Nine user variable slots, numbered 0 to 8.
        /// </summary>
        public string? UserVariable0 { get; set; }
        public string? UserVariable1 { get; set; }
        public string? UserVariable2 { get; set; }
        public string? UserVariable3 { get; set; }
        public string? UserVariable4 { get; set; }
        public string? UserVariable5 { get; set; }
        public string? UserVariable6 { get; set; }
        public string? UserVariable7 { get; set; }
        public string? UserVariable8 { get; set; }

        // 092¤license
        public string? LicenseKey { get; set; }
        public string? LicenseType { get; set; }
        public DateTime? LicenseExpiration { get; set; }

        public bool HasChanges { get; set; }
        public string? ChangesSummary { get; set; }
    }
}
