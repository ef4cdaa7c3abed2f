using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// User group of the settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTUserGroup
    {
    }
}
