/*
 * Holds one user record and converts its settings to and from positional parameter strings.
 * faitArgument packs profile, web-access, Microsoft, two-factor, date and room settings into
 * param2, param4, param5, param6 and param8 through addArgument. putArgument first resets those
 * fields and then unpacks them with getArgument, reading each value from the slot index it was
 * written to. Zero ints, empty strings and 1900-01-01 dates are never written, and the reset
 * supplies those defaults again, so an unchanged record survives a save and reload. copyUser and
 * copyPreferenceFromReferencedUser copy chosen subsets of fields, and IComparable sorts users by
 * Name1.
 */
using System;
using System.Collections.Generic;
using QuaviZo.sources;

namespace NorraRia.Models.Users
{
    /// <summary>
    /// getArgument and addArgument are called without a qualifier and are not declared here, so
    /// they come from basicParametersClass; every slot index below depends on their behaviour.
    /// </summary>
    public class TVTUser : basicParametersClass, System.IComparable
    {
        /// <summary>
        /// The record counter, exposed to UI binding through CompteurWPF; copyUser does not copy
        /// it, so a copy starts at 0.
        /// </summary>
        public int Compteur;
        public string Name;
        public string Password;
        public int Groupe;
        public string email;
        public string info;
        public int company_ID;
        public int flag;
        public int startingLevel;
        public string rightString;
        public int startingLevelDesigns;
        public int startingLevelVideos;
        public int startingLevelGroups;
        public int startingLevelTemplates;
        public int startingLevelTemplates1b;
        /// <summary>
        /// Unlike its int neighbours this level is a string; the constructor sets it to "" and both
        /// copy methods copy it.
        /// </summary>
        public string startingLevelTemplates1;
        public int startingLevelDatabase;
        public int startingLevelMD;
        public int startingLevelApplication;
        public int startingLevelCommands;
        public int Admin;
        public int referencedUser;
        public int dashboardNum;
        public int startingLevelDashboard;
        public int startingLevelMessage;
        public int bookingConfigurationNum;
        public int headLevel;
        public int headLevelDesigns;
        public int headLevelVideos;
        public int headLevelTemplates;
        public int headLevelTemplates1b;
        public int headLevelDatabase;
        public int userType;
        public int var1;// id du requestor du designer
        public int var2;// id du requestor du template

        public int tempId;

        /// <summary>
        /// Stored in param6 slot 17; everyWhereLimitedUser and everyWhereLimitedUserLevel below are
        /// never written by faitArgument, so they are not kept through the param strings.
        /// </summary>
        public int everyWhereLimitedUserSL;
        public bool cannotSaveRights;
        public bool everyWhereLimitedUser;
        public int everyWhereLimitedUserLevel;
        public int familyCounter;

        /// <summary>
        /// Stored in param8 slot 5; putArgument resets it to 0 before reading, so a missing slot
        /// means 0.
        /// </summary>
        public int deleteState;

        /// <summary>
        /// The constructor always creates a fresh instance, so a copy from copyUser gets its own R
        /// and never shares this one.
        /// </summary>
        public TVTUserRights R;
        public string Name1;
        /// <summary>
        /// profilSignage and profilMessage go to param2 slots 1 and 3, and are omitted when 0.
        /// </summary>
        public int profilSignage;
        public int profilMessage;

        /// <summary>
        /// statsConfig and jobStats go to param2 slots 6 and 7.
        /// </summary>
        public string statsConfig;
        public int jobStats;

        /// <summary>
        /// Packed into param2 slot 5 as comma-separated "userID:right" pairs; putArgument replaces
        /// the list before parsing, so entries never pile up over repeated calls.
        /// </summary>
        public System.Collections.Generic.List<SElementRights> slRightL1;


        // web access
        public int webAccessRights;
        /// <summary>
        /// Unlike webAccessRights, which is kept in param4 slot 7, this second rights value goes to
        /// param6 slot 19.
        /// </summary>
        public int webAccessRights2;
        /// <summary>
        /// webAccessFlag and webAccessval1 to webAccessval4 occupy param4 slots 8 to 12, in that
        /// order.
        /// </summary>
        public int webAccessFlag;
        public int webAccessval1;
        public int webAccessval2;
        public int webAccessval3;
        public int webAccessval4;


        /// <summary>
        /// webAccessS7i is param4 slot 20; webAccessS8i and webAccessS8v are param6 slots 6 and 7,
        /// next to the string webAccessS8 in slot 5.
        /// </summary>
        public int webAccessS7i;
        public int webAccessS8i;
        public int webAccessS8v;


        /// <summary>
        /// These three values are param4 slots 21, 22 and 23.
        /// </summary>
        public int everywhereUserType;
        public int scheduleUserType;
        public int scheduleAdvancedMode;


