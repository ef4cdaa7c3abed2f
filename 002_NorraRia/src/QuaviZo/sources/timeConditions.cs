using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Time rule of a database read from its tvtcond string: start and end minutes, start and end
    /// dates, days of the week (days[0] is Sunday, as bit 0 of jj), and the other switches.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class timeConditions
    {
        public int st = 0;
        public int et = 0;
        public DateTime sd = new DateTime(1900, 1, 1);
        public DateTime ed = new DateTime(1900, 1, 1);
        public int wg = 0;
        public int jj = 0;
        public bool[] days = new bool[7];
        public int dur = 0;
        public int setMD = 0;
        public int setED = 0;
        public int setIN = 0;
        public int stats = 0;
        public int hidden = 0;
        public string customDates = "";
    }
}
