/*
 * Keeps a list of Disposition entries and converts it to and from XML with XmlSerializer. To
 * write, the object is serialized through an indented UTF-8 XmlTextWriter into a MemoryStream, and
 * those bytes are decoded back into a string. That string is either returned or written to a file.
 * To load, the whole file is read; if no xsi declaration is present, the xsi and xsd namespace
 * declarations are added to a bare root tag, and the text is deserialized from its UTF-8 bytes
 * into a new instance. Errors are printed to the console instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTDisposition
    {
        /// <summary>
        /// Serialized as the repeated child entries of the root; a new instance starts with an
        /// empty list.
        /// </summary>
        public List<Disposition> Dispositions = new List<Disposition>();

        public TVTDisposition()
        {
        }

        /// <summary>
        /// GetString does not strip a byte-order mark, so any mark the UTF-8 writer emitted stays
        /// in the result as a leading U+FEFF character.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        /// <summary>
        /// GetBytes adds no byte-order mark, so the deserializer reads exactly the characters of
        /// the string.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serializes any object by its runtime type. On failure, including a null pObject, the
        /// error is printed and an empty string is returned.
        /// </summary>
        public string SerializeObjectToString(Object pObject)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                // BaseStream is the MemoryStream passed to the writer, so ToArray returns the
                // serialized document.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;


                return UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }
            return "";
        }

        /// <summary>
        /// Uses the same serialization steps as SerializeObjectToString, then writes the text with
        /// File.CreateText, which creates the file or overwrites an existing one. Errors are
        /// printed, not thrown.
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
        /// Returns a new instance and leaves this one unchanged. The result is null if reading the
        /// file fails, and an empty TVTDisposition if deserialization fails after the instance is
        /// created.
        /// </summary>
        public TVTDisposition load(string fname)
        {
            TVTDisposition vo = null;

            try
            {   
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();

                // The search ignores case and matches anywhere in the text. The replacement only
                // fires for a root tag written exactly as "<TVTDisposition>" with no attributes.
                int i = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"",StringComparison.OrdinalIgnoreCase);
                if (i==-1)
                {
                    s = s.Replace("<TVTDisposition>", "<TVTDisposition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                vo = new TVTDisposition();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                vo = (TVTDisposition)xs.Deserialize(memoryStream);

                return vo;

            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return vo;
        }

        /// <summary>
        /// Saves this instance to fname through SerializeObject; failures end up on the console.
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
