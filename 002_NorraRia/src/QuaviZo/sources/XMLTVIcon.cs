using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Channel icon of an XMLTV icon list.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class XMLTVIcon
    {
    }
}
