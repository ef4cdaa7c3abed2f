/*
 * Holds a sensor record: ids, battery and occupancy values with their dates, the last message
 * time, flags, a type, ipx800 ids and five string parameters. Param1 packs numbered arguments as
 * num,value pairs joined by ¤. metArgument unpacks Param1 into the non-serialized alarm fields,
 * and faitArgument packs them back. A round trip therefore keeps the alarm state across XML
 * serialization. IPX800Clign is a separate small state holder.
 */
using System;
using System.Web;
using System.Xml;
using System.Globalization;

namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class capteur
    {
        public int id = 0;
        public string IEEE ="";
        public string name = "";
        public int batID = 0;
        public int roomID = 0;
        public int bat = 0;
        /// <summary>
        /// The year-1900 default on the date members marks a date that was never set.
        /// </summary>
        public DateTime batDate = new DateTime(1900, 1, 1);
        public int occupancy = 0;
        public DateTime occupancyDate = new DateTime(1900, 1, 1);
        public DateTime lastMessage = new DateTime(1900, 1, 1);
        public int Flags = 0;
        public int ctype = 0;
        public int ipx800ID = 0;
        public int ipx800Port = 0;
        public bool modifs = false;

        [System.Xml.Serialization.XmlIgnore]
        public int modeAffichage = 0;
        public String Param1 ="";
        public String Param2 = "";
        public String Param3 = "";
        public String Param4 = "";
        public String Param5 = "";
        [System.Xml.Serialization.XmlIgnore]
        public String roomName = "";
        [System.Xml.Serialization.XmlIgnore]
        public String IPXName = "";
        /// <summary>
        /// XmlIgnore members are runtime state lost on serialization; the alarm value and date
        /// survive only through Param1 via faitArgument and metArgument.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int alarmSentValue = 0;
        [System.Xml.Serialization.XmlIgnore]
        public DateTime alarmSentDate = new DateTime(1900, 1, 1);

        public capteur()
        {

        }
        /// <summary>
        /// Copies the serialized members except ipx800ID, ipx800Port and modifs, which stay 0 and
        /// false in the copy; no XmlIgnore member is copied.
        /// </summary>
        public capteur copie()
        {
            capteur f = new capteur();
            f.id = id;
            f.IEEE = IEEE;
            f.name = name;
            f.batID = batID;
            f.roomID = roomID;
            f.bat = bat;
            f.batDate = batDate;
            f.occupancy = occupancy;
            f.occupancyDate = occupancyDate;
            f.lastMessage = lastMessage;
            f.Flags = Flags;
            f.ctype = ctype;
            f.Param1 = Param1;
            f.Param2 = Param2;
            f.Param3 = Param3;
            f.Param4 = Param4;
            f.Param5 = Param5;
            return f;
        }
        /// <summary>
        /// Argument 1 is the integer alarmSentValue and argument 2 a yyyy-MM-dd alarmSentDate; both
        /// are reset first, so a missing or unreadable entry leaves 0 or the year-1900 sentinel.
        /// </summary>
        public void metArgument()
        {
            try
            {
                alarmSentValue = 0;
                alarmSentDate = new DateTime(1900,1,1);
                CultureInfo culture = new CultureInfo("fr-FR");
                if ((Param1 != null) && (Param1 != ""))
                {
                    String s;
                    s = getArgument(Param1, 1);
                    if (s != "")
                    {
                        try
                        {
                            // A non-numeric value is skipped and leaves 0, and the date parse
                            // below still runs.
                            alarmSentValue = int.Parse(s);
                        }
                        catch
                        {

                        }
                    }
                    s = getArgument(Param1, 2);
                    if (s != "")
                    {
                        // A malformed date throws to the outer catch; alarmSentValue keeps what
                        // was already parsed.
                        alarmSentDate = DateTime.ParseExact(s, "yyyy-MM-dd", culture);
                    }

                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Scans entries in order and stops early at a key larger than num, so keys must ascend.
        /// For source 1,5¤3,x and num 3, key 1 is passed, the next entry starts after ¤, key 3
        /// matches, and x is returned. It returns an empty string on a null or empty source, a
        /// missing key or a non-integer key.
        /// </summary>
        public String getArgument(String source, int num)
        {
            int idx = -1;
            int idx2 = -1;
            int idx3 = -1;
            try
            {
                if ((source == null) || (source == ""))
                {
                    return "";
                }
                do
                {
                    idx2 = source.IndexOf(',', idx + 1);
                    if (idx2 == -1)
                    {
                        return "";
                    }
                    // Key text lies between the previous separator and the comma; Int32.Parse
                    // throws on a non-number, and the catch turns that into an empty result.
                    String s0 = source.Substring(idx + 1, idx2 - idx - 1);
                    idx3 = Int32.Parse(s0);
                    if (idx3 > num)
                    {
                        return "";
                    }
                    if (idx3 == num)
                    {
                        // The value runs to the next ¤ or to the end, so a value may contain
                        // commas but not ¤.
                        idx = source.IndexOf('¤', idx2 + 1);
                        if (idx == -1)
                        {
                            return source.Substring(idx2 + 1);
                        }
                        else
                        {
                            return source.Substring(idx2 + 1, idx - idx2 - 1);
                        }
                    }
                    // Moves to the next entry; with no further ¤ the loop ends and the argument
                    // counts as absent.
                    idx = source.IndexOf('¤', idx2 + 1);
                }
                while (idx != -1);
                return "";
            }
            catch
            {
            }
            return "";
        }
        /// <summary>
        /// Rebuilds Param1 from scratch, so any other numbered argument there is dropped;
        /// alarmSentValue 5 with the default date gives 1,5, and a zero value with the default date
        /// gives an empty Param1.
        /// </summary>
        public void faitArgument()
        {
            try
            {
                Param1 = "";
                if (alarmSentValue != 0)
                {
                    Param1 = addArgument(Param1, 1, alarmSentValue.ToString());
                }
                CultureInfo culture = new CultureInfo("fr-FR");
                if (alarmSentDate != new DateTime(1900, 1, 1))
                {
                    String s2 = alarmSentDate.ToString("yyyy-MM-dd", culture);
                    Param1 = addArgument(Param1, 2, s2);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Appends num,arg and inserts ¤ only when source already has content; a null or empty arg
        /// returns source unchanged and a null source counts as empty. Order and duplicates are not
        /// checked, though getArgument needs ascending keys.
        /// </summary>
        public String addArgument(String source, int num, String arg)
        {
            if (source == null)
            {
                source = "";
            }
            if ((arg == null) || (arg == ""))
            {
                return source;
            }
            if (source == "")
            {
                return source + num.ToString() + "," + arg;
            }
            return source + "¤" + num.ToString() + "," + arg;
        }
    }

    /// <summary>
    /// Holds a blink flag, an on/off state and a timestamp that defaults to the year 2000.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class IPX800Clign
    {
        public Boolean isClign = false;
        public Boolean state = false;
        public DateTime dt = new DateTime(2000, 1, 1);
    }
}
