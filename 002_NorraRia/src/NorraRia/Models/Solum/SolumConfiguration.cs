using System;
using System.Collections.Generic;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Section "Solum" de appsettings.json
    /// </summary>
    public class SolumConfiguration
    {
        public string? BaseUrl { get; set; }
        public string? CompanyCode { get; set; }
        public string? StoreCode { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public DateTime? LastTokenRefreshAt { get; set; }
        public int TokenRefreshIntervalMinutes { get; set; } = 360;

        /// <summary>
        /// Minutes avant le changement d'état où l'image est envoyée (mode simple)
        /// </summary>
        public int MinutesBeforeSwitch { get; set; }

        /// <summary>
        /// "simple" (upload direct) ou "intelligent" (pages + schedules)
        /// </summary>
        public string SchedulingMode { get; set; } = "simple";

        /// <summary>
        /// Résolutions par type de modèle, prioritaires sur la table interne
        /// </summary>
        public List<SolumModelResolution>? ModelResolutions { get; set; }
    }

    public class SolumModelResolution
    {
        public string? ModelType { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
