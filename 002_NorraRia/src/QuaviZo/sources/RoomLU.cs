/*
 * Holds a named list of room strings together with a second string field, and compares two
 * instances field by field, including the order of the rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class RoomLU
    {
        public string rl = "";
        public List<string> rooms = new List<string>();
        public string ug = "";
        /// <summary>
        /// done is not serialized.
        /// </summary>
        [XmlIgnore]
        public bool done;
        /// <summary>
        /// Two null room lists count as equal, but the lists must otherwise match in both length
        /// and order, so the same rooms in another order differ. A null r throws inside the try and
        /// gives false.
        /// </summary>
        public bool compare(RoomLU r)
        {
            try
            {
                if (this.rl != r.rl) return false;
                if (this.ug != r.ug) return false;
                if (rooms == null && r.rooms != null) return false;
                if (rooms != null && r.rooms == null) return false;
                if (rooms != null && r.rooms != null)
                {
                    if (rooms.Count != r.rooms.Count) return false;
                    for (int i = 0; i < rooms.Count; i++)
                    {
                        if (rooms[i] != r.rooms[i]) return false;
                    }
                }
                return true;
            }
            catch { };
            return false;
        }

    }
}
