/*
 * Accumulator with ten val counters, ten stat counters and a total, all starting at zero. The
 * class does no arithmetic itself, so total holds whatever value its user writes.
 */
namespace QuaviZo.sources
{
    public class TELREVEXStatsTotal
    {
        public int val1 = 0;
        public int val2 = 0;
        public int val3 = 0;
        public int val4 = 0;
        public int val5 = 0;
        public int val6 = 0;
        public int val7 = 0;
        public int val8 = 0;
        public int val9 = 0;
        public int val10 = 0;
        public int stat1 = 0;
        public int stat2 = 0;
        public int stat3 = 0;
        public int stat4 = 0;
        public int stat5 = 0;
        public int stat6 = 0;
        public int stat7 = 0;
        public int stat8 = 0;
        public int stat9 = 0;
        public int stat10 = 0;
        public int total = 0;
    }
}
