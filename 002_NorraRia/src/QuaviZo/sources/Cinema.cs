using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Cinema block of the browser player.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Cinema
    {
    }
}
