/*
 * Holds one room-calendar event, with its recurrence rule and consent details packed into Param1.
 * putArgument decodes Param1 into a recurBooking, created only when at least one of slots 1 to 12,
 * 14 or 15 has text, and into the consent fields from slots 18 to 20. faitArgument rebuilds Param1
 * from the same objects in the reverse direction. copie builds a new instance with its own
 * recurBooking, so changing the copy's rule leaves the original alone. CompareTo orders events by
 * StartDate.
 */
using Microsoft.AspNetCore.Routing.Constraints;
using System;

namespace QuaviZo.sources
{
    public class TVTRoomTVToolsEventBDD : basicParametersClass, IComparable
    {
        public int compteur = 0;
        public int roomId = 0;
        public string eventId = "";
        public string author = "";
        public string authorMail = "";
        public DateTime StartDate = new DateTime(1900, 1, 1);
        public DateTime EndDate = new DateTime(1900, 1, 1);
        public DateTime CreatedDate = new DateTime(1900, 1, 1);
        public DateTime lastModifiedDate = new DateTime(1900, 1, 1);
        public string lastModifiedBy = "";
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public string title = "";
        public string description = "";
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
        public string placeN = "";
        public string placeT = "";

        public int status = 0;
        public int authorId = 0;
        public int lastModifiedId = 0;
        public int recurrenceType = 0;
        public int recurringEventId = 0;
        public int linked = 0;
        public int synchro = 0;
        public int confCode = 0;
        public int confirmed = 0;
        public int batId = 0;
        public int solId = 0;
        public int doNotShow = 0;
        public int anonymous = 0;

        /// <summary>
        /// A null myRecurBooking means Param1 carried no recurrence slots. faitArgument then writes
        /// none, and copie leaves the copy's rule null.
        /// </summary>
        public recurBooking myRecurBooking = null;
        public string consentName = "";
        public DateTime consentDate = new DateTime(1900, 1, 1);
        public int consentId = 0;

