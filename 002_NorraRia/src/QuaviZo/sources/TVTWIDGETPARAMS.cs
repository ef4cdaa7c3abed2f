using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// The parameter file of a widget. A widget is listed only while visible is true.
    /// </summary>
    [XmlRoot("TVTWIDGETPARAMS")]
    [Obfuscation(Exclude = true)]
    public class TVTWIDGETPARAMS
    {
        public bool visible = true;

        /// <summary>
        /// Returns null when the file is missing or cannot be read.
        /// </summary>
        public TVTWIDGETPARAMS load(string fname)
        {
            try
            {
                using (StreamReader reader = new StreamReader(fname))
                {
                    return (TVTWIDGETPARAMS)new XmlSerializer(typeof(TVTWIDGETPARAMS)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
