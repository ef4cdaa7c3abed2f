/*
 * Keeps a list of booking confirmations, each an id string, a confirmed flag and a timestamp, and
 * saves or restores it as indented UTF-8 XML. write passes the object to SerializeObject, which
 * serializes into memory and then writes the text to a file. load reads a file and loadFromString
 * takes text, both deserializing with an XmlSerializer for the runtime type. Errors are printed to
 * the console, never thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;


namespace QuaviZo.sources
{


    [Obfuscation(Exclude = true)]
    public class TVTBookingConfirmation
    {
        /// <summary>
        /// Each confirmation starts unconfirmed, with an empty id and dt at DateTime.MinValue until
        /// the caller fills them in.
        /// </summary>
        public bool confirmed = false;
        public string id = "";
        public DateTime dt = new DateTime();
	}


    [XmlRoot("TVTBookingConfirmations")]
    [Obfuscation(Exclude = true)]
    public class TVTBookingConfirmations
    {
       
        /// <summary>
        /// Starts empty; entries are serialized in list order and read back in the same order.
        /// </summary>
        public List<TVTBookingConfirmation> Elts = new List<TVTBookingConfirmation>();


        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// The text is written only after serialization succeeds, so a serializer failure leaves
        /// any existing file unchanged; a file that cannot be created is reported to the console
        /// the same way.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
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

                StreamWriter SW_2 = File.CreateText(filename);
                SW_2.Write(XmlizedString);
                SW_2.Close();
                SW_2.Dispose();

            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Null when the file cannot be read, an empty TVTBookingConfirmations when its content
        /// does not parse.
        /// </summary>
        public TVTBookingConfirmations load(string fname)
        {
            TVTBookingConfirmations A = null;

            try
            {

     

                StreamReader SR;
                string TmpStr;
                SR = new StreamReader(fname);
                TmpStr = SR.ReadToEnd();
                SR.Close();
                SR.Dispose();

                A = new TVTBookingConfirmations();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(TmpStr));
                A = (TVTBookingConfirmations)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }

        /// <summary>
        /// Null or malformed text yields an empty instance, not null, because A is assigned before
        /// encoding and parsing.
        /// </summary>
        public TVTBookingConfirmations loadFromString(string s)
        {
            TVTBookingConfirmations A = null;

            try
            {
                A = new TVTBookingConfirmations();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                A = (TVTBookingConfirmations)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }
        /// <summary>
        /// SerializeObject catches its own errors, so this catch only covers failures outside that
        /// call.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                TVTBookingConfirmations.SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
        }


    }




}
