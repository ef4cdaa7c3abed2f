/*
 * Carries one player's data and has no behaviour of its own. Every string property starts as "",
 * so an instance built without a value for it holds empty text, not null.
 */
namespace FenleVia.Models.DTOs
{
    /// <summary>
    /// A player of the main database (TVTComputer) with the settings decoded from its Param1.
    /// </summary>
    public class DeviceDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Type { get; set; }
        public string MachineCode { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public int CompanyId { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// LastModified is not nullable, so if it is left unset it holds DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime LastModified { get; set; }
        public int EveryWhereId { get; set; }
        public int State { get; set; }
        /// <summary>
        /// Since is text kept beside the nullable SinceDate, so an absent date leaves SinceDate
        /// null while Since stays empty.
        /// </summary>
        public string Since { get; set; } = "";
        public DateTime? SinceDate { get; set; }
        public string Version { get; set; } = "";
        public string TvLauncher { get; set; } = "";
        public string TvService { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Display { get; set; } = "";
        public string Hardware { get; set; } = "";
        /// <summary>
        /// Rooted is false unless it is set.
        /// </summary>
        public bool Rooted { get; set; }
        public string AndroidVersion { get; set; } = "";
        public string ScreenResolution { get; set; } = "";
        public string Audio { get; set; } = "";
        public string Timezone { get; set; } = "";
        public string LevelName { get; set; } = "";
        public string ScreenOrientation { get; set; } = "";
        public string CacheUpdateDelay { get; set; } = "";
        public string StreamExoplayer { get; set; } = "";
        public string DisableExoplayer { get; set; } = "";
        public string VideoRenderMode { get; set; } = "";
        public string DisableWebSocket { get; set; } = "";
        public string EnableWebSocketServer { get; set; } = "";
        public string WebSocketServer { get; set; } = "";
        /// <summary>
        /// There are nine numbered user variables, 0 to 8, each a separate text property rather
        /// than a list. Adding a tenth therefore means adding a new property.
        /// </summary>
        public string UserVariable0 { get; set; } = "";
        public string UserVariable1 { get; set; } = "";
        public string UserVariable2 { get; set; } = "";
        public string UserVariable3 { get; set; } = "";
        public string UserVariable4 { get; set; } = "";
        public string UserVariable5 { get; set; } = "";
        public string UserVariable6 { get; set; } = "";
        public string UserVariable7 { get; set; } = "";
        public string UserVariable8 { get; set; } = "";
        public string LanInfo { get; set; } = "";
        public string Licence { get; set; } = "";
    }
}
