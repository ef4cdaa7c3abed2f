/*
 * Plain record of a theme image with a numeric id, info text and a file name.
 */
namespace QuaviZo.sources
{
    public class TVTThemeImage
    {
        public int id = 0;
        public string infos="";
        public string filename = "";
    }
}
