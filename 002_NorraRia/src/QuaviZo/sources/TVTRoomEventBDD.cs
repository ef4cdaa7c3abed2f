/*
 * Models a booking row whose status, author, dates, consent and other metadata sit packed in
 * Param1. putArgument and putArgument1 decode Param1 by index into the XmlIgnore fields, and
 * faitArgument rebuilds Param1 from those fields. Read and write use the same index numbers, so
 * changing a slot means changing both sides. CompareTo orders bookings by StartDate, so lists of
 * them can be sorted chronologically.
 */
using Microsoft.AspNetCore.Routing.Constraints;
using System;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class TVTRoomEventBDD : basicParametersClass, IComparable
    {
        public int compteur = 0;
        [XmlIgnore]
        public int bookingId = 0;
        public int roomId = 0;
        [XmlIgnore]
        public int siteId = 0;
        public string eventId = "";
        /// <summary>
        /// Both bounds start at 1900-01-01, so a booking whose StartDate is never set sorts before
        /// all real dates.
        /// </summary>
        public DateTime StartDate = new DateTime(1900, 1, 1);
        public DateTime EndDate = new DateTime(1900, 1, 1);
        /// <summary>
        /// Param1 is the packed form: 1 status, 2 author, 3 last modifier, 4 created, 5 last
        /// modified, 6 author id, 7 modifier id, 8 linked, 9 consent name, 10 consent id, 11
        /// consent date, 12 conference code, 14 author email, 15 synchro, 16 doNotShow, 17
        /// anonymous. Index 13 is unused.
        /// </summary>
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public string title = "";
        public string description = "";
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

        public string attName1 = "";
        public string attName2 = "";
        public string attName3 = "";

        public bool mustDoIt = false;

        /// <summary>
        /// These XmlIgnore fields are left out of XML; their values travel only inside Param1,
        /// through faitArgument before writing and putArgument after reading.
        /// </summary>
        [XmlIgnore]
        public int state = 0;
        [XmlIgnore]
        public int status = 0;
        [XmlIgnore]
        public int linked = 0;
        [XmlIgnore]
        public int synchro = 0;
        /// <summary>
        /// recurrenceType, doNotShow and anonymous serialize directly. faitArgument also packs
        /// doNotShow and anonymous into Param1, but only putArgument1 reads them back.
        /// </summary>
        public int recurrenceType = 0;
        public int doNotShow = 0;
        public int anonymous = 0;

        [XmlIgnore]
        public string siteName = "";
        [XmlIgnore]
        public string roomName = "";
        [XmlIgnore]
        public string author = "";
        [XmlIgnore]
        public string authorEmail = "";
        [XmlIgnore]
        public DateTime CreatedDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastModifiedDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public string lastModifiedBy = "";
        [XmlIgnore]
        public int authorId = 0;
        [XmlIgnore]
        public int lastModifiedId = 0;
        [XmlIgnore]
        public int consentId = 0;
        [XmlIgnore]
        public string consentName = "";
        [XmlIgnore]
        public DateTime consentDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public recurBooking myRecurBooking = null;
        [XmlIgnore]
        public int limitedUpdate = 0;

        [XmlIgnore]
        public string reason = "";
        /// <summary>
        /// confCode serializes directly, and both decoders overwrite it from Param1 index 12, so an
        /// empty slot clears it to "".
        /// </summary>
        public string confCode = "";

        /// <summary>
        /// Lighter decoder for the status, author, linked, conference-code, email, synchro,
        /// doNotShow and anonymous slots. Dates, ids and consent are not touched.
        /// </summary>
        public void putArgument1()
        {
            string arg = "";

            // doNotShow and anonymous are not reset here, so they keep their current values when
            // slots 16 and 17 are empty.
            status = 0;
            author = "";
            authorEmail = "";
            linked = 0;
            synchro = 0;
            confCode = "";
            // Any parse failure ends decoding silently. Fields set before the failing slot keep
            // their new values and the rest stay reset; for example, a non-numeric slot 8 leaves
            // status and author decoded but linked, confCode, authorEmail and synchro at defaults.
            try
            {
                if (Param1 != null && Param1 != "")
                {
                    arg = getArgument(Param1, 1);
                    if (arg != "")
                        status = int.Parse(arg);

                    author = getArgument(Param1, 2);

                    arg = getArgument(Param1, 8);
                    if (arg != "")
                        linked = int.Parse(arg);

                    confCode = getArgument(Param1, 12);
                    authorEmail = getArgument(Param1, 14);
                    arg = getArgument(Param1, 15);
                    if (arg != "")
                        synchro = int.Parse(arg);

                    arg = getArgument(Param1, 16);
                    if (arg != "")
                        doNotShow = int.Parse(arg);

                    arg = getArgument(Param1, 17);
                    if (arg != "")
                        anonymous = int.Parse(arg);
                }
            }
            catch { }
        }

        /// <summary>
        /// Full decoder: resets every derived field, then reads slots 1 to 12, 14 and 15. Dates go
        /// through guarded ParseExact; the ints use unguarded int.Parse, so bad numeric text throws
        /// to the caller.
        /// </summary>
        public void putArgument()
        {
            string arg = "";

            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("fr-FR");

            // state is cleared here but not read from Param1.
            state = 0;
            status = 0;
            linked = 0;
            synchro = 0;

            author = "";
            authorEmail = "";
            authorId = 0;

            CreatedDate = new DateTime(1900, 1, 1);
            lastModifiedDate = new DateTime(1900, 1, 1);
            lastModifiedBy = "";
            lastModifiedId = 0;

            consentName = "";
            consentId = 0;
            consentDate = new DateTime(1900, 1, 1);

            confCode = "";

            if (Param1 != null && Param1 != "")
            {
                arg = getArgument(Param1, 1);
                if (arg != "")
                    status = int.Parse(arg);

                author = getArgument(Param1, 2);
                lastModifiedBy = getArgument(Param1, 3);
                arg = getArgument(Param1, 4);
                if (arg != "")
                {
                    try
                    {
                        CreatedDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 5);
                if (arg != "")
                {
                    try
                    {
                        lastModifiedDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 6);
                if (arg != "")
                    authorId = int.Parse(arg);

                arg = getArgument(Param1, 7);
                if (arg != "")
                    lastModifiedId = int.Parse(arg);

                arg = getArgument(Param1, 8);
                if (arg != "")
                    linked = int.Parse(arg);

                consentName = getArgument(Param1, 9);
                arg = getArgument(Param1, 10);
                if (arg != "")
                    consentId = int.Parse(arg);

                arg = getArgument(Param1, 11);
                if (arg != "")
                {
                    try
                    {
                        consentDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                    }
                    catch { }
                }
                confCode = getArgument(Param1, 12);
                authorEmail = getArgument(Param1, 14);
                arg = getArgument(Param1, 15);
                if (arg != "")
                    synchro = int.Parse(arg);
            }
        }

        /// <summary>
        /// Inverse of putArgument. Param1 is rebuilt from empty, and a slot is written only when
        /// its field differs from the reset default (0, "" or the 1900 date). A later putArgument
        /// finds missing slots and restores those same defaults, so the round trip keeps every
        /// value.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            string arg = "";

            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("fr-FR");

            if (status != 0)
                Param1 = addArgument(Param1, 1, status.ToString());

            if (author != "")
                Param1 = addArgument(Param1, 2, author);

            if (lastModifiedBy != "")
                Param1 = addArgument(Param1, 3, lastModifiedBy);

            // Dates use the same pattern and fr-FR culture as putArgument, so ParseExact can read
            // back what is written here.
            if (CreatedDate != new DateTime(1900, 1, 1))
            {
                arg = CreatedDate.ToString("yyyy/MM/dd HH:mm:ss", culture);
                Param1 = addArgument(Param1, 4, arg);
            }

            if (lastModifiedDate != new DateTime(1900, 1, 1))
            {
                arg = lastModifiedDate.ToString("yyyy/MM/dd HH:mm:ss", culture);
                Param1 = addArgument(Param1, 5, arg);
            }

            if (authorId != 0)
                Param1 = addArgument(Param1, 6, authorId.ToString());

            if (lastModifiedId != 0)
                Param1 = addArgument(Param1, 7, lastModifiedId.ToString());

            if (linked != 0)
                Param1 = addArgument(Param1, 8, linked.ToString());

            if (consentName != "")
                Param1 = addArgument(Param1, 9, consentName);

            if (consentId != 0)
                Param1 = addArgument(Param1, 10, consentId.ToString());

            if (consentDate != new DateTime(1900, 1, 1))
            {
                arg = consentDate.ToString("yyyy/MM/dd HH:mm:ss", culture);
                Param1 = addArgument(Param1, 11, arg);
            }

            if (confCode != "")
                Param1 = addArgument(Param1, 12, confCode);

            if (authorEmail != "")
                Param1 = addArgument(Param1, 14, authorEmail);

            if (synchro != 0)
                Param1 = addArgument(Param1, 15, synchro.ToString());

            if (doNotShow != 0)
                Param1 = addArgument(Param1, 16, doNotShow.ToString());

            if (anonymous != 0)
                Param1 = addArgument(Param1, 17, anonymous.ToString());
        }

        /// <summary>
        /// Orders bookings by StartDate alone; bookings with equal start times compare as 0. A
        /// non-booking argument makes the cast throw InvalidCastException, and null throws
        /// NullReferenceException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTRoomEventBDD argBooking = (TVTRoomEventBDD)obj;
            return DateTime.Compare(StartDate, argBooking.StartDate);
        }
    }
}
