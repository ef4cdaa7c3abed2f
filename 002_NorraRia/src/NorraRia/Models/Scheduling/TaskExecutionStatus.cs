namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// Status d'exécution d'une tâche
    /// </summary>
    public enum TaskExecutionStatus
    {
        /// <summary>
        /// No explicit values are set, so keep the order if the numbers are stored.
        /// </summary>
        Pending,   // En attente
        Running,   // En cours
        Success,   // Succès
        Failed,    // Échec
        Cancelled  // Annulé
    }
}
