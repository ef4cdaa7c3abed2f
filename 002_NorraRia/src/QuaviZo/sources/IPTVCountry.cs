using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Country of the IPTV configuration.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class IPTVCountry
    {
    }
}
