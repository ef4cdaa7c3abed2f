/*
 * Plain record of five integer ids and a start and end date, both of which hold a fixed year-1900
 * value until set.
 */
using System;

namespace QuaviZo.sources
{
    public class TVTRoomTVToolsEventRecurBDD
    {
        public int compteur; // id
        public int solId;   //id
        public int batId;   //id
        public int roomId;   //id
        public int eventId;  //id
        public DateTime StartDate = new DateTime(1900, 1, 1);
        public DateTime EndDate = new DateTime(1900, 1, 1);
    }
}
