namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Statut d'exécution pour une étiquette Solum
    /// </summary>
    public enum SolumLabelExecutionStatus
    {
        Success = 1,
        PartialSuccess = 2,
        Failed = 3,
        Skipped = 4
    }
}
