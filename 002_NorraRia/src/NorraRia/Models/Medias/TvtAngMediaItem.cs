/*
 * Carries one library entry with lowercase property names and implements IComparable, so List.Sort
 * called without a comparer orders entries. The sort key is computed on each call rather than
 * stored. Changing title or text therefore moves the item at the next sort.
 */
namespace NorraRia.Models.Medias
{
    /// <summary>
    /// A file or folder of the media library as sent to the web client. Lists of them sort by
    /// title, or by name when the title is empty, as MediaItems do.
    /// </summary>
    public class TvtAngMediaItem : IComparable<TvtAngMediaItem>
    {
        public int id { get; set; }
        public int parent { get; set; }
        public string text { get; set; } = "";
        public string title { get; set; } = "";
        public string description { get; set; } = "";
        public string root { get; set; } = "";
        public string fileUrl { get; set; } = "";
        public string base64 { get; set; } = "";
        public string lastModified { get; set; } = "";
        public int type { get; set; }
        public string subtype { get; set; } = "";
        public int dirType { get; set; }
        public int sizex { get; set; }
        public int sizey { get; set; }
        public int duration { get; set; }
        public int encoded { get; set; }
        public int thumbnailType { get; set; }
        public int sp { get; set; }
        public string color1 { get; set; } = "";
        public string color2 { get; set; } = "";
        public string canvaId { get; set; } = "";
        public string Param6 { get; set; } = "";
        public bool hasItems { get; set; }
        public bool attached { get; set; }
        public bool allowAll { get; set; }
        public bool doNotCopy { get; set; }
        public bool doNotRename { get; set; }
        public bool googleSync { get; set; }
        public bool legal { get; set; }
        public bool licence { get; set; }
        public bool hasVign { get; set; }
        public bool warn { get; set; }
        public bool warnM { get; set; }

        public int CompareTo(TvtAngMediaItem? other)
        {
            // Any instance sorts after null, as IComparable requires.
            if (other == null)
                return 1;
            // The fallback to text applies only to a null or empty title; a title made of spaces
            // is used as it is.
            string tx1 = string.IsNullOrEmpty(title) ? text : title;
            string tx2 = string.IsNullOrEmpty(other.title) ? other.text : other.title;
            // This two-argument string.Compare is culture-sensitive. In most cultures, "apple"
            // sorts before "Banana", whereas an ordinal compare would put the uppercase B first.
            // Two null keys compare equal, and a null key sorts first.
            return string.Compare(tx1, tx2);
        }
    }
}
