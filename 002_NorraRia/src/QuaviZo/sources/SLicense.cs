/*
 * Holds license data for XmlSerializer, plus WPF-facing wrapper properties that are not
 * serialized.
 */
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class SLicense
    {
        public string Company = "";
        public string key1 = "";
        public string key2 = "";
        public int compteur = 0;
        public string URL = "";
        public string LastConnexion = "";
        public int Problem = 0;

        [XmlIgnore]
        public string InfoWPF { get { return Company + "   " + Problem + "  " + key1; } set { } }
        [XmlIgnore]
        public string CompanyWPF { get { return Company; } set { Company = value; } }
        [XmlIgnore]
        public string key1WPF { get { return key1; } 
            set { key1 = value; } 
        }
        [XmlIgnore]
        public string key2WPF { get { return key2; } 
            set { key2 = value; }
        }
      
    }
}
