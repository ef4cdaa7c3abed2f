using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Client of the IPTV configuration.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class IPTVClient
    {
    }
}
