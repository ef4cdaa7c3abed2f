/*
 * Holds weather-style values for ten places side by side in flat public fields, one group per
 * suffix 1 to 10, and every group has the same ten fields. There are no methods or arrays: code
 * that works on one place has to pick the fields with that place's suffix, and adding a place
 * means adding a full new group. XmlSerializer writes every public field here, since none is
 * marked XmlIgnore.
 */
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class TownForMapItem
    {
        // meteo Valence
        public string nameV1 = "";
        /// <summary>
        /// Whole degrees only, since the field is an int; 0 is also the value when nothing has been
        /// set.
        /// </summary>
        public int curTempV1;
        /// <summary>
        /// String fields start as "" instead of null, so XmlSerializer writes them as empty
        /// elements rather than leaving them out.
        /// </summary>
        public string curImgV1 = "";
        /// <summary>
        /// The three hourly strings are held as raw text, and nothing here parses or checks their
        /// format.
        /// </summary>
        public string hourly1 = "";
        public string hourlyJ1 = "";
        public string hourlyJJ1 = "";
        /// <summary>
        /// Nothing here keeps tempMaxV1 at or above tempMinV1.
        /// </summary>
        public int tempMaxV1;
        public int tempMinV1;
        public string imgV1 = "";
        /// <summary>
        /// The explicit 0 matches the default int value.
        /// </summary>
        public int FeelsLikeC1 = 0;

        // meteo Annonay
        public string nameV2 = "";
        /// <summary>
        /// Group 2 repeats group 1's field layout exactly; any change to one group must be made in
        /// all ten to keep them parallel.
        /// </summary>
        public int curTempV2;
        public string curImgV2 = "";
        public string hourly2 = "";
        public string hourlyJ2 = "";
        public string hourlyJJ2 = "";
        public int tempMaxV2;
        public int tempMinV2;
        public string imgV2 = "";
        public int FeelsLikeC2 = 0;

        // meteo Firminy
        public string nameV3 = "";
        public int curTempV3;
        public string curImgV3 = "";
        public string hourly3 = "";
        public string hourlyJ3 = "";
        public string hourlyJJ3 = "";
        public int tempMaxV3;
        public int tempMinV3;
        public string imgV3 = "";
        public int FeelsLikeC3 = 0;

        // meteo St Chamond
        public string nameV4 = "";
        public int curTempV4;
        public string curImgV4 = "";
        public string hourly4 = "";
        public string hourlyJ4 = "";
        public string hourlyJJ4 = "";
        public int tempMaxV4;
        public int tempMinV4;
        public string imgV4 = "";
        public int FeelsLikeC4 = 0;

        // meteo Vienne
        public string nameV5 = "";
        public int curTempV5;
        public string curImgV5 = "";
        public string hourly5 = "";
        public string hourlyJ5 = "";
        public string hourlyJJ5 = "";
        public int tempMaxV5;
        public int tempMinV5;
        public string imgV5 = "";
        public int FeelsLikeC5 = 0;

        // meteo Montélimar
        public string nameV6 = "";
        public int curTempV6;
        public string curImgV6 = "";
        public string hourly6 = "";
        public string hourlyJ6 = "";
        public string hourlyJJ6 = "";
        public int tempMaxV6;
        public int tempMinV6;
        public string imgV6 = "";
        public int FeelsLikeC6 = 0;

        // meteo Paris
        public string nameV7 = "";
        public int curTempV7;
        public string curImgV7 = "";
        public string hourly7 = "";
        public string hourlyJ7 = "";
        public string hourlyJJ7 = "";
        public int tempMaxV7;
        public int tempMinV7;
        public string imgV7 = "";
        public int FeelsLikeC7 = 0;

        // meteo Montpellier
        public string nameV8 = "";
        public int curTempV8;
        public string curImgV8 = "";
        public string hourly8 = "";
        public string hourlyJ8 = "";
        public string hourlyJJ8 = "";
        public int tempMaxV8;
        public int tempMinV8;
        public string imgV8 = "";
        public int FeelsLikeC8 = 0;

        // meteo St Etienne
        public string nameV9 = "";
        public int curTempV9;
        public string curImgV9 = "";
        public string hourly9 = "";
        public string hourlyJ9 = "";
        public string hourlyJJ9 = "";
        public int tempMaxV9;
        public int tempMinV9;
        public string imgV9 = "";
        public int FeelsLikeC9 = 0;

        // meteo Lyon
        public string nameV10 = "";
        /// <summary>
        /// The last group, suffix 10, has the same fields and defaults as the others.
        /// </summary>
        public int curTempV10;
        public string curImgV10 = "";
        public string hourly10 = "";
        public string hourlyJ10 = "";
        public string hourlyJJ10 = "";
        public int tempMaxV10;
        public int tempMinV10;
        public string imgV10 = "";
        public int FeelsLikeC10 = 0;
    }
}
