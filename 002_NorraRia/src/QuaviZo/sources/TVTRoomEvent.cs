/*
 * Holds one room booking as loose public fields, with a packed metadata string in extented.
 * putArgument decodes extented into the XmlIgnore fields ending in 1 and the author, date and id
 * fields, so XML carries only the packed form. copie builds a new instance from a fixed list of
 * fields. compare checks fields one by one, returns false at the first difference, and appends a
 * line per difference to a caller-supplied debug string. Call putArgument again after extented
 * changes, including on a copy from copie, because nothing else refreshes the derived fields.
 */
using System;
using System.Xml.Serialization;

namespace QuaviZo.sources
{

    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTRoomEvent: basicParametersClass
	{
		public int id = 0;
		public string name = "";
		public string description = "";
		public string room_name = "";
		/// <summary>
		/// start_time and end_time are what compare checks; the DateTime pair startTime and endTime
		/// below is copied by copie but never compared.
		/// </summary>
		public string start_time = "";
		public string end_time = "";
		public string idEvent = "";
		public string author = "";
		public string participants = "";
		public string attachment1 = "";
		public string attachment2 = "";
		public string attachment3 = "";
		public string colorID = "";
		public string categories = "";
		public string location = "";
		public string alterName = "";
		public string recurrence = "";
		public string exception = "";
		public string recurringEventId = "";
		public string placeN = "";
		public string placeT = "";
		public string signage_name = "";
		public DateTime startTime = new DateTime();
		public DateTime endTime = new DateTime();
		public bool confirmed = false;
		public int status = 0;
		public int linked = 0;
		public string realAuthor = "";
		/// <summary>
		/// Packed metadata read by putArgument through getArgument by index: 1 status, 2 author, 3
		/// last modifier, 4 creation date, 5 last-modified date, 6 author id, 7 last-modifier id, 8
		/// linked, 15 synchro. Indexes 9 to 14 are not read here.
		/// </summary>
		public string extented = "";
		public string attName1 = "";
        public string attName2 = "";
        public string attName3 = "";
        public int recurrenceType = 0;
        public int synchro = 0;
        public int doNotShow = 0;
        public int anonymous = 0;
        public string authorMail = "";
        public string confCode = "";

        /// <summary>
        /// XmlSerializer skips every field from here down. The first nine are derived from extented
        /// by putArgument, so after deserializing they stay at defaults until putArgument runs.
        /// </summary>
        [XmlIgnore]
        public string author1 = "";
        [XmlIgnore]
        public DateTime CreatedDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastModifiedDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public string lastModifiedBy = "";
        [XmlIgnore]
        public int status1 = 0;
        [XmlIgnore]
        public int linked1 = 0;
        [XmlIgnore]
        public int synchro1 = 0;
        [XmlIgnore]
        public int authorId = 0;
        [XmlIgnore]
        public int lastModifiedId = 0;
        [XmlIgnore]
        public recurBooking myRecurBooking = null;
        [XmlIgnore]
        public int flag = 0;

        /// <summary>
        /// Resets the nine derived fields, then fills them from extented. If extented is null or
        /// empty, all nine stay reset, including status1, linked1 and synchro1, which then do not
        /// fall back to status, linked and synchro.
        /// </summary>
        public void putArgument()
        {
            string arg="";

            // The parse pattern uses '/', which a culture-aware custom format replaces with the
            // culture's date separator; fr-FR uses '/', so the text must look like yyyy/MM/dd
            // HH:mm:ss.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("fr-FR");

            // The reset is needed because putArgument can run repeatedly on the same object.
            // Without it, values decoded from an earlier extented would survive when the new
            // string lacks those indexes.
            status1 = 0;
            linked1 = 0;
            synchro1 = 0;
            author1 = "";
            authorId = 0;
            CreatedDate = new DateTime(1900, 1, 1);
            lastModifiedDate = new DateTime(1900, 1, 1);
            lastModifiedBy = "";
            lastModifiedId = 0;

            if (extented != null && extented != "")
            {
                arg = getArgument(extented, 1);
                // Fallback example: if extented has no index 1 and status is 3, status1 becomes 3;
                // with "5" at index 1, status1 is 5 whatever status holds.
                if (arg != "")
                    status1 = int.Parse(arg);
                else status1 = this.status;

                // An empty index 2 falls back to the plain author field, so author1 is never empty
                // when extented is set and author is not.
                author1 = getArgument(extented, 2);
                if (author1 == "")
                    author1 = author;

                lastModifiedBy = getArgument(extented, 3);
                arg = getArgument(extented, 4);
                if (arg != "")
                {
                    // A malformed date throws inside ParseExact. The empty catch swallows it, so
                    // CreatedDate keeps the 1900 value and decoding continues.
                    try
                    {
                        CreatedDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                    }
                    catch { }
                }

                arg = getArgument(extented, 5);
                if (arg != "")
                {
                    try
                    {
                        lastModifiedDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                    }
                    catch { }
                }

                // Unlike the dates, these int.Parse calls are unguarded. Text that is not a number
                // throws to the caller, and fields later in the sequence keep their reset values.
                arg = getArgument(extented, 6);
                if (arg != "")
                    authorId = int.Parse(arg);

                arg = getArgument(extented, 7);
                if (arg != "")
                    lastModifiedId = int.Parse(arg);

                arg = getArgument(extented, 8);
                if (arg != "")
                    linked1 = int.Parse(arg);
                else linked1 = this.linked;

                // Index 15 holds synchro; indexes 9 to 14 are skipped. An empty slot copies
                // synchro, as the status and linked fallbacks do.
                arg = getArgument(extented, 15);
                if (arg != "")
                    synchro1 = int.Parse(arg);
                else synchro1 = this.synchro;
            }
        }

        /// <summary>
        /// Removes carriage returns, line feeds, tabs and plain spaces, so "Room A\r\n\tB" becomes
        /// "RoomAB". compare uses it to tolerate formatting differences in descriptions. A null
        /// source throws.
        /// </summary>
        public string removeCR(string source)
        {
            string ret = source.Replace("\r", "");
            ret = ret.Replace("\n", "");
            ret = ret.Replace("\t", "");
            ret = ret.Replace(" ", "");
            return ret;
        }

        /// <summary>
        /// Copies the listed public fields into a new instance. exception, recurringEventId,
        /// myRecurBooking, flag and the derived XmlIgnore fields are not set, so call putArgument
        /// on the result to rebuild the fields derived from extented.
        /// </summary>
        public TVTRoomEvent copie() {
            TVTRoomEvent b = new TVTRoomEvent();
            b.id = id;
            b.name = name;
            b.description = description;
            b.room_name = room_name;
            b.start_time = start_time;
            b.end_time = end_time;
            b.idEvent = idEvent;
            b.author = author;
            b.authorMail = authorMail;
            b.authorMail = authorMail;
            b.participants = participants;
            b.attachment1 = attachment1;
            b.attachment2 = attachment2;
            b.attachment3 = attachment3;
            b.attName1 = attName1;
            b.attName2 = attName2;
            b.attName3 = attName3;
            b.colorID = colorID;
            b.categories = categories;
            b.location = location;
            b.alterName = alterName;
            b.recurrence = recurrence;
            b.startTime = startTime;
            b.endTime = endTime;
            b.confirmed = confirmed;
            b.placeN = placeN;
            b.placeT = placeT;
            b.signage_name = signage_name;
            b.status = status;
            b.linked = linked;
            b.synchro = synchro;
            b.realAuthor = realAuthor;
            b.extented = extented;
            b.confCode = confCode;
            b.recurrenceType = recurrenceType;
            b.doNotShow = doNotShow;
            b.anonymous = anonymous;
            return b;
        }

        /// <summary>
        /// Checks fields in a fixed order and stops at the first mismatch, appending a line to
        /// debug with both values. Only a mismatched description can be tolerated. A true result
        /// says nothing about fields left out, such as the DateTime pair, recurrence, realAuthor or
        /// the derived fields.
        /// </summary>
        public bool compare(TVTRoomEvent b, ref string debug)
        {
            try
            {
                if (id != b.id)
                {
                    debug = debug + "id=" + id + " != " + b.id + "\r\n";
                    return false;
                }
                if (confirmed != b.confirmed)
                {
                    debug = debug + "confirmed=" + confirmed + " != " + b.confirmed+ "\r\n";
                    return false;
                }
                if (name != b.name)
                {
                    debug = debug + "name=" + name + " != " + b.name+"\r\n";
                    return false;
                }
                if (extented != b.extented)
                {
                    debug = debug + "extented=" + extented + " != " + b.extented + "\r\n";
                    return false;
                }
                if (recurrenceType != b.recurrenceType)
                {
                    debug = debug + "recurrenceType=" + recurrenceType + " != " + b.recurrenceType + "\r\n";
                    return false;
                }
                // Two descriptions that differ only in whitespace still pass: "Weekly\r\nsync" and
                // "Weekly sync" both reduce to "Weeklysync". Debug still gets the raw values and
                // the reduced d1 and d2 even when the check passes.
                if (description != b.description)
                {
                    debug = debug + "description=" + description + " != " + b.description + "\r\n";

                    string d1 = removeCR(description);
                    string d2 = removeCR(b.description);

                    debug = debug + "d1=" + d1 + " d2=" + d2 + "\r\n";

                    if(d1!=d2)
                        return false;
                }

                if(room_name != b.room_name)
                {
                    debug = debug + "room_name=" + room_name + " != " + b.room_name + "\r\n";
                    return false;
                }
                if (start_time != b.start_time)
                {
                    debug = debug + "start_time=" + start_time + " != " + b.start_time + "\r\n";
                    return false;
                }
                if (end_time != b.end_time)
                {
                    debug = debug + "end_time =" + end_time + " != " + b.end_time + "\r\n";
                    return false;
                }
                if (idEvent != b.idEvent)
                {
                    debug = debug + "idEvent=" + idEvent + " != " + b.idEvent + "\r\n";
                    return false;
                }
                if (author != b.author)
                {
                    debug = debug + "author=" + author + " != " + b.author + "\r\n";
                    return false;
                }
                if (authorMail != b.authorMail)
                {
                    debug = debug + "authorMail=" + authorMail + " != " + b.authorMail + "\r\n";
                    return false;
                }
                if (confCode != b.confCode)
                {
                    debug = debug + "confCode=" + confCode + " != " + b.confCode + "\r\n";
                    return false;
                }
                if (participants != b.participants)
                {
                    debug = debug + "participants =" + participants + " != " + b.participants + "\r\n";
                    return false;
                }
                if (attachment1 != b.attachment1)
                {
                    debug = debug + "attachment1=" + attachment1 + " != " + b.attachment1 + "\r\n";
                    return false;
                }
                if (attachment2 != b.attachment2)
                {
                    debug = debug + "attachment2=" + attachment2 + " != " + b.attachment2 + "\r\n";
                    return false;
                }
                if (attachment3 != b.attachment3)
                {
                    debug = debug + "attachment3=" + attachment3 + " != " + b.attachment3 + "\r\n";
                    return false;
                }
                if (colorID != b.colorID)
                {
                    debug = debug + "colorID=" + colorID + " != " + b.colorID + "\r\n";
                    return false;
                }
                if (categories != b.categories)
                {
                    debug = debug + "categories=" + categories + " != " + b.categories + "\r\n";
                    return false;
                }
                if (location != b.location)
                {
                    debug = debug + "location=" + location + " != " + b.location + "\r\n";
                    return false;
                }
                if (placeN != b.placeN)
                {
                    debug = debug + "placeN=" + placeN + " != " + b.placeN + "\r\n";
                    return false;
                }
                if (placeT != b.placeT)
                {
                    debug = debug + "placeT=" + placeT + " != " + b.placeT + "\r\n";
                    return false;
                }
                if (signage_name != b.signage_name)
                {
                    debug = debug + "signage_name=" + signage_name + " != " + b.signage_name + "\r\n";
                    return false;
                }
                // Reaching here means every listed field matched, or the descriptions matched once
                // whitespace was removed.
                return true;
            }
            catch (Exception e)
            {
                // A null b, or a null description passed to removeCR, throws here. The exception
                // text is added to debug and the method falls through to return false.
                debug = debug + "compare roomEvent exception error:" + e.Message + "\r\n";
            }
            return false;
        }
	}
}
