namespace NorraRia.Datas.Common.Services.RssApp.Models
{
    /// <summary>
    /// Réglages RSS.app (section "RssApp" d'appsettings)
    /// </summary>
    public class RssAppSettings
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// Adresse de l'API RSS.app ; vide : l'adresse du client HTTP "RssAppClient"
        /// </summary>
        public string BaseUrl { get; set; }

        public string ApiKey { get; set; }

        public string ApiSecret { get; set; }

        public bool SaveDebugFiles { get; set; }
    }
}
