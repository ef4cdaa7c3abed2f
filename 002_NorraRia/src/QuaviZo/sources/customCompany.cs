using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Custom company entry.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class customCompany
    {
    }
}
