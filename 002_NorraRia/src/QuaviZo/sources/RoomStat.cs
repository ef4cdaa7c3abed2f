/*
 * Plain record of one room entry: an id, start and end dates defaulting to the year 1900, integer
 * hdeb, hfin, jour and jourM values, title, author, room and event ids, and further related ids.
 */
using System;
using System.Web;


namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class RoomStat
    {
        public int id = 0;
        public DateTime startDate = new DateTime(1900, 1, 1);
        public DateTime endDate = new DateTime(1900, 1, 1);
        public int hdeb = 0;
        public int hfin = 0;
        public int jour = 0;
        public int jourM = 0;
        public string title = "";
        public string author = "";
        public int roomID = 0;
        public string eventId = "";
        public int authorId = 0;
        public int batId = 0;
        public int solId = 0;
    }
}
