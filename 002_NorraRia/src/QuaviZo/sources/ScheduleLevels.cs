/*
 * Holds one schedule level's settings and converts most of them to and from two packed parameter
 * strings, paramSL and paramSL1. XmlSerializer writes only the members without XmlIgnore: the
 * identity fields, the two parameter strings, FlagsWA and the two player PC lists. The many
 * ignored fields therefore survive only inside those strings. faitArgument packs the fields into
 * numbered slots, and putArgument resets every such field to its default and then reads the slots
 * back, so faitArgument has to run before the object is serialized and putArgument after it is
 * read back. Four properties raise PropertyChanged for data binding, and instances sort by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Web;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// getArgument and addArgument come from basicParametersClass and are used for every slot. The
    /// slot number that faitArgument writes a field under must equal the one putArgument reads it
    /// from, or the value comes back in the wrong field or is lost.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ScheduleLevels : basicParametersClass, INotifyPropertyChanged, IComparable
    {
        /// <summary>
        /// compteur through FlagsWA have no XmlIgnore, so XmlSerializer stores them directly, apart
        /// from paramSL and paramSL1.
        /// </summary>
        public int compteur;
        public int level;
        public string name;
        public string description;
        public int company_ID;
        /// <summary>
        /// Carries slots 1 to 50 holding display, publishing, screen, media and Kasa settings;
        /// faitArgument rebuilds it and putArgument parses it.
        /// </summary>
        public string paramSL;
        /// <summary>
        /// Carries slots 1 to 27 holding contact details, licence count, job ids, the third rights
        /// list and database levels.
        /// </summary>
        public string paramSL1;
        public int type;
        public int masterLevel;
        /// <summary>
        /// Never set by hand in the shown code: updateFlagsWA recomputes it from publishMode
        /// whenever either conversion method runs it.
        /// </summary>
        public int FlagsWA;
        [XmlIgnoreAttribute]
        public int tempId;
        [XmlIgnoreAttribute]
        public int tempLevelId;
        [XmlIgnoreAttribute]
        public int state;
        [XmlIgnoreAttribute]
        public int masterMode;
        [XmlIgnoreAttribute]
        public int resFlags;
        [XmlIgnoreAttribute]
        public int scrx;
        [XmlIgnoreAttribute]
        public int scry;
        [XmlIgnoreAttribute]
        public int resDx;
        [XmlIgnoreAttribute]
        public int resDy;
        [XmlIgnoreAttribute]
        public int resTx;
        [XmlIgnoreAttribute]
        public int resTy;
        [XmlIgnoreAttribute]
        public int flags;
        [XmlIgnoreAttribute]
        public int heritage;
        [XmlIgnoreAttribute]
        public int numLevel;
        [XmlIgnoreAttribute]
        public int viewMode;
        [XmlIgnoreAttribute]
        public int publishMode;
        [XmlIgnoreAttribute]
        public int timeSlot;
        [XmlIgnoreAttribute]
        public int publishEvery;
        [XmlIgnoreAttribute]
        public int ChangeOnlyAfterEndOfCycle;
        [XmlIgnoreAttribute]
        public int upperLevelWarn;
        [XmlIgnoreAttribute]
        public bool IsExpanded;
        [XmlIgnoreAttribute]
        public bool IsSelected;
        [XmlIgnoreAttribute]
        public int groupeDemarrage;
        [XmlIgnoreAttribute]
        public int groupeFin;
        [XmlIgnoreAttribute]
        public bool iptv;
        [XmlIgnoreAttribute]
        public string iptvDir;
        [XmlIgnoreAttribute]
        public int State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
                OnPropertyChanged("State");
            }
        }

        /// <summary>
        /// Public backing list of slRightL, kept in paramSL slot 7. putArgument replaces it through
        /// this field, so that replacement raises no PropertyChanged.
        /// </summary>
        [XmlIgnoreAttribute]
        public List<SElementRights> _slRightL;
        [XmlIgnoreAttribute]
        public int licence;
        [XmlIgnoreAttribute]
        public string statsConfig;
        [XmlIgnoreAttribute]
        public int jobStats;
        /// <summary>
        /// Third rights list, kept in paramSL1 slot 21. It has no notifying property, so changes to
        /// it are never announced.
        /// </summary>
        [XmlIgnoreAttribute]
        public List<SElementRights> slRightL1;

        [XmlIgnoreAttribute]
        public List<SElementRights> slRightL
        {
            get
            {
                return _slRightL;
            }
            set
            {
                _slRightL = value;
                OnPropertyChanged("slRightL");
            }
        }

        [XmlIgnoreAttribute]
        public int tvtcond;
        [XmlIgnoreAttribute]
        public int tvtcond2;
        [XmlIgnoreAttribute]
        public int advancedMode;
        [XmlIgnoreAttribute]
        public List<SElementRights> _slMail;

        [XmlIgnoreAttribute]
        public List<SElementRights> slMail
        {
            get
            {
                return _slMail;
            }
            set
            {
                _slMail = value;
                OnPropertyChanged("slMail");
            }
        }

        [XmlIgnoreAttribute]
        public string _TVSlideDir;

        [XmlIgnoreAttribute]
        public string TVSlideDir
        {
            get
            {
                return _TVSlideDir;
            }
            set
            {
                _TVSlideDir = value;
                OnPropertyChanged("TVSlideDir");
            }
        }

        [XmlIgnoreAttribute]
        public int jobID;

        [XmlIgnoreAttribute]
        public int jjID;
        [XmlIgnoreAttribute]
        public string fullName = "";
        [XmlIgnoreAttribute]
        public string Societe = "";
        [XmlIgnoreAttribute]
        public string Integrateur = "";
        [XmlIgnoreAttribute]
        public string clientName = "";
        [XmlIgnoreAttribute]
        public string clientPrenom = "";
        [XmlIgnoreAttribute]
        public string clientMail = "";
        [XmlIgnoreAttribute]
        public string clientTel = "";
        [XmlIgnoreAttribute]
        public string adminName = "";
        [XmlIgnoreAttribute]
        public string adminPrenom = "";
        [XmlIgnoreAttribute]
        public string adminMail = "";
        [XmlIgnoreAttribute]
        public string adminTel = "";
        [XmlIgnoreAttribute]
        public string adresse = "";
        [XmlIgnoreAttribute]
        public string ville = "";
        [XmlIgnoreAttribute]
        public string codePostal = "";
        [XmlIgnoreAttribute]
        public string pays = "";
        [XmlIgnoreAttribute]
        public string commentaires = "";
        [XmlIgnoreAttribute]
        public string clientPortable = "";
        [XmlIgnoreAttribute]
        public string adminPortable = "";
        [XmlIgnoreAttribute]
        public int DistributeurId;
        [XmlIgnoreAttribute]
        public int InstallateurId;
        [XmlIgnoreAttribute]
        public int nbreLicences;
        [XmlIgnoreAttribute]
        public string listeMedia = "";
        [XmlIgnoreAttribute]
        public string XMLScreenOn;
        [XmlIgnoreAttribute]
        public string XMLScreenOff;
        [XmlIgnoreAttribute]
        public string XMLScreenState;
        [XmlIgnoreAttribute]
        public string SamsungScreenCommand;
        [XmlIgnoreAttribute]
        public int dureeMedia;
        [XmlIgnoreAttribute]
        public int heure1;
        [XmlIgnoreAttribute]
        public int heure2;
        [XmlIgnoreAttribute]
        public int heure3;
        [XmlIgnoreAttribute]
        public int heure4;
        [XmlIgnoreAttribute]
        public int heure5;
        [XmlIgnoreAttribute]
        public int heure6;
        [XmlIgnoreAttribute]
        public int publishJobID;
        /// <summary>
        /// Parallel to playerPCParamsVal: the value for the key at index i is at the same index i
        /// in the other list. Both lists are serialized directly.
        /// </summary>
        public List<string> playerPCParamsCom=new List<string>();
        public List<string> playerPCParamsVal=new List<string>();
        [XmlIgnoreAttribute]
        public int jobID1;
        [XmlIgnoreAttribute]
        public string vueEveryWhere = "";
        [XmlIgnoreAttribute]
        public int modeExport;
        [XmlIgnoreAttribute]
        public int databaseLevelForEverwhereSite;
        [XmlIgnoreAttribute]
        public int databaseLevelForEmergency;
        [XmlIgnoreAttribute]
        public int Kasa;
        [XmlIgnoreAttribute]
        public string KasaMail = "";
        [XmlIgnoreAttribute]
        public string KasaPassword = "";
        [XmlIgnoreAttribute]
        public string KasaToken = "";
        [XmlIgnoreAttribute]
        public string timeZone = "";
       

        /// <summary>
        /// Sets the same defaults that putArgument restores and that faitArgument treats as "leave
        /// out". Fields not listed here rely on the field initializers or the zero default for
        /// their type.
        /// </summary>
        public ScheduleLevels()
        {
            masterMode = 2;
            compteur = 0;
            heritage = 0;
            numLevel = 0;
            viewMode = 0;
            state = 0;
            publishMode = 256;
            publishEvery = 0;
            flags = 0;
            ChangeOnlyAfterEndOfCycle = 0;
            upperLevelWarn = 0;
            timeSlot = 0;
            tvtcond = 0;
            tvtcond2 = 0;
            advancedMode = 0;
            type = 0;
            groupeDemarrage = 0;
            groupeFin = 0;
            // The three rights lists start empty, never null, so the Count checks in faitArgument
            // work on a fresh instance.
            _slRightL = new List<SElementRights>();
            _slMail = new List<SElementRights>();
            statsConfig = "";
            jobStats = 0;
            slRightL1 = new List<SElementRights>();
            _TVSlideDir = "";
            XMLScreenOn = "";
            XMLScreenOff = "";
            XMLScreenState = "";
            SamsungScreenCommand = "";
            iptv = false;
            iptvDir = "";
            nbreLicences = 0;
            Kasa=0;
            KasaMail ="";
            KasaPassword = "";
            KasaToken = "";
            timeZone = "";

        }

        /// <summary>
        /// Sets FlagsWA to 1 when bit 16384 of publishMode is set and to 0 otherwise. Example: the
        /// default 256 gives 0, and 16640 (256 + 16384) gives 1.
        /// </summary>
        public void updateFlagsWA()
        {
            // Cleared first so that a bit cleared since the last call brings FlagsWA back to 0.
            FlagsWA = 0;

            if ((publishMode & 16384) != 0)
                FlagsWA++;



        }

        /// <summary>
        /// Rebuilds the in-memory fields from paramSL and paramSL1. Every field the strings can
        /// carry is first reset to its default, and then each non-empty slot overwrites its field.
        /// A slot that is absent or empty therefore yields the default and never a value left from
        /// an earlier call.
        /// </summary>
        public void putArgument()
        {
            string temp = "";
            // The reset covers the fields of both strings, so it also runs when only one of the
            // two strings is present.
            heritage = 0;
            numLevel = 0;
            viewMode = 0;
            flags = 0;
            publishMode = 256;
            publishEvery = 0;
            ChangeOnlyAfterEndOfCycle = 0;
            upperLevelWarn = 0;
            timeSlot = 0;
            tvtcond = 0;
            tvtcond2 = 0;
            advancedMode = 0;
            IsExpanded = false;
            IsSelected = false;
            masterMode = 2;
            groupeDemarrage = 0;
            groupeFin = 0;
            // New list objects replace the old ones instead of clearing them, so code still
            // holding the previous list keeps its old entries. Because the backing fields are
            // assigned directly, no PropertyChanged is raised.
            _slRightL = new List<SElementRights>();
            _slMail = new List<SElementRights>();
            _TVSlideDir = "";
            XMLScreenOn = "";
            XMLScreenOff = "";
            XMLScreenState = "";
            SamsungScreenCommand = "";
            iptv = false;
            iptvDir = "";
            dureeMedia = 0;
            listeMedia = "";
            heure1 = 0;
            heure2 = 0;
            heure3 = 0;
            heure4 = 0;
            heure5 = 0;
            heure6 = 0;
            jobID = 0;
            jobID1 = 0;
            vueEveryWhere = "";
            modeExport = 0;
            resFlags = 0;
            scrx = 0;
            scry = 0;
            resDx = 0;
            resDy = 0;
            resTx = 0;
            resTy = 0;
            licence = 0;
            nbreLicences = 0;
            statsConfig = "";
            jobStats = 0;
            slRightL1 = new List<SElementRights>();
            publishJobID = 0;
            databaseLevelForEverwhereSite = 0;
            databaseLevelForEmergency = 0;
            jjID = 0;
            Societe = "";
            Integrateur = "";
            clientName = "";
            clientPrenom = "";
            clientMail = "";
            clientTel = "";
            adminName = "";
            adminPrenom = "";
            adminMail = "";
            adminTel = "";
            adresse = "";
            ville = "";
            codePostal = "";
            pays = "";
            commentaires = "";
            clientPortable = "";
            adminPortable = "";
            Kasa = 0;
            KasaMail = "";
            KasaPassword = "";
            timeZone = "";
            KasaToken = "";
            DistributeurId = 0;
            InstallateurId = 0;

            // When paramSL is null or empty, the whole block is skipped and every paramSL field
            // keeps the default set above.
            if (paramSL != null && paramSL != "")
            {
                //heritage 
                temp = getArgument(paramSL, 1);
                // This parse is not wrapped in try, so non-numeric text throws FormatException out
                // of putArgument. Fields assigned before the failing slot keep their parsed
                // values, and the rest keep their defaults.
                if (temp != "")
                    heritage = int.Parse(temp);
                //numLevel
                temp = getArgument(paramSL, 2);
                if (temp != "")
                    numLevel = int.Parse(temp);
                //viewMode
                temp = getArgument(paramSL, 3);
                if (temp != "")
                    viewMode = int.Parse(temp);
                //publishMode
                temp = getArgument(paramSL, 4);
                if (temp != "")
                    publishMode = int.Parse(temp);
                //timeSlot
                temp = getArgument(paramSL, 5);
                if (temp != "")
                    timeSlot = int.Parse(temp);
                //masterMode
                temp = getArgument(paramSL, 6);
                if (temp != "")
                    masterMode = int.Parse(temp);
                //slRightL
                temp = getArgument(paramSL, 7);
                // Slot 7 holds comma-separated user:right pairs. Example: "5:3,7:1" adds two
                // entries, (_userID 5, _right 3) and (_userID 7, _right 1), in that order.
                if (temp != "")
                {
                    int iTemp = 0;
                    int iUser;
                    int iRight;
                    string s = "";
                    string s0 = "";

                    while (temp != "")
                    {
                        // Cuts off the text up to the first comma. The remainder is parsed on the
                        // next pass, and the loop ends when no text is left.
                        iTemp = temp.IndexOf(',');
                        if (iTemp != -1)
                        {
                            s = temp.Substring(0, iTemp);
                            temp = temp.Substring(iTemp + 1);

                        }
                        else
                        {
                            // The last pair has no trailing comma; emptying temp ends the loop
                            // after this pass.
                            s = temp;
                            temp = "";
                        }
                        iTemp = s.IndexOf(':');
                        // A piece with no colon is skipped. Example: in "5:3,,7:1" the empty
                        // middle piece adds nothing, and two entries still result.
                        if (iTemp != -1)
                        {
                            s0 = s.Substring(iTemp + 1);
                            s = s.Substring(0, iTemp);


                            // Non-numeric text on either side of the colon throws FormatException,
                            // leaving the list with only the pairs parsed before it.
                            iUser = int.Parse(s);
                            iRight = int.Parse(s0);
                            SElementRights elt = new SElementRights();

                            elt._userID = iUser;
                            elt._right = iRight;
                            _slRightL.Add(elt);
                        }

                    }

                }
                //_TVSlideDir
                temp = getArgument(paramSL, 8);
                if (temp != "")
                {
                    // Assigned through the backing field, so TVSlideDir listeners are not
                    // notified.
                    _TVSlideDir = temp;
                }
                //publishEvery
                temp = getArgument(paramSL, 9);
                if (temp != "")
                    publishEvery = int.Parse(temp);
                //slMail
                temp = getArgument(paramSL, 10);
                // Same user:right format as slot 7, parsed into _slMail.
                if (temp != "")
                {
                    int iTemp = 0;
                    int iUser;
                    int iRight;
                    string s = "";
                    string s0 = "";


                    while (temp != "")
                    {
                        iTemp = temp.IndexOf(',');
                        if (iTemp != -1)
                        {
                            s = temp.Substring(0, iTemp);
                            temp = temp.Substring(iTemp + 1);

                        }
                        else
                        {
                            s = temp;
                            temp = "";
                        }
                        iTemp = s.IndexOf(':');
                        if (iTemp != -1)
                        {
                            s0 = s.Substring(iTemp + 1);
                            s = s.Substring(0, iTemp);


                            iUser = int.Parse(s);
                            iRight = int.Parse(s0);
                            SElementRights elt = new SElementRights();

                            elt._userID = iUser;
                            elt._right = iRight;
                            _slMail.Add(elt);
                        }
                    }
                }
                temp = getArgument(paramSL, 11);
                if (temp != "")
                    upperLevelWarn = int.Parse(temp);
                temp = getArgument(paramSL, 12);
                if (temp != "")
                    ChangeOnlyAfterEndOfCycle = int.Parse(temp);

                temp = getArgument(paramSL, 14);
                if (temp != "")
                    groupeDemarrage = int.Parse(temp);
                temp = getArgument(paramSL, 15);
                if (temp != "")
                    groupeFin = int.Parse(temp);

                temp = getArgument(paramSL, 16);
                if (temp != "")
                    XMLScreenOn = temp;
                temp = getArgument(paramSL, 17);
                if (temp != "")
                    XMLScreenOff = temp;
                temp = getArgument(paramSL, 18);
                if (temp != "")
                    XMLScreenState = temp;
                // Any non-empty text turns iptv on. faitArgument writes "True", but "False" or "0"
                // in this slot would also give true.
                temp = getArgument(paramSL, 19);
                if (temp != "")
                    iptv = true;
                temp = getArgument(paramSL, 20);
                if (temp != "")
                    iptvDir = temp;
                temp = getArgument(paramSL, 21);
                if (temp != "")
                    SamsungScreenCommand = temp;

                temp = getArgument(paramSL, 22);
                if (temp != "")
                {
                    // From this slot on, through slot 41, a parse failure is swallowed and the
                    // field keeps the default set by the reset above.
                    try
                    {
                        dureeMedia = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 23);
                if (temp != "")
                    listeMedia = temp;



                temp = getArgument(paramSL, 24);
                if (temp != "")
                {
                    try
                    {
                        heure1 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }


                temp = getArgument(paramSL, 25);
                if (temp != "")
                {
                    try
                    {
                        heure2 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 26);
                if (temp != "")
                {
                    try
                    {
                        heure3 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }

                temp = getArgument(paramSL, 27);
                if (temp != "")
                {
                    try
                    {
                        heure4 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 28);
                if (temp != "")
                {
                    try
                    {
                        heure5 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 29);
                if (temp != "")
                {
                    try
                    {
                        heure6 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }

                temp = getArgument(paramSL, 30);
                if (temp != "")
                {
                    try
                    {
                        jobID = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 31);
                if (temp != "")
                {
                     vueEveryWhere = temp;
                }
                temp = getArgument(paramSL, 32);
                if (temp != "")
                {
                    try
                    {
                        modeExport = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 33);
                if (temp != "")
                {
                    try
                    {
                        jobID1 = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 34);
                if (temp != "")
                {
                    try
                    {
                        resFlags = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 35);
                if (temp != "")
                {
                    try
                    {
                        scrx = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 36);
                if (temp != "")
                {
                    try
                    {
                        scry = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 37);
                if (temp != "")
                {
                    try
                    {
                        resDx = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 38);
                if (temp != "")
                {
                    try
                    {
                        resDy = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 39);
                if (temp != "")
                {
                    try
                    {
                        resTx = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 40);
                if (temp != "")
                {
                    try
                    {
                        resTy = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL, 41);
                if (temp != "")
                {
                    try
                    {
                        licence = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                // Slots 42 to 46 are parsed without try again, so bad text in them throws out of
                // putArgument.
                temp = getArgument(paramSL, 42);
                if (temp != "")
                {
                    flags = int.Parse(temp);
                }
                temp = getArgument(paramSL, 43);
                if (temp != "")
                {
                    tvtcond = int.Parse(temp);
                }
                temp = getArgument(paramSL, 44);
                if (temp != "")
                {
                    advancedMode = int.Parse(temp);
                }
                temp = getArgument(paramSL, 45);
                if (temp != "")
                {
                    tvtcond2 = int.Parse(temp);
                }
                temp = getArgument(paramSL, 46);
                if (temp != "")
                {
                    Kasa = int.Parse(temp);
                }
                temp = getArgument(paramSL, 47);
                // The Kasa text slots are copied as they stand, with no decoding in this method.
                if (temp != "")
                {
                    KasaMail=temp;
                }
                temp = getArgument(paramSL, 48);
                if (temp != "")
                {
                    KasaPassword=temp;
                }
                temp = getArgument(paramSL, 49);
                if (temp != "")
                {
                    KasaToken = temp;
                }
                temp = getArgument(paramSL, 50);
                if (temp != "")
                {
                    timeZone = temp;
                }
            }
            // When paramSL1 is null or empty, its fields keep their defaults, and the
            // updateFlagsWA call at the end of this block does not run.
            if (paramSL1 != null && paramSL1 != "")
            {
                // Unlike the text slots of paramSL, these are assigned without an empty check, so
                // each field takes whatever getArgument returns for its slot.
                Societe = getArgument(paramSL1, 1);
                Integrateur = getArgument(paramSL1, 2);
                clientName = getArgument(paramSL1, 3);
                clientMail = getArgument(paramSL1, 4);
                clientTel = getArgument(paramSL1, 5);
                adminName = getArgument(paramSL1, 6);
                adminMail = getArgument(paramSL1, 7);
                adminTel = getArgument(paramSL1, 8);
                clientPrenom = getArgument(paramSL1, 9);
                adminPrenom = getArgument(paramSL1, 10);
                temp = getArgument(paramSL1, 11);
                if (temp != "")
                {
                    try
                    {
                        nbreLicences = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }

                adresse = getArgument(paramSL1, 12);
                ville = getArgument(paramSL1, 13);
                codePostal = getArgument(paramSL1, 14);
                pays = getArgument(paramSL1, 15);
                commentaires = getArgument(paramSL1, 16);
                clientPortable = getArgument(paramSL1, 17);
                adminPortable = getArgument(paramSL1, 18);

                temp = getArgument(paramSL1, 19);
                if (temp != "")
                {
                    try
                    {
                        jjID = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                //publishJobID 
                temp = getArgument(paramSL1, 20);
                if (temp != "")
                {
                    try
                    {
                        publishJobID = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                // Slot 21 uses the same user:right format, read into slRightL1.
                temp = getArgument(paramSL1, 21);
                if (temp != "")
                {
                    int iTemp = 0;
                    int iUser;
                    int iRight;
                    string s = "";
                    string s0 = "";


                    while (temp != "")
                    {
                        iTemp = temp.IndexOf(',');
                        if (iTemp != -1)
                        {
                            s = temp.Substring(0, iTemp);
                            temp = temp.Substring(iTemp + 1);

                        }
                        else
                        {
                            s = temp;
                            temp = "";
                        }
                        iTemp = s.IndexOf(':');
                        if (iTemp != -1)
                        {
                            s0 = s.Substring(iTemp + 1);
                            s = s.Substring(0, iTemp);


                            iUser = int.Parse(s);
                            iRight = int.Parse(s0);
                            SElementRights elt = new SElementRights();

                            elt._userID = iUser;
                            elt._right = iRight;
                            slRightL1.Add(elt);
                        }
                    }
                }
                statsConfig = getArgument(paramSL1, 22);
                temp = getArgument(paramSL1, 23);
                if (temp != "")
                {
                    try
                    {
                        jobStats = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                // Slot 27 is read before slot 24. Each slot is looked up on its own, so the
                // reading order does not change the result.
                temp = getArgument(paramSL1, 27);
                if (temp != "")
                {
                    try
                    {
                        databaseLevelForEverwhereSite = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL1, 24);
                if (temp != "")
                {
                    try
                    {
                        databaseLevelForEmergency = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL1, 25);
                if (temp != "")
                {
                    try
                    {
                        DistributeurId = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }
                temp = getArgument(paramSL1, 26);
                if (temp != "")
                {
                    try
                    {
                        InstallateurId = int.Parse(temp);
                    }
                    catch
                    {
                    }
                }

                // Runs only when paramSL1 is non-empty. After a parse of paramSL alone, FlagsWA
                // keeps its previous value even if publishMode changed.
                updateFlagsWA();
            }

        }


        /// <summary>
        /// Packs the fields back into paramSL and paramSL1, which putArgument can read again. A
        /// field is written only when it differs from its default (0, "", false, an empty list, or
        /// 2 for masterMode); publishMode is always written. Leaving it out makes putArgument
        /// restore that same default.
        /// </summary>
        public void faitArgument()
        {
            // Rebuilt from scratch. Each addArgument call receives the string built so far, and
            // its result replaces paramSL.
            paramSL = "";
            if (heritage != 0)
                paramSL = addArgument(paramSL, 1, heritage.ToString());
            if (numLevel != 0)
                paramSL = addArgument(paramSL, 2, numLevel.ToString());
            if (viewMode != 0)
                paramSL = addArgument(paramSL, 3, viewMode.ToString());
            // Written even at the default 256, unlike every other slot.
            paramSL = addArgument(paramSL, 4, publishMode.ToString());
            if (timeSlot != 0)
                paramSL = addArgument(paramSL, 5, timeSlot.ToString());
            if (masterMode != 2)
                paramSL = addArgument(paramSL, 6, masterMode.ToString());
            // Joins the list back into the slot 7 format. Example: entries (5,3) and (7,1) become
            // "5:3,7:1", with commas only between pairs.
            if (slRightL.Count != 0)
            {
                string s = "";
                for (int i = 0; i < slRightL.Count; i++)
                {
                    if (s != "")
                        s = s + ",";
                    s = s + slRightL[i]._userID.ToString() + ":" + slRightL[i]._right.ToString();
                }

                paramSL = addArgument(paramSL, 7, s);

            }
            if (_TVSlideDir != "" )
                paramSL = addArgument(paramSL, 8, _TVSlideDir);
            if (publishEvery != 0)
                paramSL = addArgument(paramSL, 9, publishEvery.ToString());


            if (slMail.Count != 0)
            {
                string s = "";
                for (int i = 0; i < slMail.Count; i++)
                {
                    if (s != "")
                        s = s + ",";
                    s = s + slMail[i]._userID.ToString() + ":" + slMail[i]._right.ToString();

                }
                paramSL = addArgument(paramSL, 10, s);
            }

            if (upperLevelWarn != 0)
                paramSL = addArgument(paramSL, 11, upperLevelWarn.ToString());
            if (ChangeOnlyAfterEndOfCycle != 0)
                paramSL = addArgument(paramSL, 12, ChangeOnlyAfterEndOfCycle.ToString());
  
            if (groupeDemarrage != 0)
                paramSL = addArgument(paramSL, 14, groupeDemarrage.ToString());
            if (groupeFin != 0)
                paramSL = addArgument(paramSL, 15, groupeFin.ToString());
            if (XMLScreenOn != "")
                paramSL = addArgument(paramSL, 16, XMLScreenOn);
            if (XMLScreenOff != "")
                paramSL = addArgument(paramSL, 17, XMLScreenOff);
            if (XMLScreenState != "")
                paramSL = addArgument(paramSL, 18, XMLScreenState);
            // iptv.ToString() yields "True". putArgument only checks that the slot text is
            // non-empty.
            if (iptv == true)
                paramSL = addArgument(paramSL, 19, iptv.ToString());
            if (iptvDir != "")
                paramSL = addArgument(paramSL, 20, iptvDir);
            if (SamsungScreenCommand != "")
                paramSL = addArgument(paramSL, 21, SamsungScreenCommand);
            if (dureeMedia != 0)
                paramSL = addArgument(paramSL, 22, dureeMedia.ToString());
            if (listeMedia != "")
                paramSL = addArgument(paramSL, 23, listeMedia);
            if (heure1 != 0)
                paramSL = addArgument(paramSL, 24, heure1.ToString());
            if (heure2 != 0)
                paramSL = addArgument(paramSL, 25, heure2.ToString());
            if (heure3 != 0)
                paramSL = addArgument(paramSL, 26, heure3.ToString());
            if (heure4 != 0)
                paramSL = addArgument(paramSL, 27, heure4.ToString());
            if (heure5 != 0)
                paramSL = addArgument(paramSL, 28, heure5.ToString());
            if (heure6 != 0)
                paramSL = addArgument(paramSL, 29, heure6.ToString());
            if (jobID != 0)
                paramSL = addArgument(paramSL, 30, jobID.ToString());
            if (vueEveryWhere != "")
                paramSL = addArgument(paramSL, 31, vueEveryWhere);
            if (modeExport != 0)
                paramSL = addArgument(paramSL, 32, modeExport.ToString());
            if (jobID1 != 0)
                paramSL = addArgument(paramSL, 33, jobID1.ToString());
            if (resFlags != 0)
                paramSL = addArgument(paramSL, 34, resFlags.ToString()); 
            if (scrx != 0)
                paramSL = addArgument(paramSL, 35, scrx.ToString());
            if (scry != 0)
                paramSL = addArgument(paramSL, 36, scry.ToString());
            if (resDx != 0)
                paramSL = addArgument(paramSL, 37, resDx.ToString());
            if (resDy != 0)
                paramSL = addArgument(paramSL, 38, resDy.ToString());
            if (resTx != 0)
                paramSL = addArgument(paramSL, 39, resTx.ToString());
            if (resTy != 0)
                paramSL = addArgument(paramSL, 40, resTy.ToString());
            if (licence != 0)
                paramSL = addArgument(paramSL, 41, licence.ToString());
            if (flags != 0)
                paramSL = addArgument(paramSL, 42, flags.ToString());
            if (tvtcond != 0)
                paramSL = addArgument(paramSL, 43, tvtcond.ToString());
            if (advancedMode!=0)
                paramSL = addArgument(paramSL, 44, advancedMode.ToString());
            if (tvtcond2 != 0)
                paramSL = addArgument(paramSL, 45, tvtcond2.ToString());
            if (Kasa != 0)
                paramSL = addArgument(paramSL, 46, Kasa.ToString());
            if (KasaMail != "")
                paramSL = addArgument(paramSL, 47, KasaMail);
            if (KasaPassword != "")
                paramSL = addArgument(paramSL, 48, KasaPassword);
            if (KasaToken != "")
                paramSL = addArgument(paramSL, 49, KasaToken);
            if (timeZone != "")
               paramSL = addArgument(paramSL, 50, timeZone);

            // Rebuilt from scratch in the same way as paramSL, with slots written in ascending
            // order.
            paramSL1 = "";
            if (Societe != "" )
                paramSL1 = addArgument(paramSL1, 1, Societe);
            if (Integrateur != "" )
                paramSL1 = addArgument(paramSL1, 2, Integrateur);
            if (clientName != "" )
                paramSL1 = addArgument(paramSL1, 3, clientName);
            if (clientMail != "" )
                paramSL1 = addArgument(paramSL1, 4, clientMail);
            if (clientTel != "" )
                paramSL1 = addArgument(paramSL1, 5, clientTel);
            if (adminName != "")
                paramSL1 = addArgument(paramSL1, 6, adminName);
            if (adminMail != "" )
                paramSL1 = addArgument(paramSL1, 7, adminMail);
            if (adminTel != "" )
                paramSL1 = addArgument(paramSL1, 8, adminTel);
            if (clientPrenom != "" )
                paramSL1 = addArgument(paramSL1, 9, clientPrenom);
            if (adminPrenom != "" )
                paramSL1 = addArgument(paramSL1, 10, adminPrenom);
            if (nbreLicences != 0)
                paramSL1 = addArgument(paramSL1, 11, nbreLicences.ToString());
            if (adresse != "" )
                paramSL1 = addArgument(paramSL1, 12, adresse);
            if (ville != "" )
                paramSL1 = addArgument(paramSL1, 13, ville);
            if (codePostal != "" )
                paramSL1 = addArgument(paramSL1, 14, codePostal);
            if (pays != "" )
                paramSL1 = addArgument(paramSL1, 15, pays);
            if (commentaires != "" )
                paramSL1 = addArgument(paramSL1, 16, commentaires);
            if (clientPortable != "" )
                paramSL1 = addArgument(paramSL1, 17, clientPortable);
            if (adminPortable != "" )
                paramSL1 = addArgument(paramSL1, 18, adminPortable);

            if (jjID!=0)
                paramSL1 = addArgument(paramSL1, 19, jjID.ToString());
            if (publishJobID != 0)
                paramSL1 = addArgument(paramSL1, 20, publishJobID.ToString());
            // Same joining as slot 7, for the third rights list.
            if (slRightL1.Count != 0)
            {
                string rightSL = "";
                for (int i = 0; i < slRightL1.Count; i++)
                {
                    if (rightSL != "")
                        rightSL = rightSL + ",";
                    rightSL = rightSL + slRightL1[i]._userID.ToString() + ":" + slRightL1[i]._right.ToString();

                }

                paramSL1 = addArgument(paramSL1, 21, rightSL);

            }
            if (statsConfig != "")
                paramSL1 = addArgument(paramSL1, 22, statsConfig);
            if (jobStats != 0)
                paramSL1 = addArgument(paramSL1, 23, jobStats.ToString());
            if (databaseLevelForEmergency != 0)
                paramSL1 = addArgument(paramSL1, 24, databaseLevelForEmergency.ToString());
            if (DistributeurId != 0)
                paramSL1 = addArgument(paramSL1, 25, DistributeurId.ToString());
            if (InstallateurId != 0)
                paramSL1 = addArgument(paramSL1, 26, InstallateurId.ToString());
            // Its own slot after the others, as the numbers ascend: 23 is jobStats'.
            if (databaseLevelForEverwhereSite != 0)
                paramSL1 = addArgument(paramSL1, 27, databaseLevelForEverwhereSite.ToString());



            // Recomputed from the current publishMode, so FlagsWA matches the string just written.
            updateFlagsWA();
        }

        /// <summary>
        /// Looks up a player PC setting by key with a linear scan and returns the value at the
        /// index of the first key that matches by ordinal string equality. Returns "" when the list
        /// is empty or the key is absent.
        /// </summary>
        public string prendParamPlayerPC(string com)
        {
            int iNumber = playerPCParamsCom.Count;
            if (iNumber == 0)
                return "";
            for (int i = 0; i < iNumber; i++)
            {
                if (playerPCParamsCom[i] == com )
                {
                    // Assumes playerPCParamsVal has an entry at every index where
                    // playerPCParamsCom does; a shorter value list throws
                    // ArgumentOutOfRangeException.
                    return playerPCParamsVal[i];
                }
            }
            return "";
 
        }
        /// <summary>
        /// Updates the value of an existing key only. An unknown key is ignored and nothing is
        /// added, so new keys must be appended to both lists together elsewhere.
        /// </summary>
        public void metParamPlayerPC(string com, string param )
        {
            int iNumber = playerPCParamsCom.Count;
            if (iNumber == 0)
                return;
            for (int i = 0; i < iNumber; i++)
            {
                // With duplicate keys, only the first occurrence is changed.
                if (playerPCParamsCom[i] == com)
                {
                    playerPCParamsVal[i] = param;
                    return;
                }
            }
        }

        /// <summary>
        /// Orders levels by name, so List.Sort and Array.Sort arrange them by name.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            // An argument that is not a ScheduleLevels throws InvalidCastException, and a null
            // argument throws NullReferenceException on o.name.
            ScheduleLevels o = (ScheduleLevels)obj;
            // string.Compare uses the current culture, and a null name sorts before any non-null
            // name.
            return string.Compare(name, o.name);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called by the four property setters. Plain fields never raise it, and nothing is raised
        /// when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
