namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Mapping part of a record set's metadata.
    /// </summary>
    public class RssMappingData
    {
    }
}
