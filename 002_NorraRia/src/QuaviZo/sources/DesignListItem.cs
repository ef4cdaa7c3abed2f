/*
 * Record of two strings, serialized under root element DesignListItem, both starting empty.
 */
namespace QuaviZo.sources
{
    [System.Xml.Serialization.XmlRootAttribute("DesignListItem"), System.Reflection.Obfuscation(Exclude = true)]
    public class DesignListItem
    {
        public string name = "";
        public string date = "";
    }
}
