/*
 * Carries one Floors row as public fields with no logic: three plan ids, names for the first two,
 * a mask and five free text parameters.
 */
using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// A floor of a building (table Floors) with up to three plan images.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Floor
    {
        public int id;
        public int idBat;
        public string name = "";
        public string description = "";
        public int order;
        public int planID;
        public string planName = "";
        public int planID2;
        public string planName2 = "";
        public int planID3;
        public string planMask = "";
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        /// <summary>
        /// Holds a fixed early time until a modification time is set.
        /// </summary>
        public DateTime lastModified = new DateTime(1900, 1, 1);
        public bool modifs = false;
    }
}
