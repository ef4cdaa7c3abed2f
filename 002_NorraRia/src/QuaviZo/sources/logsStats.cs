/*
 * Plain log-statistics record: an id, a user id, a timestamp defaulting to the year 1900, four
 * integer counters and two free string parameters.
 */
using System;
using System.Web;


namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class logsStats
    {
        public int id = 0;
        public int idUser = 0;
        public DateTime dt = new DateTime(1900, 1, 1);
        public int compteur1 = 0;
        public int compteur2 = 0;
        public int compteur3 = 0;
        public int compteur4 = 0;
        public string Param1 = "";
        public string Param2 = "";
    }
}
