namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Constantes partagées pour les services de synchronisation DataHub et B2B.
    /// Centralise les timeouts, seuils et délais hardcodés.
    /// </summary>
    public static class DataHubConstants
    {
        #region Database Operation Delays

        /// <summary>
        /// Délai de synchronisation de la base de données PostgreSQL en millisecondes.
        /// Utilisé lors des opérations DELETE + INSERT pour assurer la cohérence.
        /// </summary>
        public const int SyncDelayMs = 100;

        #endregion

        #region HTTP Timeouts

        /// <summary>
        /// Timeout HTTP par défaut en secondes pour les requêtes API standard
        /// </summary>
        public const int DefaultHttpTimeoutSeconds = 30;

        /// <summary>
        /// Timeout HTTP pour le téléchargement des bundles en secondes
        /// (plus long car les fichiers peuvent être volumineux)
        /// </summary>
        public const int DefaultBundleDownloadTimeoutSeconds = 120;

        #endregion

        #region Server Status Thresholds

        /// <summary>
        /// Seuil en heures pour considérer un serveur comme "Online" basé sur DerniereSynchro.
        /// Serveur en ligne si dernière synchro < cette valeur.
        /// </summary>
        public const double ServerOnlineThresholdHours = 1; // 1 heure

        /// <summary>
        /// Seuil en heures pour considérer un serveur comme "Offline" basé sur DerniereSynchro.
        /// Serveur hors ligne si dernière synchro > cette valeur.
        /// Entre Online et Warning: statut "Unknown"
        /// Entre Warning et Offline: statut "Warning"
        /// </summary>
        public const double ServerWarningThresholdHours = 24; // 24 heures

        #endregion

        #region Rate Limiting

        /// <summary>
        /// Fenêtre de temps en minutes pour le rate limiting des inscriptions
        /// </summary>
        public const int RateLimitWindowMinutes = 1;

        #endregion
    }
}
