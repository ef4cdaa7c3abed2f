using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// End customer returned by the licence web service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ClientFinal1
    {
    }
}
