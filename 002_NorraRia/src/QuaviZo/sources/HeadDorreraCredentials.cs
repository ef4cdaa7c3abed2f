/*
 * Converts this credentials list to and from XML with XmlSerializer, either in memory or through a
 * file. Writing runs the object through an indented XmlTextWriter over a MemoryStream and decodes
 * the bytes as UTF-8; saveMyXMLToString then returns that text, and SerializeObject (used by
 * write) saves it to a file. Reading takes text from a string or a file, adds the xsi/xsd
 * namespaces when they are missing, encodes the text back to UTF-8 and deserializes it into a new
 * object that is returned, leaving the instance it was called on unchanged. Each of these methods
 * catches its exceptions, so a failure shows up only as an empty string, a console message or a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    /// <summary>
    /// List of DorreraCredential entries stored as XML, with load, loadFromString and write
    /// mirroring coffreCredentialsHead.
    /// </summary>
    public class HeadDorreraCredentials
    {

        /// <summary>
        /// These attributes fix the element names: a DorreraCredentials wrapper holding
        /// DorreraCredential items. The field can be renamed freely. Changing the attributes makes
        /// existing files load with an empty list, because XmlSerializer skips unknown elements.
        /// </summary>
        [XmlArray("DorreraCredentials")]
        [XmlArrayItem("DorreraCredential")]
        public List<DorreraCredential> credentials = new List<DorreraCredential>();


        /// <summary>
        /// Decodes the whole array as UTF-8, turning the serializer's bytes back into a string.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return (byteArray);
        }

        /// <summary>
        /// Returns this object as indented XML, or an empty string after a console message if
        /// serialization throws, so callers must treat an empty result as failure.
        /// </summary>
        public string saveMyXMLToString()
        {
            string xmlizedString = "";

            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;

                xs.Serialize(xmlTextWriter,this);
                // BaseStream is the MemoryStream passed to the writer above, so ToArray holds
                // every byte the serializer wrote.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                xmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }
            return xmlizedString;
        }
        /// <summary>
        /// Serializes any object by its runtime type in two stages, so a serialization error
        /// returns before the file is opened and an existing file is left as it was.
        /// </summary>
        public static void SerializeObject(Object pObject, string filename)
        {
            string XmlizedString = "";

            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;

                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
                return;
            }

         

            try
            {
                // File.CreateText creates the file, or truncates an existing one, before the text
                // is written, and errors here are only printed to the console.
                StreamWriter sw = File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }

        }
        /// <summary>
        /// Null text, malformed XML and a different root all end in the catch, and the caller sees
        /// only the null result because the message never leaves the method.
        /// </summary>
        public HeadDorreraCredentials loadFromString(string s)
        {
            HeadDorreraCredentials tmp = null;
            try
            {
                // Text lacking the xsi namespace gets the xsi/xsd namespaces, and a declaration when
                // it has none, on an exact <HeadDorreraCredentials> start tag. Roots with attributes
                // are left as they are.
                int valeur = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.InvariantCultureIgnoreCase);
                if (valeur == -1)
                {
                    s = s.Replace("<HeadDorreraCredentials>",
                                                                    (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<HeadDorreraCredentials xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                // Elements missing from the text keep the values of a freshly constructed object,
                // so text without a DorreraCredentials wrapper yields an empty list rather than
                // null.
                tmp = new HeadDorreraCredentials();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                tmp = (HeadDorreraCredentials)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                tmp = null;
                string errortext = "in EcranCommandParams load: " + e.Message.ToString();
            }
            return tmp;
        }
        /// <summary>
        /// Reads the whole file and parses it like loadFromString; a missing or unreadable file
        /// also ends in the catch and returns null.
        /// </summary>
        public HeadDorreraCredentials load(string path)
        {
            HeadDorreraCredentials tmp = null;
            try
            {


                StreamReader sr = new StreamReader(path);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();

                int valeur = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.InvariantCultureIgnoreCase);
                if (valeur == -1)
                {
                    s = s.Replace("<HeadDorreraCredentials>",
                                                                    (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<HeadDorreraCredentials xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                tmp = new HeadDorreraCredentials();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                tmp = (HeadDorreraCredentials)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                tmp = null;
                string errortext = "in EcranCommandParams load: " + e.Message.ToString();
            }
            return tmp;
        }
        /// <summary>
        /// SerializeObject catches its own errors, so write returns normally even when nothing was
        /// saved.
        /// </summary>
        public void write(string fname)
        {
            // sauvegarde des espaces memoires
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                string errorString = "error in EcranCommandParams write: " + e.Message.ToString();
            }
        }


    }
}
