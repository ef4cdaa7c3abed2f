using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// A building (table Site) with its rooms, resources, sensors and IPX800 boxes. Param1 packs
    /// lastModified as argument 1; the deleted lists hold the ids removed since the last save.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Batiment
    {
        public int id;
        public int bookingElt;
        public string name = "";
        public string description = "";
        public int Flags1;
        public int Flags2;
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public DateTime capteurLastModified = new DateTime(1900, 1, 1);
        public int ubeeState;
        public DateTime ubeeStateLastModified = new DateTime(1900, 1, 1);
        public DateTime lastModifiedEvent = new DateTime(1900, 1, 1);
        public DateTime lastModified = new DateTime(1900, 1, 1);
        public bool modifs = false;
        public List<Room> Rooms = new List<Room>();
        public List<Floor> Floors = new List<Floor>();
        public List<ressource> ressources = new List<ressource>();
        public List<capteur> capteurs = new List<capteur>();
        public List<IPX800> IPX800s = new List<IPX800>();
        public List<int> deletedRooms = new List<int>();
        public List<int> deletedFloors = new List<int>();
        public List<int> deletedRessources = new List<int>();
        public List<int> deletedCapteurs = new List<int>();
        public List<int> deletedIPX800s = new List<int>();

        /// <summary>
        /// Unpacks Param1.
        /// </summary>
        public void metArgument()
        {
            lastModified = new DateTime(1900, 1, 1);
            string s = basicParametersClass.getArgument(Param1, 1);
            if (s != "")
                DateTime.TryParseExact(s, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastModified);
        }

        /// <summary>
        /// Packs Param1 again; the 1900 date counts as unset and is left out.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            if (lastModified != new DateTime(1900, 1, 1))
                Param1 = basicParametersClass.addArgument(Param1, 1, lastModified.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
    }
}
