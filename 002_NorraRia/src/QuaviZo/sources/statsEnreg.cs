/*
 * statsEnreg is a named entry with a start date that tallies log timestamps per id. AddLog finds
 * or creates the statsEnregDiff for that id, stores the timestamp, and increments one day slot and
 * a grand total. Entries sort by name with culture-sensitive String.Compare.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace QuaviZo.sources
{
    public class statsEnregDiff
    {
        public int id = 0;
        public int totalDuTotal = 0;
        public int[] total = new int[32];
        public List<DateTime> listDt = new List<DateTime>();
        /// <summary>
        /// Sets all 32 day slots to zero; AddLog only ever writes slots 0 to 30.
        /// </summary>
        public statsEnregDiff()
        {
            for (int i = 0; i < 32; i++)
            {
                total[i] = 0;
            }
        }
    }

	public class statsEnreg: IComparable
	{
		public int id;
		public string name = "";
        public string ScheduleLevel = "";
        public string filename = "";
        public DateTime startDate;
        public int duration;
        
        public Dictionary<int, statsEnregDiff> sdiffs = new Dictionary<int, statsEnregDiff>();

        /// <summary>
        /// The slot is the whole number of days since startDate, truncated toward zero, so
        /// startDate plus 2.5 days counts in slot 2. Times before startDate or 31 or more days
        /// after it also land in slot 0, which mixes the first day with out-of-range logs. Any
        /// exception is swallowed and the log is dropped.
        /// </summary>
        public void AddLog(int id, DateTime dt)
        {
            try
            {
                TimeSpan ts = dt.Subtract(startDate);
                int nb = (int)ts.TotalDays;
                if (nb < 0 || nb >= 31)
                {
                    nb = 0;
                }
                if (sdiffs.ContainsKey(id) == true)
                {
                    sdiffs[id].listDt.Add(dt);
                    sdiffs[id].total[nb]++;
                    sdiffs[id].totalDuTotal++;
                }
                else
                {
                    statsEnregDiff sed = new statsEnregDiff();
                    sed.id = id;
                    sed.listDt.Add(dt);
                    sed.total[nb]++;
                    sed.totalDuTotal++;
                    sdiffs.Add(id, sed);
                }
            }
            catch
            {

            }
        }

        int IComparable.CompareTo(object obj)
        {
            statsEnreg ql = (statsEnreg)obj;
            int rslt = System.String.Compare(this.name, ql.name);
            return rslt;
        }
	}
}
