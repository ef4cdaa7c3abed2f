/*
 * Persists a list of TVTActionLogElt records as indented UTF-8 XML and answers whether a given
 * record is already in that list. Records are held in BElts. write hands the whole object to
 * SerializeObject, which renders it in memory and then writes the text to a file. load and
 * loadFromString read it back with an XmlSerializer built for the runtime type. No method throws
 * on I/O or parse errors: each prints the message to the console and returns a default, either
 * null or an empty instance, while compare matches records on identity fields and time.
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
   

  
    
    [XmlRoot("TVTActionLog")]
    [Obfuscation(Exclude = true)]
    public class TVTActionLog
    {
        /// <summary>
        /// Decodes the bytes with a UTF8Encoding and returns the text; used to turn the
        /// serializer's in-memory output into a string before it is written out.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        /// <summary>
        /// Encodes text as UTF-8 so the deserializers can read it from a MemoryStream; a null
        /// string throws, which the callers catch.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        public static void SerializeObject(object pObject, string filename)
        {
            try
            {
                string XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                // The serializer is built from the runtime type of pObject, so any
                // XML-serializable object can be passed, not only TVTActionLog.
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                // BaseStream is the same MemoryStream handed to the writer, so ToArray below
                // returns every serialized byte whatever the stream position.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());

                // File.CreateText creates or overwrites the file, and it is reached only after
                // serialization succeeded, so a serializer failure leaves any existing file
                // untouched.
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
        /// Returns null when the file cannot be read, because A is still null then; once the text
        /// is read, A becomes an empty TVTActionLog before parsing, so a parse failure returns that
        /// empty instance instead of null.
        /// </summary>
        public TVTActionLog load(string fname)
        {
            TVTActionLog A = null;

            try
            {
                StreamReader SR;
                string TmpStr;
                SR = new StreamReader(fname);
                TmpStr = SR.ReadToEnd();
                SR.Close();
                SR.Dispose();

                A = new TVTActionLog();
                // this.GetType() makes the serializer follow the runtime type of the instance load
                // is called on; that instance itself is never changed.
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(TmpStr));
                A = (TVTActionLog)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }

        /// <summary>
        /// Same as load but from text: a null or malformed string returns an empty TVTActionLog,
        /// not null, since A is assigned before encoding and parsing.
        /// </summary>
        public TVTActionLog loadFromString(string s)
        {
            TVTActionLog A = null;

            try
            {


                A = new TVTActionLog();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                A = (TVTActionLog)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }

        /// <summary>
        /// Errors inside SerializeObject are already caught and printed there, so this catch only
        /// sees failures outside that call.
        /// </summary>
        public void write(string fname)
        {
     
            try
            {
                TVTActionLog.SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

        }

        /// <summary>
        /// Returns true as soon as any element of BElts matches t by TVTActionLogElt.compare; a
        /// null or empty BElts gives false, and a null t throws from the element compare once the
        /// list has an element.
        /// </summary>
        public bool compare(TVTActionLogElt t)
        {
            if (BElts != null && BElts.Count > 0)
            {
                for (int i = 0; i < BElts.Count; i++)
                {
                    bool r = BElts[i].compare(t);
                    if (r)
                    {
                        return r;
                    }
                }

            }

            return false;
        }


        /// <summary>
        /// Serialized as a child list of the root element; starts empty so compare and callers can
        /// add to it without a null check.
        /// </summary>
        public List<TVTActionLogElt> BElts = new List<TVTActionLogElt>();




       
    }


    [Obfuscation(Exclude = true)]
    public class TVTActionLogElt : System.IComparable
    {


        public int id = 0;
        public string roomName = "";
        public int type = 0;
        public int bookingID = 0;
        public int roomID = 0;
        /// <summary>
        /// Defaults to 1 Jan 1900; compare requires exact tick equality of this value.
        /// </summary>
        public DateTime modified = new DateTime(1900, 1, 1);

        public string eventId = "";


        /// <summary>
        /// Two elements match when id, bookingID, roomID, modified and eventId are all equal;
        /// roomName and type are ignored, so two records differing only in roomName compare equal.
        /// </summary>
        public bool compare(TVTActionLogElt t)
        {
            if (this.id != t.id)
                return false;
            if (this.bookingID != t.bookingID)
                return false;
            if (this.roomID != t.roomID)
                return false;
            if (this.modified != t.modified)
                return false;
            if (this.eventId != t.eventId)
                return false;
            return true;
        }

        /// <summary>
        /// Sorts earlier modified first and, for equal times, falls back to culture-sensitive
        /// String.Compare on roomName; e.g. same time with rooms "A" and "B" gives a negative
        /// result. A non-TVTActionLogElt argument throws InvalidCastException and null throws
        /// NullReferenceException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTActionLogElt t = (TVTActionLogElt)obj;
            int val = DateTime.Compare(this.modified, t.modified);
            if (val != 0)
                return val;

            return String.Compare(  this.roomName, t.roomName);
        }


    }

}
