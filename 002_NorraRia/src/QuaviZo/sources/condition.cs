using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Weather condition label.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class condition
    {
    }
}
