namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Type d'opération Solum API
    /// </summary>
    public enum SolumOperationType
    {
        SendCurrentImage = 1,
        SendWithScheduling = 2,
        DeleteSchedules = 3,
        SyncLabel = 4
    }
}
