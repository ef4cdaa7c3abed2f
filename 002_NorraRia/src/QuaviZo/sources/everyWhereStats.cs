/*
 * Plain record that describes a device and its software as strings plus a rooted flag; the string
 * fields start empty rather than null, and rooted starts false.
 */
namespace QuaviZo.sources
{
    public class everyWhereStats
    {
        public string version = "";
        public string TVLauncher = "";
        public string TVService = "";
        public string Brand = "";
        public string Display = "";
        public string Hardware = "";
        public string androidVersion = "";
        public string screenResolution = "";
        public string audio = "";
        public bool rooted;
        public string timezone = "";
        public string mac = "";
        public string lanInfo = "";

    }
}
