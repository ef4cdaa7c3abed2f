using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Information list definition.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class RensListeDef
    {
    }
}
