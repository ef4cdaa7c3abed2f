/*
 * Defines data shapes that are stored as XML, plus the helpers that save and reload several of
 * them. DesignList, EcranCommandParams, encodeToLowResParams, FacebookParams and FDJEuro each
 * carry their own copy of the same round trip. SerializeObject turns an object into indented UTF-8
 * XML in memory and then writes it to a file. load reads a file back into a new instance and
 * returns it. write simply calls SerializeObject on the current instance. These helpers swallow
 * exceptions instead of throwing, so callers learn of failure only through console output or the
 * returned value. directoryInfos builds a one-level folder listing, and EveryWhereTechnicien keeps
 * a second XML document inside its Extra string.
 */
#pragma warning disable CS8618
#pragma warning disable CS8603
#pragma warning disable CS8602
using System;
using System.Data;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Xml.XPath;
using System.Drawing;

namespace QuaviZo.sources
{
    public class DesignList
    {
        /// <summary>
        /// The attributes wrap the list in a DesignListItems element with one DesignListItem child
        /// per entry. An empty list still writes an empty wrapper element. Because the field is
        /// initialized here, a file without the wrapper loads with an empty list rather than null.
        /// </summary>
        [XmlArray("DesignListItems"), XmlArrayItem("DesignListItem")]
        public System.Collections.Generic.List<DesignListItem> itemList = new System.Collections.Generic.List<DesignListItem>();



        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. It creates the object first
        /// and then fills in the fields it finds in the XML.
        /// </summary>
        public DesignList()
        {
        }

