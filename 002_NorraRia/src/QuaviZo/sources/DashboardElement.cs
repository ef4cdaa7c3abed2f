/*
 * Holds a counter starting at zero and a name starting empty.
 */
using System.Web;


namespace QuaviZo.sources
{
    public class DashboardElement
    {
        public int compteur = 0;
        public string name = "";
    }
}
