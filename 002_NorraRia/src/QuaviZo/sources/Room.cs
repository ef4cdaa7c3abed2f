/*
 * Holds one room's stored configuration and its in-memory runtime state, and converts it into a
 * TVTRoomInfo for output. Fields above the XmlIgnore block are saved by XmlSerializer; the ignored
 * ones live only in memory. Several settings (floor, floor plan media, IPX800, contact, floor
 * list) are separate fields in memory but are stored packed in Param1 as numbered key,value
 * entries. metArgument unpacks Param1 through getArgument, and faitArgument packs the fields back
 * through addArgument, so faitArgument has to run after those fields change and before the room is
 * saved. copie, update and compare copy, merge and diff the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class Room
    {
        /// <summary>
        /// Fields from here to the XmlIgnore block are public, so XmlSerializer writes and reads
        /// all of them; the empty-string defaults mean a freshly built Room holds "" rather than
        /// null in its string fields.
        /// </summary>
        public int id;
        public string calendarId = "";
        public string signageName = "";
        public string name = "";
        public string user = "";
        public string password = "";
        public string cryptedPassword = "";
        public int capacity;
        public bool visio;
        public bool projector;
        public bool IWhiteboard;
        public bool Screen;
        public bool Computer;
        public bool codeConfirmation;
        public string nearRooms = "";
        public bool parfs;
        public bool parfsNot;
        public string description = "";
        public int logoID;
        public string logo = "";
        public int flags;
        public bool mustDetect = false;
        public string nomCleode = "";
        public DateTime lastStat = new DateTime(1900, 1, 1);
        public string idResa = "";
        public int site = 0;
        public int type = 0;
        /// <summary>
        /// Bits 0 to 5 of Flags1 drive visio, projector, IWhiteboard, Screen, Computer and
        /// codeConfirmation; metArgument overwrites those six booleans from these bits.
        /// </summary>
        public int Flags1 = 0;
        public int Flags2 = 0;
        public int mid = 0;
        public int order = 0;
        /// <summary>
        /// Param1 holds the packed key,value list that metArgument reads and faitArgument writes;
        /// getArgument describes the format.
        /// </summary>
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public string Param6 = "";
        public string calendarName = "";
        public List<ressource> ressources = new List<ressource>();
        public DateTime lastModifiedEvent = new DateTime(1900, 1, 1);
        /// <summary>
        /// update sets modifs when a merged field changed, and copie clears it on the new object.
        /// </summary>
        public bool modifs;
        public Nullable<DateTime> lastMoveDt;
        public Nullable<DateTime> lastNoMoveDt;
        public Nullable<DateTime> lastVoltage;
        public bool occupied;
        public bool clign;
        public bool clign1;
        public int idCapteur;
        public int idCapteurLum;
        /// <summary>
        /// Builds a new Room with the stored settings, id 0 and modifs false; idBElt is the only
        /// runtime field carried over, and every field not assigned here (ressources, event lists,
        /// dates, Param1-derived fields) keeps the new object's default.
        /// </summary>
        public Room copie()
        {
            Room ret = new Room();
            try
            {
                ret.id = 0;
                ret.idBElt = idBElt;
                ret.calendarId = calendarId;
                ret.calendarName = calendarName;
                ret.signageName = signageName;
                ret.name = name;
                ret.user = user;
                ret.password = password;
                ret.cryptedPassword = cryptedPassword;
                ret.capacity = capacity;
                ret.visio = visio;
                ret.projector = projector;
                ret.IWhiteboard = IWhiteboard;
                ret.Screen = Screen;
                ret.Computer = Computer;
                ret.codeConfirmation = codeConfirmation;
                ret.nearRooms = nearRooms;
                ret.parfs = parfs;
                ret.parfsNot = parfsNot;
                ret.description = description;
                ret.logoID = logoID;
                ret.logo = logo;
                ret.flags = flags;
                ret.mustDetect = mustDetect;
                ret.nomCleode = nomCleode;
                ret.site = site;
                ret.type = type;
                ret.Flags1 = Flags1;
                ret.Flags2 = Flags2;
                ret.mid = mid;
                ret.order = order;
                ret.Param1 = Param1;
                ret.Param2 = Param2;
                ret.Param3 = Param3;
                ret.Param4 = Param4;
                ret.Param5 = Param5;
                ret.Param6 = Param6;
                ret.modifs = false;
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Merges only calendarId, signageName, capacity, Flags1, description, logoID and logo from
        /// source, setting modifs when any of them differs; it never clears modifs, so the caller
        /// decides when the change counts as handled.
        /// </summary>
        public void update(Room source)
        {
            if (this.calendarId != source.calendarId)
            {
                this.calendarId = source.calendarId;
                this.modifs = true;
            }
            if (this.signageName != source.signageName)
            {
                this.signageName = source.signageName;
                this.modifs = true;
            }
            if (this.capacity != source.capacity)
            {
                this.capacity = source.capacity;
                this.modifs = true;
            }
            if (this.Flags1 != source.Flags1)
            {
                this.Flags1 = source.Flags1;
                this.modifs = true;
            }
            if (this.description != source.description)
            {
                this.description = source.description;
                this.modifs = true;
            }
            if (this.logoID != source.logoID)
            {
                this.logoID = source.logoID;
                this.modifs = true;
            }
            if (this.logo != source.logo)
            {
                this.logo = source.logo;
                this.modifs = true;
            }
        }


        /// <summary>
        /// metArgument is called first so that floorPlanMediaName and IPX800 are current when read
        /// below; it also rewrites this room's floor fields and equipment booleans, so building the
        /// copy changes this object as well.
        /// </summary>
        public TVTRoomInfo copieRI(int mode)
        {
            metArgument();
            TVTRoomInfo ret = new TVTRoomInfo();
            //identifiants

            ret.calendarId = calendarId;
            ret.id = id;
            ret.idBElt = idBElt;

            ret.name = name;
            ret.signage_name = signageName;
            // An empty signage name falls back to the room name.
            if (ret.signage_name == "") ret.signage_name = ret.name;


            ret.capacity = capacity;
            ret.nearRooms = nearRooms;
            ret.IWhiteboard = IWhiteboard;
            ret.projector = projector;
            ret.Screen = Screen;
            ret.visio = visio;
            ret.Computer = Computer;
            ret.codeConfirmation = codeConfirmation;
            ret.parfs = parfs;
            ret.parfsNot = parfsNot;
            ret.description = description;
            ret.logoID = logoID;
            ret.logo = logo;
            ret.flags = flags;
            // A set Flags1 bit forces the matching flag true, while a clear bit keeps the copied
            // value. Example: Flags1 = 5 (binary 101) sets visio and IWhiteboard.
            bool res = getBitFromValue(Flags1, 0);
            if (res) ret.visio = true;
            res = getBitFromValue(Flags1, 1);
            if (res) ret.projector = true;
            res = getBitFromValue(Flags1, 2);
            if (res) ret.IWhiteboard = true;
            res = getBitFromValue(Flags1, 3);
            if (res) ret.Screen = true;
            res = getBitFromValue(Flags1, 4);
            if (res) ret.Computer = true;
            res = getBitFromValue(Flags1, 5);
            if (res) ret.codeConfirmation = true;

            ret.occupancy = occupancy;

            // Builds a media path with forward slashes and spaces written as %20. Example:
            // floorPlanMediaName "Plan 2.png" gives "TVTCloud:/Medias/videos/Plan%202.png".
            if (floorPlanMediaName != "")
            {
                ret.floorPlanMask = "TVTCloud:\\Medias\\videos\\" + floorPlanMediaName;
                ret.floorPlanMask = ret.floorPlanMask.Replace('\\', '/');
                ret.floorPlanMask = ret.floorPlanMask.Replace(" ", "%20");

            }

            // A "mail:" prefix is removed for the email, so "mail:abc" gives "abc"; any other
            // calendar name is used unchanged.
            if (calendarName.StartsWith("mail:")) ret.roomEmail = calendarName.Substring(5);
            else ret.roomEmail = calendarName;
            ret.IPX800 = this.IPX800;


            // The group list is set only when a policy exists and has at least one group; groups A
            // and B give "A,B".
            if (bp != null)
            { if (bp.groups != null && bp.groups.Count > 0)
                {
                    ret.bookinPolicyGroupList = String.Join(",", bp.groups.ToArray());
                }
            }

            return ret;
        }

        /// <summary>
        /// Tests bit numByte of val, where 0 is the lowest bit. Example: val 6, numByte 1 gives 6
        /// &amp; 2 = 2, so true.
        /// </summary>
        public bool getBitFromValue(int val, int numByte)
        {
            int x = 1 << numByte;
            if ((val & x) != 0) return true;
            return false;
        }

        /// <summary>
        /// Returns null when tvtr is null; otherwise it returns a new list holding each event's
        /// copie() result in the same order.
        /// </summary>
        public List<TVTRoomEvent> copyTvtr()
        {
            if (tvtr == null) return null;
            List<TVTRoomEvent> ret = new List<TVTRoomEvent>();
            if (tvtr.Count > 0)
            {
                for (int i = 0; i < tvtr.Count; i++)
                {
                    ret.Add(tvtr[i].copie());
                }
            }
            return ret;

        }

        /// <summary>
        /// Resets every Param1-derived field, then fills those whose key is present (1 floorID, 2
        /// floorOrder, 3 floorPlanMediaId, 4 floorPlanMediaName, 5 informations, 6
        /// googleWatchEventDate, 7 IPX800, 8 personInCharge, 9 defaultDescription, 10 floorIDs).
        /// Last, it sets the six equipment booleans from Flags1. Because of the reset, a key
        /// missing from Param1 leaves its field at 0, "" or 1900-01-01 instead of an older value.
        /// </summary>
        public void metArgument()
        {
            string arg;

            floorID = 0;
            floorIDs = "";
            floorIDrf = new List<RoomFloor>();
            floorOrder = 0;
            IPX800 = "";
            floorPlanMediaId = 0;
            floorPlanMediaName = "";
            informations = "";
            googleWatchEventDate = new DateTime(1900, 1, 1);
            personInCharge = "";
            defaultDescription = "";
            if (Param1 != null && Param1 != "")
            {
                arg = getArgument(Param1, 1);
                if (arg != "")
                {
                    // A value that is not a number is ignored, and the field stays 0.
                    try
                    {
                        floorID = int.Parse(arg);
                    }
                    catch { }
                }
                arg = getArgument(Param1, 2);
                if (arg != "")
                {
                    try
                    {
                        floorOrder = int.Parse(arg);
                    }
                    catch { }
                }
                arg = getArgument(Param1, 3);
                if (arg != "")
                {
                    try
                    {
                        floorPlanMediaId = int.Parse(arg);
                    }
                    catch { }
                }
                floorPlanMediaName = getArgument(Param1, 4);
                informations = getArgument(Param1, 5);
                arg = getArgument(Param1, 6);
                if (arg != "")
                {
                    System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                    // The date is read in yyyy-MM-dd form, the same form faitArgument writes.
                    googleWatchEventDate = DateTime.ParseExact(arg, "yyyy-MM-dd", provider);
                }
                IPX800 = getArgument(Param1, 7);
                personInCharge = getArgument(Param1, 8);
                defaultDescription = getArgument(Param1, 9);
                floorIDs = getArgument(Param1, 10);
                // floorIDs holds id-order pairs separated by ';'. Example: "3-1;7-2" gives floor 3
                // with order 1 and floor 7 with order 2. A piece without '-' is skipped, and a
                // part that is not a number ends the loop, but floors added before it are kept.
                if (floorIDs != "")
                {
                    try
                    {
                        List<string> floorIDl = floorIDs.Split(';').ToList();
                        if (floorIDl != null && floorIDl.Count > 0)
                        {
                            for (int i = 0; i < floorIDl.Count; i++)
                            {
                                List<string> floorIDl1 = floorIDl[i].Split('-').ToList();
                                if (floorIDl1 != null && floorIDl1.Count > 1)
                                {
                                    RoomFloor rf = new RoomFloor();
                                    rf.id = int.Parse(floorIDl1[0]);
                                    rf.order = int.Parse(floorIDl1[1]);
                                    floorIDrf.Add(rf);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Here a clear bit sets the flag false, unlike in copieRI, so after this call the six
            // booleans mirror Flags1 exactly.
            bool res = getBitFromValue(Flags1, 0);
            if (res) visio = true; else visio = false;
            res = getBitFromValue(Flags1, 1);
            if (res) projector = true; else projector = false;
            res = getBitFromValue(Flags1, 2);
            if (res) IWhiteboard = true; else IWhiteboard = false;
            res = getBitFromValue(Flags1, 3);
            if (res) Screen = true; else Screen = false;
            res = getBitFromValue(Flags1, 4);
            if (res) Computer = true; else Computer = false;
            res = getBitFromValue(Flags1, 5);
            if (res) codeConfirmation = true; else codeConfirmation = false;

        }
        /// <summary>
        /// Reads entry num from a string of num,value entries separated by '¤'. It scans left to
        /// right and returns "" as soon as a key is larger than num, so keys must be in ascending
        /// order, as faitArgument writes them. A value may contain ',' but not '¤'. Example:
        /// "1,12¤4,plan.png" with num 4 skips key 1, finds key 4 and, with no '¤' after it, returns
        /// "plan.png". A key that is not a number makes int.Parse throw, which is caught and gives
        /// "".
        /// </summary>
        public string getArgument(string source, int num)
        {
            int curp = -1;
            int curp1 = -1;
            int curp2 = -1;
            try
            {
                if (source == null || source == "") return "";
                do
                {
                    curp1 = source.IndexOf(',', curp + 1);
                    if (curp1 == -1) return "";
                    // currentarg is the key: the text between the previous '¤' (or the start of
                    // the string) and the next comma.
                    string currentarg = source.Substring(curp + 1, curp1 - curp - 1);
                    curp2 = int.Parse(currentarg);
                    if (curp2 > num) return "";
                    if (curp2 == num)
                    {
                        curp = source.IndexOf('¤', curp1 + 1);
                        if (curp == -1) return source.Substring(curp1 + 1);
                        return source.Substring(curp1 + 1, curp - curp1 - 1);
                    }
                    curp = source.IndexOf('¤', curp1 + 1);
                }
                while (curp != -1);
                return "";
            }
            catch { }
            return "";
        }


        /// <summary>
        /// Rebuilds Param1 from the in-memory fields in key order 1 to 10, which reverses
        /// metArgument. Zero, empty and 1900-01-01 values are left out, and metArgument reads them
        /// back as those same defaults. The previous Param1 is discarded. floorIDs is regenerated
        /// from floorIDrf, so floors {3,1} and {7,2} give "3-1;7-2".
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            if (floorID != 0) Param1 = addArgument(Param1, 1, floorID.ToString());
            if (floorOrder != 0) Param1 = addArgument(Param1, 2, floorOrder.ToString());
            if (floorPlanMediaId != 0) Param1 = addArgument(Param1, 3, floorPlanMediaId.ToString());
            if (floorPlanMediaName != "") Param1 = addArgument(Param1, 4, floorPlanMediaName);
            if (informations != "") Param1 = addArgument(Param1, 5, informations);
            if (googleWatchEventDate != (new DateTime(1900, 1, 1)))
            {
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                string sm = googleWatchEventDate.ToString("yyyy-MM-dd", provider);
                Param1 = addArgument(Param1, 6, sm);
            }
            if (IPX800 != "") Param1 = addArgument(Param1, 7, IPX800);
            if (personInCharge != "") Param1 = addArgument(Param1, 8, personInCharge);
            if (defaultDescription != "") Param1 = addArgument(Param1, 9, defaultDescription);
            floorIDs = "";
            if (floorIDrf != null && floorIDrf.Count > 0)
            {
                for (int i = 0; i < floorIDrf.Count; i++)
                {
                    if (floorIDs != "") floorIDs = floorIDs + ";";
                    floorIDs = floorIDs + floorIDrf[i].id.ToString() + "-" + floorIDrf[i].order.ToString();
                }
            }
            if(floorIDs != "") Param1 = addArgument(Param1, 10, floorIDs);
        }

        /// <summary>
        /// Appends num,arg, with '¤' in front unless source is empty; a null or empty arg returns
        /// source unchanged. Example: addArgument("1,12", 4, "plan.png") gives "1,12¤4,plan.png".
        /// </summary>
        public string addArgument(string source, int num, string arg)
        {
            if (source == null) source ="";
            if (arg == null || arg == "") return source;
            if (source == "") return source + num + "," + arg;
            else return source + "¤" + num + "," + arg;
        }

        /// <summary>
        /// Returns false at the first stored field that differs and writes that field's code to
        /// cause; cause is left untouched when true is returned. calendarId and signageName share
        /// R1. The equipment booleans, Param6, lastStat and the lists are not compared.
        /// </summary>
        public bool compare(Room r, ref string cause)
        {
            if (this.calendarId != r.calendarId) { cause = "R1"; return false; }
            if (this.signageName != r.signageName) { cause = "R1"; return false; }
            if (this.name != r.name) { cause = "R2"; return false; }
            if (this.user != r.user) { cause = "R3"; return false; }
            if (this.password != r.password) { cause = "R4"; return false; }
            if (this.cryptedPassword != r.cryptedPassword) { cause = "R5"; return false; }
            if (this.capacity != r.capacity) { cause = "R6"; return false; }
            if (this.nearRooms != r.nearRooms) { cause = "R13"; return false; }
            if (this.parfs != r.parfs) { cause = "R14"; return false; }
            if (this.parfsNot != r.parfsNot) { cause = "R15"; return false; }
            if (this.description != r.description) { cause = "R16"; return false; }
            if (this.logoID != r.logoID) { cause = "R17"; return false; }
            if (this.logo != r.logo) { cause = "R18"; return false; }
            if (this.flags != r.flags) { cause = "R19"; return false; }
            if (this.mustDetect != r.mustDetect) { cause = "R20"; return false; }
            if (this.nomCleode != r.nomCleode) { cause = "R21"; return false; }
            if (this.site != r.site) { cause = "R22"; return false; }
            if (this.type != r.type) { cause = "R23"; return false; }
            if (this.Flags1 != r.Flags1) { cause = "R24"; return false; }
            if (this.Flags2 != r.Flags2) { cause = "R25"; return false; }
            if (this.mid != r.mid) { cause = "R26"; return false; }
            if (this.order != r.order) { cause = "R27"; return false; }
            if (this.Param1 != r.Param1) { cause = "R28"; return false; }
            if (this.Param2 != r.Param2) { cause = "R29"; return false; }
            if (this.Param3 != r.Param3) { cause = "R30"; return false; }
            if (this.Param4 != r.Param4) { cause = "R31"; return false; }
            if (this.Param5 != r.Param5) { cause = "R32"; return false; }
            if (this.calendarName != r.calendarName) { cause = "R33"; return false; }

            return true;
        }

        /// <summary>
        /// XmlSerializer skips the fields below. They hold runtime state or values unpacked from
        /// Param1 by metArgument, and the Param1-derived ones are saved only after faitArgument
        /// packs them back.
        /// </summary>
        [XmlIgnore]
        public int idBElt;
        [XmlIgnore]
        public string nomBat = "";
        [XmlIgnore]
        public string nomBelt = "";
        [XmlIgnore]
        public int floorID;
        [XmlIgnore]
        public int floorOrder;
        [XmlIgnore]
        public string IPX800 = "";
        [XmlIgnore]
        public int floorPlanMediaId;
        [XmlIgnore]
        public string floorIDs = "";
        [XmlIgnore]
        public List<RoomFloor> floorIDrf = new List<RoomFloor>() ;
        [XmlIgnore]
        public string floorPlanMediaName = "";
        [XmlIgnore]
        public bool occupancy;
        [XmlIgnore]
        public DateTime googleWatchEventDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public bool batteryTooOldMessage;
        [XmlIgnore]
        public DateTime googleWatchSignalDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime googleWatchSignalDate1 = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public int googleWatchEvent;
        [XmlIgnore]
        public bool googleWatchSignal;
        [XmlIgnore]
        public int change;
        [XmlIgnore]
        public DateTime lastChange = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastChangeNotify = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastConnectionNotify = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public bool stateNotify = true;
        [XmlIgnore]
        public addEventClass addEv;
        [XmlIgnore]
        public addEventClass addEv1;
        [XmlIgnore]
        public DateTime lastEWSDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastSaved = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public DateTime lastError = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public bool notifications;
        [XmlIgnore]
        public roomStatsDemand d = new roomStatsDemand();
        [XmlIgnore]
        public roomStatsResult res;
        [XmlIgnore]
        public List<TVTRoomEvent> tvtr = new List<TVTRoomEvent>();
        [XmlIgnore]
        public List<TVTRoomEvent> tvtrCopie = new List<TVTRoomEvent>();
        [XmlIgnore]
        public List<TVTRoomEvent> old_tvtr;
        [XmlIgnore]
        public bool exchange2007Mode;
        [XmlIgnore]
        public int nbreJour = 2;
        [XmlIgnore]
        public int nbreJour2 = 0;
        [XmlIgnore]
        public bool trouve;
        [XmlIgnore]
        public string informations = "";
        [XmlIgnore]
        public string url = "";
        [XmlIgnore]
        public roomBookinPolicy bp;
        [XmlIgnore]
        public bool bookinPolicy;
        [XmlIgnore]
        public string personInCharge = "";
        [XmlIgnore]
        public string defaultDescription = "";
        [XmlIgnore]
        public DateTime lastModified = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public bool parfsMonCul;
        [XmlIgnore]
        public int nbreJour1;
    }
}
