namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Transformation part of a record set's metadata.
    /// </summary>
    public class TransformData
    {
    }
}
