using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Company level of the settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class CompaniesLevels
    {
    }
}
