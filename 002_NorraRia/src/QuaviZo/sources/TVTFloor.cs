/*
 * Floor record serialized under a TVTFloor root element; its text fields default to empty strings,
 * and its ids and order default to 0.
 */
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [XmlRoot("TVTFloor")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTFloor
    {
        public string name = "";
        public string description = "";
        public string planName = "";
        public string planName2 = "";
        public string planMask = "";
        public int id = 0;
        public int idBat = 0;
        public int order = 0;


        public TVTFloor()
        {
        }
    }
}
