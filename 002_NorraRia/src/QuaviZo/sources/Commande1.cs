using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Order returned by the orders web service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Commande1
    {
    }
}
