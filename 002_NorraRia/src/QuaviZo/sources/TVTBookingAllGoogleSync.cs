/*
 * Plain data holder: a list of entries, each with an id, name, token, directory id, watch-event
 * number, done flag and file name, with no load or write methods of its own.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Reflection;


namespace QuaviZo.sources
{
    [XmlRoot("TVTBookingAllErrors")]
    [Obfuscation(Exclude = true)]
    public class TVTBookingAllGoogleSync
    {

      
        public List<TVTBookingAllGoogleSyncElt> Elts = new List<TVTBookingAllGoogleSyncElt>();

    }

    public class TVTBookingAllGoogleSyncElt
    {

            public int id = 0;
            public string name="";
            public string token = "";
            public string directoryId = "";
            public int googleWatchEvent = 0;
            public bool done = false;
            public string filename = "";



    }

   

}
