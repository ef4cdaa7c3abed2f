using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Category of the information lists.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class rensCategory
    {
    }
}
