namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Media file kept in a record set's cache.
    /// </summary>
    public class MediaFile
    {
    }
}
