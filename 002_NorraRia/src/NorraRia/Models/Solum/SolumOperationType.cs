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
        SyncLabel = 4,
        ImageUpload = 5,        // envoi de l'image courante d'un écran booking
        SendMedia = 6,          // envoi d'un MediaItem
        UploadImage = 7         // upload d'une page (mise à jour intelligente)
    }
}
