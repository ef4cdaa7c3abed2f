/*
 * Licence record whose Param1 packs six numbered arguments: start date, end date, nbreDiffs, type,
 * types and licId. putArgument decodes Param1 into the XmlIgnore fields and faitArgument encodes
 * them back, so only Param1 carries them through XmlSerializer. Dates use the fixed pattern
 * yyyy-MM-dd, and CompareTo sorts by name.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class TVTLicenceItem : basicParametersClass, IComparable
    {
        public int compteur;
        public string name = "";
        public int level;
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        
        [XmlIgnore()]
        public DateTime dtStart;
        [XmlIgnore()]
        public DateTime dtEnd;
        [XmlIgnore()]
        public int nbreDiffs;
        [XmlIgnore()]
        public int type;
        [XmlIgnore()]
        public string types = "";
        [XmlIgnore()]
        public int licId; // id de la licence (ARG 6 de Param1)
        // constructeur
       
        public TVTLicenceItem()
        {
        }
        /// <summary>
        /// Resets every decoded field first, with both dates at 1900-01-01 and ints at 0. A date
        /// not in yyyy-MM-dd form makes ParseExact throw FormatException, and a non-numeric count,
        /// type or id makes int.Parse throw.
        /// </summary>
        public void putArgument()
        {
            dtStart = new DateTime(1900,1,1);
            dtEnd = new DateTime(1900, 1, 1);
            nbreDiffs = 0;
            type = 0;
            types = "";
            licId = 0;
            string s;
            // The pattern has only digits and literal dashes, so fr-FR only fixes the Gregorian
            // calendar used for parsing and printing.
            CultureInfo frCullture = new CultureInfo("fr-FR");
            if (Param1 != null && Param1 != "")
            {
                s = getArgument(Param1, 1);
                if (s != "")
                    dtStart = DateTime.ParseExact(s, "yyyy-MM-dd", frCullture);

                s = getArgument(Param1, 2);
                if (s != "")
                    dtEnd = DateTime.ParseExact(s, "yyyy-MM-dd", frCullture);

                s = getArgument(Param1, 3);
                if (s != "")
                    nbreDiffs = int.Parse(s);

                s = getArgument(Param1, 4);
                if (s != "")
                    type = int.Parse(s);

                types = getArgument(Param1, 5);

                s= getArgument(Param1, 6);
                if (s != "")
                    licId = int.Parse(s);
            }
        }
        /// <summary>
        /// Arguments 1 and 2 are always written, even at the 1900-01-01 default, while 3 to 6
        /// appear only when nonzero or non-empty. Param2 and Param3 are not touched.
        /// </summary>
        public void faitArgument()
        {

            CultureInfo frCullture = new CultureInfo("fr-FR");
            Param1 = "";
            // ARG 1
            string s = dtStart.ToString("yyyy-MM-dd", frCullture);
            Param1 = addArgument(Param1, 1, s);

            // ARG 2
            s = dtEnd.ToString("yyyy-MM-dd", frCullture);
            Param1 = addArgument(Param1, 2, s);

            // ARG 3
            if (nbreDiffs != 0)
                Param1 = addArgument(Param1, 3, nbreDiffs.ToString());

            // ARG 4
            if (type != 0)
                Param1 = addArgument(Param1, 4, type.ToString());

            // ARG 5
            if (types != "")
                Param1 = addArgument(Param1, 5, types);


            // ARG 6
            if (licId != 0)
                Param1 = addArgument(Param1, 6, licId.ToString());
        }
        
        int IComparable.CompareTo(object obj)
        {
            TVTLicenceItem Temp = (TVTLicenceItem)obj;
            // Culture-sensitive, case-sensitive comparison of name; a null name sorts first.
            return string.Compare(name, Temp.name);
        }
    }
}
