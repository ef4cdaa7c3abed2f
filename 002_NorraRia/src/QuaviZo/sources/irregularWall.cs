using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Irregular video wall definition of the settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class irregularWall
    {
    }
}
