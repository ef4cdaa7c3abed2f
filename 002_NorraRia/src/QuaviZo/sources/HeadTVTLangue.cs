using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Head of the language list of the settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class HeadTVTLangue
    {
    }
}
