using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Device entry of the everywhere settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class everyWhereDatas
    {
    }
}
