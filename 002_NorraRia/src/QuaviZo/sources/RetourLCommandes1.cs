/*
 * Wraps a status, a message and an LCommandes1 value so they can be saved as XML and read back
 * with XmlSerializer. write hands the object to SerializeObject, which renders indented UTF-8 XML
 * in memory and only then creates the file. load reads a file and loadFromString takes text, and
 * both deserialize through a UTF-8 byte stream. Failures are caught and printed to the console,
 * and the two loaders then return null.
 */
using System;
using System.Linq;
using System.Text;

namespace QuaviZo.sources
{
    public class RetourLCommandes1
    {
        public string statut { get; set; }
        public string message { get; set; }

        public LCommandes1 liste_commandes { get; set; }

        /// <summary>
        /// Decodes the whole array as UTF-8; SerializeObject uses it to turn the serializer's
        /// in-memory bytes into the text written to the file.
        /// </summary>
        public static String UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }
        /// <summary>
        /// Re-encodes text as UTF-8 so the loaders can hand XmlSerializer a MemoryStream; a null
        /// string throws here and ends in the caller's catch.
        /// </summary>
        public static byte[] StringToUTF8ByteArray(String pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        public static void SerializeObject(object pObject, string filename)
        {
            try
            {
                string sbuf = null;
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                // The serializer is built from the runtime type of pObject, so any object with a
                // public parameterless constructor can be written, not only this class.
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                serializer.Serialize(xmlTextWriter, pObject);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());
                // CreateText truncates an existing file, but it is reached only after Serialize
                // succeeded, so an object that fails to serialize leaves the old file as it was.
                System.IO.StreamWriter sw2 = System.IO.File.CreateText(filename);
                sw2.Write(sbuf);
                sw2.Close(); sw2.Dispose();
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }
        }
        /// <summary>
        /// Does not fill the instance it is called on; it returns a new object, so callers must use
        /// the return value. A missing file, unreadable text or a root other than RetourLCommandes1
        /// gives null.
        /// </summary>
        public RetourLCommandes1 load(string fname)
        {
            RetourLCommandes1 retour = null;
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(fname);
                string sbuf = sr.ReadToEnd();
                sr.Close(); sr.Dispose();
                retour = new RetourLCommandes1();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                // The file text is re-encoded as UTF-8 bytes because the deserializer reads from a
                // stream, not from a string.
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(sbuf));
                retour = (RetourLCommandes1)x.Deserialize(ms);
            }
            catch (Exception msg)
            {
                retour = null;
                System.Console.WriteLine("error: " + msg.Message.ToString());
            }
            return retour;
        }
        /// <summary>
        /// Same path as load without the file read; null text fails inside the try and also yields
        /// null.
        /// </summary>
        public RetourLCommandes1 loadFromString(string s)
        {
            RetourLCommandes1 retour = null;
            try
            {
                retour = new RetourLCommandes1();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (RetourLCommandes1)x.Deserialize(ms);
            }
            catch (Exception msg)
            {
                retour = null;
                System.Console.WriteLine("error: " + msg.Message.ToString());
            }
            return retour;
        }
        public void write(string fname)
        {
            try
            {
                // SerializeObject already catches and prints its own errors, so this outer catch
                // only sees exceptions raised outside it.
                SerializeObject(this, fname);
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error: " + msg.Message.ToString());
            }
        }

    }
}