        /// <summary>
        /// Rebuilds myRecurBooking from Param1 slots 1 to 12 and 14 to 17, then reads consent from
        /// slots 18 to 20. Slot 13 is skipped.
        /// </summary>
        public void putArgument()
        {
            string arg = "";

            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("fr-FR");

            // Clearing first means a Param1 without recurrence slots leaves no leftover rule from
            // an earlier decode. The consent fields are not cleared, so they keep old values when
            // their slots are empty.
            myRecurBooking = null;

            if (Param1 != null && Param1 != "")
            {
                arg = getArgument(Param1, 1);
                // The object is created on the first non-empty recurrence slot and reused by the
                // later slots. For example, if only slot 3 holds "2", the result has weeklyEvery 2
                // and every other numeric member at its default.
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    // A slot with non-numeric text still creates the recurBooking, but the
                    // swallowed FormatException leaves that member at its default.
                    try
                    {
                        myRecurBooking.recurrenceType = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 2);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.dailyEveryMode = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 3);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();

                    try
                    {
                        myRecurBooking.weeklyEvery = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 4);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.monthlyMode = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 5);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.monthlyDay = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 6);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.monthlyThe = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 7);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.monthlyTheDay = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 8);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.yearlyMode = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 9);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.yearlyEvery = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 10);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.yearlyMonth = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 11);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.yearlyDay = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 12);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.yearlyWeekDay = int.Parse(arg);
                    }
                    catch { }
                }

                // Slot 14 is endMode and slot 15 is endAfter; slot 13 is not used by either
                // direction.
                arg = getArgument(Param1, 14);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.endMode = int.Parse(arg);
                    }
                    catch { }
                }

                arg = getArgument(Param1, 15);
                if (arg != "")
                {
                    if (myRecurBooking == null)
                        myRecurBooking = new recurBooking();
                    try
                    {
                        myRecurBooking.endAfter = int.Parse(arg);
                    }
                    catch { }
                }

                // startDate and endDate stay raw strings and are read only when some numeric slot
                // created the rule. If slots 16 and 17 alone have text, they are dropped and
                // myRecurBooking stays null.
                if (myRecurBooking != null)
                {
                    myRecurBooking.startDate = getArgument(Param1, 16);
                    myRecurBooking.endDate = getArgument(Param1, 17);
                }
            }

            // The consent slots are read outside the Param1 check above, and a bad date or id is
            // swallowed, leaving the earlier value.
            arg = getArgument(Param1, 18);
            if (arg != "")
            {
                try
                {
                    consentDate = DateTime.ParseExact(arg, "yyyy/MM/dd HH:mm:ss", culture);
                }
                catch { }
            }

            consentName = getArgument(Param1, 19);
            arg = getArgument(Param1, 20);
            if (arg != "")
            {
                try
                {
                    consentId = int.Parse(arg);
                }
                catch { }
            }
        }

        /// <summary>
        /// Inverse of putArgument. Each recurrence member goes into its own slot only when
        /// myRecurBooking exists and the member is not 0 or "". With a null rule, only the consent
        /// slots can appear.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";

            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("fr-FR");

            if (myRecurBooking != null && myRecurBooking.recurrenceType != 0)
                Param1 = addArgument(Param1, 1, myRecurBooking.recurrenceType.ToString());

            if (myRecurBooking != null && myRecurBooking.dailyEveryMode != 0)
                Param1 = addArgument(Param1, 2, myRecurBooking.dailyEveryMode.ToString());

            if (myRecurBooking != null && myRecurBooking.weeklyEvery != 0)
                Param1 = addArgument(Param1, 3, myRecurBooking.weeklyEvery.ToString());

            if (myRecurBooking != null && myRecurBooking.monthlyMode != 0)
                Param1 = addArgument(Param1, 4, myRecurBooking.monthlyMode.ToString());

            if (myRecurBooking != null && myRecurBooking.monthlyDay != 0)
                Param1 = addArgument(Param1, 5, myRecurBooking.monthlyDay.ToString());

            if (myRecurBooking != null && myRecurBooking.monthlyThe != 0)
                Param1 = addArgument(Param1, 6, myRecurBooking.monthlyThe.ToString());

            if (myRecurBooking != null && myRecurBooking.monthlyTheDay != 0)
                Param1 = addArgument(Param1, 7, myRecurBooking.monthlyTheDay.ToString());

            if (myRecurBooking != null && myRecurBooking.yearlyMode != 0)
                Param1 = addArgument(Param1, 8, myRecurBooking.yearlyMode.ToString());

            if (myRecurBooking != null && myRecurBooking.yearlyEvery != 0)
                Param1 = addArgument(Param1, 9, myRecurBooking.yearlyEvery.ToString());

            if (myRecurBooking != null && myRecurBooking.yearlyMonth != 0)
                Param1 = addArgument(Param1, 10, myRecurBooking.yearlyMonth.ToString());

            if (myRecurBooking != null && myRecurBooking.yearlyDay != 0)
                Param1 = addArgument(Param1, 11, myRecurBooking.yearlyDay.ToString());

            if (myRecurBooking != null && myRecurBooking.yearlyWeekDay != 0)
                Param1 = addArgument(Param1, 12, myRecurBooking.yearlyWeekDay.ToString());

            if (myRecurBooking != null && myRecurBooking.endMode != 0)
                Param1 = addArgument(Param1, 14, myRecurBooking.endMode.ToString());

            if (myRecurBooking != null && myRecurBooking.endAfter != 0)
                Param1 = addArgument(Param1, 15, myRecurBooking.endAfter.ToString());

            // startDate and endDate are written without reformatting, so they go back exactly as
            // putArgument read them.
            if (myRecurBooking != null && myRecurBooking.startDate != "")
                Param1 = addArgument(Param1, 16, myRecurBooking.startDate.ToString());

            if (myRecurBooking != null && myRecurBooking.endDate != "")
                Param1 = addArgument(Param1, 17, myRecurBooking.endDate.ToString());

            // The consent date uses the putArgument pattern and culture, so the round trip parses;
            // the 1900 value means none and is left out.
            if (consentDate != new DateTime(1900, 1, 1))
            {
                string arg = consentDate.ToString("yyyy/MM/dd HH:mm:ss", culture);
                Param1 = addArgument(Param1, 18, arg);
            }

            if (consentName != "")
                Param1 = addArgument(Param1, 19, consentName);

            if (consentId != 0)
                Param1 = addArgument(Param1, 20, consentId.ToString());
        }

        /// <summary>
        /// Copies the listed fields into a new instance. consentName, consentDate and consentId are
        /// not copied, so the copy keeps their defaults.
        /// </summary>
        public TVTRoomTVToolsEventBDD copie()
        {
            TVTRoomTVToolsEventBDD tmp = new TVTRoomTVToolsEventBDD();

            tmp.compteur = compteur;
            tmp.roomId = roomId;
            tmp.eventId = eventId;
            tmp.solId = solId;
            tmp.doNotShow = doNotShow;
            tmp.anonymous = anonymous;

            tmp.status = status;
            tmp.author = author;
            tmp.authorMail = authorMail;
            tmp.authorId = authorId;
            tmp.StartDate = StartDate;
            tmp.EndDate = EndDate;
            tmp.CreatedDate = CreatedDate;
            tmp.lastModifiedDate = lastModifiedDate;
            tmp.lastModifiedBy = lastModifiedBy;
            tmp.lastModifiedId = lastModifiedId;
            tmp.Param1 = Param1;
            tmp.Param2 = Param2;
            tmp.Param3 = Param3;
            tmp.Param4 = Param4;
            tmp.Param5 = Param5;
            tmp.title = title;
            tmp.description = description;
            tmp.participants = participants;
            tmp.attachment1 = attachment1;
            tmp.attachment2 = attachment2;
            tmp.attachment3 = attachment3;
            tmp.colorID = colorID;
            tmp.categories = categories;
            tmp.location = location;
            tmp.alterName = alterName;
            tmp.recurrenceType = recurrenceType;
            tmp.recurrence = recurrence;
            tmp.exception = exception;
            tmp.recurringEventId = recurringEventId;
            tmp.placeN = placeN;
            tmp.placeT = placeT;
            tmp.linked = linked;
            tmp.synchro = synchro;
            tmp.confCode = confCode;
            tmp.confirmed = confirmed;
            tmp.batId = batId;
            // A fresh recurBooking is filled member by member so the copy does not share the
            // source's rule object.
            if (myRecurBooking != null)
            {
                tmp.myRecurBooking = new recurBooking();
                tmp.myRecurBooking.dailyEveryMode = myRecurBooking.dailyEveryMode;
                tmp.myRecurBooking.weeklyEvery = myRecurBooking.weeklyEvery;
                // weeklyDays and monthlyEveryMonth are copied here but have no Param1 slot, so
                // faitArgument drops them.
                tmp.myRecurBooking.weeklyDays = myRecurBooking.weeklyDays;
                tmp.myRecurBooking.monthlyMode = myRecurBooking.monthlyMode;
                tmp.myRecurBooking.monthlyEveryMonth = myRecurBooking.monthlyEveryMonth;
                tmp.myRecurBooking.monthlyDay = myRecurBooking.monthlyDay;
                tmp.myRecurBooking.monthlyThe = myRecurBooking.monthlyThe;
                tmp.myRecurBooking.monthlyTheDay = myRecurBooking.monthlyTheDay;
                tmp.myRecurBooking.yearlyMode = myRecurBooking.yearlyMode;
                tmp.myRecurBooking.yearlyEvery = myRecurBooking.yearlyEvery;
                tmp.myRecurBooking.yearlyMonth = myRecurBooking.yearlyMonth;
                tmp.myRecurBooking.yearlyDay = myRecurBooking.yearlyDay;
                tmp.myRecurBooking.yearlyWeekDay = myRecurBooking.yearlyWeekDay;
                tmp.myRecurBooking.endMode = myRecurBooking.endMode;
                tmp.myRecurBooking.endAfter = myRecurBooking.endAfter;
                tmp.myRecurBooking.startDate = myRecurBooking.startDate;
                tmp.myRecurBooking.endDate = myRecurBooking.endDate;
                tmp.myRecurBooking.recurrenceType = myRecurBooking.recurrenceType;
            }

            return tmp;
        }

        /// <summary>
        /// Sorts by StartDate only, so an unset 1900 start sorts first. A non-event argument throws
        /// InvalidCastException and null throws NullReferenceException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTRoomTVToolsEventBDD argBooking = (TVTRoomTVToolsEventBDD)obj;
            return DateTime.Compare(StartDate, argBooking.StartDate);
        }
    }
}