        /// <summary>
        /// Decodes the whole array as UTF-8. A plain UTF8Encoding does not throw on invalid bytes;
        /// it turns them into replacement characters. A null array fails on characters.Length.
        /// </summary>
        public static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        /// <summary>
        /// Inverse of the helper above, used by load to turn the patched text back into a stream
        /// for the deserializer. GetBytes adds no byte-order mark.
        /// </summary>
        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        public static void SerializeObject(Object pObject, string filename)
        {
            String XmlizedString = "";
            try
            {

                MemoryStream memoryStream = new MemoryStream();
                // The serializer is built for the runtime type of pObject, so a derived instance
                // writes that type's members. A null pObject or a type the serializer cannot map
                // throws here and ends in the catch below.
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                // Indented formatting puts each child element on its own line. This only affects
                // layout, not what load can read back.
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                // ToArray copies everything written to the stream whatever its current Position,
                // so the string holds the complete document.
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                // The failure is only printed and the method returns, so write and any other
                // caller cannot tell that nothing was saved.
                Console.WriteLine("error:" + e.Message.ToString());
                return;
            }
            // This runs only when serialization succeeded, so a failure leaves the target file
            // untouched.
            try
            {
                // File.CreateText creates the file, or truncates an existing one, and writes
                // UTF-8. A missing directory or a locked file throws into the catch below.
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
        /// Returns a new instance and leaves the one it is called on untouched; this only supplies
        /// the type. A caller must use the returned value, as in list = list.load(path), and must
        /// expect null when the file is missing, unreadable or not valid XML for this type.
        /// </summary>
        public DesignList load(string path)
        {
            DesignList? wsResult = null;

            try
            {

                // The file is read as text in one pass. StreamReader honours a byte-order mark and
                // otherwise assumes UTF-8, and the text is re-encoded as UTF-8 before
                // deserializing.
                StreamReader sw = new StreamReader(path);
                string st0 = sw.ReadToEnd();
                sw.Close();
                sw.Dispose();

                // An older file may lack the schema-instance namespace. Only then are both
                // namespace prefixes, and the XML declaration when the text has none, put onto the
                // first exact "<DesignList>" tag, so attributes using xsi: or xsd: can deserialize.
                // A root tag that already carries attributes is not matched and stays unchanged.
                int position = st0.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                // The search for the namespace is case-insensitive. When the namespace is found
                // anywhere in the text, no rewriting happens at all.
                if (position == -1)
                    st0 = st0.Replace("<DesignList>", (st0.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<DesignList xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");

                wsResult = new DesignList();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(st0));
                // Deserialize throws when the text is malformed or its root element is not
                // DesignList, and the catch then turns that into a null result.
                wsResult = (DesignList)xs.Deserialize(ms);
            }
            catch (Exception ee)
            {
                // Any failure in reading, patching or deserializing gives the same null. Callers
                // cannot tell a missing file from bad XML.
                wsResult = null;
                string st39 = "in EcranCommandParams load: " + ee.Message.ToString();
            }
            return wsResult;

        }

        /// <summary>
        /// Saves the current instance through SerializeObject, which prints and absorbs its own
        /// errors. This method therefore returns normally even when no file was written.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ee)
            {
                string st39 = "error in EcranCommandParams write: " + ee.Message.ToString();

            }

        }

    }


    /// <summary>
    /// Pairs an id with a reason text. reason starts as "" so a new instance never carries a null
    /// string.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class diffuseurEnNotPlaying
    {
        public int id;
        public string reason = "";

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class diffuseurEnNotPlayingHead
    {
        /// <summary>
        /// The list is created with the object, so an instance built by code or by the deserializer
        /// from XML without items still has an empty, non-null list.
        /// </summary>
        public System.Collections.Generic.List<diffuseurEnNotPlaying> items = new System.Collections.Generic.List<diffuseurEnNotPlaying>();


    }

    /// <summary>
    /// One entry of a folder listing built by getDirectoryInfos. type is 0 for a directory and 1
    /// for a file. size and stringSize are filled only for files, and hasFile only for directories.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class directoryInfos
    {
        public int type;
        public string filename = "";
        public bool hasFile;
        public long size;
        public string stringSize = "";
        /// <summary>
        /// Defaults to the time the object is created. getDirectoryInfos overwrites it with the
        /// entry's last write time.
        /// </summary>
        public DateTime lastModified = DateTime.Now;

        [XmlIgnore]
        public string Name { get { return Path.GetFileName(filename); } set { } }

        [XmlIgnore]
        public DateTime Modified { get { return lastModified; } set { } }

        [XmlIgnore]
        public string Size { get { return stringSize; } set { } }

        /// <summary>
        /// Picks the largest unit, in steps of 1024, that the value reaches, and rounds to two
        /// decimals. The number is turned into text with the current culture, so the decimal
        /// separator may be a comma.
        /// </summary>
        public static string ToFileSize(long source)
        {
            double sourceD = Convert.ToDouble(source);
            // Worked values: 1023 gives "1023 Bytes", 1536 gives "1.5 KB", 1500000 gives "1.43 MB"
            // and 1073741824 gives "1 GB". A negative size falls through to the Bytes branch, so
            // -5 gives "-5 Bytes".
            if (sourceD >= Math.Pow(1024, 3))
            {
                return Math.Round((sourceD / Math.Pow(1024, 3)), 2) + " GB";
            }
            else if (sourceD >= Math.Pow(1024, 2))
            {
                return Math.Round((sourceD / Math.Pow(1024, 2)), 2) + " MB";
            }
            else if (sourceD >= 1024)
            {
                return Math.Round((sourceD / 1024), 2) + " KB";
            }
            else
            {
                return sourceD + " Bytes";
            }
        }

        /// <summary>
        /// Lists the immediate subdirectories of the folder named by filename, then its files. Each
        /// path is made relative to racine when it starts with it. Every failure is swallowed, so a
        /// missing folder yields an empty list instead of an exception.
        /// </summary>
        public static List<directoryInfos> getDirectoryInfos(string filename, string racine)
        {
            string[] directoryEntries;

            var result = new List<directoryInfos>();
            try
            {
                // If the directory listing fails, the whole directory part is skipped, but the
                // file part below is still attempted.
                directoryEntries = System.IO.Directory.GetDirectories(filename);
                foreach (string d in directoryEntries)
                {
                    try
                    {
                        var f = new directoryInfos();
                        f.type = 0;
                        var di = new DirectoryInfo(d);
                        f.lastModified = di.LastWriteTime;
                        string[] subEntries;

                        // The match ignores case, using the current culture. With racine "C:\data"
                        // and d "C:\data\img", xx is 8 and filename becomes "img". A path outside
                        // racine keeps its full form.
                        if (d.StartsWith(racine, true, null))
                        {
                            int xx = racine.Length + 1;
                            f.filename = d.Substring(xx);
                        }
                        else
                        {
                            f.filename = d;
                        }

                        // hasFile looks only one level down: any subdirectory is enough, otherwise
                        // any file, and an empty directory stays false. If listing d throws, for
                        // example when access is denied, the entry is dropped because Add comes
                        // after.
                        subEntries = System.IO.Directory.GetDirectories(d);
                        if (subEntries.Length != 0)
                        {
                            f.hasFile = true;
                        }
                        else
                        {
                            subEntries = System.IO.Directory.GetFiles(d);
                            if (subEntries.Length != 0)
                            {
                                f.hasFile = true;
                            }
                        }
                        result.Add(f);
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                // Files get the same prefix trimming as directories. A failure on one file drops
                // only that entry.
                directoryEntries = System.IO.Directory.GetFiles(filename);
                foreach (string d in directoryEntries)
                {
                    try
                    {
                        var f = new directoryInfos();
                        f.type = 1;
                        var di = new FileInfo(d);
                        // Length is in bytes, and stringSize stores its formatted form, for
                        // example 2048 gives "2 KB". If the file vanished after listing, FileInfo
                        // throws and the entry is skipped.
                        f.size = di.Length;
                        f.lastModified = di.LastWriteTime;
                        f.stringSize = ToFileSize(f.size);
                        if (d.StartsWith(racine, true, null))
                        {
                            int xx = racine.Length + 1;
                            f.filename = d.Substring(xx);
                        }
                        else
                        {
                            f.filename = d;
                        }

                        result.Add(f);
                    }
                    catch { }
                }
            }
            catch { }
            // Directories (type 0) always come before files (type 1). Within each group the order
            // is whatever the Directory calls return, which is not guaranteed to be sorted.
            return result;
        }
    }


    /// <summary>
    /// Holds two strings, both starting as "" so a new or partly deserialized instance has no null
    /// text.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class Disposition
    {
        public string dispo = "";
        public string dispoText = "";

        public Disposition()
        {

        }

    }


    /// <summary>
    /// XmlRoot fixes the root element name used by both SerializeObject and the namespace patch in
    /// load. Each XmlElement repeats the field name, so renaming a field keeps the stored element
    /// name.
    /// </summary>
    [XmlRoot("EcranCommandParams")]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class EcranCommandParams
    {
        [XmlElement("duration")]
        public int duration;

        [XmlElement("command")]
        public string command;

        [XmlElement("hwnd")]
        public int hwnd;

        [XmlElement("typeCommande")]
        public int typeCommande;

        [XmlElement("nomGrille")]
        public string nomGrille;

        [XmlElement("nomDiffuseur")]
        public string nomDiffuseur;

        [XmlElement("scheduleLevel")]
        public string scheduleLevel;

        [XmlElement("ID")]
        public int ID;


        /// <summary>
        /// The deserializer runs this constructor before reading. Any element missing from the file
        /// keeps these defaults, and hwnd, which is not assigned here, stays 0.
        /// </summary>
        public EcranCommandParams()
        {
            duration = 0;
            command = "";
            typeCommande = 0;
            nomGrille = "";
            nomDiffuseur = "";
            scheduleLevel = "";
            ID = 0;
        }

        /// <summary>
        /// The same UTF-8 decoding as DesignList's helper. Invalid bytes become replacement
        /// characters rather than throwing.
        /// </summary>
        public static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// The same two-stage flow as DesignList.SerializeObject: build the XML in memory, then
        /// overwrite the file only if that succeeded.
        /// </summary>
        public static void SerializeObject(Object pObject, string filename)
        {
            String XmlizedString = "";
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
            // This write runs only after a successful serialization.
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
        /// Returns a new EcranCommandParams, or null on any failure. The instance it is called on
        /// is not changed.
        /// </summary>
        public EcranCommandParams load(string path)
        {
            EcranCommandParams wsResult = null;

            try
            {

                StreamReader sw = new StreamReader(path);
                string st0 = sw.ReadToEnd();
                sw.Close();
                sw.Dispose();

                int position = st0.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                // String.Replace rewrites each exact "<EcranCommandParams>" tag. For example,
                // "<EcranCommandParams><ID>3</ID></EcranCommandParams>" gains the XML declaration
                // and both namespaces on its opening tag. The closing tag does not match and stays
                // as is.
                if (position == -1)
                    st0 = st0.Replace("<EcranCommandParams>", (st0.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<EcranCommandParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");

                wsResult = new EcranCommandParams();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(st0));
                wsResult = (EcranCommandParams)xs.Deserialize(ms);
            }
            catch (Exception ee)
            {
                // Any failure gives null, so callers must check the result before using its
                // fields.
                wsResult = null;
                string st39 = "in EcranCommandParams load: " + ee.Message.ToString();
            }
            return wsResult;

        }

        /// <summary>
        /// Errors inside SerializeObject are printed there. This method returns normally whether or
        /// not the file was written.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ee)
            {
                string st39 = "error in EcranCommandParams write: " + ee.Message.ToString();

            }

        }

    }

    public class Employee
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// Settings persisted through the helpers below. The field initializers are the values a new
    /// instance starts with, and they also apply to any element a loaded file leaves out.
    /// </summary>
    public class encodeToLowResParams
    {
        public string powerPointDir = @"C:\Program Files\Microsoft Office 15\root\office15";
        public bool mustUseExpressionEncoder;
        public string presetName = "VC-1 Windows Mobile";
        public bool mustUseVLC;
        public bool mustUseVLCForPublishWEB;
        public bool mustConvertPPTtoHTML5;
        public bool serviceMode;
        public bool mustGenerateIISSmoothStreamingFiles;
        public bool presetsList;

        public string presetIISSmoothStreamingName = "Diffusion en continu lisse IIS H.264 - CBR 720p";

        /// <summary>
        /// This is the only flag that starts true. Every other bool starts false.
        /// </summary>
        public bool thumbNailByWindows = true;

        public string tempDir = "";
        /// <summary>
        /// The default extension includes its leading dot.
        /// </summary>
        public string nomExtensionVign = ".wmv";
        public encodeToLowResParams()
        {
        }

        /// <summary>
        /// Decodes the whole array with a plain UTF8Encoding, so invalid bytes become replacement
        /// characters.
        /// </summary>
        public static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serialization and the file write share one try. A failure at any step is printed and the
        /// method returns normally.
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
                // The write happens inside the same try as serialization, so a failed
                // serialization leaves the file untouched, as in DesignList.
                StreamWriter sw = File.CreateText(filename);

                sw.Write(XmlizedString);
                // Close flushes the buffered text to the file. Without it, the end of the XML
                // could stay unwritten.
                sw.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }

        }


        /// <summary>
        /// Unlike the other load methods, this one does not patch missing namespaces, so attributes
        /// with xsi: prefixes in a file without that declaration make it fail.
        /// </summary>
        public encodeToLowResParams load(string fname)
        {
            encodeToLowResParams result = null;
            try
            {

                StreamReader sw = new StreamReader(fname);
                string st0 = sw.ReadToEnd();
                sw.Close();

                // result is set before deserializing and is not reset in the catch. A missing file
                // returns null, but a readable file with bad XML returns this fresh default
                // instance.
                result = new encodeToLowResParams();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(st0));

                result = (encodeToLowResParams)xs.Deserialize(ms);

            }
            catch (Exception ee)
            {
                Console.WriteLine("error: " + ee.Message.ToString());
            }

            return result;
        }

        /// <summary>
        /// The failure is reported on the console by SerializeObject. Nothing comes back to the
        /// caller.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ee)
            {
                Console.WriteLine("error: " + ee.Message.ToString());

            }

        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreen
    {
        public Landscapesettings landscapeSettings { get; set; }
        public Portraitsettings portraitSettings { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        public string screenType { get; set; }

        /// <summary>
        /// XmlIgnore keeps this out of the XML, so after loading it is 0 until code sets it. Only
        /// screenType is stored.
        /// </summary>
        [XmlIgnore]
        public int screenTypeI { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string deviceName { get; set; }
        public int deviceId { get; set; }
        public int scheduleLevelId { get; set; }
        public int playlistId { get; set; }


    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreen2
    {
        public int id { get; set; }

        /// <summary>
        /// As a public field, elts is serialized next to id. It is created with the object, so it
        /// is never null after construction.
        /// </summary>
        public System.Collections.Generic.List<ePLVScreen2Elt> elts = new System.Collections.Generic.List<ePLVScreen2Elt>();



    }

    /// <summary>
    /// Holds up to four media ids and URLs plus a duration. Unused slots stay 0 for ids and null
    /// for URLs, and null strings are left out of the XML.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreen2Elt
    {
        public int mediaId { get; set; }
        public int mediaId2 { get; set; }
        public int mediaId3 { get; set; }
        public int mediaId4 { get; set; }

        public string mediaUrl { get; set; }
        public string mediaUrl2 { get; set; }
        public string mediaUrl3 { get; set; }
        public string mediaUrl4 { get; set; }
        public int duration { get; set; }


    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreenFastModel
    {
        public string previewDesign { get; set; }
        public string id { get; set; }
        public int modelId { get; set; }
        public string titre { get; set; }
        public string tvtdb { get; set; }
        public string mediaUrl { get; set; }

        public string empId { get; set; }


    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreenHead
    {

        /// <summary>
        /// Null until assigned. XmlSerializer leaves out a null array, so such a head serializes
        /// without screen elements.
        /// </summary>
        public ePLVScreen[] screen { get; set; }
        public int landscapeWidth { get; set; }
        public int landscapeHeight { get; set; }
        public int portraitWidth { get; set; }
        public string backgroundURL { get; set; }
        public int backgroundId { get; set; }


    }
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ePLVScreenHead2
    {
        /// <summary>
        /// Null until assigned, in the same way as ePLVScreenHead.screen.
        /// </summary>
        public ePLVScreen2[] screen { get; set; }



    }

    /// <summary>
    /// One command text with its type and target device ids. The list is created with the object
    /// and does not reject duplicate ids.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class everyWhereMultiCommand
    {
        public int type;
        public string commande = "";
        public System.Collections.Generic.List<int> deviceIds = new System.Collections.Generic.List<int>();



    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class EveryWhereTechnicien
    {
        public int compteur { get; set; }
        public int TechnicienId { get; set; }
        public string TechnicienFullName { get; set; }
        public int userLevelId { get; set; }
        public string userLevelName { get; set; }
        public DateTime Created { get; set; }
        public int CreatedId { get; set; }
        public string CreatedName { get; set; }
        public DateTime LastUpdated { get; set; }
        public int LastUpdatedId { get; set; }
        public string LastUpdatedName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// This string is the only stored copy of the extra data. ETExtra is ignored by
        /// XmlSerializer, so changes to it persist only after setExtra copies them here.
        /// </summary>
        public string Extra { get; set; }

        /// <summary>
        /// The working form of Extra. Call setExtra before saving a technicien and getFromExtra
        /// after loading one, otherwise the two disagree.
        /// </summary>
        [XmlIgnore]
        public EveryWhereTechnicienExtra ETExtra { get; set; }

        // Serialize ETExtra to Extra XML
        public void setExtra()
        {
            try
            {
                // A null ETExtra gives an empty string rather than XML for an empty object. A
                // serializer failure is rethrown wrapped, so callers do see it.
                Extra = ETExtra != null ? SerializeExtra(ETExtra) : "";
            }
            catch (Exception ex)
            {
                throw new Exception("Error in setExtra", ex);
            }
        }

        // Deserialize Extra XML to ETExtra
        public void getFromExtra()
        {
            try
            {
                // Never throws. Empty text and unreadable XML both give a default object. For
                // example, Extra set to "garbage" yields compteur and truc both 0, and a later
                // setExtra replaces Extra with that default XML.
                ETExtra = string.IsNullOrEmpty(Extra)
                    ? new EveryWhereTechnicienExtra()
                    : DeserializeExtra(Extra);
            }
            catch (Exception)
            {
                ETExtra = new EveryWhereTechnicienExtra();
            }
        }

        // XML serialization for EveryWhereTechnicienExtra
        public static string SerializeExtra(EveryWhereTechnicienExtra extra)
        {
            try
            {
                // A serializer is built on each call. StringWriter keeps the whole document,
                // declaration included, in memory.
                XmlSerializer ser = new XmlSerializer(typeof(EveryWhereTechnicienExtra));
                using (StringWriter sw = new StringWriter())
                {
                    ser.Serialize(sw, extra);
                    // ToString returns everything written so far, which is the complete document
                    // because Serialize has returned.
                    return sw.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error serializing EveryWhereTechnicienExtra", ex);
            }
        }

        /// <summary>
        /// Null or empty text returns a default object without touching the serializer. Malformed
        /// text throws a wrapped exception, which getFromExtra catches.
        /// </summary>
        public static EveryWhereTechnicienExtra DeserializeExtra(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return new EveryWhereTechnicienExtra();

            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(EveryWhereTechnicienExtra));
                using (StringReader sr = new StringReader(xml))
                {
                    return (EveryWhereTechnicienExtra)ser.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deserializing EveryWhereTechnicienExtra", ex);
            }
        }
        /// <summary>
        /// Gives every string "" and every date a fixed value instead of DateTime.MinValue, so
        /// serializing a new instance writes complete elements.
        /// </summary>
        public EveryWhereTechnicien()
        {
            // Initialize default values for all properties
            compteur = 0;
            TechnicienId = 0;
            TechnicienFullName = "";
            userLevelId = 0;
            userLevelName = "";
            Created = new DateTime(1900, 1, 1);
            CreatedId = 0;
            CreatedName = "";
            LastUpdated = new DateTime(1900, 1, 1);
            LastUpdatedId = 0;
            LastUpdatedName = "";
            StartDate = new DateTime(1900, 1, 1);
            EndDate = new DateTime(2099, 12, 31);
            Extra = "";
            // ETExtra starts as an empty object while Extra is "". The two only line up once
            // setExtra or getFromExtra runs.
            ETExtra = new EveryWhereTechnicienExtra();
        }
    }


    /// <summary>
    /// Its two properties are all that SerializeExtra writes into EveryWhereTechnicien.Extra.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class EveryWhereTechnicienExtra
    {
        public int compteur { get; set; }
        public int truc { get; set; }

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class lanvoRixSynchoDirectory
    {
        public int pcID;
        /// <summary>
        /// dir starts as "" so a new instance has no null path text.
        /// </summary>
        public string dir = "";

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookAttachments
    {
        public FacebookAttachmentsItem[] data { get; set; }

    }


    /// <summary>
    /// Settings for one entry of FacebookParams.Elts. maxItems starts at 10 and every flag starts
    /// false. tokenDate and lastDone start at DateTime.MinValue because they have no initializer.
    /// </summary>
    public class FacebookElt
    {
        public string userEMail = "";
        public string token = "";
        public DateTime tokenDate;
        public string pageTitle = "";
        public string pageId = "";
        public int maxItems = 10;
        public DateTime lastDone;
        public string error = "";
        public int errorCode;
        public bool doNotUse = false;
        public bool instagram = false;
        public bool yammer = false;
        public string yammerClientId = "";
        public string yammerCommunity = "";

        public FacebookElt()
        {
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookError
    {
        public string message { get; set; }
        public string type { get; set; }
        public int code { get; set; }
        public int error_subcode { get; set; }
        public string fbtrace_id { get; set; }

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookErrorHead
    {
        /// <summary>
        /// Wraps a single error object and is null when the data has no error element.
        /// </summary>
        public FacebookError error { get; set; }

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookPaging
    {
        public string previous { get; set; }
        /// <summary>
        /// previous and next are null when the data carries no such link.
        /// </summary>
        public string next { get; set; }


    }

    /// <summary>
    /// Saved and reloaded as a whole through the helpers below. Elts and limits are created with
    /// the object, so both are non-null even when a loaded file lacks their elements.
    /// </summary>
    public class FacebookParams
    {
        public int maxPerSession = 5;
        public int refreshEvery = 10;
        /// <summary>
        /// lastDone starts at a fixed early date rather than DateTime.MinValue.
        /// </summary>
        public DateTime lastDone = new DateTime(1900, 1, 1);
        public int cur;
        public System.Collections.Generic.List<FacebookElt> Elts = new System.Collections.Generic.List<FacebookElt>();
        public FacebookRateLimit limits = new FacebookRateLimit();

        public static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serialization and the write share one try. Any failure is printed and the method returns
        /// normally.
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
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }

        }


        /// <summary>
        /// Patches missing namespaces like DesignList.load and returns a new instance. Unlike
        /// encodeToLowResParams.load, it resets the result in the catch, so every failure returns
        /// null.
        /// </summary>
        public FacebookParams load(string fname)
        {
            FacebookParams result = null;
            try
            {

                StreamReader sw = new StreamReader(fname);
                string st0 = sw.ReadToEnd();
                sw.Close();
                sw.Dispose();

                int position = st0.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                // Each exact "<FacebookParams>" tag gains both namespace declarations. The XML
                // declaration is added only when "<?xml" is absent from the text.
                if (position == -1)
                    st0 = st0.Replace("<FacebookParams>", (st0.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<FacebookParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");

                result = new FacebookParams();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(st0));

                result = (FacebookParams)xs.Deserialize(ms);

            }
            catch (Exception ee)
            {
                result = null;
                Console.WriteLine("error: " + ee.Message.ToString());
            }

            return result;
        }

        /// <summary>
        /// Failures are printed by SerializeObject. The caller receives no signal.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ee)
            {
                Console.WriteLine("error: " + ee.Message.ToString());

            }

        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookRateLimit
    {
        /// <summary>
        /// Sets the same zeros that the int defaults already give. A new instance and one loaded
        /// without these elements both read 0.
        /// </summary>
        public FacebookRateLimit()
        {
            call_count = 0;
            total_cputime = 0;
            total_time = 0;
        }

        public int call_count { get; set; }
        public int total_cputime { get; set; }
        public int total_time { get; set; }

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookRoot
    {
        /// <summary>
        /// data is null until assigned, and paging is null when the source has none.
        /// </summary>
        public FacebookRootItems[] data { get; set; }
        public FacebookPaging paging { get; set; }


    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class FaceBookTarget
    {
        public string id { get; set; }
        public string url { get; set; }

    }

    public class FDJEuro
    {
        /// <summary>
        /// The list is created with the object, so loaded XML without items still leaves it empty
        /// rather than null.
        /// </summary>
        public System.Collections.Generic.List<FDJEuroItem> items = new System.Collections.Generic.List<FDJEuroItem>();

        public static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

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
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }

        }


        /// <summary>
        /// Reads the file and deserializes it without any namespace patching. Any failure returns
        /// null, including a file that exists but does not hold FDJEuro XML.
        /// </summary>
        public FDJEuro load(string fname)
        {
            FDJEuro? result = null;
            try
            {

                StreamReader sw = new StreamReader(fname);
                string st0 = sw.ReadToEnd();
                sw.Close();
                sw.Dispose();


                result = new FDJEuro();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(st0));

                result = (FDJEuro)xs.Deserialize(ms);

            }
            catch (Exception ee)
            {
                result = null;
                Console.WriteLine("error: " + ee.Message.ToString());
            }

            return result;
        }

        /// <summary>
        /// Deserializes XML already held in memory; the text is re-encoded to UTF-8 bytes first. An
        /// empty string has no root element, so Deserialize throws and the method returns null.
        /// </summary>
        public FDJEuro loadFromString(string s)
        {
            FDJEuro? result = null;
            try
            {

                result = new FDJEuro();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));

                result = (FDJEuro)xs.Deserialize(ms);

            }
            catch (Exception ee)
            {
                result = null;
                Console.WriteLine("error: " + ee.Message.ToString());
            }

            return result;
        }

        /// <summary>
        /// Writes through SerializeObject, which prints its own errors, so this returns normally
        /// even when saving failed.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception ee)
            {
                Console.WriteLine("error: " + ee.Message.ToString());

            }

        }
    }

    /// Attribute for Length of String
    [AttributeUsage(AttributeTargets.Field)]
    public class FieldFixedLengthAttribute : System.Attribute
    {
        public FieldFixedLengthAttribute()
        {
        }

        /// <summary>
        /// Set by name when the attribute is applied, as in [FieldFixedLength(Length = 8)]. If it
        /// is not set, it is 0.
        /// </summary>
        public int Length { get; set; }
    }


}
