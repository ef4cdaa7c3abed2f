/*
 * Holds one reading tied to a device id and timestamp: the original text, ten integer values and
 * an answer string.
 */
using System;

namespace QuaviZo.sources
{
    public class TELREVEXStats
    {
        public int deviceID = 0;
        public DateTime dt;
        public string original = "";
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
        public String answer = "";
    }

}
