/*
 * Holds a list of XMLTVIcon entries plus two integers, and moves the whole object to and from
 * UTF-8 XML, either as a string or as a file. load and loadFromString return a fresh instance and
 * first add the XMLSchema namespaces when the input lacks them. Errors never reach the caller:
 * saving to a string yields an empty string, and loading yields null.
 */
using System;
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class XMLTVIconList
    {
        /// <summary>
        /// Plain serialized integers; nothing in this class updates them when icons changes.
        /// </summary>
        public int count;
        public int maxID;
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
        /// Same in-memory serialization as SerializeObject, but returns the text; an empty result
        /// means serialization threw.
        /// </summary>
        public string saveMyXMLToString()
        {
            string res = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer xs =
                new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.Xml.XmlTextWriter xmlTextWriter =
                new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                res = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (System.Exception e) { Console.WriteLine("error:" + e.Message.ToString()); }

            return res;
        }
        /// <summary>
        /// Each step catches its own failure; a failed serialization leaves any existing file
        /// untouched.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {
            string XmlizedString = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (System.Exception e) { Console.WriteLine("error:" + e.Message.ToString()); return; }

            try
            {
                System.IO.StreamWriter sw = System.IO.File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                sw.Dispose();
            }
            catch (System.Exception e) { Console.WriteLine("error:" + e.Message.ToString()); }
        }
        /// <summary>
        /// Leaves this unchanged. A null s also yields null, because s.IndexOf throws inside the
        /// try.
        /// </summary>
        public XMLTVIconList loadFromString(string s)
        {
            XMLTVIconList obj = null;
            try
            {
                // Text without the schema-instance namespace is taken to be a bare root element
                // and gets both namespaces, and a declaration when it has none, added.
                int pos = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.CurrentCultureIgnoreCase);
                // Example: '<XMLTVIconList><XMLTVIcons /></XMLTVIconList>' becomes '<?xml
                // version="1.0" encoding="utf-8"?><XMLTVIconList xmlns:xsi=...
                // xmlns:xsd=...><XMLTVIcons />...'. Only the exact tag '<XMLTVIconList>' is
                // replaced, so a root with attributes or spaces passes through unchanged.
                if (pos == -1)
                {
                    s = s.Replace("<XMLTVIconList>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<XMLTVIconList xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                obj = new XMLTVIconList();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                // The text is turned back into UTF-8 bytes, which match the utf-8 declaration it
                // carries or was just given.
                System.IO.MemoryStream stream = new System.IO.MemoryStream((byte[])StringToUTF8ByteArray(s));
                obj = (XMLTVIconList)ser.Deserialize(stream);
            }
            catch (System.Exception ex)
            {
                // A failure in patching or parsing returns null to the caller.
                obj = null;
                String mes = "in EcranCommandParams load: " + ex.Message.ToString();
            }

            return obj;
        }
        /// <summary>
        /// File version of loadFromString: it reads path fully, applies the same namespace patch,
        /// then deserializes. A missing file and bad XML both return null.
        /// </summary>
        public XMLTVIconList load(String path)
        {
            XMLTVIconList obj = null;
            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(path);
                string strs = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                int pos = strs.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.CurrentCultureIgnoreCase);
                if (pos == -1)
                {
                    strs = strs.Replace("<XMLTVIconList>", (strs.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<XMLTVIconList xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                obj = new XMLTVIconList();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream stream = new System.IO.MemoryStream((byte[])StringToUTF8ByteArray(strs));
                obj = (XMLTVIconList)ser.Deserialize(stream);
            }
            catch (System.Exception ex)
            {
                obj = null;
                String mes = "in EcranCommandParams load: " + ex.Message.ToString();
            }

            return obj;
        }
        /// <summary>
        /// Saves this instance to fname via SerializeObject, which catches and prints its own
        /// errors.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (System.Exception ex)
            {
                String mes = "error in EcranCommandParams write: " + ex.Message.ToString();
            }

        }

        /// <summary>
        /// Serialized as an XMLTVIcons element holding one XMLTVIcon element per entry; the list
        /// starts empty on a new instance.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("XMLTVIcons")]
        [System.Xml.Serialization.XmlArrayItemAttribute("XMLTVIcon")]
        public List<XMLTVIcon> icons = new List<XMLTVIcon>();
    }
}
