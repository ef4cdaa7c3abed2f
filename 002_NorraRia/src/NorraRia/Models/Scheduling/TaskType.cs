namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// Types de tâches possibles dans le système de planification
    /// </summary>
    public enum TaskType
    {
        #region Tâches existantes
        /// <summary>
        /// No explicit values are set, so the position of a member is its value. Insert new types
        /// before Custom, never in the middle.
        /// </summary>
        RecordSetUpdate,    // TVTUpdate.exe - Mise à jour des RecordSets
        FileImport,         // TVTProposal/TVTTimeScheduler.exe - Import planning/propositions
        RssUpdate,          // TVTUpdate.exe/TVTExportBC.exe - Rafraîchissement flux RSS
        UrlCache,           // TVTSecurity.exe - Prémapping URLs (sitemap)
        Cleanup,            // TVTCleanup.exe - Nettoyages systèmes
        #endregion

        #region Devices Management - Nouveaux types intégrés (mai 2025)
        /// <summary>
        /// Enrichissement Devices - Service d'enrichissement des devices via API externe
        /// Remplace TVToolsDevicesEnricher.exe
        /// </summary>
        DeviceEnrichment,

        /// <summary>
        /// Mise à jour DeviceInfo - Service client pour envoyer infos vers API DeviceInfo
        /// Remplace TVToolsDevicesInfo.exe
        /// </summary>
        DeviceInfoUpdate,

        /// <summary>
        /// Gestion Solum - Gestion des communications avec les station screens Solum
        /// Remplace TVToolsSolum.exe
        /// </summary>
        SolumManagement,
        #endregion

        /// <summary>
        /// Tâche personnalisée (extensibilité future)
        /// </summary>
        Custom
    }
}
