using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Device of the IPTV configuration.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class IPTVDevice
    {
        public string name = "";

        public IPTVDevice copy()
        {
            return (IPTVDevice)MemberwiseClone();
        }

        // Il indique si les deux objets sont identiques
        public bool compare(IPTVDevice ip)
        {
            return ip.name == name;
        }
    }
}
