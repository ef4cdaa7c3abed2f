/*
 * Six public fields with no behaviour; name and val start empty.
 */
namespace QuaviZo.sources
{
    public class cItem
    {
        public int type;
        public string name = "";
        public string val = "";
        public int id;
        public int order;
        public int level;
    }
}
