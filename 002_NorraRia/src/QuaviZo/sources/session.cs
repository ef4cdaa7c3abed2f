/*
 * Holds a device session with its stats and parameters; XmlArrayItem names each serialized
 * parameter element "param".
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class session
    {
        public int deviceID;
        public string guid = "";
        public List<stats> statsList = new List<stats>();
        [XmlArrayItem("param")]
        public List<string> paramsList = new List<string>();

    }
}
