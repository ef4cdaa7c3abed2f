/*
 * Plain serializable record that pairs idMediasI with idComputer, with a nullable date range,
 * maxCount and curCount, and four text parameters. Strings start empty and numbers start at zero.
 */
using System;

namespace QuaviZo.sources
{
    [Serializable]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVToolsResponseSubMediasIEVW
    {
        public int compteur = 0;
        public int idMediasI = 0;
        public int idComputer = 0;
        public string param1 = "";
        public DateTime? startD = null;
        public DateTime? endD = null;
        public int maxCount = 0;
        public int curCount = 0;
        public string param2 = "";
        public string param3 = "";
        public string param4 = "";

        public TVToolsResponseSubMediasIEVW()
        {
        }
    }
}
