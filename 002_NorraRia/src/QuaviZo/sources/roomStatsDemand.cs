/*
 * Describes a room statistics request: a room id, a date range and a roomStatsParam holding a week
 * flag and an hdeb to hfin window that defaults to 540 and 1080. It also has an error text and a
 * RoomStat list, which starts null.
 */
using System;
using System.Collections.Generic;

namespace QuaviZo.sources
{

    public class roomStatsDemand
    {
        public int idRoom = 0;
        public roomStatsParam rsp = new roomStatsParam();
        public DateTime dtStart = new DateTime(2017, 1, 1);
        public DateTime dtEnd = new DateTime(2018, 1, 1);
        public String error = "";
        public List<RoomStat> rsl;
    }

    public class roomStatsParam
    {
        public bool week = false;
        public int hdeb = 540;
        public int hfin = 1080;
        /// <summary>
        /// Returns an independent copy of all three settings.
        /// </summary>
        public roomStatsParam copie()
        {
            roomStatsParam rsp = new roomStatsParam();
            rsp.hdeb = hdeb;
            rsp.hfin = hfin;
            rsp.week = week;
            return rsp;
        }
    }
}
