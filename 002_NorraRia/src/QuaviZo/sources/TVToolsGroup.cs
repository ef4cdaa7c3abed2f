/*
 * Group record holding an ID, an array of ItemGroup items and four text elements, stored as XML
 * under a TVTOOLSGROUP root. save and saveToString serialize with XmlSerializer, remove the
 * xsi/xsd declarations from the root, and drop the ITEMS wrapper so that ITEM elements sit
 * directly under the root. When encrypted is non-empty, Items is set to null before serializing,
 * so no items are written, and the array is put back afterwards. load undoes both edits before
 * deserializing. Errors are stored in the private error field instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;

namespace QuaviZo.sources
{
    [XmlRoot("TVTOOLSGROUP")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVToolsGroup
    {
        [XmlElement("ID")]
        public int Id;

        /// <summary>
        /// No initializer, so Items stays null after loading XML that contains no ITEM elements.
        /// </summary>
        [XmlArray("ITEMS")]
        [XmlArrayItem("ITEM")]
        public ItemGroup[] Items;
        [XmlElement("COND")]
        public string cond = "";
        [XmlElement("PAR1")]
        public string par1 = "";
        [XmlElement("PAR2")]
        public string par2 = "";
        [XmlElement("Encrypted")]
        public string encrypted = "";

        /// <summary>
        /// Set by creeTousDirectory, load, save and saveToString with the latest failure, and never
        /// cleared.
        /// </summary>
        [XmlIgnore] private string error = "";

        public TVToolsGroup()
        {
        }

        public byte[] StringToUTF8ByteArray(string pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Creates dir if it is missing; every exception is swallowed without being recorded.
        /// </summary>
        public void TVTCreateDirectory(String dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks a backslash-separated path and creates each directory prefix, stopping before the
        /// final component, which is treated as the file name. For example, "C:\data\g\x.xml"
        /// creates "C:\data" and then "C:\data\g". For "\\srv\share\a\f.xml", the server and share
        /// prefix "\\srv\share" is not created, but "\\srv\share\a" is. A path such as "C:\x.xml",
        /// with no second backslash, makes Substring throw, and the only effect is that error is
        /// set.
        /// </summary>
        public void creeTousDirectory(String filename)
        {
            try
            {
                string dirname;
                string fname=filename;
                int i;
                // For a UNC path, the search starts at index 2 so the first component found is the
                // server name rather than an empty string.
                if (fname.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                {
                    i = fname.IndexOf('\\', 2);
                }
                else
                {
                    i = fname.IndexOf('\\');
                }
                dirname = fname.Substring(0, i);
                fname = fname.Substring(i + 1);
                if (i != -1)
                {
                    i = fname.IndexOf('\\');
                    dirname = dirname + "\\" + fname.Substring(0, i);
                    if (!filename.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                    {
                        TVTCreateDirectory(dirname);
                    }
                    fname = fname.Substring(i + 1);
                    i = fname.IndexOf('\\');
                    while (i != -1)
                    {
                        dirname = dirname + "\\" + fname.Substring(0, i);
                        fname = fname.Substring(i + 1);
                        TVTCreateDirectory(dirname);
                        i = fname.IndexOf('\\');
                    }
                }
            }
            catch (Exception e)
            {
                error = "error in creeTousDirectory1: " + e.Message;
            }
        }

        /// <summary>
        /// Returns a new group, or null on any failure, in which case error holds the file name and
        /// the message. The file is read as UTF-8.
        /// </summary>
        public TVToolsGroup load(string filename)
        {
            TVToolsGroup vo = null;
            try
            {
                StreamReader sr = new StreamReader(filename, Encoding.UTF8);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();

                // The search ignores case and matches anywhere in the text. The declarations are
                // added only when the root tag is exactly "<TVTOOLSGROUP>" with no attributes.
                int i = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (i == -1)
                {
                    s = s.Replace("<TVTOOLSGROUP>", "<TVTOOLSGROUP xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                s = s.Replace("¤.", "¤");


                // Files written by save have no <ITEMS>. The wrapper is reinserted before the
                // first <ITEM> and closed just after the last </ITEM>, so the elements written
                // after the items stay directly under the root.
                i = s.IndexOf("<ITEMS>", StringComparison.OrdinalIgnoreCase);
                if (i == -1)
                {
                    // If there is no ITEM element either, the text is parsed unchanged and Items
                    // stays null.
                    i = s.IndexOf("<ITEM>", StringComparison.OrdinalIgnoreCase);
                    if (i != -1)
                    {
                        string s1 = s.Substring(0, i);
                        string s2 = s.Substring(i);
                        s = s1 + "<ITEMS>" + s2;
                        int j = s.LastIndexOf("</ITEM>", StringComparison.OrdinalIgnoreCase);
                        s = s.Insert(j + "</ITEM>".Length, "</ITEMS>");

                    }
                }

                XmlSerializer deserializer = new XmlSerializer(typeof(TVToolsGroup));
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                vo = (TVToolsGroup)deserializer.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                error = "fail to load " + filename + " error:" + e.Message;

            }
            return vo;
        }

        /// <summary>
        /// Any byte-order mark produced by the UTF-8 writer stays as a leading U+FEFF character in
        /// the result.
        /// </summary>
        public String UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }
        /// <summary>
        /// Writes the same text that saveToString returns, after first creating the missing parent
        /// directories. With encrypted set, the null Items array is left out of the output
        /// entirely.
        /// </summary>
        public void save(string filename)
        {
            try
            {
                ItemGroup[] itg=null;
                if (encrypted != "")
                {
                    itg=Items;
                    Items = null;
                }
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(typeof(TVToolsGroup));
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                // The replacement only matches the root tag in the exact form XmlSerializer emits,
                // giving a bare root that load later restores.
                XmlizedString = XmlizedString.Replace("<TVTOOLSGROUP xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<TVTOOLSGROUP>");
                // Removing the wrapper tags leaves the ITEM elements directly under the root; load
                // reinserts ITEMS around the first through last ITEM.
                XmlizedString = XmlizedString.Replace("<ITEMS>", "");
                XmlizedString = XmlizedString.Replace("</ITEMS>", "");

                // Parent directories must exist before File.CreateText; see creeTousDirectory for
                // which prefixes it creates.
                creeTousDirectory(filename);
                StreamWriter sw = File.CreateText(filename);

                sw.Write(XmlizedString);
                sw.Close();
                sw.Dispose();
                if (encrypted != "")
                {
                    Items = itg;
                }
            }
             catch (Exception e)
            {
                error = "fail to save " + filename + " error:" + e.Message;

            }
        }
        /// <summary>
        /// Produces the same XML as save but returns it instead of writing a file. On failure it
        /// returns "" and sets error.
        /// </summary>
        public String saveToString()
        {
            try {
                ItemGroup[] itg = null;
                if (encrypted != "")
                {
                    itg = Items;
                    Items = null;
                }
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(typeof(TVToolsGroup));
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
                XmlizedString = XmlizedString.Replace("<TVTOOLSGROUP xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<TVTOOLSGROUP>");
                XmlizedString = XmlizedString.Replace("<ITEMS>", "");
                XmlizedString = XmlizedString.Replace("</ITEMS>", "");

                // Restores the array that was set to null before serializing, so the in-memory
                // group keeps its items.
                if (encrypted != "")
                {
                    Items = itg;
                }
                return XmlizedString;
            }
            catch (Exception e)
            {
                error = "fail to save group error:" + e.Message;

            }
            return "";
        }
    }
}
