using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Product returned by the products web service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Produit1
    {
    }
}
