namespace NorraRia.Models.Devices
{
    /// <summary>
    /// États possibles d'une commande PPC PowerPoint
    /// </summary>
    public enum PPCCommandState
    {
        /// <summary>
        /// Fichier non trouvé
        /// </summary>
        NotFound = 1,

        /// <summary>
        /// Erreur lors du traitement
        /// </summary>
        Error = 2,

        /// <summary>
        /// En attente de traitement
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Traitement terminé avec succès
        /// </summary>
        Completed = 10
    }
}
