using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Location of the IPTV configuration, found by its counter.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class IPTVLocation
    {
        public int compteur = 0;
        public string name = "";

        public IPTVLocation copy()
        {
            return (IPTVLocation)MemberwiseClone();
        }

        // Il indique si les deux objets sont identiques
        public bool compare(IPTVLocation ip)
        {
            return ip.compteur == compteur && ip.name == name;
        }
    }
}
