/*
 * Holds one booking snapshot: date range, time-zone settings, flags, connection strings and lists
 * of room information, room events, room lookups and floors, stored as XML. Loading goes through
 * load or loadFromString. Both add the standard namespace attributes to a bare <TVTBooking> root
 * tag and then hand the text to an XmlSerializer. Saving goes through SerializeObject or
 * SerializeObjectToString. compare decides whether two snapshots hold the same room data and, on a
 * mismatch, appends a reason to a caller-supplied debug string; errors are printed to the console
 * rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;


namespace QuaviZo.sources
{
    public class TVTBooking
    {
        public DateTime startDate;
        public DateTime endDate;
        /// <summary>
        /// Defaults to 1 Jan 1900 until set; compare does not look at it.
        /// </summary>
        public DateTime lastModified = new DateTime(1900,1,1);
        public int logoID = 0;
        public string logo = "";
        public string IPX800URL = "";                   
        public string IPX800User = "";
        public string IPX800Password = "";
        public int flags = 0;//0x1       GetTVTEvents bloquee...
        /// <summary>
        /// The initializer value 120 survives only if the constructor's offset lookup throws;
        /// otherwise the local offset replaces it.
        /// </summary>
        public int timeZone = 120;
        public int calendarNum = 0;
        public int timeZone2 = 0;
        /// <summary>
        /// rlu and floors start null, unlike the two lists further down, so readers must check for
        /// null; compare treats a null rlu like an empty one.
        /// </summary>
        public List<RoomLU> rlu;
        public List<TVTFloor> floors;

        public string timeZoneID = "";
        public string timeZoneIANA= "";


        /// <summary>
        /// Sets timeZone to the local UTC offset in minutes at construction time, e.g. UTC+02:00
        /// gives 120 and UTC-05:00 gives -300. XmlSerializer runs this constructor before reading
        /// fields, so a timeZone element in the XML overrides it.
        /// </summary>
        public TVTBooking()
        {
            try
            {
                TimeZoneInfo tzi = TimeZoneInfo.Local;
                DateTime dt = System.DateTime.Now;

                TimeSpan d = tzi.GetUtcOffset(dt);

                timeZone = (int)d.TotalMinutes;
            }
            catch
            {

            }
        }


        /// <summary>
        /// Both lists start empty and are compared element by element, in index order, by compare.
        /// </summary>
        public List<TVTRoomInfo> TVTRoomInfos = new List<TVTRoomInfo>();
        public List<TVTRoomEvent> TVTRoomEvents = new List<TVTRoomEvent>();

       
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
        /// Returns the indented XML of pObject, or an empty string when serialization fails.
        /// </summary>
        public string SerializeObjectToString(object pObject)
        {
            try
            {

                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                return (UTF8ByteArrayToString(memoryStream.ToArray()));

            }
            catch (Exception e)
            {
                Console.WriteLine("error:" + e.Message.ToString());
            }

            return ("");
        }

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
                

                // The file is created or overwritten only after serialization succeeds, so a
                // failure leaves an existing file as it was.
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
	  /// A null s throws at IndexOf before A is assigned, so null comes back; a parse failure
	  /// returns the empty TVTBooking created below. No XML declaration is added here, only the
	  /// namespace attributes on an exact &lt;TVTBooking&gt; tag.
	  /// </summary>
	  public TVTBooking loadFromString(string s)
        {
            TVTBooking A = null;

            try
            {
                int idx = s.IndexOf(@"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""", StringComparison.OrdinalIgnoreCase);
                if (idx == -1)
                {
                    s = s.Replace(@"<TVTBooking>", @"<TVTBooking xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                }

                A = new TVTBooking();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                A = (TVTBooking)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

            return (A);
        }

        /// <summary>
        /// Returns null when the file cannot be read; otherwise applies the same root-tag rewrite
        /// and fallback as loadFromString.
        /// </summary>
        public TVTBooking load(string fname)
        {
            TVTBooking A = null;

            try
            {
                StreamReader SR;
                string TmpStr;
                SR = new StreamReader(fname);
                TmpStr = SR.ReadToEnd();
                SR.Close();
                SR.Dispose();

                int idx = TmpStr.IndexOf(@"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""", StringComparison.OrdinalIgnoreCase);
                if (idx == -1)
                {
                    TmpStr = TmpStr.Replace(@"<TVTBooking>", @"<TVTBooking xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                }

                A = new TVTBooking();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(TmpStr));
                A = (TVTBooking)deserializer_in.Deserialize(memoryStream);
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
                TVTBooking.SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

        }

        /// <summary>
        /// Compares room infos, room events and rlu by count and then pairwise by index, so the
        /// same items in a different order do not match; dates, time zones, flags and floors are
        /// not compared. debug is only appended to, never reset, and receives the first mismatch
        /// found. Any exception, such as a null b, is caught and yields false with its message
        /// added.
        /// </summary>
        public bool compare(TVTBooking b,ref string debug)
        {
                       
            try
            {
                // Counts are checked before the loops so b's lists can safely be indexed with the
                // same i.
                if (TVTRoomInfos.Count != b.TVTRoomInfos.Count)
                {
                    debug = debug+ "TVTRoomInfos.Count != b.TVTRoomInfos.Count";
                    return false;
                }
                if (this.TVTRoomEvents.Count != b.TVTRoomEvents.Count  )
                {
                    debug = debug + "TVTRoomEvents.Count(" + this.TVTRoomEvents.Count.ToString() + ") != b.TVTRoomEvents.Count(" + b.TVTRoomEvents.Count.ToString() + ")"; 
                    return false;
                }
                for(int i=0; i < TVTRoomInfos.Count; i++)
                {
                    if (false == TVTRoomInfos[i].compare(b.TVTRoomInfos[i], ref debug))
                    {
                        debug = debug + "TVTRoomInfos[" + i.ToString() + "].compare(b.TVTRoomInfos[" + i.ToString() + "]";
                        return false;

                    }
                
                }
                
                if (b.TVTRoomEvents.Count != TVTRoomEvents.Count)
                {
                    debug = debug + "TVTRoomEvents.Count != b.TVTRoomEvents.Count";
                    return false;
                }
     
                for (int i = 0; i < TVTRoomEvents.Count; i++)
                {
                    if (false == TVTRoomEvents[i].compare(b.TVTRoomEvents[i], ref debug))
                    {
                        debug = debug + "TVTRoomEvents[" + i.ToString() + "].compare(b.TVTRoomEvents[" + i.ToString() + "]";
                        return false;

                    }
                
                 }

                // One null and one non-null rlu count as equal when the non-null list is empty:
                // e.g. rlu null and b.rlu with zero items sets dif false and moves on, while b.rlu
                // with 2 items returns false.
                if ((rlu == null && b.rlu != null) || (rlu != null && b.rlu == null))
                {
                    bool dif = true;
                    if (rlu != null && rlu.Count == 0)
                        dif = false;
                    if (b.rlu != null && b.rlu.Count == 0)
                        dif = false;
                    if (dif)
                    {
                        debug = debug + "rlu: one null, other not null";
                        return false;
                    }

                }
                
                // If one rlu is null at this point the other was empty, so the block is skipped
                // and the snapshots count as equal.
                if(rlu!= null && b.rlu!=null)
                {
                    if(rlu.Count != b.rlu.Count)
                    {
                        debug = debug + "rlu: count doesn't match";
                        return false;
                    }

                    for (int i = 0; i < rlu.Count; i++)
                    {
                        if (false == rlu[i].compare(b.rlu[i]))
                        {
                            debug = debug + "rlu[" + i.ToString() + "].compare(b.rlu[" + i.ToString() + "]";
                            return false;
                        }

                    }


                }
                
                
              
                return true;

            }
            catch (Exception e)
            {
                debug = debug+"compare catch error: " + e.Message.ToString();
            }


            return false;
        }

    }
}
