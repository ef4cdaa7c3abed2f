using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Common base of the XML design objects (image, video).
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class XMLDesignObjetG
    {
    }
}
