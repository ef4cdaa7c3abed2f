/*
 * Personalised profile entry in which NameWPF reads and writes ProfileName, and XmlIgnore keeps
 * NameWPF out of the XML, so only ProfileName is serialized.
 */
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class TVTUserProfilePersonalise
    {
        public int Compteur = 0;
        public string Profile = "";
        [XmlIgnoreAttribute]
        public string NameWPF
        {
            get
            {
                return ProfileName;
            }
            set
            {
                ProfileName = value;
            }
        }
        public string ProfileName = "";
    }
}
