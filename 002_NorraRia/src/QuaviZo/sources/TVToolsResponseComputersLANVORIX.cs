using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Computer answer of the LAN service.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVToolsResponseComputersLANVORIX
    {
    }
}
