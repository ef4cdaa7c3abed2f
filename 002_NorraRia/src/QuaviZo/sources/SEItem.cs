using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One media item of a schedule element (a row of ScheduleElementItems).
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class SEItem
    {
        public int CompteurSEI = 0;
        public int SEID = 0;
        public int MediaItemID = 0;
        public int typeSEI = 0;
        public int order = 0;
        public string _condSEI = "";
        public int _duration = 0;
        public string _paramSEI = "";
        public int _FlagsWA = 0;

        public SEItem copieSEItem()
        {
            return (SEItem)MemberwiseClone();
        }

        /// <summary>
        /// True when every stored column but the ids is the same.
        /// </summary>
        public bool compare(SEItem sei)
        {
            return MediaItemID == sei.MediaItemID && typeSEI == sei.typeSEI && order == sei.order
                && _condSEI == sei._condSEI && _duration == sei._duration
                && _paramSEI == sei._paramSEI && _FlagsWA == sei._FlagsWA;
        }
    }
}
