using System.Xml.Serialization;
using System.ComponentModel;
using System;
using System.IO;

namespace QuaviZo.sources
{
    /// <summary>
    /// Media details that can be saved to and loaded from XML, with change notification.
    /// </summary>
    public class mediaInfo : INotifyPropertyChanged
    {
        public int id;
        public string title = "";
        public string name = "";
        public string fullname = "";
        /// <summary>
        /// Decodes without checking for a byte-order mark, so one can stay as the first character.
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
        /// Returns an empty string if serialization fails.
        /// </summary>
        public string saveMyXMLToString()
        {
            // Init vars

            string res = "";
            try
            {
                // Create a new memory stream
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

                // Encode to XML
                // Create a new xml serializer
                System.Xml.Serialization.XmlSerializer xs =
                new System.Xml.Serialization.XmlSerializer(this.GetType());

                // Encode to UTF8 XML
                System.Xml.XmlTextWriter xmlTextWriter =
                new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);

                // Set the format
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                // Write the node where to save
                xs.Serialize(xmlTextWriter, this);

                // Write the XML as String back to our function

                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                // Write XML as String to return
                res = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e) { Console.WriteLine("error:" + e.Message.ToString()); }

            return res;
        }
        /// <summary>
        /// A failed serialization leaves the file as it was.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {

            // Time to save this file to disk, so serialize it
            string XmlizedString = "";
            try
            {
                // Create a new memory stream
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

                // Encode to XML
                // Create a new xml serializer
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(pObject.GetType());

                // Encode to UTF8 XML
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);

                // Set the format
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                // Write the node where to save
                xs.Serialize(xmlTextWriter, pObject);

                // Write the XML as String back to our function

                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                // Write XML as String to return
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e) { Console.WriteLine("error:" + e.Message.ToString()); return; }
            // Save the file as a text file
            try
            {
                // Write to file in Hard Drive
                System.IO.StreamWriter sw = System.IO.File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception e) { Console.WriteLine("error:" + e.Message.ToString()); }
        }
        /// <summary>
        /// Returns null on null or bad input; the error text is built but neither logged nor
        /// thrown.
        /// </summary>
        public mediaInfo loadFromString(String s)
        {
            mediaInfo obj = null;
            try
            {
                // Without the schema-instance namespace, the bare "<mediaInfo>" tag gets both
                // namespaces, and a declaration when the text has none.
                int pos = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.CurrentCultureIgnoreCase);
                if (pos == -1)
                {
                    // Only an exact "<mediaInfo>" tag is matched; any other form of the root is
                    // left as it is.
                    s = s.Replace("<mediaInfo>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<mediaInfo xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                obj = new mediaInfo();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                MemoryStream stream = new MemoryStream((byte[])StringToUTF8ByteArray(s));
                obj = (mediaInfo)ser.Deserialize(stream);
            }
            catch (Exception ex)
            {
                obj = null;
                String mes = "in EcranCommandParams load: " + ex.Message.ToString();
            }

            return obj;
        }

        /// <summary>
        /// Reads the whole file before parsing; a missing file or bad XML gives null.
        /// </summary>
        public mediaInfo load(String path)
        {
            mediaInfo obj = null;
            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(path);
                string strs = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                // Same namespace fix as loadFromString, applied to the file text.
                int pos = strs.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.CurrentCultureIgnoreCase);
                if (pos == -1)
                {
                    strs = strs.Replace("<mediaInfo>", (strs.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<mediaInfo xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                obj = new mediaInfo();
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(this.GetType());
                MemoryStream stream = new MemoryStream((byte[])StringToUTF8ByteArray(strs));
                obj = (mediaInfo)ser.Deserialize(stream);
            }
            catch (Exception ex)
            {
                obj = null;
                String mes = "in EcranCommandParams load: " + ex.Message.ToString();
            }

            return obj;
        }
        /// <summary>
        /// Errors are swallowed, so success is not reported.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ex)
            {
                String mes = "error in EcranCommandParams write: " + ex.Message.ToString();
            }

        }

        /// <summary>
        /// Fields are public and assigned directly, so changes raise this only when
        /// OnPropertyChanged is called.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
