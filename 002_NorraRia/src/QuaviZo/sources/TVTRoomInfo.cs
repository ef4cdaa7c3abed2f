/*
 * Holds the client-facing data of one room as public fields and compares two rooms through
 * reflection, reporting the first mismatch.
 */
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Client view of a room, built by Room.copieRI.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTRoomInfo
    {
        public int id;
        public int idBElt;
        public string calendarId = "";
        public string name = "";
        public string signage_name = "";
        public int capacity;
        public string nearRooms = "";
        public bool IWhiteboard;
        public bool projector;
        public bool Screen;
        public bool visio;
        public bool Computer;
        public bool codeConfirmation;
        public bool parfs;
        public bool parfsNot;
        public string description = "";
        public int logoID;
        public string logo = "";
        public int flags;
        public bool occupancy;
        public string floorPlanMask = "";
        public string roomEmail = "";
        public string IPX800 = "";
        public string bookinPolicyGroupList = "";

        /// <summary>
        /// Stops at the first differing field and appends "field=a != b" to debug.
        /// </summary>
        public bool compare(TVTRoomInfo b, ref string debug)
        {
            // GetFields returns every public field, so a field added to the class is compared
            // without changing this method.
            foreach (FieldInfo f in typeof(TVTRoomInfo).GetFields())
            {
                object? v1 = f.GetValue(this), v2 = f.GetValue(b);
                // The static Equals treats two nulls as equal and compares boxed ints, bools and
                // strings by value.
                if (!Equals(v1, v2))
                {
                    // For names A and B this appends name=A != B and a line break, keeping any
                    // text already in debug.
                    debug = debug + f.Name + "=" + v1 + " != " + v2 + "\r\n";
                    return false;
                }
            }
            return true;
        }
    }
}
