/*
 * Plain serializable record with the same fields and defaults as TVToolsResponseMediasIEVW: title,
 * file name, idTVT, four text parameters, nullable start and end dates, and maxCount.
 */
using System;

namespace QuaviZo.sources
{
    [Serializable]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVToolsResponseMediasInfoLANVORIX
    {
        public int compteur = 0;
        public string Title = "";
        public string filename = "";
        public int idTVT = 0;
        public string param1 = "";
        public string param2 = "";
        public string param3 = "";
        public string param4 = "";
        public DateTime? startD = null;
        public DateTime? endD = null;
        public int maxCount = 0;

        public TVToolsResponseMediasInfoLANVORIX()
        {
        }
    }
}
