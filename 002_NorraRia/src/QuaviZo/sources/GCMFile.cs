/*
 * Saves and restores a record of three strings and two lists as indented UTF-8 XML, with
 * ITEMS/ITEM and ITEMS1/ITEM1 wrapping the lists. write hands the instance to SerializeObject,
 * which builds the XML in memory before creating the file. load reads a file and loadFromString
 * takes text; each returns a new object and leaves the instance it was called on unchanged.
 * Exceptions are caught and printed to the console rather than thrown, so the caller sees only the
 * result.
 */
using System;
using System.Collections.Generic;

namespace QuaviZo.sources
{
    [System.Xml.Serialization.XmlRootAttribute("GCMFile"), System.Reflection.Obfuscation(Exclude = true)]
    public class GCMFile
    {
        /// <summary>
        /// These start empty, so a fresh instance serializes them as empty elements instead of
        /// leaving them out as XmlSerializer does for null strings.
        /// </summary>
        public string Name = "";
        public string Centre = "";
        public string Designation = "";

        /// <summary>
        /// Both lists are created up front, so on a newly constructed instance they are never null
        /// and can be added to at once.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("ITEMS"),
        System.Xml.Serialization.XmlArrayItemAttribute("ITEM")]
        public List<GCMFile1> Items = new List<GCMFile1>();

        [System.Xml.Serialization.XmlArrayAttribute("ITEMS1"),
        System.Xml.Serialization.XmlArrayItemAttribute("ITEM1")]
        public List<GCMFile2> Items1 = new List<GCMFile2>();

        /// <summary>
        /// UTF-8 helpers that move the XML between text and the byte arrays held by the memory
        /// streams.
        /// </summary>
        public static string UTF8ByteArrayToString(byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return constructedString;
        }
        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        /// <summary>
        /// Serializes any object by its runtime type. Because the whole XML is built in memory
        /// first, a serialization error is caught before File.CreateText runs, and an existing file
        /// is left as it was.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {
            try
            {
                string XmlizedString = null;
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                // BaseStream returns the memory stream the writer was built on, so ToArray yields
                // the serialized bytes.
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                System.IO.StreamWriter sw = System.IO.File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                sw.Dispose();
            }
            catch (System.Exception e) { Console.WriteLine("error:" + e.Message.ToString()); }
        }
        /// <summary>
        /// Reads the whole file as text, then re-encodes it to UTF-8 bytes so they match the utf-8
        /// declaration in the XML. A missing or unreadable file returns null; a file that reads but
        /// fails to deserialize returns an empty GCMFile.
        /// </summary>
        public GCMFile load(string fname)
        {
            GCMFile obj = null;
            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(fname);
                string strs = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                obj = new GCMFile();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream stream = new System.IO.MemoryStream((byte[])StringToUTF8ByteArray(strs));
                obj = (GCMFile)ser.Deserialize(stream);
            }
            catch (System.Exception e) //file might not exist
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return obj;
        }

        /// <summary>
        /// Same as load without the file step. Text that isn't valid GCMFile XML gives an empty
        /// instance rather than null.
        /// </summary>
        public GCMFile loadFromString(string s)
        {
            GCMFile obj = null;
            try
            {
                obj = new GCMFile();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream stream = new System.IO.MemoryStream((byte[])StringToUTF8ByteArray(s));
                obj = (GCMFile)ser.Deserialize(stream);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return obj;
        }
        /// <summary>
        /// Writes this instance to fname through SerializeObject, which reports its own errors on
        /// the console.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
        }
    }

    /// <summary>
    /// Element types for the two lists; every string field starts empty.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class GCMFile1
    {
        public string fermetures = "";
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class GCMFile2
    {
        public string jour = "";
        public string specialite = "";
        public string horaire = "";
        public string telephone = "";
    }
}
