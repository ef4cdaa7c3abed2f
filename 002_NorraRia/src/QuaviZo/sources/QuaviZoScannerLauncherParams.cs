/*
 * Holds a flat set of scheduling and service settings and stores them in one XML file with
 * XmlSerializer. write passes the object to SerializeObject, which serializes it to indented UTF-8
 * text and writes that text to the file. load reads the file, patches the root tag when the xsi
 * namespace is absent, and returns a new deserialized object. Each public field is written as an
 * element named after the field, so renaming a field makes existing files load that value at its
 * default. Errors are printed to the console, and load signals them with a null result.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    public class QuaviZoScannerLauncherParams
    {
        public bool booking;
        public bool booking2;
        public bool dordadex;
        public bool vnc;
        public bool busLux2;
        public bool serviceBonjour;
        public int delay = 1;

        /// <summary>
        /// Field initializers are the fallback for missing elements: a file without startHour loads
        /// as 6, one without stopHour loads as 18, and one without delay loads as 1.
        /// </summary>
        public int startHour = 6;
        public int stopHour = 18;


        //caldaria
        public string caldaria="";
        public string caldariaAwesomiumDir = "";
        public string caldariaURL = "";
        public string caldariaNomImage = "";
        public string caldariaScheduleLevel = "";
        public string checkflag="";
        public string checkflag1="";

        // servicebonjour
        public string serviceBonjourLocalIP = "";
        public string serviceBonjourNomCloud = "";
        public string serviceBonjourScheduleLevel = "";

        public static string UTF8ByteArrayToString(Byte[] characters )
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return( constructedString );
        }

        public static Byte[] StringToUTF8ByteArray(String pXmlString )
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString );
            return( byteArray );
        }

        /// <summary>
        /// One try covers both serializing and writing; when serialization throws, File.CreateText
        /// is never reached and an existing file stays as it was.
        /// </summary>
        public static void SerializeObject(Object pObject, string filename)
        {
            try
            {
                string XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;

                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                StreamWriter sw = File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("error:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Returns a new object rather than filling this one, so callers write p = p.load(fname); a
        /// missing file or malformed XML prints the error and returns null.
        /// </summary>
        public QuaviZoScannerLauncherParams load(string fname)
        {
            QuaviZoScannerLauncherParams tmp = null;
            try
            {
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();

                // Files without the xsi namespace get the xsi/xsd namespaces, and an XML
                // declaration when they have none, added so they still deserialize. Only an
                // exact, attribute-free <QuaviZoScannerLauncherParams> start tag is rewritten.
                int valeur = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.InvariantCultureIgnoreCase);
                if (valeur == -1)
                {
                    s = s.Replace("<QuaviZoScannerLauncherParams>",
                                                                    (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<QuaviZoScannerLauncherParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                tmp = new QuaviZoScannerLauncherParams();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                // XmlSerializer skips elements it does not know and leaves absent ones alone, so
                // files with extra or missing settings still load, with unmatched fields at their
                // defaults.
                tmp = (QuaviZoScannerLauncherParams)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                tmp = null;
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
            return tmp;
        }

        public void write(string fname)
        {
            // sauvegarde des espaces memoires
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());

            }
        }


    }
}
