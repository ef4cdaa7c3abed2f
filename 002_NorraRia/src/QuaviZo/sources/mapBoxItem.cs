/*
 * Serializable record of four strings, two ints and two DateTime values; the strings start empty
 * and the dates at DateTime.MinValue.
 */
using System;

namespace QuaviZo.sources
{
    [System.Serializable, System.Reflection.Obfuscation(Exclude = true)]
    public class mapBoxItem
    {
        public string param1 = "";
        public string param2 = "";
        public string param3 = "";
        public string param4 = "";
        public int counter;
        public int type;
        public DateTime asked;
        public DateTime last;
    }
}
