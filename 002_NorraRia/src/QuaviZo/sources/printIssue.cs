using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One printed line of a survey export: the date, the number of events and the ten totals.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class printIssue
    {
        public DateTime dt;
        public int nbreEvent = 0;
        public int total1 = 0;
        public int total2 = 0;
        public int total3 = 0;
        public int total4 = 0;
        public int total5 = 0;
        public int total6 = 0;
        public int total7 = 0;
        public int total8 = 0;
        public int total9 = 0;
        public int total10 = 0;
    }
}
