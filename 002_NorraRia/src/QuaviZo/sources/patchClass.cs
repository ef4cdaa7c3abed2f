/*
 * Holds the XML-persisted configuration of booking entries and a separate log of reported errors,
 * with helpers that move each between objects, strings and files through XmlSerializer.
 * TVTBookingParam is the root document: it carries global options and the list of TVTBookingElt
 * entries, and putParams derives each entry's rlu list from its TVTKeyRoomListG text. Each
 * TVTBookingElt keeps many runtime settings in XML-ignored fields that reach the file only inside
 * the Param1 string: faitArgument packs them before a save and metArgument unpacks them after a
 * load. regardeModifs reads the change flags of the Batiment tree and clearModifs resets them.
 * TVTBookingErrors.ajouteErreur writes each reported error as its own one-element XML file under
 * errorJobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using QuaviZo;
using QuaviZo.sources;
using System.ComponentModel;

namespace QuaviZo.sources
{
    /// <summary>
    /// One configuration entry. XmlSerializer writes its public properties, while every member
    /// marked XmlIgnore lives only in memory; members missing from a loaded file keep the defaults
    /// set by the initializers and the constructor.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTBookingElt
    {
        public int idBElt { get; set; } = 0;
       
        public string filename { get; set; } = "";       // for system/file mode only
        public int mode { get; set; } = 1; //0:file, 1:exchange 2007, 2:exchange2010,3:grr,4:requea,5:ms365, 6:exchange2013
        public string googleKey { get; set; } = "";      // calendar ID
        public int nbreJours { get; set; } = 2;             // nb jours synchro
        public int nbreJours1 { get; set; } = 0;            // nb jours avant synchro
        public string exchange2007URL { get; set; } = ""; // if using exchange 2007
        public string exchange2010URL { get; set; } = ""; // if using exchange 2010 or greater
        public string requeaURL { get; set; } = ""; 
        public string grrURL { get; set; } = "";         // if using grr
        /// <summary>
        /// Both the property and its backing field are ignored by XmlSerializer, so every
        /// deserialized entry starts active because of the field initializer.
        /// </summary>
        [XmlIgnoreAttribute]
        public bool IsActive{ get { return isActive; } set { isActive = value; } }

        [XmlIgnoreAttribute]
        public bool isActive = true;


        public string user { get; set; } = "";            // for google & exchange & GRR & Requea
        public string password { get; set; } = "";        // for exchange (or email address for grr)
        public string cryptedPassword { get; set; } = "";

        public int logoID { get; set; } = 0;
        public string logo { get; set; } = "";

        public int flags { get; set; } = 0;

        public int calendarNum { get; set; } = 0;
        public string TVTKeyID { get; set; } = "";
        /// <summary>
        /// Split by TVTBookingParam.putParams into rlu entries; its format is described there.
        /// </summary>
        public string TVTKeyRoomListG { get; set; } = "";
        public bool modeBatiment { get; set; } = false;
        public int company_ID { get; set; } = 0;
        public int mode1 { get; set; } = 0;

        public string Description { get; set; } = "";
        public string url { get; set; } = "";
        public string Param1 { get; set; } = "";
        public string Param2 { get; set; } = "";
        public string Param3 { get; set; } = "";
        public string Param4 { get; set; } = "";
        public string Param5 { get; set; } = "";
        public string Param6 { get; set; } = "";
        public int Flags1 { get; set; } = 0;
        public int Flags2 { get; set; } = 0;
        /// <summary>
        /// XmlSerializer writes no element for a null reference, so an entry saved without cache
        /// servers loads back with null here.
        /// </summary>
        public exchangeCacheServer exchangeCacheServers { get; set; } = null;

        /// <summary>
        /// From here to halfdayParams, and in dureeMaxEvenement, nbreJours2, lastStateExpiredToken,
        /// office365Token, btimezone and btimezoneId further down, values never appear as their own
        /// XML elements; metArgument fills them from numbered keys in Param1 and faitArgument
        /// writes them back. This one is key 7.
        /// </summary>
        [XmlIgnoreAttribute]
        public string securitySID = "";

        /// <summary>
        /// Param1 key 12.
        /// </summary>
        [XmlIgnoreAttribute]
        public string mailForReport = "";

        /// <summary>
        /// 1900-01-01 marks "not set": faitArgument omits key 19 while the field holds it, and
        /// metArgument resets to it before parsing.
        /// </summary>
        [XmlIgnoreAttribute]
        public DateTime lastMailForExpiredToken = new DateTime(1900, 1, 1);

        /// <summary>
        /// Param1 key 2.
        /// </summary>
        [XmlIgnoreAttribute]
        public string nomListeSalles = "";

        /// <summary>
        /// Param1 key 9; the three fields below are keys 4, 5 and 6.
        /// </summary>
        [XmlIgnoreAttribute]
        public string office365TenantId = "";

        [XmlIgnoreAttribute]
        public string sboTenant = "";
        [XmlIgnoreAttribute]
        public string sboAppId = "";
        [XmlIgnoreAttribute]
        public string sboRedirect = "";

        /// <summary>
        /// Keys 10 and 11, kept as raw strings without parsing.
        /// </summary>
        [XmlIgnoreAttribute]
        public string tokenIssuer = "";
        [XmlIgnoreAttribute]
        public string tokenOriginalDate = "";

        /// <summary>
        /// Keys 16 and 17; halfdayParams below is key 18.
        /// </summary>
        [XmlIgnoreAttribute]
        public string btimezoneStd = "";
        [XmlIgnoreAttribute]
        public string btimezoneIANA = "";

        [XmlIgnoreAttribute]
        public string halfdayParams = "";
        

        /// <summary>
        /// XmlSerializer calls this parameterless constructor before applying the file's elements.
        /// It repeats the initializer defaults and gives fresh empty Rooms, Batiments and
        /// deleteBatiments lists, so a new entry, and a result of copie, starts with an empty tree
        /// and no pending deletions.
        /// </summary>
        public TVTBookingElt()
        {
            idBElt = 0;
            filename = "";       // for system/file mode only
            mode = 1; //0:file, 1:exchange 2007, 2:exchange2010,3:grr,4:requea,5:ms365, 6:exchange2013
            googleKey = "";      // calendar ID
            nbreJours = 2;             // nb jours synchro
            nbreJours1 = 0;            // nb jours avant synchro
            exchange2007URL = ""; // if using exchange 2007 et 2010
            exchange2010URL = ""; // if using exchange 2010 or greater
            requeaURL = "";       // Requea
            grrURL = "";         // if using grr
            user = "";            // for google & exchange & grr
            password = "";        // for exchange (or email address for grr)
            cryptedPassword = "";

            logoID = 0;
            logo = "";

            flags = 0;
            calendarNum = 0;
            TVTKeyID = "";
            TVTKeyRoomListG = "";
            modeBatiment = false;
            company_ID = 0;
            mode1 = 0;

            Description = "";
            url = "";
            Param1 = "";
            Param2 = "";
            Param3 = "";
            Param4 = "";
            Param5 = "";
            Param6 = "";
            Flags1 = 0;
            Flags2 = 0;

            exchangeCacheServers = null;
            tokenIssuer="";
            tokenOriginalDate = "";


            Rooms = new List<Room>();
            Batiments = new List<Batiment>();
            deleteBatiments = new List<int>();
            modifs = false;
        }

        /// <summary>
        /// Unpacks Param1 into the XML-ignored fields. Every field is first reset to its default,
        /// so a key that is absent, empty or, for numbers, unparsable ends up at the default rather
        /// than keeping a value from an earlier call. Example: Param1 "1,90¤2,Hall¤8,3" gives
        /// dureeMaxEvenement 90, nomListeSalles "Hall" and nbreJours2 3, and all other fields stay
        /// at their defaults.
        /// </summary>
        public void metArgument()
        {
            dureeMaxEvenement = 0;
            office365Token = 0;
            nomListeSalles = "";
            mailForReport = "";
            sboTenant = "";
            sboAppId = "";
            sboRedirect = "";
            securitySID = "";
            nbreJours2 = 0;
            office365TenantId = "";
            tokenIssuer = "";
            tokenOriginalDate = "";
            btimezone = 0;
            btimezoneId = 0;
            btimezoneStd = "";
            btimezoneIANA = "";
            halfdayParams = "";

            lastMailForExpiredToken = new DateTime(1900, 1, 1);
            lastStateExpiredToken = 0;

            // In a custom format '/' is the culture's date separator, so using fr-FR here and in
            // faitArgument keeps the written and parsed text in agreement whatever the machine's
            // culture is.
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
            if (Param1 != null && Param1 != "")
            {
                string s = getArgument(Param1, 1);
                if (s != "")
                {
                    // Each number is parsed in its own try, so a malformed value leaves only that
                    // field at 0 and parsing goes on with the next key.
                    try
                    {
                        dureeMaxEvenement = int.Parse(s);
                    }
                    catch { }
                }

                // String keys are copied as they are, so an absent key gives "".
                nomListeSalles = getArgument(Param1, 2);

                s = getArgument(Param1, 3);
                if (s != "")
                {
                    try
                    {
                        office365Token = int.Parse(s);
                    }
                    catch { }
                }

                sboTenant = getArgument(Param1, 4);
                sboAppId = getArgument(Param1, 5);
                sboRedirect = getArgument(Param1, 6);
                securitySID = getArgument(Param1, 7);
                s = getArgument(Param1, 8);
                if (s != "")
                {
                    try { nbreJours2 = int.Parse(s); }
                    catch { }
                }
                office365TenantId = getArgument(Param1, 9);
                tokenIssuer = getArgument(Param1, 10);
                tokenOriginalDate = getArgument(Param1, 11);

                mailForReport = getArgument(Param1, 12);

                s = getArgument(Param1, 14);
                if (s != "")
                {
                    try
                    {
                        btimezoneId = int.Parse(s);
                    }
                    catch { }
                }

                s = getArgument(Param1, 15);
                if (s != "")
                {
                    try
                    {
                        btimezone = int.Parse(s);
                    }
                    catch { }
                }
                btimezoneStd = getArgument(Param1, 16);
                btimezoneIANA = getArgument(Param1, 17);

                halfdayParams = getArgument(Param1, 18);


                s = getArgument(Param1, 19);
                if (s != "")
                {
                    try
                    {
                        // The text must match the exact pattern faitArgument writes; anything else
                        // leaves the 1900-01-01 value set above.
                        lastMailForExpiredToken = DateTime.ParseExact(s, "yyyy/MM/dd HH:mm:ss", provider);
                    }
                    catch { }
                }

                s = getArgument(Param1, 20);
                if (s != "")
                {
                    try
                    {
                        lastStateExpiredToken = int.Parse(s);
                    }
                    catch { }
                }
            }


        }

        /// <summary>
        /// Returns the value stored under key num in a string of "key,value" pairs joined by '¤',
        /// or "" when the key is absent or parsing fails. It walks the pairs from left to right,
        /// parses each key and stops once a key exceeds num, so keys must be in ascending order, as
        /// faitArgument writes them. Example: for "1,30¤2,Salles¤3,5" and num 2 it reads key 1,
        /// moves past the '¤' at index 4, finds key 2 and returns the text up to the next '¤',
        /// "Salles".
        /// </summary>
        public string getArgument(string source, int num)
        {
            // Position of the last '¤' passed; -1 makes the first search start at index 0.
            int indexString = -1;
            int indexp;
            int argNum = -1;
            try
            {
                if (source == null || source == "")
                    return "";

                do
                {
                    indexp = source.IndexOf(',', indexString + 1);
                    // A trailing piece without a comma holds no pair and ends the search.
                    if (indexp == -1)
                        return "";
                    string s = source.Substring(indexString + 1, indexp - indexString - 1);
                    // A key that is not an integer makes int.Parse throw, and the catch turns the
                    // whole lookup into "".
                    argNum = int.Parse(s);
                    if (argNum > num)
                        return "";
                    if (argNum == num)
                    {
                        // A value runs to the next '¤' or to the end of the string, so it may
                        // contain commas but not '¤'.
                        indexString = source.IndexOf('¤', indexp + 1);
                        if (indexString == -1)
                            return source.Substring(indexp + 1);
                        return source.Substring(indexp + 1, indexString - indexp - 1);
                    }
                    indexString = source.IndexOf('¤', indexp + 1);
                } while (indexString != -1);

                return "";

            }
            catch { }
            return "";
        }

        /// <summary>
        /// Rebuilds Param1 from scratch out of the XML-ignored fields. It adds only non-default
        /// values, in ascending key order, which getArgument's early stop depends on. Example:
        /// dureeMaxEvenement 90 and nbreJours2 3 with everything else at its default gives
        /// "1,90¤8,3". Must run before the entry is serialized, or changes to these fields are not
        /// saved.
        /// </summary>
        public void faitArgument()
        {
            // Whatever Param1 held before is discarded, including any key this method does not
            // write.
            Param1 = "";
            if (dureeMaxEvenement != 0)
            {
                Param1 = addArgument(Param1, 1, dureeMaxEvenement.ToString());
            }
            if (nomListeSalles != "")
            {
                Param1 = addArgument(Param1, 2, nomListeSalles);
            }
            if (office365Token != 0)
            {
                Param1 = addArgument(Param1, 3, office365Token.ToString());
            }
            if (sboTenant != "")
            {
                Param1 = addArgument(Param1, 4, sboTenant);
            }
            if (sboAppId != "")
            {
                Param1 = addArgument(Param1, 5, sboAppId);
            }
            if (sboRedirect != "")
            {
                Param1 = addArgument(Param1, 6, sboRedirect);
            }
            if (securitySID != "")
            {
                Param1 = addArgument(Param1, 7, securitySID);
            }
            if (nbreJours2 != 0)
            {
                Param1 = addArgument(Param1, 8, nbreJours2.ToString());
            }
            if (office365TenantId != "")
            {
                Param1 = addArgument(Param1, 9, office365TenantId);
            }
            if (tokenIssuer != "")
            {
                Param1 = addArgument(Param1, 10, tokenIssuer);
            }
            if (tokenOriginalDate != "")
            {
                Param1 = addArgument(Param1, 11, tokenOriginalDate);
            }
            if (mailForReport != "")
            {
                Param1 = addArgument(Param1, 12, mailForReport);
            }
            if (btimezoneId != 0)
            {
                Param1 = addArgument(Param1, 14, btimezoneId.ToString());
            }

            if (btimezone != 0)
            {
                Param1 = addArgument(Param1, 15, btimezone.ToString());
            }
            if (btimezoneStd != "")
            {
                Param1 = addArgument(Param1, 16, btimezoneStd);
            }
            if (btimezoneIANA != "")
            {
                Param1 = addArgument(Param1, 17, btimezoneIANA);
            }
            if (halfdayParams != "")
            {
                Param1 = addArgument(Param1, 18, halfdayParams);
            }



            // The sentinel compare keeps an unset date out of Param1, so metArgument's reset
            // restores the same value on the next load.
            if (lastMailForExpiredToken != new DateTime(1900, 1, 1))
            {
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
                // Written with the same pattern and culture that metArgument uses with ParseExact.
                string s = lastMailForExpiredToken.ToString("yyyy/MM/dd HH:mm:ss", provider);
                Param1 = addArgument(Param1, 19, s);
            }
            if (lastStateExpiredToken != 0)
            {
                Param1 = addArgument(Param1, 20, lastStateExpiredToken.ToString());
            }
        }

        /// <summary>
        /// Appends one "num,arg" pair and puts '¤' in front only when source already holds
        /// something. A null or empty arg returns source unchanged, so an empty string field never
        /// produces a key. Example: addArgument("1,90", 8, "3") returns "1,90¤8,3".
        /// </summary>
        public string addArgument(string source, int num, string arg)
        {
            if (source == null)
                source = "";
            if (arg == null || arg == "")
                return source;
            if (source == "")
                return source + num.ToString() + "," + arg;
            return source + "¤" + num.ToString() + "," + arg;
        }

        /// <summary>
        /// Marks the tree as unchanged: resets modifs on this entry, on each Batiment, on its Rooms
        /// and their ressources, and on its capteurs and IPX800s. Each pending-deletion list is
        /// replaced by a new empty list rather than cleared, so a reference to the old list held
        /// elsewhere keeps its contents. Null or empty Batiments lists are skipped.
        /// </summary>
        public void clearModifs()
        {
            modifs = false;
            deleteBatiments = new List<int>();
            if (Batiments != null && Batiments.Count > 0)
            {
                for (int i = 0; i < Batiments.Count; i++)
                {
                    Batiment b = Batiments[i];
                    b.modifs= false;
                    b.deletedRooms = new List<int>();
                    b.deletedRessources = new List<int>();
                    b.deletedIPX800s = new List<int>();
                    b.deletedCapteurs = new List<int>();

                    if (b.Rooms != null && b.Rooms.Count > 0)
                    {
                        for (int j = 0; j < b.Rooms.Count; j++)
                        {
                            Room r = b.Rooms[j];
                            r.modifs = false;
                            if (r.ressources != null && r.ressources.Count > 0)
                            {
                                for (int k = 0; k < r.ressources.Count; k++)
                                {
                                    r.ressources[k].modifs = false;
                                }
                            }
                        }
                    }
                    if (b.capteurs != null && b.capteurs.Count > 0)
                    {
                        for (int k = 0; k < b.capteurs.Count; k++)
                        {
                            capteur c = b.capteurs[k];
                            c.modifs = false;
                        }

                    }
                    if (b.IPX800s != null && b.IPX800s.Count > 0)
                    {
                        for (int k = 0; k < b.IPX800s.Count; k++)
                        {
                            IPX800 c = b.IPX800s[k];
                            c.modifs = false;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first pending change it finds: an id in deleteBatiments, a modifs
        /// flag on a Batiment, on one of its Rooms, capteurs or IPX800s, or a non-empty deletion
        /// list on a Batiment; otherwise false. deleteBatiments and the four deletion lists of each
        /// Batiment are read without a null check, so they must be non-null; the constructor sets
        /// the first and clearModifs sets the others.
        /// </summary>
        public bool regardeModifs()
        {
            if (deleteBatiments.Count > 0)
                return true;
            if (Batiments != null && Batiments.Count > 0)
            {
                for (int i = 0; i < Batiments.Count; i++)
                {
                    Batiment b = Batiments[i];
                    if (b.modifs)
                        return true;
                    if (b.Rooms != null && b.Rooms.Count > 0)
                    {
                        for (int j = 0; j < b.Rooms.Count; j++)
                        {
                            Room r = b.Rooms[j];
                            if (r.modifs)
                                return true;
                        }
                    }
                    if (b.capteurs != null && b.capteurs.Count > 0)
                    {
                        for (int k = 0; k < b.capteurs.Count; k++)
                        {
                            capteur c = b.capteurs[k];
                            if (c.modifs)
                                return true;
                        }

                    }
                    if (b.IPX800s != null && b.IPX800s.Count > 0)
                    {
                        for (int k = 0; k < b.IPX800s.Count; k++)
                        {
                            IPX800 c = b.IPX800s[k];
                            if (c.modifs)
                                return true;
                        }

                    }
                    if (b.deletedRessources.Count > 0)
                        return true;
                    if (b.deletedRooms.Count > 0)
                        return true;
                    if (b.deletedCapteurs.Count > 0)
                        return true;
                    if (b.deletedIPX800s.Count > 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new entry through the constructor and copies the settings assigned below onto
        /// it. The copy therefore gets empty Rooms, Batiments and deleteBatiments, modifs false and
        /// default XML-ignored fields, until metArgument is run on its copied Param1.
        /// </summary>
        public TVTBookingElt copie()
        {
            TVTBookingElt b = new TVTBookingElt();
            try
            {
                b.filename = filename;
                b.mode = mode;
                b.googleKey = googleKey;
                b.nbreJours = nbreJours;
                b.nbreJours1 = nbreJours1;
                b.exchange2007URL = exchange2007URL;
                b.exchange2010URL = exchange2010URL;
                b.requeaURL = requeaURL;
                b.grrURL = grrURL;
                b.user = user;
                b.password = password;
                b.cryptedPassword = cryptedPassword;
                b.logo = logo;
                b.logoID = logoID;
                b.flags = flags;
                b.calendarNum = calendarNum;
                b.TVTKeyID = TVTKeyID;
                b.TVTKeyRoomListG = TVTKeyRoomListG;
                b.modeBatiment = modeBatiment;
                b.company_ID = company_ID;
                b.mode1 = mode1;
                b.Description = Description;
                b.url = url;
                b.Param1 = Param1;
                b.Param2 = Param2;
                b.Param3 = Param3;
                b.Param4 = Param4;
                b.Param5 = Param5;
                b.Param6 = Param6;
                b.Flags1 = Flags1;
                b.Flags2 = Flags2;
                b.modifs = false;


            }
            catch
            {

            }

            return b;
        }

        /// <summary>
        /// Compares the settings checked below and returns false at the first difference. Strings
        /// are compared with == (ordinal, and null equals only null). b must be non-null, since
        /// b.filename is read first.
        /// </summary>
        public bool compare(TVTBookingElt b)
        {
            if (filename != b.filename)
                return false;
            if (mode != b.mode)
                return false;
            if (googleKey != b.googleKey)
                return false;
            if (nbreJours != b.nbreJours)
                return false;
            if (nbreJours1 != b.nbreJours1)
                return false;
            if (exchange2007URL != b.exchange2007URL)
                return false;
            if (exchange2010URL != b.exchange2010URL)
                return false;
            if (requeaURL != b.requeaURL)
                return false;

            if (grrURL != b.grrURL)
                return false;
            if (user != b.user)
                return false;
            if (password != b.password)
                return false;
            if (cryptedPassword != b.cryptedPassword)
                return false;
            if (logoID != b.logoID)
                return false;
            if (logo != b.logo)
                return false;

            if (flags != b.flags)
                return false;
            if (calendarNum != b.calendarNum)
                return false;
            if (TVTKeyID != b.TVTKeyID)
                return false;
            if (TVTKeyRoomListG != b.TVTKeyRoomListG)
                return false;
            if (modeBatiment != b.modeBatiment)
                return false;
            if (mode1 != b.mode1)
                return false;
            if (Description != b.Description)
                return false;
            if (url != b.url)
                return false;
            if (Param1 != b.Param1)
                return false;
            if (Param2 != b.Param2)
                return false;
            if (Param3 != b.Param3)
                return false;
            if (Param4 != b.Param4)
                return false;
            if (Param5 != b.Param5)
                return false;
            if (Flags1 != b.Flags1)
                return false;
            if (Flags2 != b.Flags2)
                return false;
            return true;
        }


        // pour internal usage only

        [XmlIgnoreAttribute]
        public List<int> avertirID;
        [XmlIgnoreAttribute]
        public bool loaded = false;
        [XmlIgnoreAttribute]
        public TVTBooking b;
        
        /// <summary>
        /// Filled by TVTBookingParam.putParams from TVTKeyRoomListG.
        /// </summary>
        [XmlIgnoreAttribute]
        public List<RoomLU> rlu;

        /// <summary>
        /// Param1 key 1.
        /// </summary>
        [XmlIgnoreAttribute]
        public int dureeMaxEvenement = 0;

        /// <summary>
        /// Param1 key 8; lastStateExpiredToken below is key 20.
        /// </summary>
        [XmlIgnoreAttribute]
        public int nbreJours2 = 0;
        [XmlIgnoreAttribute]
        public int lastStateExpiredToken = 0;

        /// <summary>
        /// Param1 key 3; btimezone and btimezoneId below are keys 15 and 14.
        /// </summary>
        [XmlIgnoreAttribute]
        public int office365Token = 0;
        [XmlIgnoreAttribute]
        public int btimezone = 0;
        [XmlIgnoreAttribute]
        public int btimezoneId = 0;

        /// <summary>
        /// These four are serialized. Saving through TVTBookingParam writes the whole Batiment tree
        /// with each entry.
        /// </summary>
        public List<Room> Rooms { get; set; } = new List<Room>();
        public List<Batiment> Batiments { get; set; } = new List<Batiment>();
        /// <summary>
        /// regardeModifs treats any id here as a pending change, and clearModifs empties it.
        /// </summary>
        public List<int> deleteBatiments { get; set; } = new List<int>();
        public bool modifs { get; set; } = false;

     }

    /// <summary>
    /// One reported error. Its public fields are what XmlSerializer writes for each item of
    /// TVTBookingErrors.Elts. dt stays DateTime.MinValue until ajouteErreur stamps it with local
    /// time.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTBookingErrorElt : INotifyPropertyChanged
    {
        public int idRoom = 0;
        public int idBat = 0;
        public int idBElt = 0;
        public int type = 0;
        public DateTime dt;

        #region(INotifyPropertyChanged)
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. XmlSerializer does not write
        /// events, so handlers are lost across a save and a load.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public string error = "";
        public string name = "";
        public string BEltName = "";
        public string BatName = "";
    }

    /// <summary>
    /// Root of an error log file. XmlRoot fixes the root element name, and each entry of Elts
    /// becomes one child element.
    /// </summary>
    [XmlRoot("TVTBookingErrors")]
    [Obfuscation(Exclude = true)]
    public class TVTBookingErrors
    {
        /// <summary>
        /// new UTF8Encoding() replaces invalid byte sequences with U+FFFD instead of throwing.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {

            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serializes to memory first as indented UTF-8 XML, decodes the bytes to a string and only
        /// then creates the file. A serialization failure therefore leaves any existing file
        /// untouched. Every exception, including a missing folder, is printed to the console and
        /// not rethrown.
        /// </summary>
        public static void SerializeObject(object pObject, String filename)
        {
            try
            {
                Byte[] charArray = null;
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                charArray = memoryStream.ToArray();
                XmlizedString = UTF8ByteArrayToString(charArray);
                StreamWriter sw = System.IO.File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                // Close the handle to the file if it is still open.
                sw.Dispose();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error:" + e.Message.ToString());
            }
        }


        /// <summary>
        /// Reads the whole file and deserializes it into a new object; this instance only supplies
        /// the type. If reading the file fails, the result is null. If the content fails to
        /// deserialize, the result is the empty instance created just before.
        /// </summary>
        public TVTBookingErrors load(string fname)
        {
            TVTBookingErrors tp = null;
            try
            {
                StreamReader sr = new System.IO.StreamReader(fname);
                string st = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                tp = new TVTBookingErrors();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(st));
                tp = (TVTBookingErrors)xs.Deserialize(memoryStream);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
            return tp;
        }


        /// <summary>
        /// Same as load but from a string. A null string or XML that fails to deserialize returns
        /// the empty instance created first, not null.
        /// </summary>
        public TVTBookingErrors loadFromString(string s)
        {
            TVTBookingErrors tp = null;
            try
            {
                tp = new TVTBookingErrors();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                tp = (TVTBookingErrors)xs.Deserialize(memoryStream);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
            return tp;
        }



        /// <summary>
        /// Overwrites fname with this log. SerializeObject already catches its own errors, so this
        /// catch only sees exceptions thrown before it runs.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
        }


        /// <summary>
        ///  helper function tp generate an xml file with errors found
        /// </summary>
        /// <param name="idBElt1"></param>
        /// <param name="idBat1"></param>
        /// <param name="idRoom1"></param>
        /// <param name="name"></param>
        /// <param name="message"></param>
        /// <param name="typeError"></param>
        /// <param name="BEltName"></param>
        /// <param name="BatName"></param>
        public static void ajouteErreur(int idBElt1, int idBat1, int idRoom1, string name, string message, int typeError, string BEltName, string BatName)
        {
            // Any exception in this method, including one from a null message, is swallowed, and
            // no file is written.
            try
            {

                // Only an unclassified error (type 0) is changed: a message that contains either
                // phrase becomes type 1, while other types pass through unchanged.
                if (typeError == 0)
                {
                    if (message.Contains("temporarily unavailable"))
                        typeError = 1;
                    if (message.Contains("Mailbox move in progress"))
                        typeError = 1;
                }

                // Each call writes a fresh log holding one element to its own file instead of
                // appending to an existing one.
                TVTBookingErrors b = new TVTBookingErrors();
                TVTBookingErrorElt b1 = new TVTBookingErrorElt();
                b1.idBElt = idBElt1;
                b1.idBat = idBat1;
                b1.idRoom = idRoom1;
                b1.error = message;
                b1.type = typeError;
                b1.name = name;
                b1.BEltName = BEltName;
                b1.BatName = BatName;
                b1.dt = DateTime.Now;

                b.Elts.Add(b1);
                DateTime dt1 = DateTime.Now;
                // The path is relative to the current directory, and the errorJobs folder must
                // already exist, otherwise SerializeObject prints the error and nothing is
                // written. The name uses only the time of day, so a file from an earlier day at
                // the same second also counts as taken. Example: at 14:05:09, with
                // errors_14_05_09.xml and errors_14_05_09_1.xml present, the loop stops at
                // errors_14_05_09_2.xml.
                string s = "errorJobs\\errors_" + dt1.ToString("HH_mm_ss") + ".xml";
                if (System.IO.File.Exists(s))
                {
                    int j = 1;
                    while (System.IO.File.Exists(s))
                    {
                        s = "errorJobs\\errors_" + dt1.ToString("HH_mm_ss") + "_" + j.ToString() + ".xml";
                        j++;
                    }
                }
                b.write(s);
            }
            catch { }
        }


        /// <summary>
        /// Serialized as an Elts element that wraps one TVTBookingErrorElt element for each item.
        /// </summary>
        public List<TVTBookingErrorElt> Elts = new List<TVTBookingErrorElt>();
    }


    /// <summary>
    /// Root settings document: global options plus the list of entries. Its public fields are
    /// serialized under the default root element TVTBookingParam, and load depends on that element
    /// name when it edits the root tag.
    /// </summary>
    public class TVTBookingParam
    {
        public string mediasDir = "";
        public string mediasDirURL = "";
        public bool modeDebug = false;
        public bool modeSpecialPost = false;
        public bool canTask = false;
        public int maxEvents = 100;
        public DateTime lastLoaded;

        public List<TVTBookingElt> TVTBookingElts = new List<TVTBookingElt>();
        public List<int> deletedBookingElts = new List<int>();

        /// <summary>
        /// The string and byte helpers below match those of TVTBookingErrors; invalid UTF-8 bytes
        /// decode to U+FFFD instead of throwing.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {

            UTF8Encoding encoding = new UTF8Encoding();
            String constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Serializes to memory before the file is created, so a failure leaves an existing file
        /// untouched; errors are printed and not rethrown.
        /// </summary>
        public static void SerializeObject(object pObject, String filename)
        {
            try
            {
                Byte[] charArray = null;
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                charArray = memoryStream.ToArray();
                XmlizedString = UTF8ByteArrayToString(charArray);
                StreamWriter sw = System.IO.File.CreateText(filename);
                sw.Write(XmlizedString);
                sw.Close();
                // Close the handle to the file if it is still open.
                sw.Dispose();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Produces the same indented UTF-8 XML that write puts in a file, but returns it as a
        /// string, or "" on any failure. loadFromString reads it back.
        /// </summary>
        public string saveToString()
        {
            try
            {
                Byte[] charArray = null;
                String XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                charArray = memoryStream.ToArray();

                XmlizedString = UTF8ByteArrayToString(charArray);

                return XmlizedString;

            }
            catch
            {

            }
            return "";
        }

        /// <summary>
        /// Returns null for a null or empty string and for XML that fails to deserialize; the error
        /// is printed. Unlike load, it does not add namespace declarations, and the instance it is
        /// called on is not changed.
        /// </summary>
        public TVTBookingParam loadFromString(string s)
        {
            if (s == null || s == "")
                return null;
            TVTBookingParam tp = null;
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(TVTBookingParam));
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
             
                tp = (TVTBookingParam)xs.Deserialize(memoryStream);
             
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
            return tp;
        }

        /// <summary>
        /// Reads and deserializes a settings file into a new object. Any failure, including a
        /// missing file, returns null.
        /// </summary>
        public TVTBookingParam load(string fname)
        {
            TVTBookingParam tp = null;
            try
            {
                StreamReader sr = new System.IO.StreamReader(fname);
                string st = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                // When the file has no xsi declaration, the bare root tag is rewritten to carry
                // the xsi and xsd declarations that XmlSerializer writes on save. Replace matches
                // only the exact text <TVTBookingParam>, so a root tag that already has other
                // attributes is left as it is.
                int j = st.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (j == -1)
                    st = st.Replace("<TVTBookingParam>", "<TVTBookingParam xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");

                tp = new TVTBookingParam();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(st));
                tp = (TVTBookingParam)xs.Deserialize(memoryStream);
            }
            catch (System.Exception e)
            {
                tp = null;
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
            return tp;
        }

        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Fills each entry's rlu list from its TVTKeyRoomListG text, a ';'-separated list whose
        /// items are split on ','. For each item a RoomLU gets rl from the first part and ug from
        /// the second, or "" when there is none, unless rlu already holds that rl. The first
        /// occurrence wins, and a repeated call adds nothing for items already present. Example:
        /// "A,x;B;A,z" adds (A,x) and (B,"") and skips the second A.
        /// </summary>
        public void putParams()
        {
            if (TVTBookingElts != null && TVTBookingElts.Count > 0)
            {
                // calculer roomList & userGDA
                for (int i = 0; i < TVTBookingElts.Count; i++)
                {
                    TVTBookingElt ele = TVTBookingElts[i];
                    // Entries whose TVTKeyRoomListG is "" are skipped. The value must not be null,
                    // because Split would then throw out of putParams.
                    if (ele != null && ele.TVTKeyRoomListG != "")
                    {
                        List<string> ls = ele.TVTKeyRoomListG.Split(';').ToList();
                        if (ls != null && ls.Count > 0)
                        {

                            for (int j = 0; j < ls.Count; j++)
                            {
                                List<string> ls1 = ls[j].Split(',').ToList();
                                if (ls1 != null && ls1.Count > 0)
                                {
                                    // on regarde si deja aujoute ou pas 
                                    bool ok1 = true;
                                    // The list is created on first use and otherwise kept, so
                                    // items later removed from TVTKeyRoomListG stay in rlu.
                                    if (ele.rlu == null)
                                        ele.rlu = new List<RoomLU>();
                                    else
                                    {
                                        for (int k = 0; k < ele.rlu.Count; k++)
                                        {
                                            // rl is matched with ordinal, case-sensitive string
                                            // equality, so "A" and "a" give two entries.
                                            if (ele.rlu[k].rl == ls1[0])
                                                ok1 = false;
                                        }
                                    }

                                    if (ok1)
                                    {
                                        RoomLU rr = new RoomLU();
                                        rr.rl = ls1[0];
                                        rr.ug = ls1.Count > 1 ? ls1[1] : "";
                                        ele.rlu.Add(rr);
                                    }
                                }


                            }
                        }

                    }
                }
            }
        }
    }



}
