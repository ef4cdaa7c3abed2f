/*
 * Packs a set of statistics filter choices into the single serialized Param string and turns those
 * choices into a date range. faitArgument writes the nonzero fields into Param as num,value pairs
 * separated by 'ù', and metArgument reads them back through getArgument. Only Param is saved, so
 * metArgument must run after loading before the other fields are used. putConditions then reads
 * type, type1, type2, maDate and maDate1 to set startDate, endDate and nbreJour.
 */
using System;

using System.Timers;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class conditionStats
    {
        [XmlIgnore]
        public int type;
        [XmlIgnore]
        public int type1;
        [XmlIgnore]
        public int type2;
        [XmlIgnore]
        public int type3;
        [XmlIgnore]
        public DateTime maDate;
        [XmlIgnore]
        public DateTime maDate1;
        [XmlIgnore]
        public DateTime startDate;
        [XmlIgnore]
        public DateTime endDate;
        [XmlIgnore]
        public int nbreJour;
        [XmlIgnore]
        public int includeSubvel;
        public string Param = "";


        /// <summary>
        /// Resets the decoded fields, then fills each one from its pair number: 1 type, 2 type1, 3
        /// maDate, 4 maDate1, 5 type2, 6 includeSubvel, 7 type3. A missing or unparsable value
        /// leaves that field at its reset value, and startDate, endDate and nbreJour are not
        /// touched.
        /// </summary>
        public void metArgument()
        {
            type = 0;
            type1 = 0;
            type2 = 0;
            type3 = 0;
            includeSubvel = 0;
            maDate = new DateTime(1900, 1, 1);
            maDate1 = new DateTime(1900, 1, 1);

            if (Param != null && Param != "")
            {
                string cp;
                cp = getArgument(Param, 1);
                if (cp != "")
                {
                    try
                    { type = int.Parse(cp); }
                    catch { }
                }
                cp = getArgument(Param, 2);
                if (cp != "")
                {
                    try
                    { type1 = int.Parse(cp); }
                    catch { }
                }
                cp = getArgument(Param, 3);
                if (cp != "")
                {
                    try
                    {
                        // Dates use the yyyy-MM-dd pattern, the same pattern faitArgument writes.
                        System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                        maDate = DateTime.ParseExact(cp, "yyyy-MM-dd", provider);
                    }
                    catch { }
                }
                cp = getArgument(Param, 4);
                if (cp != "")
                {
                    try
                    {
                        System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                        maDate1 = DateTime.ParseExact(cp, "yyyy-MM-dd", provider);
                    }
                    catch { }
                }
                cp = getArgument(Param, 5);
                if (cp != "")
                {
                    try
                    { type2 = int.Parse(cp); }
                    catch { }
                }
                cp = getArgument(Param, 6);
                if (cp != "")
                {
                    try
                    { includeSubvel = int.Parse(cp); }
                    catch { }
                }
                cp = getArgument(Param, 7);
                if (cp != "")
                {
                    try
                    { type3 = int.Parse(cp); }
                    catch { }
                }
              
            }


        }
        /// <summary>
        /// Walks the pairs in order and returns the text after the comma of pair num, up to the
        /// next 'ù' or the end of the string. With "1,2ù2,1ù5,3", num 2 gives "1", and num 4 gives
        /// "" because pair 5 is reached first; that early stop relies on ascending numbers, as
        /// faitArgument writes them. A value may contain commas but not 'ù', and a non-numeric pair
        /// number ends in the catch with an empty result.
        /// </summary>
        public string getArgument(string source, int num)
        {
            try
            {
                int debut = -1;
                int fin = -1;
                int nombre = -1;

                if (source == null || source == "") return "";
                do
                {
                    fin = source.IndexOf(',', debut + 1);
                    if (fin == -1)
                    {
                        return "";
                    }
                    string tmp = source.Substring(debut + 1, fin - debut - 1);

                    nombre = Int32.Parse(tmp);
                    if (nombre > num) return "";
                    if (nombre == num)
                    {
                        debut = source.IndexOf('ù', fin + 1);
                        if (debut == -1)
                        {
                            return source.Substring(fin + 1);
                        }
                        else
                        {
                            return source.Substring(fin + 1, debut - fin - 1);
                        }
                    }
                    debut = source.IndexOf('ù', fin + 1);

                } while (debut != -1);
                return "";

            }
            catch { }
            return "";

        }

        /// <summary>
        /// Rebuilds Param from scratch in ascending pair order. Zero values and dates equal to the
        /// reset date are left out, and metArgument turns their absence back into those same
        /// values.
        /// </summary>
        public void faitArgument()
        {
            string cp="";

            Param = "";
            if (type != 0) Param = addArgument(Param, 1, type.ToString());
            if (type1 != 0) Param = addArgument(Param, 2, type1.ToString());
           
            DateTime dt = new DateTime(1900, 1, 1);
            if (maDate != dt)
            {
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                cp = maDate.ToString("yyyy-MM-dd", provider);
                Param = addArgument(Param, 3, cp);
            }
            if (maDate1 != dt)
            {
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                cp = maDate1.ToString("yyyy-MM-dd", provider);
                Param = addArgument(Param, 4, cp);
            }
          
            if (type2 != 0) Param = addArgument(Param, 5, type2.ToString());
            if (includeSubvel != 0) Param = addArgument(Param, 6, includeSubvel.ToString());
            if (type3 != 0) Param = addArgument(Param, 7, type3.ToString());
        }

        /// <summary>
        /// Appends one num,value pair and adds the 'ù' separator only after an existing pair; an
        /// empty value leaves source unchanged.
        /// </summary>
        public string addArgument(string source, int num, string arg)
        {
            if (source == null) source = "";
            if (arg == null || arg == "") return source;
            if (source == "")
            {
                return source + num.ToString() + "," + arg;
            }
            return source + "ù" + num.ToString() + "," + arg;
        }
        /// <summary>
        /// Returns midnight of the latest day, on or before dt, that falls on the weekday chosen by
        /// debut: 0 is Monday through 6 Sunday, and any other value keeps Monday.
        /// </summary>
        public DateTime getDateDebutSemaine(DateTime dt, int debut)
        {
            DayOfWeek la = DayOfWeek.Monday;
            switch (debut)
            {
                case 0: la = DayOfWeek.Monday; break;
                case 1: la = DayOfWeek.Tuesday; break;
                case 2: la = DayOfWeek.Wednesday; break;
                case 3: la = DayOfWeek.Thursday; break;
                case 4: la = DayOfWeek.Friday; break;
                case 5: la = DayOfWeek.Saturday; break;
                case 6: la = DayOfWeek.Sunday; break;
            }
            // DayOfWeek counts Sunday as 0, so for a Wednesday dt and debut 0, d = 3 - 1 = 2 and
            // the result is two days earlier. A negative d wraps by 7: a Sunday with debut 0 gives
            // -1 + 7 = 6.
            int d = (int)dt.DayOfWeek - (int)la;
            if (d < 0) d = d + 7;
            return dt.AddDays(-1 * d).Date;

        }
        /// <summary>
        /// Returns the Sunday that ends the Monday-based week of dt, an inclusive last day, while
        /// getDateFinMois returns an exclusive end.
        /// </summary>
        public DateTime getDateFinSemaine(DateTime dt)
        {
            DayOfWeek la = DayOfWeek.Monday;
            int d = (int)dt.DayOfWeek - (int)la;
            if (d < 0) d = d + 7;
            dt = dt.AddDays(-1 * d).Date;
            return dt.AddDays(6).Date;
        }
        public DateTime getDateDebutMois(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, 1);
        }
        /// <summary>
        /// Returns the first day of the next month, so a month range includes its start and
        /// excludes its end.
        /// </summary>
        public DateTime getDateFinMois(DateTime dt)
        {
            DateTime dt1 = new DateTime(dt.Year, dt.Month, 1);
            return dt1.AddMonths(1);
        }

        /// <summary>
        /// Sets a half-open range [startDate, endDate) from the current local time or from maDate
        /// and maDate1. Type 1 is one day, type 2 a seven-day week starting on the weekday given by
        /// type2, type 3 a calendar month, and type 4 whole months from maDate's month through
        /// maDate1's month. A type or type1 value with no case leaves startDate and endDate as they
        /// were.
        /// </summary>
        public void putConditions()
        {
            DateTime dt = DateTime.Now;
            switch (type)
            {
                case 1: //global
                    switch (type1)
                    {
                        case 0:
                            startDate = new DateTime(dt.Year, dt.Month, dt.Day);
                            endDate = startDate.AddDays(1);
                            break;
                        case 1: // hier
                            startDate = new DateTime(dt.Year, dt.Month, dt.Day);
                            startDate = startDate.AddDays(-1);
                            endDate = startDate.AddDays(1);
                            break;
                        case 2:
                            startDate = maDate;
                            endDate = startDate.AddDays(1);
                            break;
                    }
                    break;
                case 2: // semaine
                    switch (type1)
                    {
                        case 0: // semaine en cours
                            startDate = getDateDebutSemaine(dt, type2);
                            endDate = startDate.AddDays(7);
                            break;
                        case 1: // semaine precedente
                            dt = dt.AddDays(-7);
                            startDate = getDateDebutSemaine(dt, type2);
                            endDate = startDate.AddDays(7);
                            break;
                        case 2:
                            startDate = getDateDebutSemaine(maDate, type2);
                            endDate = startDate.AddDays(7);
                            break;
                    }
                    break;
                case 3: // mois
                    switch (type1)
                    {
                        case 0: // mois en cours
                            startDate = getDateDebutMois(dt);
                            endDate = getDateFinMois(dt);
                            break;
                        case 1:
                            startDate = getDateDebutMois(maDate);
                            endDate = getDateFinMois(maDate);
                            break;
                    }
                    break;
                case 4:
                    startDate = getDateDebutMois(maDate);
                    endDate = getDateFinMois(maDate1);
                    break;
            }

            // nbreJour counts the whole days in the range: 1 for a day, 7 for a week, 28 to 31 for
            // a month. For type 4, from a January maDate to a March maDate1 in a non-leap year, it
            // is 31 + 28 + 31 = 90.
            TimeSpan ts = endDate.Subtract(startDate);
            nbreJour = (int)ts.TotalDays;
        }



    }
}
