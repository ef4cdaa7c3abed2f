using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Entry of a rebuilt channel list: the numbered display name and its channel.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class IPTVChannelList
    {
        public string name = "";
        public IPTVChannel? iptv = null;
    }
}
