/*
 * Bundles a library item's full property set: its listing entry nested as ang, the settings kept
 * beside that entry, and a per-user rights list. Several values exist both here and on ang, such
 * as thumbnailType, color1, color2, Param6 and licence. Changing one copy leaves the other
 * untouched. Nothing in this class keeps the two copies in step.
 */
namespace NorraRia.Models.Medias
{
    /// <summary>
    /// The full properties of one library item: its listing entry (ang), the flags unpacked from
    /// its parameters, its Excel export settings and the per-user rights.
    /// </summary>
    public class TvtMediaProperties
    {
        public int id { get; set; }
        /// <summary>
        /// Nullable, so code reading the listing fields through ang must handle a missing entry.
        /// </summary>
        public TvtAngMediaItem? ang { get; set; }
        public string description { get; set; } = "";
        public string tvtcond { get; set; } = "";
        public int thumbnailType { get; set; }
        public string color1 { get; set; } = "";
        public string color2 { get; set; } = "";
        public string color3 { get; set; } = "";
        public string background { get; set; } = "";
        public string Param6 { get; set; } = "";
        public string mediaAccess { get; set; } = "";
        public bool copyWebAccess { get; set; }
        public bool visibleWebAccess { get; set; }
        public bool visibleWebAccess2 { get; set; }
        public bool allowAttachedWebAccess { get; set; }
        public bool legalDoc { get; set; }
        /// <summary>
        /// licence here and licence on ang are separate properties; both must be set when they
        /// should agree.
        /// </summary>
        public bool licence { get; set; }
        public bool val1 { get; set; }
        public bool val2 { get; set; }
        public bool val3 { get; set; }
        public bool val4 { get; set; }
        public bool val5 { get; set; }
        public bool val6 { get; set; }
        public bool val7 { get; set; }
        public bool val8 { get; set; }
        public bool val9 { get; set; }
        public bool val10 { get; set; }
        public bool val11 { get; set; }
        public bool val12 { get; set; }
        /// <summary>
        /// excelExport is an int, whereas excelSheet and excelName are strings with "" defaults.
        /// </summary>
        public int excelExport { get; set; }
        public string excelSheet { get; set; } = "";
        public string excelName { get; set; } = "";
        public string excelS1 { get; set; } = "";
        public string excelS2 { get; set; } = "";
        /// <summary>
        /// This list is null by default, unlike most lists in these models. Null and empty are
        /// distinct, and readers must check for null before iterating.
        /// </summary>
        public List<TvtSElementRights>? slRightL { get; set; }
    }

    /// <summary>
    /// One user's right on a library item.
    /// </summary>
    public class TvtSElementRights
    {
        /// <summary>
        /// userID and userName are stored side by side, and nothing here checks that they refer to
        /// the same user.
        /// </summary>
        public int userID { get; set; }
        public string userName { get; set; } = "";
        public int right { get; set; }
    }
}
