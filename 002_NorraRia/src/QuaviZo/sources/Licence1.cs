using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Licence returned by the licence web service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Licence1
    {
    }
}
