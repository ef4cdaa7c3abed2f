/*
 * Keeps a list of Town entries, serialized as a Towns element containing Town items, plus an error
 * field that is kept out of XML. SerializeObject turns an object into indented UTF-8 XML text and
 * writes it to a file. loadFromString and load deserialize text or a file into a new instance and
 * leave the current one untouched. Failures in these methods and in write are printed to the
 * console instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace QuaviZo.sources
    {
    [XmlRoot("TVTMeteoClass")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTMeteoClass
    {
        /// <summary>
        /// The attributes fix the element names, so renaming the field does not change the XML.
        /// </summary>
        [XmlArray("Towns")]
        [XmlArrayItem("Town")]
        public List<Town> towns = new List<Town>();
        /// <summary>
        /// XmlIgnore keeps this value out of both saved and loaded XML.
        /// </summary>
        [XmlIgnore] public string error = "";


        /// <summary>
        /// Any byte-order mark written by the UTF-8 writer stays in the returned string as a
        /// leading U+FEFF character.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        /// <summary>
        /// Produces bytes with no byte-order mark; the load methods feed these bytes to the
        /// deserializer.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
      
        /// <summary>
        /// Serializes pObject by its runtime type and writes the text with File.CreateText, which
        /// creates or overwrites filename. A null pObject or an I/O error is caught and printed.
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
        /// vo is assigned a new instance before anything that can throw, so this method never
        /// returns null; a null or malformed s yields an empty TVTMeteoClass. The namespace
        /// declarations are not patched here.
        /// </summary>
        public TVTMeteoClass loadFromString(string s)
        {
            TVTMeteoClass vo = null;

            try
            {
                vo = new TVTMeteoClass();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                vo = (TVTMeteoClass)xs.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return vo;
        }

        /// <summary>
        /// Returns null if the file cannot be read, and an empty TVTMeteoClass if the text fails to
        /// deserialize.
        /// </summary>
        public TVTMeteoClass load(string fname)
        {
            TVTMeteoClass vo = null;
            try
            {
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                vo = new TVTMeteoClass();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                vo = (TVTMeteoClass)xs.Deserialize(memoryStream);
                return vo;
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return vo;
        }

        /// <summary>
        /// Saves this instance to fname; SerializeObject already prints its own errors.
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
