/*
 * Keeps a list of condition entries, serialized as a conditions element containing condition
 * items, and saves and loads it as a file through XmlSerializer. With no XmlRoot attribute, the
 * root element takes the class name. SerializeObject writes indented UTF-8 XML to a file, and load
 * reads a whole file and deserializes it into a new instance. Errors are printed to the console
 * instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace QuaviZo.sources
    {
    public class TVTMeteoStrings
    {
        /// <summary>
        /// The attributes fix the XML element names regardless of the field name.
        /// </summary>
        [XmlArray("conditions")]
        [XmlArrayItem("condition")]
        public List<condition> cond = new List<condition>();


        /// <summary>
        /// GetString keeps any byte-order mark as a leading U+FEFF character in the returned text.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        /// <summary>
        /// Encodes without a byte-order mark; load passes the result to the deserializer.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serializes pObject by its runtime type and writes the text to filename with
        /// File.CreateText, overwriting any existing file. Errors, including a null pObject, are
        /// printed.
        /// </summary>
        public static void SerializeObject(Object pObject, string filename)
        {
            try
            {
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());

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
        /// Returns null if reading the file fails, and an empty TVTMeteoStrings if deserialization
        /// fails. The current instance is never modified.
        /// </summary>
        public TVTMeteoStrings load(string fname)
        {
            TVTMeteoStrings vo = null;
            try
            {
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                vo = new TVTMeteoStrings();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                vo = (TVTMeteoStrings)xs.Deserialize(memoryStream);
                return vo;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return vo;
        }

        /// <summary>
        /// Saves this instance to fname; errors inside SerializeObject are printed there.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
        }

    }
}
