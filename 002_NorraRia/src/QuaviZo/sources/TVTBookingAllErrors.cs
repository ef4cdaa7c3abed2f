/*
 * Stores error reports as a four-level tree of public lists, BElts holding Bats holding Rooms
 * holding Elts, saved and loaded as indented UTF-8 XML. write hands the whole tree to
 * SerializeObject, and load or loadFromString rebuild it with an XmlSerializer for the runtime
 * type. None of these throw; they print errors to the console. Each leaf element carries its room,
 * site and BElt ids alongside its message, name and time.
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




    [XmlRoot("TVTBookingAllErrors")]
    [Obfuscation(Exclude = true)]
    public class TVTBookingAllErrors
    {
         /// <summary>
         /// Not written to XML, so it reads back as false after load; nothing in this class sets
         /// it.
         /// </summary>
         [XmlIgnoreAttribute]
        public bool modifs=false;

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
        /// Writes the file only after in-memory serialization succeeds; File.CreateText overwrites
        /// any existing file.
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
        /// Returns null if the file cannot be read, and an empty TVTBookingAllErrors if it is read
        /// but does not parse, since A is assigned before deserializing.
        /// </summary>
        public TVTBookingAllErrors load(string fname)
        {
            TVTBookingAllErrors A = null;

            try
            {

                StreamReader SR;
                string TmpStr;
                SR = new StreamReader(fname);
                TmpStr = SR.ReadToEnd();
                SR.Close();
                SR.Dispose();

                A = new TVTBookingAllErrors();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(TmpStr));
                A = (TVTBookingAllErrors)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }

        /// <summary>
        /// A null or malformed string returns an empty instance rather than null, because A is
        /// assigned before the UTF-8 encoding that throws on null.
        /// </summary>
        public TVTBookingAllErrors loadFromString(string s)
        {
            TVTBookingAllErrors A = null;

            try
            {
                A = new TVTBookingAllErrors();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                A = (TVTBookingAllErrors)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }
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

      
        /// <summary>
        /// Top of the tree; starts empty so a fresh object serializes with an empty list.
        /// </summary>
        public List<TVTBookingAllErrorsForBElt> BElts=new List<TVTBookingAllErrorsForBElt>();

    }

    [Obfuscation(Exclude = true)]
    public class TVTBookingAllErrorsForBElt
    {
        public int idBElt = 0;
        /// <summary>
        /// No initializer, so name is null until set and XmlSerializer then omits its element.
        /// </summary>
        public string name;
        /// <summary>
        /// Defaults to 1 Jan 2000; nothing in this file updates it.
        /// </summary>
        public DateTime lastMail = new DateTime(2000, 1, 1); 

        public List<TVTBookingAllErrorsForSite> Bats=new List<TVTBookingAllErrorsForSite>();


    }
    [Obfuscation(Exclude = true)]
    public class TVTBookingAllErrorsForSite
    {
        public int idBat = 0;
        public string name;

        public List<TVTBookingAllErrorsForRoom> Rooms = new List<TVTBookingAllErrorsForRoom>();


    }
    [Obfuscation(Exclude = true)]
    public class TVTBookingAllErrorsForRoom
    {
        public int idRoom = 0;
        public string name;

        public List<TVTBookingAllErrorsElt> Elts = new List<TVTBookingAllErrorsElt>();


    }
    [Obfuscation(Exclude = true)]
    public class TVTBookingAllErrorsElt
    {


        public int idRoom = 0;
        public int idBat = 0;
        public int idBElt = 0;
        public string error = "";
        public string name="";
      
        /// <summary>
        /// new DateTime() is DateTime.MinValue, 1 Jan 0001, until set.
        /// </summary>
        public DateTime dt=new DateTime();

    }
}
