/*
 * Serializable record with the same fields as mapBoxItem plus the integers authorized,
 * refreshEvery, maxCallsPerDay and iparam1 to iparam4. Nothing in it checks or updates these
 * values.
 */
using System;

namespace QuaviZo.sources
{
    [System.Serializable, System.Reflection.Obfuscation(Exclude = true)]
    public class mapBoxMTItem
    {
        public string param1 = "";
        public string param2 = "";
        public string param3 = "";
        public string param4 = "";
        public int authorized;
        public int counter;
        public int type;
        public int refreshEvery;
        public int maxCallsPerDay;
        public int iparam1;
        public int iparam2;
        public int iparam3;
        public int iparam4;
        public DateTime asked;
        public DateTime last;
    }
}
