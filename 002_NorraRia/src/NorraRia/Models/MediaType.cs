namespace NorraRia.Models
{
    /// <summary>
    /// MIX asks the rights check for the media library as a whole; M_UPLOADED is the type stored
    /// on uploaded media items.
    /// </summary>
    public enum MediaType
    {
        MIX = 0,
        M_UPLOADED = 1,
    }
}
