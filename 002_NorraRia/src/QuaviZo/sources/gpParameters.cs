using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Parameters block of the browser player.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class gpParameters
    {
    }
}
