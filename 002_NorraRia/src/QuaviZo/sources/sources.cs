/*
 * Holds serializable data models for device and parameter records, and the helpers that turn them
 * into XML text and back. IPX800 keeps its connection and lighting settings packed in Param1 as
 * numbered entries: metArgument unpacks them into XmlIgnore properties after loading, and
 * faitArgument packs them back before saving, both through getArgument and addArgument.
 * domoticServerExchange holds a list of domoticServerExchangeBat records, each holding an id and a
 * list of IPX800 records, while nsDataExchange carries flat per-device rows. GeneralParams and
 * TVTCommand serialize themselves with XmlSerializer to a file or string, and reload after
 * injecting the standard schema namespaces when the text lacks them.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;




using SkiaSharp;


using System.Threading.Channels;



using Microsoft.Extensions.Localization;



using System.Linq.Expressions;





namespace QuaviZo.sources
{
    /// <summary>
    /// Serialized properties carry the persisted state. Properties marked XmlIgnore are never
    /// written to XML. They hold values only after metArgument fills them from Param1, and they
    /// reach storage only when faitArgument folds them back into Param1. Saving without first
    /// calling faitArgument loses any change made to those properties.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class IPX800
    {
        public int id { set; get; }
        public int batimentId { set; get; }
        public String name { set; get; }
        public String description { set; get; }

        public int Flags1 { set; get; }
        public int Flags2 { set; get; }

        public String Param1 { set; get; }
        public String Param2 { set; get; }
        public String Param3 { set; get; }
        public String Param4 { set; get; }
        public String Param5 { set; get; }

        public bool modifs { set; get; }

        public int state { set; get; }
        public DateTime stateLastModified { set; get; }

        public int input1 { set; get; }
        public int input2 { set; get; }
        public int output1 { set; get; }
        public int output2 { set; get; }

        public DateTime valsLastModified { set; get; }


        public List<capteur> capteurs { set; get; }
        public List<int> deletedCapteurs { set; get; }

        /// <summary>
        /// Filled only by metArgument, from Param1 keys 1 to 5. Key 5 is parsed as an integer into
        /// IPXPort.
        /// </summary>
        [XmlIgnore] public String IPXUrl { set; get; }
        [XmlIgnore] public int IPXPort { set; get; }
        [XmlIgnore] public String IPXPassword { set; get; }
        [XmlIgnore] public String IPXUser { set; get; }

        [XmlIgnore] public String IPXApiKey { set; get; }

        /// <summary>
        /// The flags read from keys 6 and 8 become true only when their text parses to exactly 1.
        /// Any other number, or text that cannot be parsed, leaves them false.
        /// </summary>
        [XmlIgnore] public bool generalLumFL { set; get; }
        [XmlIgnore] public int generalLumOutput { set; get; }
        [XmlIgnore] public bool generalClignFL { set; get; }
        [XmlIgnore] public String generalClignMode { set; get; }

        /// <summary>
        /// Because this list is XmlIgnore, the 32 entries are rebuilt by every construction,
        /// including deserialization, and are never persisted.
        /// </summary>
        [XmlIgnore] public List<IPX800Clign> cligns { set; get; }



        /// <summary>
        /// Strings start empty rather than null and lists are created up front, so a fresh object
        /// can be serialized and callers can add to the lists directly.
        /// </summary>
        public IPX800()
        {
            id = 0;
            batimentId = 0;
            name = "";
            description = "";

            Flags1 = 0;
            Flags2 = 0;

            Param1 = "";
            Param2 = "";
            Param3 = "";
            Param4 = "";
            Param5 = "";

            state = 0;
            input1 = 0;
            input2 = 0;
            output1 = 0;
            output2 = 0;

            valsLastModified = new DateTime(1900, 1, 1);
            stateLastModified = new DateTime(1900, 1, 1);

            cligns = new List<IPX800Clign>();
            // Exactly 32 entries are created. The count is fixed here and does not depend on any
            // other field.
            for (int i = 0; i < 32; i++)
            {
                IPX800Clign clign = new IPX800Clign();
                cligns.Add(clign);
            }


            capteurs = new List<capteur>();
            deletedCapteurs = new List<int>();


        }



        /// <summary>
        /// Resets every XmlIgnore setting to its empty value first, so a key missing from Param1
        /// never keeps a value from an earlier call. Each key is looked up with its own getArgument
        /// scan, and a parse failure is swallowed, leaving the default. Call this after Param1 has
        /// been loaded or changed.
        /// </summary>
        public void metArgument()
        {
            IPXUrl = "";
            IPXPort = 0;
            IPXPassword = "";
            IPXUser = "";
            IPXApiKey = "";

            generalLumFL = false;
            generalLumOutput = 0;
            generalClignFL = false;
            generalClignMode = "";


            try
            {
                CultureInfo culture = new CultureInfo("fr-FR");
                if (Param1 != null && Param1 != "")
                {
                    IPXUrl = getArgument(Param1, 1);
                    IPXPassword = getArgument(Param1, 2);
                    IPXUser = getArgument(Param1, 3);
                    IPXApiKey = getArgument(Param1, 4);
                    String sPort = getArgument(Param1, 5);
                    // An empty or absent key 5 leaves IPXPort at 0. Text such as "80a" makes
                    // int.Parse throw, and the swallowed exception also leaves 0.
                    if (sPort != null && sPort != "")
                    {
                        try
                        {
                            IPXPort = int.Parse(sPort);
                        }
                        catch { }
                    }

                    sPort = "";
                    sPort = getArgument(Param1, 6);
                    if (sPort != null && sPort != "")
                    {
                        int is_lum = 0;
                        try
                        {
                            is_lum = int.Parse(sPort);
                        }
                        catch { }

                        if (is_lum == 1)
                        {
                            generalLumFL = true;
                        }
                    }

                    sPort = "";
                    sPort = getArgument(Param1, 7);
                    if (sPort != null && sPort != "")
                    {
                        try
                        {
                            generalLumOutput = int.Parse(sPort);
                        }
                        catch { }
                    }


                    sPort = "";
                    sPort = getArgument(Param1, 8);
                    if (sPort != null && sPort != "")
                    {
                        int is_clign = 0;
                        try
                        {
                            is_clign = int.Parse(sPort);
                        }
                        catch { }

                        if (is_clign == 1)
                        {
                            generalClignFL = true;
                        }
                    }

                    // Key 9 is copied as raw text with no parsing, so an absent key gives an empty
                    // string.
                    generalClignMode = getArgument(Param1, 9);
                }
            }
            catch { }


        }


        /// <summary>
        /// Treats source as entries of the form key,value separated by ¤, and returns the value of
        /// the entry whose integer key equals num, or an empty string when there is none. Keys are
        /// expected in ascending order, as faitArgument writes them, so the scan stops as soon as
        /// it meets a larger key. A non-numeric key makes int.Parse throw, which is caught and
        /// gives an empty string.
        /// </summary>
        public String getArgument(String source, int num)
        {
            int ind = -1;
            int ind2 = -1;
            int cap = -1;
            try
            {
                if (source == null || source == "") return "";
                do
                {
                    // ind marks the ¤ before the current entry, or -1 for the first entry, and
                    // ind2 marks the comma after its key, so the key text lies strictly between
                    // them.
                    ind2 = source.IndexOf(',', ind + 1);
                    if (ind2 == -1)
                    {
                        return "";
                    }
                    String scap = source.Substring(ind + 1, ind2 - ind - 1);
                    // For source "1,host¤2,pw¤5,80" and num 5, keys 1 and 2 are skipped, moving
                    // ind to the ¤ at 6 and then at 11. The third pass finds the comma at 13 and
                    // reads key "5". It finds no further ¤ and returns Substring(14), which is
                    // "80".
                    cap = int.Parse(scap);

                    // This early exit relies on ascending keys: with num 3 and the source above,
                    // the scan reaches key 5 after key 2 and returns empty without reading
                    // further.
                    if (cap > num)
                    {
                        return "";
                    }

                    if (cap == num)
                    {
                        // The value runs from just after the key's comma to the next ¤ or to the
                        // end. Only the first comma separates key from value, so a value may
                        // contain commas, but a ¤ inside a value cuts it short.
                        ind = source.IndexOf('¤', ind2 + 1);
                        if (ind == -1) return source.Substring(ind2 + 1);
                        return source.Substring(ind2 + 1, ind - ind2 - 1);
                    }

                    // When no ¤ follows, the entry just examined was the last and did not match,
                    // so the loop ends.
                    ind = source.IndexOf('¤', ind2 + 1);
                } while (ind != -1);
                return "";
            }
            catch { }

            return "";
        }


        /// <summary>
        /// Rebuilds Param1 from scratch out of the XmlIgnore settings, in key order 1 to 9, which
        /// keeps getArgument's early exit valid. Empty strings, zero numbers and false flags are
        /// left out rather than written, and metArgument reads them back as the same defaults. Any
        /// previous content of Param1 is discarded.
        /// </summary>
        public void faitArgument()
        {
            try
            {
                Param1 = "";
                // A null IPXUrl passes the != "" test, but addArgument returns source unchanged
                // for a null value, so no entry is added.
                if (IPXUrl != "") Param1 = addArgument(Param1, 1, IPXUrl);
                if (IPXPassword != "") Param1 = addArgument(Param1, 2, IPXPassword);
                if (IPXUser != "") Param1 = addArgument(Param1, 3, IPXUser);
                if (IPXApiKey != "") Param1 = addArgument(Param1, 4, IPXApiKey);
                if (IPXPort != 0) Param1 = addArgument(Param1, 5, IPXPort.ToString());
                if (generalLumFL) Param1 = addArgument(Param1, 6, "1");
                if (generalLumOutput != 0) Param1 = addArgument(Param1, 7, generalLumOutput.ToString());
                if (generalClignFL) Param1 = addArgument(Param1, 8, "1");
                if (generalClignMode != "") Param1 = addArgument(Param1, 9, generalClignMode);
            }
            catch { }
        }


        /// <summary>
        /// Appends one key,value entry to source, with a ¤ before it unless source is empty.
        /// Starting from "" with key 1 and value host gives "1,host", and then adding key 2 with pw
        /// gives "1,host¤2,pw". A null or empty value returns source unchanged. Key order is not
        /// checked, so callers must add keys in ascending order for getArgument to find them.
        /// </summary>
        public String addArgument(String source, int num, String arg)
        {
            if (source == null) source = "";
            if (arg == null || arg == "") return source;
            if (source == "")
            {
                return source + num.ToString() + "," + arg;
            }
            return source + "¤" + num.ToString() + "," + arg;
        }

    }





    /// <summary>
    /// Groups a list of IPX800 records under batId. domoticServerExchange holds a list of these, so
    /// the pair serializes as nested lists.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class domoticServerExchangeBat
    {

        public List<IPX800> ipx800s { set; get; }
        public int batId { set; get; }
        public int zigbeeCapteur { set; get; }
        public int zigbeeCapteurLum { set; get; }

        public domoticServerExchangeBat()
        {
            ipx800s = new List<IPX800>();
            batId = 0;
            zigbeeCapteurLum = 0;
            zigbeeCapteur = 0;
        }
    }



    [System.Reflection.Obfuscation(Exclude = true)]
    public class domoticServerExchange
    {
        public List<domoticServerExchangeBat> domBats { set; get; }

        public domoticServerExchange()
        {
            domBats = new List<domoticServerExchangeBat>();
        }

    }



    [System.Reflection.Obfuscation(Exclude = true)]
    public class nsDataExchangeIPX
    {
        public int ipxId { set; get; }
        public int ipxBatId { set; get; }
        public int O1 { set; get; }
        public int O2 { set; get; }
        public int I1 { set; get; }
        public int I2 { set; get; }


        public nsDataExchangeIPX()
        {
            ipxId = 0;
            ipxBatId = 0;
            O1 = 0;
            O2 = 0;
            I1 = 0;
            I2 = 0;
        }
    }



    /// <summary>
    /// The constructor does not create ipxs, so it stays null until a caller or the deserializer
    /// assigns it. Code reading a fresh instance has to allow for null.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class nsDataExchange
    {
        public List<nsDataExchangeIPX> ipxs { set; get; }
        public nsDataExchange()
        {
        }
    }





    /// <summary>
    /// The underscore fields are public, so they can be assigned directly. The name and status
    /// setters store nothing, so values for those two must go into _name and _status themselves.
    /// </summary>
    [XmlRoot("ytDownloadedFile")]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ytDownloadedFile : INotifyPropertyChanged
    {
        public String _name = "";
        public String _downloadUrl = "";
        public String _extension = "";
        public int _status;
        public String _statusError = "";
        public String _filename = "";
        public int _diffusion;

        public String name
        {
            get
            {
                return _name;
            }
            set
            {
            }
        }

        public int status
        {
            get
            {
                return _status;
            }
            set
            {
            }
        }

        public int diffusion
        {
            get
            {
                return _diffusion;
            }
            set
            {
                _diffusion = value;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when at least one handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }





    /// <summary>
    /// A general parameter bag holding one command number, ten strings, ten integers and two lists.
    /// It is persisted as XML under the root generalParams through the helpers below.
    /// </summary>
    [XmlRoot("generalParams")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class GeneralParams
    {
        public int com;

        public String command1;
        public String command2;
        public String command3;
        public String command4;
        public String command5;
        public String command6;
        public String command7;
        public String command8;
        public String command9;
        public String command10;

        public int var1;
        public int var2;
        public int var3;
        public int var4;
        public int var5;
        public int var6;
        public int var7;
        public int var8;
        public int var9;
        public int var10;


        public List<String> list;
        public List<int> listi;


        public GeneralParams()
        {
            com = 0;
            command1 = "";
            command2 = "";
            command3 = "";
            command4 = "";
            command5 = "";
            command6 = "";
            command7 = "";
            command8 = "";
            command9 = "";
            command10 = "";

            var1 = 0;
            var2 = 0;
            var3 = 0;
            var4 = 0;
            var5 = 0;
            var6 = 0;
            var7 = 0;
            var8 = 0;
            var9 = 0;
            var10 = 0;


            list = new List<String>();
            listi = new List<int>();
        }


        /// <summary>
        /// Returns an independent copy. Scalar fields are copied, and both lists are rebuilt
        /// element by element into the new object's own lists, so adding to or removing from the
        /// copy's lists leaves the original unchanged. A null list in the source gives an empty
        /// list in the copy, because the new object's constructor already created one.
        /// </summary>
        public GeneralParams copie()
        {

            GeneralParams amp = new GeneralParams();

            amp.com = com;

            amp.command1 = command1;
            amp.command2 = command2;
            amp.command3 = command3;
            amp.command4 = command4;
            amp.command5 = command5;
            amp.command6 = command6;
            amp.command7 = command7;
            amp.command8 = command8;
            amp.command9 = command9;
            amp.command10 = command10;

            amp.var1 = var1;
            amp.var2 = var2;
            amp.var3 = var3;
            amp.var4 = var4;
            amp.var5 = var5;
            amp.var6 = var6;
            amp.var7 = var7;
            amp.var8 = var8;
            amp.var9 = var9;
            amp.var10 = var10;

            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    amp.list.Add(list[i]);
                }
            }

            if (listi != null && listi.Count > 0)
            {
                for (int i = 0; i < listi.Count; i++)
                {
                    amp.listi.Add(listi[i]);
                }
            }

            return amp;
        }



        /// <summary>
        /// Decodes the whole array as UTF-8. A null array throws when characters.Length is read.
        /// </summary>
        public static String UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }


        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }


        /// <summary>
        /// Serializes any object, indented, with an XmlSerializer built for its runtime type,
        /// building the full text in memory before writing it to filename. File.CreateText creates
        /// the file or overwrites an existing one. Errors in either stage are printed to the
        /// console and not rethrown, so callers cannot tell whether the file was written.
        /// </summary>
        public static void SerializeObject(Object pObject, String filename)
        {
            String XmlizedString = "";
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                // BaseStream is the same MemoryStream that was handed to the writer, so this cast
                // reads back the bytes just serialized.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message);
                return;
            }


            // This runs only when serialization succeeded, so a failure leaves the file untouched.
            try
            {
                StreamWriter SW_2 = File.CreateText(filename);
                SW_2.Write(XmlizedString);
                SW_2.Close();
                SW_2.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message);
            }
        }





        /// <summary>
        /// Does the same serialization as SerializeObject for this instance but returns the text.
        /// On failure it prints the error and returns an empty string.
        /// </summary>
        public String SerializeObjectToString()
        {
            String XmlizedString = "";
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message);
            }

            return XmlizedString;
        }


        /// <summary>
        /// Reads the whole file and deserializes it into a new GeneralParams. This instance is not
        /// changed and is used only for its type. A missing file or invalid XML prints the error
        /// and returns null, so callers must check the result.
        /// </summary>
        public GeneralParams load(String fname)
        {
            GeneralParams amp = null;
            try
            {
                StreamReader st = new StreamReader(fname);
                String ch = st.ReadToEnd();
                st.Close();
                st.Dispose();
                // Text without the xsi namespace gets the xsi/xsd namespaces, and the XML
                // declaration when it has none, injected. This only happens where the exact
                // start tag "<generalParams>" appears. Replace is case-sensitive and ordinal, and
                // a start tag with attributes is left unchanged.
                int res = ch.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (res == -1)
                {
                    ch = ch.Replace("<generalParams>", (ch.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<generalParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                amp = new GeneralParams();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(ch));
                amp = (GeneralParams)xs.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                amp = null;
                Console.WriteLine("error: " + e.Message);
            }


            return amp;
        }


        /// <summary>
        /// Persists this instance to fname through SerializeObject, which already catches and
        /// prints its own errors.
        /// </summary>
        public void write(String fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }


        }

        /// <summary>
        /// Performs the same namespace injection and deserialization as load, but on s directly
        /// instead of on file contents. A null s throws inside the try block, so the method returns
        /// null.
        /// </summary>
        public GeneralParams loadFromString(String s)
        {
            GeneralParams amp = null;
            try
            {
                int res = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (res == -1)
                {
                    s = s.Replace("<generalParams>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<generalParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                amp = new GeneralParams();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                amp = (GeneralParams)xs.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                amp = null;
                Console.WriteLine("error: " + e.Message);
            }


            return amp;
        }


    }



    /// <summary>
    /// The four TVTValue types share the same three fields and differ only in their XmlRoot name.
    /// As members of TVTValues, their element names come from the VALUE0 to VALUE3 field names, and
    /// XmlRoot applies only when one is serialized on its own. DOWNLOAD is a text flag defaulting
    /// to FALSE, not a bool.
    /// </summary>
    [XmlRoot("VALUE0")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTValue0
    {
        public TVTValue0()
        {
        }

        public int TYPE = 0;
        public String NAME = "";
        public String DOWNLOAD = "FALSE";


    }

    [XmlRoot("VALUE1")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTValue1
    {
        public TVTValue1()
        {
        }

        public int TYPE = 0;
        public String NAME = "";
        public String DOWNLOAD = "FALSE";
    }



    [XmlRoot("VALUE2")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTValue2
    {
        public TVTValue2()
        {
        }

        public int TYPE = 0;
        public String NAME = "";
        public String DOWNLOAD = "FALSE";


    }



    [XmlRoot("VALUE3")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTValue3
    {
        public TVTValue3()
        {
        }

        public int TYPE = 0;
        public String NAME = "";
        public String DOWNLOAD = "FALSE";

    }


    /// <summary>
    /// The four value fields start null, and XmlSerializer omits null members, so a fresh TVTValues
    /// serializes with only DURATION.
    /// </summary>
    [XmlRoot("VALUES")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTValues
    {
        public TVTValues()
        {
        }
        public TVTValue0 VALUE0;
        public TVTValue1 VALUE1;
        public TVTValue2 VALUE2;
        public TVTValue3 VALUE3;
        public String DURATION = "FALSE";


    }


    /// <summary>
    /// TYPE and NAME are XmlAttribute fields, so they are written as attributes on the root element
    /// rather than as child elements. VALUES is created by its initializer, so a new command always
    /// has a values block to fill.
    /// </summary>
    [XmlRoot("COMMAND")]
    [System.Reflection.Obfuscation(Exclude = true)]

    public class TVTCommand
    {
        public TVTCommand()
        {

        }

        [XmlAttribute] public String TYPE = "";
        [XmlAttribute] public String NAME = "";



        public TVTValues VALUES = new TVTValues();

        public static String UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }


        public static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }


        /// <summary>
        /// Works the same way as GeneralParams.SerializeObject: a serialization error returns
        /// before filename is opened, and write errors are only printed.
        /// </summary>
        public static void SerializeObject(Object pObject, String filename)
        {
            String XmlizedString = "";
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message);
                return;
            }


            try
            {
                StreamWriter SW_2 = File.CreateText(filename);
                SW_2.Write(XmlizedString);
                SW_2.Close();
                SW_2.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message);
            }
        }


        /// <summary>
        /// Returns a new TVTCommand read from fname, or null after printing the error. When the
        /// text lacks the xsi namespace, the declaration and both schema namespaces are added at
        /// every occurrence of the exact, case-sensitive text "&lt;Command ".
        /// </summary>
        public TVTCommand load(String fname)
        {
            TVTCommand amp = null;
            try
            {
                StreamReader st = new StreamReader(fname);
                String ch = st.ReadToEnd();
                st.Close();
                st.Dispose();
                int res = ch.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (res == -1)
                {
                    // For the text <Command TYPE="a"> with no declaration, the result is the XML
                    // declaration followed by <Command xmlns:xsi=... xmlns:xsd=... TYPE="a">. The
                    // trailing space in the replacement keeps the original attributes separated.
                    ch = ch.Replace("<Command ", (ch.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<Command xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ");
                }

                amp = new TVTCommand();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(ch));
                amp = (TVTCommand)xs.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                amp = null;
                Console.WriteLine("error: " + e.Message);
            }


            return amp;
        }



        /// <summary>
        /// Persists this command to fname. SerializeObject already catches and prints its own
        /// errors, so this catch sees only what escapes it.
        /// </summary>
        public void write(String fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }


        }




    }






}
