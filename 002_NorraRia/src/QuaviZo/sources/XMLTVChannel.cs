using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// XMLTV channel: its id and the channel names that stand for it.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class XMLTVChannel
    {
        public string sid = "";
        public List<string> channels = new List<string>();
    }
}
