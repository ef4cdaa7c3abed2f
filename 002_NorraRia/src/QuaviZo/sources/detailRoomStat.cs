/*
 * Plain record of an id, a DateTime dt, an integer tranche and an integer Value, all
 * auto-properties set after an empty constructor.
 */
using System;

namespace QuaviZo.sources
{
    public class detailRoomStat
    {
        public int id
        {
            get;
            set;
        }
        public DateTime dt
        {
            get;
            set;
        }
        public int tranche
        {
            get;
            set;
        }
        public int Value
        {
            get;
            set;
        }

        public detailRoomStat()
        {
        }





    }
}
