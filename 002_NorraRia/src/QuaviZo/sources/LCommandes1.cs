using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Order list returned by the orders web service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class LCommandes1
    {
    }
}
