namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Modes de traitement RSS - cohérence Admin via TVM2_RCM_ID = 0 pour flux globaux
    /// </summary>
    public enum ProcessingMode
    {
        /// <summary>
        /// The numeric values are part of the contract, so new modes go at the end.
        /// </summary>
        New = 0,      // Création nouveau recordset
        Update = 1,   // Mise à jour existant
        Preview = 2,  // Aperçu sans sauvegarde
        ValidateOnly = 3, // Validation uniquement
        Refresh = 4,  // Forcer la mise à jour des données
        Create = New  // Nom de New côté DataHub
    }
}
