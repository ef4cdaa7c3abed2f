/*
 * Language entry whose public fields serialize as XML elements; strings default to empty and
 * numbers to 0.
 */
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class TVTLangue
    {
        public string name = "";
        public string extension = "";
        public string filename = "";
        public int compteur = 0;
        public int Default = 0;
        public int order = 0;

        public TVTLangue()
        {
        }
    }
}
