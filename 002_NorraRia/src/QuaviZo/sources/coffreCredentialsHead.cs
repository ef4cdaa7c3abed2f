/*
 * Keeps a list of coffreCredential entries and converts it to and from XML through XmlSerializer,
 * either as a string or as a file. Reading returns a new object built from the text rather than
 * filling the current one, and the root tag is not patched first, so the text must already be
 * valid for this type. load is the only method that says why it failed: it clears error and then
 * sets it on failure, so callers check for null and then read error on the instance they called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    public class coffreCredentialsHead
    {
        /// <summary>
        /// Serialized as a coffres element holding one coffreCredential element per entry; renaming
        /// this field changes the element name, and existing files then load an empty list.
        /// </summary>
        public List<coffreCredential> coffres = new List<coffreCredential>();

        /// <summary>
        /// XmlIgnore keeps the error text out of saved files.
        /// </summary>
        [XmlIgnore]
        public string error = "";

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
        /// Returns indented XML for this object, or an empty string after a console message if
        /// serialization throws.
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
        /// Saves in two stages: a serialization error returns before the file is created, and
        /// File.CreateText truncates an existing file before the new text is written.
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
        /// Any exception, including one from null input, yields null without setting error, so this
        /// method gives no reason for a failure.
        /// </summary>
        public coffreCredentialsHead loadFromString(string s)
        {
            coffreCredentialsHead tmp = null;
            try
            {

                tmp = new coffreCredentialsHead();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                tmp = (coffreCredentialsHead)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                tmp = null;
                string errortext = "in EcranCommandParams load: " + e.Message.ToString();
            }
            return tmp;
        }
        /// <summary>
        /// On success error stays empty and the result holds the file contents. For a missing path
        /// the message names the path, and for other failures it carries the exception message.
        /// </summary>
        public coffreCredentialsHead load(string path)
        {

            error = "";

            coffreCredentialsHead tmp = null;
            try
            {
               
                if ( ! File.Exists(path) )
                {
                    error=path + " doesn't exist!!";
                    return tmp;
                }

                StreamReader sr = new StreamReader(path);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                tmp = new coffreCredentialsHead();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                tmp = (coffreCredentialsHead)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                error = "in EcranCommandParams load: " + e.Message.ToString();
                tmp = null;
             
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
                string errorString = "error in EcranCommandParams write: " + e.Message.ToString();
                
            }
        }


    }
}
