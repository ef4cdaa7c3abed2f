/*
 * Saves and restores a wall definition as XML, either to a file or to a string, using
 * XmlSerializer with indented UTF-8 output. write hands off to the static SerializeObject, and
 * saveToString performs the same serialization in memory. load and loadFromString parse the text
 * back and return a new instance instead of filling the one they are called on. The save and load
 * methods catch their exceptions, print a message to the console, and report failure as "" or null
 * instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    public class wallDefinitionFile
    {
        private int type;
        private string name = "";
        private int nbreX;
        private int nbreY;

        public wallDefinitionFile()
        {
        }

        /// <summary>
        /// Decodes with a default UTF8Encoding, which replaces invalid byte sequences with U+FFFD
        /// instead of throwing.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// The XmlTextWriter writes into memoryStream, so BaseStream is that same stream. Its bytes
        /// are decoded to a string and written to filename through File.CreateText, which
        /// overwrites an existing file. Errors are caught and printed, so the caller cannot tell
        /// whether the file was written.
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
                sw.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("error:" + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Same serialization as SerializeObject, but the result is returned; "" means
        /// serialization failed.
        /// </summary>
        public string saveToString()
        {
            try
            {
                string XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                return XmlizedString;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Returns a new object and leaves this one untouched. Null or empty input returns null
        /// without parsing, and malformed XML returns null after a console message.
        /// </summary>
        public wallDefinitionFile loadFromString(string s)
        {
            if (s == null || s == "") return null;
            wallDefinitionFile pd = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(wallDefinitionFile));
                var memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                pd = (wallDefinitionFile)ser.Deserialize(memoryStream);
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message.ToString());
            }
            return pd;
        }

        public wallDefinitionFile load(String fname)
        {
            wallDefinitionFile pd = null;
            try
            {
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();

                // A file without the XML Schema instance namespace declaration gets both xsi and
                // xsd declarations added to its root tag. The replace only matches the bare tag
                // with no attributes, so a root that already has other attributes is left
                // unchanged.
                int i = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (i == -1)
                {
                    s = s.Replace("<wallDefinitionFile>", "<wallDefinitionFile xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                pd = new wallDefinitionFile();
                XmlSerializer ser = new XmlSerializer(this.GetType());
                var memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                pd = (wallDefinitionFile)ser.Deserialize(memoryStream);
            }
            catch (Exception ex)
            {
                // Any read or parse failure, including a missing file, ends here, so the caller
                // receives null.
                pd = null;
                Console.WriteLine("error: " + ex.Message.ToString());
            }
            return pd;
        }

        public void write(String fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message.ToString());
            }
        }
    }
}