        /// <summary>
        /// Stored in param8 slot 8; any non-zero value is written, 0 is omitted.
        /// </summary>
        public int disabledAccount;

        /// <summary>
        /// The WPF properties only forward to public fields. The ignore attributes stop
        /// XmlSerializer and Json.NET from emitting each value a second time beside the field,
        /// which both serializers already include.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int CompteurWPF
        {
            get { return Compteur; }
            set
            {
                {
                    Compteur = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int startingLevelWPF
        {
            get { return startingLevel; }
            set
            {
                {
                    startingLevel = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int startingLevelApplicationWPF
        {
            get { return startingLevelApplication; }
            set
            {
                {
                    startingLevelApplication = value;
                }
            }
        }




        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string NameWPF
        {
            get { return Name; }
            set
            {
                {
                    Name = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string NameWPF1
        {
            get { return Name1; }
            set
            {
                {
                    Name1 = value;
                }
            }
        }



        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string PasswordWPF
        {
            get { return Password; }
            set
            {
                {
                    Password = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int GroupeWPF
        {
            get { return Groupe; }
            set
            {
                {
                    Groupe = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string emailWPF
        {
            get { return email; }
            set
            {
                {
                    email = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string infoWPF
        {
            get { return info; }
            set
            {
                {
                    info = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int flagWPF
        {
            get { return flag; }
            set
            {
                {
                    flag = value;
                }
            }
        }

        /// <summary>
        /// Builds a new user through the constructor and copies level, rights and param fields.
        /// Compteur, Name, Password, Name1, R and slRightL1 are not taken over, and neither are the
        /// decoded fields such as profilSignage.
        /// </summary>
        public TVTUser copyUser()
        {
            // Being a fresh object, the copy keeps the constructor defaults for every field not
            // assigned below.
            TVTUser _TVTUser = new TVTUser();
            _TVTUser.Groupe = this.Groupe;
            _TVTUser.email = this.email;
            _TVTUser.info = this.info;
            _TVTUser.company_ID = this.company_ID;
            _TVTUser.flag = this.flag;
            _TVTUser.startingLevel = this.startingLevel;
            _TVTUser.rightString = this.rightString;
            _TVTUser.startingLevelCommands = this.startingLevelCommands;
            _TVTUser.startingLevelDesigns = this.startingLevelDesigns;
            _TVTUser.startingLevelVideos = this.startingLevelVideos;
            _TVTUser.startingLevelGroups = this.startingLevelGroups;
            _TVTUser.startingLevelDashboard = this.startingLevelDashboard;
            _TVTUser.startingLevelMessage = this.startingLevelMessage;
            _TVTUser.startingLevelTemplates = this.startingLevelTemplates;
            _TVTUser.startingLevelDatabase = this.startingLevelDatabase;
            _TVTUser.startingLevelMD = this.startingLevelMD;
            _TVTUser.startingLevelTemplates1 = this.startingLevelTemplates1;
            _TVTUser.startingLevelTemplates1b = this.startingLevelTemplates1b;
            _TVTUser.startingLevelApplication = this.startingLevelApplication;
            _TVTUser.Admin = this.Admin;
            _TVTUser.referencedUser = this.referencedUser;
            _TVTUser.bookingConfigurationNum = this.bookingConfigurationNum;
            _TVTUser.dashboardNum = this.dashboardNum;
            // All eight param strings are copied, so the copy still carries the packed settings;
            // calling putArgument on it restores the decoded fields that were not copied directly.
            // The copy shares the string objects, which is harmless because strings are immutable.
            _TVTUser.param1 = this.param1;
            _TVTUser.param2 = this.param2;
            _TVTUser.param3 = this.param3;
            _TVTUser.param4 = this.param4;
            _TVTUser.param5 = this.param5;
            _TVTUser.param6 = this.param6;
            _TVTUser.param7 = this.param7;
            _TVTUser.param8 = this.param8;
            _TVTUser.headLevel = this.headLevel;
            _TVTUser.headLevelDesigns = this.headLevelDesigns;
            _TVTUser.headLevelVideos = this.headLevelVideos;
            _TVTUser.headLevelTemplates = this.headLevelTemplates;
            _TVTUser.headLevelDatabase = this.headLevelDatabase;
            _TVTUser.headLevelTemplates1b = this.headLevelTemplates1b;
            _TVTUser.userType = this.userType;
            _TVTUser.var1 = this.var1;
            _TVTUser.var2 = this.var2;
            // nameForSearch and customAppUrl are also copied as raw fields; customAppUrl also
            // lives in param8 slot 7, which the param8 copy above already carries.
            _TVTUser.nameForSearch = this.nameForSearch;
            _TVTUser.customAppUrl = this.customAppUrl;

            return _TVTUser;
        }

        /// <summary>
        /// Overwrites this user's flag, levels, rightString, param2, param4 and Admin with those of
        /// u. It does not copy company_ID, email, group, referencedUser or the other param strings.
        /// </summary>
        public void copyPreferenceFromReferencedUser(TVTUser u)
        {
            this.flag = u.flag;
            this.startingLevel = u.startingLevel;
            this.rightString = u.rightString;
            this.startingLevelCommands = u.startingLevelCommands;
            this.startingLevelDesigns = u.startingLevelDesigns;
            this.startingLevelVideos = u.startingLevelVideos;
            this.startingLevelGroups = u.startingLevelGroups;
            this.startingLevelDashboard = u.startingLevelDashboard;
            this.startingLevelMessage = u.startingLevelMessage;
            this.startingLevelTemplates = u.startingLevelTemplates;
            this.startingLevelMD = u.startingLevelMD;
            this.startingLevelDatabase = u.startingLevelDatabase;
            this.startingLevelTemplates1 = u.startingLevelTemplates1;
            this.startingLevelTemplates1b = u.startingLevelTemplates1b;
            this.startingLevelApplication = u.startingLevelApplication;
            this.headLevel = u.headLevel;
            this.headLevelDesigns = u.headLevelDesigns;
            this.headLevelVideos = u.headLevelVideos;
            this.headLevelTemplates = u.headLevelTemplates;
            this.headLevelDatabase = u.headLevelDatabase;
            this.headLevelTemplates1b = u.headLevelTemplates1b;
            // Only param2 and param4 come across, so profile, attached rights, stats and
            // web-access settings follow u. The Microsoft, two-factor, date and room settings in
            // param5, param6 and param8 stay this user's own. The decoded fields are not updated
            // until putArgument runs again.
            this.param2 = u.param2;
            this.param4 = u.param4;


            // Admin is copied last; nothing in this method depends on that order.
            this.Admin = u.Admin;
        }

        /// <summary>
        /// param1 to param8 start as "" so the null and empty checks in putArgument pass through on
        /// a new record; param1, param3 and param7 are only copied here and never encoded or
        /// decoded.
        /// </summary>
        public string param1 = "";
        public string param2 = "";
        public string param3 = "";
        public string param4 = "";
        public string param5 = "";
        public string param6 = "";
        public string param7 = "";
        public string param8 = "";

        public string nameForSearch = "";
        public string jobTitle = "";

        public string separateur = "";
        public string startingLevelmz = "";

        /// <summary>
        /// Despite its suffix this is a plain field, not a wrapper property, and it has no ignore
        /// attributes, so serializers include it.
        /// </summary>
        public string PasswordWPF1 = "";
        public string webAccessS1 = "";
        public string webAccessS2 = "";
        public string webAccessS3 = "";
        public string webAccessS4 = "";
        public string webAccessS5 = "";
        public string webAccessS6 = "";
        public string webAccessS7 = "";
        public string webAccessS8 = "";
        /// <summary>
        /// Kept in param6 slot 4; putArgument resets it to 0 before reading.
        /// </summary>
        public int uniqueID;

        public string bookingEMail = "";
        public string googleAutenticator = "";
        public string microsoftAutenticator = "";
        public string googleAutenticatorTemp = "";
        public string code2FA = "";
        public string phone = "";
        public string company = "";
        /// <summary>
        /// 1900-01-01 marks "not set": faitArgument omits a date equal to it and putArgument
        /// restores it before reading, so an unset date survives the round trip.
        /// </summary>
        public System.DateTime lastModified = new System.DateTime(1900, 1, 1);
        public System.DateTime lastModifiedFamily = new System.DateTime(1900, 1, 1);

        public string MicrosoftTenant = "";
        public string MicrosoftAppId = "";
        public string MicrosoftAppSecret = "";
        public string MicrosoftAuthority = "";
        /// <summary>
        /// Only the three non-inherited directory ids are written, to param6 slots 1 to 3; the
        /// three Herited values are never encoded, and putArgument does not reset them.
        /// </summary>
        public int authorizeMediasDirectoryId1;
        public int authorizeMediasDirectoryId2;
        public int authorizeMediasDirectoryId3;
        public int authorizeMediasDirectoryId1Herited;
        public int authorizeMediasDirectoryId2Herited;
        public int authorizeMediasDirectoryId3Herited;

        public string redmineUser = "";

        public string authorizedRoomIds = "";
        public string authorizedRoomNames = "";
        public string mediasAttachedPictos = "";
        public string mediasAttachedGeneral = "";

        public int stateForDelete; // deprecated

        public string customAppUrl = "";

        /// <summary>
        /// Uses the same 1900-01-01 marker as lastModified and is kept in param8 slot 4.
        /// </summary>
        public System.DateTime deleteDate = new System.DateTime(1900, 1, 1);

        public string AIApiKey = "";
        /// <summary>
        /// Sets defaults only and does not decode any param string. A record filled from storage
        /// needs putArgument before its decoded fields hold anything.
        /// </summary>
        public TVTUser()
        {
            this.Compteur = 0;
            this.Name = "";
            this.Password = "";
            this.Groupe = 0;
            this.email = "";
            this.info = "";
            this.company_ID = 0;
            this.flag = 0;
            this.startingLevelCommands = 0;
            this.startingLevel = 0;
            this.startingLevelDesigns = 0;
            this.startingLevelVideos = 0;
            this.startingLevelGroups = 0;
            this.startingLevelDashboard = 0;
            this.startingLevelMessage = 0;
            this.startingLevelMD = 0;
            this.startingLevelTemplates = 0;
            this.startingLevelDatabase = 0;
            this.startingLevelTemplates1b = 0;
            this.startingLevelTemplates1 = "";
            this.rightString = "";
            this.Admin = 0;
            this.referencedUser = 0;
            this.bookingConfigurationNum = 0;
            this.R = new TVTUserRights();
            this.slRightL1 = new System.Collections.Generic.List<SElementRights>();
            this.nameForSearch = "";

        }

        /// <summary>
        /// Unpacks param2, param4, param5, param6 and param8 into the decoded fields. Fields read
        /// from a slot are reset first, so any slot that is missing, empty or fails to parse leaves
        /// its field at the reset value. Call it after the param strings are filled and before
        /// reading profile, web-access or date fields.
        /// </summary>
        public void putArgument()
        {
            string s;
            // The same culture is used by faitArgument, so the yyyy/MM/dd HH:mm:ss dates
            // round-trip; fr-FR uses '/' and ':' as its separators, so the text keeps those
            // characters.
            System.Globalization.CultureInfo cInfo = new System.Globalization.CultureInfo("fr-FR");
            // Resetting everything before any param is checked means that an empty param string
            // clears the fields it would have filled, instead of keeping values from an earlier
            // call.
            profilSignage = 0;
            profilMessage = 0;
            separateur = "";
            startingLevelmz = "";
            statsConfig = "";
            jobStats = 0;
            webAccessFlag = 0;
            webAccessRights = 0;
            webAccessRights2 = 0;
            webAccessval1 = 0;
            webAccessS1 = "";
            webAccessval2 = 0;
            webAccessS2 = "";
            webAccessval3 = 0;
            webAccessS3 = "";
            webAccessval4 = 0;
            webAccessS4 = "";
            webAccessS5 = "";
            webAccessS6 = "";
            webAccessS7 = "";
            webAccessS7i = 0;
            webAccessS8 = "";
            webAccessS8i = 0;
            webAccessS8v = 0;

            everywhereUserType = 0;
            scheduleUserType = 0;
            scheduleAdvancedMode = 0;

            bookingEMail = "";
            googleAutenticator = "";
            microsoftAutenticator = "";
            googleAutenticatorTemp = "";
            code2FA = "";
            phone= "";
            company = "";
            
            MicrosoftTenant="";
            MicrosoftAppId = "";
            MicrosoftAppSecret = "";
            MicrosoftAuthority = "";

            authorizeMediasDirectoryId1 = 0;
            authorizeMediasDirectoryId2 = 0;
            authorizeMediasDirectoryId3 = 0;
            uniqueID = 0;
            lastModified = new System.DateTime(1900, 1, 1);
            lastModifiedFamily = new System.DateTime(1900, 1, 1);
            everyWhereLimitedUserSL = 0;

            jobTitle = "";

            authorizedRoomIds = "";
            redmineUser = "";
            authorizedRoomNames = "";
            mediasAttachedPictos = "";
            mediasAttachedGeneral = "";
            deleteDate = new System.DateTime(1900, 1, 1);
            deleteState = 0;
            disabledAccount = 0;
            customAppUrl = "";
            AIApiKey = "";
            // The list is replaced, not cleared, so any list reference obtained earlier keeps its
            // old entries.
            this.slRightL1 = new System.Collections.Generic.List<SElementRights>();
            // An empty or null param2 skips all seven of its slots, leaving their fields at the
            // values just reset.
            if (param2 != null && param2 != "")
            {
                // This parse has no try block, so a non-numeric slot 1 throws out of putArgument,
                // and every field decoded after this point keeps its reset value.
                s = getArgument(param2, 1);// profil signage
                if (s != "")
                {
                    this.profilSignage = System.Int32.Parse(s);
                }
                // separateur and startingLevelmz are taken as raw strings, and an empty slot gives
                // "".
                this.separateur = getArgument(param2, 2);
                s = getArgument(param2, 3);// profil messages
                if (s != "")
                {
                    this.profilMessage = System.Int32.Parse(s);
                }
                this.startingLevelmz = getArgument(param2, 4);
                s = getArgument(param2, 5); // droit rattachés
                if (s != "")
                {
                    int index = 0;
                    string s2 = "";
                    string s3 = "";

                    // Splits on commas, then each item on its first colon. For example "12:3,40:1"
                    // yields (12,3) and then (40,1), and s reaches "" after the last item.
                    while (s != "")
                    {
                        index = s.IndexOf(',');
                        if (index != -1)
                        {
                            s2 = s.Substring(0, index);
                            s = s.Substring(index + 1);
                        }
                        else
                        {
                            s2 = s;
                            s = "";
                        }
                        // An item without a colon is skipped silently, so "12:3,x,40:1" still
                        // gives two entries.
                        index = s2.IndexOf(':');
                        if (index != -1)
                        {
                            s3 = s2.Substring(index + 1);
                            s2 = s2.Substring(0, index);

                            // These parses have no try block: a non-numeric user id or right, or
                            // an empty side such as ":3", throws out of putArgument.
                            int userID = System.Int32.Parse(s2);
                            int right = System.Int32.Parse(s3);
                            SElementRights s__ = new SElementRights();
                            s__._userID = userID;
                            s__._right = right;
                            this.slRightL1.Add(s__);
                        }
                    }
                }
                // Slots 6 and 7 are read after the rights list, but because the slots are
                // addressed by index this order has no effect on the values.
                this.statsConfig = getArgument(param2, 6);
                s = getArgument(param2, 7);
                if (s != "")
                {
                    // From here on each numeric slot has its own try block; text that cannot be
                    // parsed leaves the field at its reset value, for example "7a" gives jobStats
                    // 0.
                    try
                    {
                        this.jobStats = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
            }
            // Only slots 7 to 23 of param4 are read, matching what faitArgument writes.
            if (param4 != null && param4 != "")
            {
                s = getArgument(param4, 7);
                if (s != "")
                {
                    try
                    {
                        this.webAccessRights = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }

                s = getArgument(param4, 8);
                if (s != "")
                {
                    try
                    {
                        this.webAccessFlag = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                s = getArgument(param4, 9);
                if (s != "")
                {
                    try
                    {
                        this.webAccessval1 = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }

                s = getArgument(param4, 10);
                if (s != "")
                {
                    try
                    {
                        this.webAccessval2 = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                s = getArgument(param4, 11);
                if (s != "")
                {
                    try
                    {
                        this.webAccessval3 = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                s = getArgument(param4, 12);
                if (s != "")
                {
                    try
                    {
                        this.webAccessval4 = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                // The seven string slots 13 to 19 are copied as they come, with no parsing.
                this.webAccessS1 = getArgument(param4, 13);
                this.webAccessS2 = getArgument(param4, 14);
                this.webAccessS3 = getArgument(param4, 15);
                this.webAccessS4 = getArgument(param4, 16);
                this.webAccessS5 = getArgument(param4, 17);
                this.webAccessS6 = getArgument(param4, 18);
                this.webAccessS7 = getArgument(param4, 19);
                s = getArgument(param4, 20);
                if (s != "")
                {
                    try
                    {
                        this.webAccessS7i = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }

                s = getArgument(param4, 21);
                if (s != "")
                {
                    try
                    {
                        this.everywhereUserType = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                s = getArgument(param4, 22);
                if (s != "")
                {
                    try
                    {
                        this.scheduleUserType = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                s = getArgument(param4, 23);
                if (s != "")
                {
                    try
                    {
                        this.scheduleAdvancedMode = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
            }
            // The four Microsoft values are taken from param5 slots 1 to 4 as plain strings.
            if (param5 != null && param5 != "")
            {
                this.MicrosoftTenant = getArgument(param5, 1);
                this.MicrosoftAppId= getArgument(param5, 2);
                this.MicrosoftAppSecret= getArgument(param5, 3);
                this.MicrosoftAuthority = getArgument(param5, 4);

            }
            // The extra braces around each if only open a scope; the behaviour is the same as in
            // the param4 block.
            if (param6 != null && param6 != "")
            {
                s = getArgument(param6, 1);
                {
                    if (s != "")
                    {
                        try
                        {
                            this.authorizeMediasDirectoryId1 = System.Int32.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                }
                s = getArgument(param6, 2);
                {
                    if (s != "")
                    {
                        try
                        {
                            this.authorizeMediasDirectoryId2 = System.Int32.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                }
                s = getArgument(param6, 3);
                {
                    if (s != "")
                    {
                        try
                        {
                            this.authorizeMediasDirectoryId3 = System.Int32.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                }
                s = getArgument(param6, 4);
                {
                    if (s != "")
                    {
                        try
                        {
                            this.uniqueID = System.Int32.Parse(s);
                        }
                        catch
                        {
                        }
                    }
                }
                this.webAccessS8 = getArgument(param6, 5);
                s = getArgument(param6, 6);
                if (s != "")
                {
                    try
                    {
                        this.webAccessS8i = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }

                s = getArgument(param6, 7);
                if (s != "")
                {
                    try
                    {
                        this.webAccessS8v = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                this.bookingEMail = getArgument(param6, 8);

                this.googleAutenticator = getArgument(param6, 9);
                this.googleAutenticatorTemp = getArgument(param6, 10);
                this.code2FA = getArgument(param6, 11);
                this.phone = getArgument(param6, 12);
                // Slot 13 is neither read here nor written by faitArgument, so company sits in
                // slot 14.
                this.company = getArgument(param6, 14);
                s = getArgument(param6, 15);
                if (s != "")
                {
                    try
                    {
                        // ParseExact requires the full pattern, so text in any other shape is
                        // rejected and the 1900-01-01 default stays.
                        this.lastModified = System.DateTime.ParseExact(s, "yyyy/MM/dd HH:mm:ss", cInfo);
                    }
                    catch { }
                }
                s = getArgument(param6, 16);
                if (s != "")
                {
                    try
                    {
                        this.lastModifiedFamily = System.DateTime.ParseExact(s, "yyyy/MM/dd HH:mm:ss", cInfo);
                    }
                    catch { }
                }

                s = getArgument(param6, 17);
                if (s != "")
                {
                    try
                    {
                        this.everyWhereLimitedUserSL = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                this.jobTitle = getArgument(param6, 18);
                s = getArgument(param6, 19);
                if (s != "")
                {
                    try
                    {
                        this.webAccessRights2 = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                this.microsoftAutenticator = getArgument(param6, 20);

            }
            // Slots 1 to 9 of param8 hold the room, picture, deletion, app URL, disabled and
            // redmine values.
            if (param8 != null && param8 != "")
            {
                this.authorizedRoomIds = getArgument(param8, 1);
                this.authorizedRoomNames = getArgument(param8, 2);
                this.mediasAttachedPictos = getArgument(param8, 3);
                s = getArgument(param8, 4);
                if (s != "")
                {
                    try
                    {
                        this.deleteDate = System.DateTime.ParseExact(s, "yyyy/MM/dd HH:mm:ss", cInfo);
                    }
                    catch { }
                }
                s = getArgument(param8, 5);
                if (s != "")
                {
                    try
                    {
                        this.deleteState = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                this.mediasAttachedGeneral = getArgument(param8, 6);
                this.customAppUrl = getArgument(param8, 7);
                s = getArgument(param8, 8);
                if (s != "")
                {
                    try
                    {
                        this.disabledAccount = System.Int32.Parse(s);
                    }
                    catch
                    {
                    }
                }
                this.redmineUser = getArgument(param8, 9);
            }
        }
        /// <summary>
        /// Rebuilds param2, param4, param5, param6 and param8 from the decoded fields, the reverse
        /// of putArgument with the same slot numbers. Run it before the param strings are saved or
        /// copied, or changes to decoded fields are lost.
        /// </summary>
        public void faitArgument()
        {
            System.Globalization.CultureInfo cInfo = new System.Globalization.CultureInfo("fr-FR");
            // Each param string is rebuilt from empty, so a field that is now zero or ""
            // disappears from its slot. param1, param3 and param7 are left unchanged.
            this.param2 = "";
            this.param4 = "";
            this.param5 = "";
            this.param6 = "";
            this.param8 = "";
            // A slot is written only for a non-zero int or a non-empty string; putArgument's reset
            // gives back 0 or "" for every slot skipped.
            if (this.profilSignage != 0)
            {
                this.param2 = addArgument(this.param2, 1, this.profilSignage.ToString()); // profil signage
            }
            if (this.separateur != "")
            {
                this.param2 = addArgument(this.param2, 2, this.separateur);
            }
            if (this.profilMessage != 0)
            {
                this.param2 = addArgument(this.param2, 3, this.profilMessage.ToString()); // profil messages
            }
            if (this.startingLevelmz != "")
            {
                this.param2 = addArgument(this.param2, 4, this.startingLevelmz);
            }
            // Joins the rights as "userID:right" with commas, for example entries (12,3) and
            // (40,1) give "12:3,40:1", which putArgument splits back into the same list.
            if (this.slRightL1.Count != 0)
            {
                string s_ = "";
                for (int k = 0; k < this.slRightL1.Count; k++)
                {
                    if (s_ != "")
                    {
                        s_ += ",";
                    }
                    s_ += this.slRightL1[k]._userID.ToString() + ":" + this.slRightL1[k]._right.ToString();
                }
                this.param2 = addArgument(this.param2, 5, s_); // droits rattachées
            }
            if (this.statsConfig != "")
            {
                this.param2 = addArgument(this.param2, 6, this.statsConfig);
            }
            if (this.jobStats != 0)
            {
                this.param2 = addArgument(this.param2, 7, this.jobStats.ToString());
            }
            // param4 starts empty and only slots 7 to 23 are written, so anything held in slots 1
            // to 6 before this call is not kept.
            if (this.webAccessRights != 0)
            {
                this.param4 = addArgument(this.param4, 7, this.webAccessRights.ToString());
            }
            if (this.webAccessFlag != 0)
            {
                this.param4 = addArgument(this.param4, 8, this.webAccessFlag.ToString());
            }
            if (this.webAccessval1 != 0)
            {
                this.param4 = addArgument(this.param4, 9, this.webAccessval1.ToString());
            }
            if (this.webAccessval2 != 0)
            {
                this.param4 = addArgument(this.param4, 10, this.webAccessval2.ToString());
            }
            if (this.webAccessval3 != 0)
            {
                this.param4 = addArgument(this.param4, 11, this.webAccessval3.ToString());
            }
            if (this.webAccessval4 != 0)
            {
                this.param4 = addArgument(this.param4, 12, this.webAccessval4.ToString());
            }
            if (this.webAccessS1 != "")
            {
                this.param4 = addArgument(this.param4, 13, this.webAccessS1);
            }
            if (this.webAccessS2 != "")
            {
                this.param4 = addArgument(this.param4, 14, this.webAccessS2);
            }
            if (this.webAccessS3 != "")
            {
                this.param4 = addArgument(this.param4, 15, this.webAccessS3);
            }
            if (this.webAccessS4 != "")
            {
                this.param4 = addArgument(this.param4, 16, this.webAccessS4);
            }
            if (this.webAccessS5 != "")
            {
                this.param4 = addArgument(this.param4, 17, this.webAccessS5);
            }
            if (this.webAccessS6 != "")
            {
                this.param4 = addArgument(this.param4, 18, this.webAccessS6);
            }
            if (this.webAccessS7 != "")
            {
                this.param4 = addArgument(this.param4, 19, this.webAccessS7);
            }
            if (this.webAccessS7i != 0)
            {
                this.param4 = addArgument(this.param4, 20, this.webAccessS7i.ToString());
            }
            if (this.everywhereUserType != 0)
            {
                this.param4 = addArgument(this.param4, 21, this.everywhereUserType.ToString());
            }
            if (this.scheduleUserType != 0)
            {
                this.param4 = addArgument(this.param4, 22, this.scheduleUserType.ToString());
            }
            if (this.scheduleAdvancedMode != 0)
            {
                this.param4 = addArgument(this.param4, 23, this.scheduleAdvancedMode.ToString());
            }

            // Each of the four Microsoft strings is written only when non-empty, into param5 slots
            // 1 to 4.
            if (this.MicrosoftTenant != "")
            {
                this.param5 = addArgument(this.param5, 1, this.MicrosoftTenant);
            }
            if (this.MicrosoftAppId != "")
            {
                this.param5 = addArgument(this.param5, 2, this.MicrosoftAppId);
            }
            if (this.MicrosoftAppSecret != "")
            {
                this.param5 = addArgument(this.param5, 3, this.MicrosoftAppSecret);
            }
            if (this.MicrosoftAuthority != "")
            {
                this.param5 = addArgument(this.param5, 4, this.MicrosoftAuthority);
            }

            // The directory ids and uniqueID fill param6 slots 1 to 4; an id of 0 is left out.
            if (this.authorizeMediasDirectoryId1 != 0)
            {
                this.param6 = addArgument(this.param6, 1, this.authorizeMediasDirectoryId1.ToString());
            }

            if (this.authorizeMediasDirectoryId2 != 0)
            {
                this.param6 = addArgument(this.param6, 2, this.authorizeMediasDirectoryId2.ToString());
            }

            if (this.authorizeMediasDirectoryId3 != 0)
            {
                this.param6 = addArgument(this.param6, 3, this.authorizeMediasDirectoryId3.ToString());
            }

            if (this.uniqueID != 0)
            {
                this.param6 = addArgument(this.param6, 4, this.uniqueID.ToString());
            }

            if (this.webAccessS8 != "")
            {
                this.param6 = addArgument(this.param6, 5, this.webAccessS8);
            }
            if (this.webAccessS8i != 0)
            {
                this.param6 = addArgument(this.param6, 6, this.webAccessS8i.ToString());
            }
            if (this.webAccessS8v != 0)
            {
                this.param6 = addArgument(this.param6, 7, this.webAccessS8v.ToString());
            }
            if (this.bookingEMail != "")
            {
                this.param6 = addArgument(this.param6, 8, this.bookingEMail);
            }

            if (this.googleAutenticator != "")
            {
                this.param6 = addArgument(this.param6, 9, this.googleAutenticator);
            }
            if (this.googleAutenticatorTemp != "")
            {
                this.param6 = addArgument(this.param6, 10, this.googleAutenticatorTemp);
            }
            if (this.code2FA != "")
            {
                this.param6 = addArgument(this.param6, 11, this.code2FA);
            }
            if (this.phone != "")
            {
                this.param6 = addArgument(this.param6, 12, this.phone);
            }
            if (this.company != "")
            {
                // Slot 14, not 13, so the index matches where putArgument reads company.
                this.param6 = addArgument(this.param6, 14, this.company);
            }
            // Dates still at the 1900-01-01 marker are left out; any other date is written as
            // yyyy/MM/dd HH:mm:ss, which putArgument's ParseExact expects.
            if (this.lastModified != new System.DateTime(1900, 1, 1))
            {
                string s = this.lastModified.ToString("yyyy/MM/dd HH:mm:ss", cInfo);
                this.param6 = addArgument(this.param6, 15, s);
            }
            if (this.lastModifiedFamily != new System.DateTime(1900, 1, 1))
            {
                string s = this.lastModifiedFamily.ToString("yyyy/MM/dd HH:mm:ss", cInfo);
                this.param6 = addArgument(this.param6, 16, s);
            }
            if (this.everyWhereLimitedUserSL != 0)
            {
                this.param6 = addArgument(this.param6, 17, this.everyWhereLimitedUserSL.ToString());
            }
            if (this.jobTitle != "")
            {
                this.param6 = addArgument(this.param6, 18, this.jobTitle);
            }
            if (this.webAccessRights2 != 0)
            {
                this.param6 = addArgument(this.param6, 19, this.webAccessRights2.ToString());
            }
            if (this.microsoftAutenticator != "")
            {
                this.param6 = addArgument(this.param6, 20, this.microsoftAutenticator);
            }


            // param8 follows the same rules: strings when non-empty, deleteDate when not at the
            // marker, ints when non-zero.
            if (this.authorizedRoomIds != "")
            {
                this.param8 = addArgument(this.param8, 1, this.authorizedRoomIds);
            }
            if (this.authorizedRoomNames != "")
            {
                this.param8 = addArgument(this.param8, 2, this.authorizedRoomNames);
            }
            if (this.mediasAttachedPictos != "")
            {
                this.param8 = addArgument(this.param8, 3, this.mediasAttachedPictos);
            }
            if (this.deleteDate != new System.DateTime(1900, 1, 1))
            {
                string s = this.deleteDate.ToString("yyyy/MM/dd HH:mm:ss", cInfo);
                this.param8 = addArgument(this.param8, 4, s);
            }
            if (this.deleteState != 0)
            {
                this.param8 = addArgument(this.param8, 5, this.deleteState.ToString());
            }
            if (this.mediasAttachedGeneral != "")
            {
                this.param8 = addArgument(this.param8, 6, this.mediasAttachedGeneral);
            }
            if (this.customAppUrl != "")
            {
                this.param8 = addArgument(this.param8, 7, this.customAppUrl);
            }
            if (this.disabledAccount != 0)
            {
                this.param8 = addArgument(this.param8, 8, this.disabledAccount.ToString());
            }
            if (this.redmineUser != "")
            {
                this.param8 = addArgument(this.param8, 9, this.redmineUser);
            }

        }

        /// <summary>
        /// Sorting orders users by Name1, not Name, using culture-sensitive string.Compare, where a
        /// null Name1 sorts before any string. A non-TVTUser argument throws InvalidCastException,
        /// and null throws when Name1 is read. Because the interface is implemented explicitly, it
        /// is reached only through IComparable, as List.Sort does.
        /// </summary>
        int System.IComparable.CompareTo(object obj)
        {
            TVTUser u = ((TVTUser)obj);
            return (string.Compare(this.Name1, u.Name1));
        }

    }

    /// <summary>
    /// A plain holder of an id and two flags with no behaviour; nothing in this file reads or
    /// writes it.
    /// </summary>
    public class UserDir
    {
        public int Id;
        public bool Attached;
        public bool WriteAccess;
    }
}
