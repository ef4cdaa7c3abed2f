/*
 * Defines token data records and a Tokens list that is saved to and loaded from an XML file.
 * Tokens.write passes the object to SerializeObject, which serializes it with XmlSerializer to
 * indented UTF-8 text and writes that text to the file. Tokens.load reads a file back into a new
 * Tokens after patching a bare root tag. TokenCreation and TokenResponse are property bags with no
 * behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    /// <summary>
    /// Inside the list, XmlSerializer writes each Token as a Token element with dt, id and nbreR
    /// children; the constructor starts both counters at 0.
    /// </summary>
    public class Token
    {
        public Token()
        {
            id = 0;
            nbreR = 0;
        }
        /// <summary>
        /// dt has no initializer, so a new Token holds DateTime's default value until it is set.
        /// </summary>
        public DateTime dt
        {
            get;
            set;
        }

        public int id
        {
            get;
            set;
        }

        public int nbreR
        {
            get;
            set;
        }

    }

    public class TokenCreation
    {
        public string Token { get; set; }
        public string guid { get; set; }
        public DateTime expires { get; set; }
    }

    public class TokenResponse
    {

        public string Token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string username { get; set; }

        public bool IsTrustedDevice { get; set; }

        public CryptoParams crypto_params { get; set; }
    }

    [XmlRoot("Tokens")]
    public class Tokens
    {
        public List<Token> tokens { get; set; }

        /// <summary>
        /// The constructor makes sure the list is never null, so a new object, or one loaded from a
        /// file with no entries, has an empty tokens list.
        /// </summary>
        public Tokens()
        {
            tokens = new List<Token>();
        }

        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return (byteArray);
        }

        /// <summary>
        /// Serializing and writing are separate tries: if serialization throws, the method returns
        /// before File.CreateText and leaves any existing file unchanged. Errors in either stage
        /// are only printed to the console.
        /// </summary>
        public static void SerializeObject(Object pObject, string filename)
        {
            string XmlizedString = "";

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

            try
            {
                StreamWriter sw = File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Returns a new Tokens instead of filling this one; a missing file, unreadable text or
        /// malformed XML prints the message and returns null, so callers must check the result
        /// before using tokens.
        /// </summary>
        public Tokens load(string fname)
        {
            Tokens tmp = null;
            try
            {
                StreamReader sr = new StreamReader(fname);
                string s = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                
                // Adds the xsi/xsd namespaces when they are absent, and the declaration when the
                // text has none. string.Replace
                // is case-sensitive, so the inner <tokens> list element is never touched.
                int valeur = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.InvariantCultureIgnoreCase);
                if (valeur == -1)
                {
                    s = s.Replace("<Tokens>",
                                  (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<Tokens xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }

                tmp = new Tokens();
                XmlSerializer xmlser = new XmlSerializer(this.GetType());
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
                tmp = (Tokens)xmlser.Deserialize(ms);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
                tmp = null;
            }
            return tmp;
        }

        /// <summary>
        /// SerializeObject handles the errors itself, so the caller gets no sign of failure beyond
        /// the console output.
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
