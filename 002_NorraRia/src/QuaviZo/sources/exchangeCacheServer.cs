using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Cache server exchange settings of a patch.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class exchangeCacheServer
    {
    }
}
