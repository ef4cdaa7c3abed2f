/*
 * Defines XML-serializable licence results: resultatJJ, resultatJJ2 with an added ClientFinal1
 * value, ResultatJJ3 bundling client, licence and commande objects, and resultLicence entries
 * listed by the first two. The three result classes render themselves as indented UTF-8 XML text.
 * They parse text back after adding the schema namespaces to a bare root tag. resultatJJ and
 * resultatJJ2 also read from and write to files. Their save and load methods catch their own
 * exceptions, and failure shows up as an empty string, no file, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaviZo.sources
{
    public class resultatJJ
    {
        /// <summary>
        /// Strings start empty and ints at zero, so a new object still writes every element; only a
        /// string later set to null is left out of the XML.
        /// </summary>
        public string licence = "";
        public string statut = "";
        public string message = "";
        public string expiration = "";
        /// <summary>
        /// Initialized so lics is never null on a new object; it is written as a lics element
        /// wrapping one resultLicence element per entry.
        /// </summary>
        public List<resultLicence> lics = new List<resultLicence>();
        public int nb_licences;
        public int client;



        /// <summary>
        /// Turns the serializer's UTF-8 output back into text for saveMyXMLToString and
        /// SerializeObject, both of which pass MemoryStream.ToArray().
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(String pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }


        /// <summary>
        /// Produces as a string the same indented XML that write puts in a file. On a serialization
        /// error it prints the message and returns the empty string sbuf started with, so "" means
        /// failure.
        /// </summary>
        public String saveMyXMLToString()
        {
            string sbuf = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                serializer.Serialize(xmlTextWriter, this);
                // The writer's BaseStream is the MemoryStream passed to its constructor, so this
                // cast reads back the buffer the serializer filled.
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }
            return sbuf;

        }
        /// <summary>
        /// Writes pObject as XML to filename, replacing any existing file. If serialization fails,
        /// nothing is written and the existing file is kept.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {
            string sbuf = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                serializer.Serialize(xmlTextWriter, pObject);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());

            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
                return;
            }
            try {
                System.IO.StreamWriter sw2 = System.IO.File.CreateText(filename);
                sw2.Write(sbuf);
                sw2.Close(); sw2.Dispose();
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }
            
        
        }

        /// <summary>
        /// Parses text into a new resultatJJ and leaves this instance unchanged. Any failure, such
        /// as null text or a root element other than resultatJJ, returns null with nothing printed.
        /// </summary>
        public resultatJJ loadFromString(string s)
        {
            resultatJJ retour = null;
            try
            {
                // Text without the xsi namespace declaration gets both schema namespaces, and an
                // XML declaration when it has none, added to the root tag, so a bare <resultatJJ>
                // root gets the same prolog and namespaces that saveMyXMLToString writes.
                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    // Replace rewrites every exact "<resultatJJ>" occurrence. A root with
                    // attributes, such as "<resultatJJ foo=\"1\">", is not matched and passes
                    // unchanged. The declaration is added only when "<?xml" appears nowhere in the
                    // text.
                    s = s.Replace("<resultatJJ>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<resultatJJ xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                retour = new resultatJJ();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                // Re-encoding as UTF-8 keeps the bytes consistent with the utf-8 declaration added
                // above.
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (resultatJJ)x.Deserialize(ms);
            }
            catch (Exception msg) { retour = null; string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }

        /// <summary>
        /// Same patch and parse as loadFromString after reading the whole file; a missing or
        /// unreadable file also returns null.
        /// </summary>
        public resultatJJ load(string path)
        {
            resultatJJ retour = null;
            try
            {
                // StreamReader honours a byte-order mark and otherwise decodes UTF-8, so the text
                // is already decoded before the namespace patch and re-encoding.
                System.IO.StreamReader sr = new System.IO.StreamReader(path);
                string s = sr.ReadToEnd();
                sr.Close(); sr.Dispose();

              

                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    s = s.Replace("<resultatJJ>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<resultatJJ xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                retour = new resultatJJ();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (resultatJJ)x.Deserialize(ms);

            }
            catch (Exception msg) { retour = null; string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }
        /// <summary>
        /// SerializeObject prints its own serialization and file errors, so this catch only sees
        /// exceptions raised outside it.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception msg) { string t = "error in EcranCommandParams write: " + msg.Message.ToString(); }
        }

    }


    /// <summary>
    /// Same fields and helpers as resultatJJ plus clientRetour. Its loaders patch and expect a
    /// resultatJJ2 root, so XML rooted at resultatJJ fails to deserialize here and yields null.
    /// </summary>
    public class resultatJJ2
    {
        public string licence = "";
        public string statut = "";
        public string message = "";
        public string expiration = "";
        public List<resultLicence> lics = new List<resultLicence>();
        public int nb_licences;
        public int client;
        /// <summary>
        /// Starts null and is then left out of the XML; when set it is written as a nested
        /// clientRetour element.
        /// </summary>
        public ClientFinal1 clientRetour;


        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(String pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }


        /// <summary>
        /// Same output as resultatJJ.saveMyXMLToString but rooted at resultatJJ2 with the extra
        /// clientRetour element; it returns "" on failure.
        /// </summary>
        public String saveMyXMLToString()
        {
            string sbuf = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                serializer.Serialize(xmlTextWriter, this);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }
            return sbuf;

        }
        /// <summary>
        /// Two separate try blocks: a serialization error returns before the file is opened, so an
        /// existing file survives. Only failures to create or write the file reach the second
        /// catch.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {
            string sbuf = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(pObject.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                serializer.Serialize(xmlTextWriter, pObject);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());

            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
                return;
            }
            try
            {
                System.IO.StreamWriter sw2 = System.IO.File.CreateText(filename);
                sw2.Write(sbuf);
                sw2.Close(); sw2.Dispose();
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }


        }

        /// <summary>
        /// Returns a new resultatJJ2, or null on any failure with nothing printed; this instance is
        /// not modified.
        /// </summary>
        public resultatJJ2 loadFromString(string s)
        {
            resultatJJ2 retour = null;
            try
            {
                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    // Only an exact "<resultatJJ2>" tag is rewritten; a tag with attributes or
                    // different case is not matched.
                    s = s.Replace("<resultatJJ2>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<resultatJJ2 xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                retour = new resultatJJ2();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (resultatJJ2)x.Deserialize(ms);
            }
            catch (Exception msg) { retour = null; string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }

        /// <summary>
        /// Reads the whole file, then follows the same patch and parse steps as loadFromString; an
        /// unreadable file gives null.
        /// </summary>
        public resultatJJ2 load(string path)
        {
            resultatJJ2 retour = null;
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(path);
                string s = sr.ReadToEnd();
                sr.Close(); sr.Dispose();



                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    s = s.Replace("<resultatJJ2>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<resultatJJ2 xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                retour = new resultatJJ2();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (resultatJJ2)x.Deserialize(ms);

            }
            catch (Exception msg) { retour = null; string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }
        /// <summary>
        /// Errors from serialization or the file are printed by SerializeObject and do not reach
        /// this catch.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception msg) { string t = "error in EcranCommandParams write: " + msg.Message.ToString(); }
        }

    }
    /**
     * RâTO pour la rÃŠservation d'une licence TVT Schedule
     * 
     */
    public class ResultatJJ3
    {
        /// <summary>
        /// ResultatJJ3 uses properties instead of fields and offers only string save and load, with
        /// no file methods; a null client, licence or commande is left out of the XML.
        /// </summary>
        public string statut { get; set; }
        public string message { get; set; }
        public ClientFinal1 client { get; set; }
        public Licence1 licence { get; set; }
        public Commande1 commande { get; set; }
        public static String UTF8ByteArrayToString(Byte[] characters)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }
        /// <summary>
        /// Same indented UTF-8 format as the other result classes, rooted at ResultatJJ3; it
        /// returns "" when serialization fails.
        /// </summary>
        public String saveMyXMLToString()
        {
            string sbuf = "";
            try
            {
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                serializer.Serialize(xmlTextWriter, this);
                memoryStream = (System.IO.MemoryStream)xmlTextWriter.BaseStream;
                sbuf = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception msg)
            {
                System.Console.WriteLine("error:" + msg.Message.ToString());
            }
            return sbuf;
        }
        public static byte[] StringToUTF8ByteArray(String pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        public ResultatJJ3 loadFromString(string s)
        {
            ResultatJJ3 retour = null;
            try
            {
                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    // XML names are case-sensitive: the root must be ResultatJJ3 with a capital R.
                    // Text rooted at "<resultatJJ3>" is neither patched nor accepted, and the
                    // method returns null.
                    s = s.Replace("<ResultatJJ3>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<ResultatJJ3 xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                retour = new ResultatJJ3();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (ResultatJJ3)x.Deserialize(ms);
            }
            catch (Exception msg) { retour = null; string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }
    }

    /// <summary>
    /// Entry type for the lics lists; its defaults, a false statut, a zero count and "0" for
    /// client, are written even when never set.
    /// </summary>
    public class resultLicence
    {
        public int nb_licences = 0;
        public bool statut = false;
        public string licence = "";
        public string expiration = "";
        public string nom_tvtcloud = "";
        public string schedulelevel = "";
        /// <summary>
        /// A string here, unlike the int client of resultatJJ, so the value is kept as text and is
        /// not checked as a number.
        /// </summary>
        public string client = "0";
        public string message = "";
    }
}
