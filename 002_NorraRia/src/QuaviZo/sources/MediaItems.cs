/*
 * Holds one entry of a tree of items that is XML-serialized through its public fields. Dozens of
 * extra settings are packed into the single string paramSEI, so they survive serialization even
 * though the fields that hold them in memory are marked XmlIgnore. putArgument resets those fields
 * and unpacks paramSEI into them; faitArgument trims the text fields and rebuilds paramSEI from
 * them, so after editing a decoded field it must run before the item is saved. CopyMediaItems
 * chains both around clearing the publication fields. The class also formats durations, compares
 * and sorts items, and SElementRights carries one user-id and right pair from the two rights
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Public fields without XmlIgnore are the persisted state; most XmlIgnore fields below mirror
    /// numbered slots of paramSEI and are filled by putArgument, while IsExpanded, IsSelected,
    /// change, fullName and similar fields are in-memory state only.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MediaItems : basicParametersClass, INotifyPropertyChanged, IComparable
    {
        /// <summary>
        /// Written to slot 18 as a comma-separated string such as "3,7,12" and read back by
        /// putArgument.
        /// </summary>
        [XmlIgnore] public List<int> listeDiffuseurs = new List<int>();
        /// <summary>
        /// Used by Level as the fallback value when level is 0.
        /// </summary>
        public int compteur = 0;
        /// <summary>
        /// Selects the label Name supplies for a level-0 node whose name is empty.
        /// </summary>
        public int type = 0;
        /// <summary>
        /// Zero marks a top-level node, which enables the default labels in Name and the compteur
        /// fallback in Level.
        /// </summary>
        public int level = 0;
        public string name;
        public int dirType = 0;
        public string title;
        public string description;
        public string subtype = "";
        public int sizex = 0;
        public int sizey = 0;
        /// <summary>
        /// new DateTime(0) equals DateTime.MinValue, the same value created holds until assigned,
        /// so compare sees two never-set dates as equal.
        /// </summary>
        public DateTime lastModified = new DateTime(0);
        public int company_ID = 0;
        public int duration = 0;
        /// <summary>
        /// Packed store for every slot-backed field; it is current only after faitArgument and
        /// unpacked only by putArgument, so a direct edit on either side stays unseen by the other
        /// until the matching call runs.
        /// </summary>
        public string paramSEI = "";
        /// <summary>
        /// A non-empty value makes makeDuree prefix its text with " *".
        /// </summary>
        public string condSEI = "";
        public string descriptionRTF = "";
        /// <summary>
        /// Backing field for typeIDRens; the constructor and CopyMediaItems write it directly, so
        /// no change notification is raised there.
        /// </summary>
        public int _typeIDRens = 0;
        public string realName = "";
        [XmlIgnore] public string root = "";
        public DateTime created;
        public int encoded = 0;
        public int masterLevel = 0;
        /// <summary>
        /// Stored in slot 22 when non-zero.
        /// </summary>
        public int _widthHeight = 0;
        public string Param6 = "";
        public string canvaId = "";
        public string createdBy = "";
        public string lastModifiedBy = "";
        public string nameForSearch;
        public int lowResFilenamePresent = 0;
        [XmlIgnore] public int thumbnailType = 0;
        [XmlIgnore] public bool tempBool = false;
        [XmlIgnore] public bool mustUpdate = false;
        /// <summary>
        /// var1 to var3 live in slots 1 to 3, var4 in slot 14, var5 in slot 34 and var6 in slot 38;
        /// each is written only when non-zero.
        /// </summary>
        [XmlIgnore] public int var1 = 0;
        [XmlIgnore] public int var2 = 0;
        [XmlIgnore] public int var3 = 0;
        [XmlIgnore] public int var4 = 0;
        [XmlIgnore] public int var5 = 0;
        [XmlIgnore] public int var6 = 0;
        /// <summary>
        /// These booleans, through _mustRePublish1, are packed as bits of slot 5: 1 forbids
        /// opening, 2 forbids modifying, 4 is the first show flag, 8 the custom-title switch, 16
        /// and 32 the two further show flags.
        /// </summary>
        [XmlIgnore] public bool _forbidOpen = false;
        [XmlIgnore] public bool _forbidModify = false;
        [XmlIgnore] public bool _playoutMustShow = false;
        [XmlIgnore] public bool _playoutMustShow1 = false;
        [XmlIgnore] public bool _playoutMustShow2 = false;
        [XmlIgnore] public int _playoutDelay = 0;

        [XmlIgnore] public bool _playoutUseCustomTitle = false;
        [XmlIgnore] public string _playoutCustomTitle = "";
        [XmlIgnore] public string _playoutCustomDescription = "";
        /// <summary>
        /// Each takes 0, 1 or 2 and is stored as two bits of slot 5 (logo 64/128, clock 256/512,
        /// ticker 1024/2048); faitArgument writes no bit for any other value.
        /// </summary>
        [XmlIgnore] public int _logoOn = 0;
        [XmlIgnore] public int _clockOn = 0;
        [XmlIgnore] public int _tickerOn = 0;
        /// <summary>
        /// Bits 4096 and 8192 of slot 5; CopyMediaItems clears both so a copy starts without them.
        /// </summary>
        [XmlIgnore] public bool _mustRePublish = false;
        [XmlIgnore] public bool _mustRePublish1 = false;
        /// <summary>
        /// Date, name and directory use slots 11, 10 and 12, written only while _publishedCount is
        /// non-zero.
        /// </summary>
        [XmlIgnore] public string _publishedDate = "";
        [XmlIgnore] public string _publishedName = "";
        [XmlIgnore] public string _publishedDir = "";
        [XmlIgnore] public string _publishedDir1 = "";
        /// <summary>
        /// Slot 9; it gates slots 10 to 12 in both directions.
        /// </summary>
        [XmlIgnore] public int _publishedCount = 0;
        [XmlIgnore] public bool _publishedState = false;
        [XmlIgnore] public bool _publishedState1 = false;
        [XmlIgnore] public string _publishedWebDate = "";
        [XmlIgnore] public bool attached = false;
        [XmlIgnore] public string _customProp = "";
        /// <summary>
        /// Slot 17 for audio and slot 16 for subtitles; CopyMediaItems copies them directly from
        /// the source.
        /// </summary>
        [XmlIgnore] public int _audioChannel = 0;
        [XmlIgnore] public int _subtitleChannel = 0;
        /// <summary>
        /// Rights list kept in slot 4 as comma-separated "userId:right" pairs; _slRightL1 uses slot
        /// 19 in the same format.
        /// </summary>
        [XmlIgnore] public List<SElementRights> _slRightL = new List<SElementRights>();
        /// <summary>
        /// jobStats uses slot 20, statsConfig slot 21 and googleSync slot 23.
        /// </summary>
        [XmlIgnore] public int jobStats = 0;
        [XmlIgnore] public string statsConfig = "";
        [XmlIgnore] public int googleSync = 0;

        /// <summary>
        /// The three colours use slots 24 to 26, the excel fields slots 28 to 32, author slot 33
        /// and background slot 35.
        /// </summary>
        [XmlIgnore] public int defaultColor1 = 0;
        [XmlIgnore] public int defaultColor2 = 0;
        [XmlIgnore] public int defaultColor3 = 0;
        [XmlIgnore] public int excelExport = 0;
        [XmlIgnore] public string excelSheet = "";
        [XmlIgnore] public string excelName = "";
        [XmlIgnore] public string excelS1 = "";
        [XmlIgnore] public string excelS2 = "";
        [XmlIgnore] public string author = "";
        [XmlIgnore] public string background = "";
        [XmlIgnore] public int tempId = 0;
        /// <summary>
        /// Both flags share slot 36 as bits 1 and 2.
        /// </summary>
        [XmlIgnore] public bool playlistAnnonceur = false;
        [XmlIgnore] public bool playlistStats = false;
        [XmlIgnore] public int soundLevel = 0;
        [XmlIgnore] public List<SElementRights> _slRightL1 = new List<SElementRights>();

        /// <summary>
        /// None of these four is stored in paramSEI or serialized.
        /// </summary>
        [XmlIgnore] public bool change = false;
        [XmlIgnore] public string fullName = "";
        [XmlIgnore] public bool IsExpanded = false;
        [XmlIgnore] public bool IsSelected = false;

        /// <summary>
        /// Only replacing the whole list raises PropertyChanged; adding to or clearing the current
        /// list does not, and putArgument swaps _slRightL without any notification.
        /// </summary>
        [XmlIgnore]
        public List<SElementRights> slRightL
        {
            get { return _slRightL; }
            set 
            { _slRightL = value;
            this.OnPropertyChanged("slRightL");
            }
        }

        [XmlIgnore]
        public List<SElementRights> slRightL1
        {
            get { return _slRightL1; }
            set
            {
                _slRightL1 = value;
                this.OnPropertyChanged("slRightL1");
            }
        }

        /// <summary>
        /// Because this property is XmlIgnore, the value reaches the XML only through the public
        /// field _typeIDRens.
        /// </summary>
        [XmlIgnore]
        public int typeIDRens
        {
            get { return _typeIDRens; }
            set
            {
                _typeIDRens = value;
                this.OnPropertyChanged("typeIDRens");
            }
        }

        /// <summary>
        /// The setter discards the value, so writes must go to compteur.
        /// </summary>
        [XmlIgnore]
        public int Compteur
        {
            get { return compteur; }
            set { }
        }

        /// <summary>
        /// Returns level, or compteur when level is 0; for example, level 0 with compteur 4 gives
        /// 4, and level 2 gives 2. Assignments are discarded.
        /// </summary>
        [XmlIgnore]
        public int Level
        {
            get { if (level != 0) return level; else return compteur; }
            set { }
        }

        [XmlIgnore]
        public int audioChannel
        {
            get { return _audioChannel; }
            set
            {
                _audioChannel = value;
                this.OnPropertyChanged("audioChannel");
            }
        }

        [XmlIgnore]
        public int subtitleChannel
        {
            get { return _subtitleChannel; }
            set
            {
                _subtitleChannel = value;
                this.OnPropertyChanged("subtitleChannel");
            }
        }

        /// <summary>
        /// When name is null or empty on a level-0 node, picks a label from type (0 gives "Designs"
        /// through 5 "Databases") and stores it into name, so the label is kept and later
        /// serialized. Other types and levels return the null or empty name unchanged, and the
        /// setter ignores writes.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get
            {
                if ((name == null) || (name == ""))
                {
                    if (level == 0)
                    {
                        switch (type)
                        {
                            case 0: name = "Designs"; break;
                            case 1: name = "Medias"; break;
                            case 2: name = "Groups"; break;
                            case 3: name = "Commands"; break;
                            case 4: name = "Templates"; break;
                            case 5: name = "Databases"; break;
                        }
                    }
                }
                return name;
            }
            set { }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called only by the setters of slRightL, slRightL1, typeIDRens, audioChannel and
        /// subtitleChannel.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Media item types that hold a downloadable file. SVG files are stored as media files too.
        /// </summary>
        public enum MediaTypes
        {
            Fichier = 1,
            Fichier_SVG = 1,
        }

        /// <summary>
        /// Sets the strings it touches to "" instead of null, so the != "" tests in faitArgument
        /// act as emptiness checks; name, nameForSearch and created keep their defaults (null, null
        /// and DateTime.MinValue).
        /// </summary>
        public MediaItems()
        {
            this.compteur = 0;
            this.change = false;
            this.IsExpanded = false;
            this.IsSelected = false;
            title = "";
            subtype = "";
            description = "";
            descriptionRTF = "";
            paramSEI = "";
            condSEI = "";
            _slRightL = new List<SElementRights>();
            _slRightL1 = new List<SElementRights>();
            var1 = 0;
            var2 = 0;
            var3 = 0;
            var4 = 0;
            var5 = 0;
            var6 = 0;

            jobStats = 0;
            googleSync = 0;
            statsConfig = "";

            defaultColor1 = 0;
            defaultColor2 = 0;
            defaultColor3 = 0;

            _typeIDRens = 0;

            _forbidOpen = false;
            _forbidModify = false;
            _playoutMustShow = false;
            _playoutMustShow1 = false;
            _playoutMustShow2 = false;
            _playoutDelay = 0;


            _playoutUseCustomTitle = false;
            _playoutCustomTitle = "";
            _playoutCustomDescription = "";
            _logoOn = 0;
            _clockOn = 0;
            _tickerOn = 0;
            _mustRePublish = false;
            _mustRePublish1 = false;
            _publishedDate = "";
            _publishedName = "";
            _publishedDir = "";
            _publishedDir1 = "";
            _publishedCount = 0;
            _publishedState = false;
            _publishedState1 = false;
            _publishedWebDate = "";
            _customProp = "";
            _widthHeight = 0;
            listeDiffuseurs = new List<int>();
            _subtitleChannel = 0;
            _audioChannel = 0;

            realName = "";
            Param6 = "";
            lowResFilenamePresent = 0;
            mustUpdate = false;
            canvaId = "";
            createdBy = "";
            lastModifiedBy = "";
            thumbnailType = 0;

            excelExport = 0;
            excelSheet = "";
            excelName = "";
            excelS1 = "";
            excelS2 = "";
            author = "";
            background = "";

            soundLevel = 0;
        }

        /// <summary>
        /// Returns "" for null or empty input, or when len is 5 or less. Otherwise, strings of up
        /// to len - 5 characters are kept, and longer ones are cut to len - 5 characters plus
        /// "...". With len 255, a 300-character name becomes 250 characters and "..." (253 in all),
        /// while a 250-character name is returned as is.
        /// </summary>
        public string valideLongueur(string name, int len)
        {
            string res = "";
            if ((name != null) && (name != "") && (len > 5))
            {
                int taille = name.Length;
                if (taille > len - 5)
                {
                    res = name.Substring(0, len - 5) + "...";
                }
                else
                    res = name;
            }
            return res;
        }

        /// <summary>
        /// Checks the listed fields in order and returns false at the first difference, or for a
        /// null argument. type, sizex, sizey, company_ID, realName and the XmlIgnore fields are not
        /// checked, so items differing only there compare equal. Decoded settings count only
        /// through the paramSEI text, which matters only as far as faitArgument has packed them.
        /// </summary>
        public bool compare(MediaItems mi)
        {
            bool res = true;
            try 
            {
                if (mi == null) return false;
                if (this.level != mi.level) return false;
                if (this.name != mi.name) return false;
                if (this.dirType != mi.dirType) return false;
                if (this.title != mi.title) return false;
                if (this.description != mi.description) return false;
                if (this.subtype != mi.subtype) return false;
                if (this.duration != mi.duration) return false;
                if (this.paramSEI != mi.paramSEI) return false;
                if (this.condSEI != mi.condSEI) return false;
                if (this.typeIDRens != mi.typeIDRens) return false;
                if (this.created != mi.created) return false;
                if (this.lastModified != mi.lastModified) return false;
                if (this.Param6 != mi.Param6) return false;
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Takes milliseconds and truncates them to whole seconds; anything under one second adds
        /// no time part, leaving only the " *" marker when condSEI is set. The tests use strict
        /// &gt;, so exactly 3600 s is shown as " (60:00)" and exactly 60 s as " (60s)".
        /// </summary>
        public string makeDuree(int duration)
        {
            string res = "";

            if (condSEI != "")
                res = " *";

            duration /= 1000;
            if (duration > 0)
            {
                // For example, 3725000 ms is 3725 s, shown as " (1:02:05)"; 90000 ms gives "
                // (1:30)", and 45000 ms gives " (45s)".
                if (duration > 3600)
                    res += " (" + (duration / 3600).ToString() + ":" + ((duration % 3600) / 60).ToString("00") + ":" + (duration % 60).ToString("00") + ")";
                else if (duration > 60)
                    res += " (" + (duration / 60).ToString() + ":" + (duration % 60).ToString("00") + ")";
                else
                    res += " (" + (duration).ToString() + "s)";
            }
            return res;
        }

        /// <summary>
        /// Always produces h:mm:ss with unpadded hours that keep counting past 24; for example,
        /// 3725000 ms gives "1:02:05" and 0 gives "0:00:00".
        /// </summary>
        public string makeDuree1(int duration)
        {
            string res = "";

            duration /= 1000;
            res = (duration / 3600).ToString() + ":" + ((duration % 3600) / 60).ToString("00") + ":" + (duration % 60).ToString("00");            

            return res;
        }

        /// <summary>
        /// Any failure (null, empty, non-numeric or outside the int range) yields 0, so "0" and bad
        /// input look the same; putArgument relies on this to turn malformed slots into defaults.
        /// </summary>
        public int tryIntParse(string res)
        {
            int resInt = 0;
            try
            {
                resInt = int.Parse(res);
            }
            catch { }
            return resInt;
        }

        /// <summary>
        /// Resets every slot-backed field to its default first, so a slot missing from paramSEI
        /// clears a stale value instead of keeping it, then reads slots 1 to 38 in turn. A slot
        /// that comes back as "" leaves the default in place. _publishedState and _publishedState1
        /// are neither reset nor read here.
        /// </summary>
        public void putArgument()
        {
            this._slRightL = new List<SElementRights>();
            this._slRightL1 = new List<SElementRights>();
            this.var1 = 0;
            this.var2 = 0;
            this.var3 = 0;
            this.var4 = 0;
            this.var5 = 0;
            this.var6 = 0;

            this.jobStats = 0;
            this.googleSync = 0;
            this.statsConfig = "";

            _forbidOpen = false;
            _forbidModify = false;
            _playoutMustShow = false;
            _playoutMustShow1 = false;
            _playoutMustShow2 = false;
            _playoutDelay = 0;
            _playoutUseCustomTitle = false;
            _playoutCustomTitle = "";
            _playoutCustomDescription = "";

            excelExport = 0;
            excelSheet = "";
            excelName = "";
            excelS1 = "";
            excelS2 = "";
            author = "";
            background = "";

            _logoOn = 0;
            _clockOn = 0;
            _tickerOn = 0;
            _mustRePublish = false;
            _mustRePublish1 = false;
            _publishedDate = "";
            _publishedName = "";
            _publishedDir = "";
            _publishedDir1 = "";
            _publishedCount = 0;
            _publishedWebDate = "";
            _customProp = "";
            _subtitleChannel = 0;
            _audioChannel = 0;
            _widthHeight = 0;
            listeDiffuseurs = new List<int>();
            thumbnailType = 0;

            playlistAnnonceur = false;
            playlistStats = false;

            soundLevel = 0;

            // An exception during decoding stops it there and is swallowed; fields for the later
            // slots keep the defaults set above.
            try
            {
                string argument = "";
                string valeur = "";
                string valeur2 = "";
                int find = 0;
            // A null or empty paramSEI leaves every field at its reset default.
            if ((this.paramSEI != null) && (this.paramSEI != ""))
            {
                argument = getArgument(this.paramSEI, 1);
                if (argument != "") var1 = tryIntParse(argument);
                
                argument = getArgument(this.paramSEI, 2);
                if (argument != "") var2 = tryIntParse(argument);
                
                argument = getArgument(this.paramSEI, 3);
                if (argument != "") var3 = tryIntParse(argument);
                
                // Slot 4 is a comma list of "userId:right" pairs; for example, "12:3,15:1" adds
                // (12,3) and (15,1) to _slRightL. Pieces without a colon are skipped, and
                // non-numeric halves become 0.
                argument = getArgument(this.paramSEI, 4);
                if (argument != "")
                {
                    // Each pass cuts the first piece off the remainder; a trailing comma leaves
                    // "", which ends the loop.
                    while (argument != "")
                    {
                        find = argument.IndexOf(',');
                        if (find != -1)
                        {
                            valeur = argument.Substring(0, find);
                            argument = argument.Substring(find + 1);
                        }
                        else
                        {
                            valeur = argument;
                            argument = "";
                        }
                        find = valeur.IndexOf(':');
                        if (find != -1)
                        {
                            valeur2 = valeur.Substring(find + 1);
                            valeur = valeur.Substring(0, find);
                            int userId = tryIntParse(valeur);
                            int right = tryIntParse(valeur2);
                            SElementRights er = new SElementRights();
                            er._userID = userId;
                            er._right = right;
                            this._slRightL.Add(er);
                        }
                    }
                }

                // Slot 5 is the bit field built in faitArgument; for example, 514 = 512 + 2 sets
                // _forbidModify and _clockOn = 2.
                argument = getArgument(this.paramSEI, 5);
                if (argument != "")
                {
                    int flag = tryIntParse(argument);
                    if ((flag & 1) == 1) _forbidOpen = true;
                    if ((flag & 2) == 2) _forbidModify = true;
                    if ((flag & 4) == 4) _playoutMustShow = true;
                    if ((flag & 8) == 8) _playoutUseCustomTitle = true;
                    if ((flag & 16) == 16) _playoutMustShow1 = true;
                    if ((flag & 32) == 32) _playoutMustShow2 = true;
                    if ((flag & 64) == 64) _logoOn = 1;
                    // When both bits of a pair are set, the later test wins, so _logoOn ends as 2;
                    // the clock and ticker pairs behave the same way.
                    if ((flag & 128) == 128) _logoOn = 2;
                    if ((flag & 256) == 256) _clockOn = 1;
                    if ((flag & 512) == 512) _clockOn = 2;
                    if ((flag & 1024) == 1024) _tickerOn = 1;
                    if ((flag & 2048) == 2048) _tickerOn = 2;
                    if ((flag & 4096) == 4096) _mustRePublish = true;
                    if ((flag & 8192) == 8192) _mustRePublish1 = true;
                }

                argument = getArgument(this.paramSEI, 6);
                if (argument != "")
                {
                    _playoutCustomTitle = argument;
                }

                argument = getArgument(this.paramSEI, 7);
                if (argument != "")
                {
                    _playoutCustomDescription = argument;
                }

                argument = getArgument(this.paramSEI, 8);
                if (argument != "") _playoutDelay = tryIntParse(argument);

                // Slots 10 to 12 are read only when the count parses as positive; a zero, negative
                // or malformed count leaves name, date and directory empty even if those slots are
                // present.
                argument = getArgument(this.paramSEI, 9);
                if (argument != "")
                {
                    _publishedCount = tryIntParse(argument);
                    if (_publishedCount > 0)
                    {
                        argument = getArgument(this.paramSEI, 10);
                        if (argument != "")
                        {
                            _publishedName = argument;
                        }
                        argument = getArgument(this.paramSEI, 11);
                        if (argument != "")
                        {
                            _publishedDate = argument;
                        }
                        argument = getArgument(this.paramSEI, 12);
                        if (argument != "")
                        {
                            _publishedDir = argument;
                        }
                    }
                }

                argument = getArgument(this.paramSEI, 13);
                if (argument != "")
                {
                    _publishedWebDate = argument;
                }

                argument = getArgument(this.paramSEI, 14);
                    if (argument != "") 
                        var4 = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 15);
                if (argument != "")
                {
                    _customProp = argument;
                }

                argument = getArgument(this.paramSEI, 16);
                if (argument != "")
                {
                    _subtitleChannel = tryIntParse(argument);
                }

                argument = getArgument(this.paramSEI, 17);
                if (argument != "")
                {
                    _audioChannel = tryIntParse(argument);
                }

                // Empty pieces are skipped, so "3,,5" gives [3, 5], while non-numeric pieces are
                // kept as 0.
                argument = getArgument(this.paramSEI, 18);
                if (argument != "")
                {
                    string valM = "";
                    while (argument != "")
                    {
                        find = argument.IndexOf(',');
                        if (find != -1)
                        {
                            valM = argument.Substring(0, find);
                            argument = argument.Substring(find + 1);
                        }
                        else
                        {
                            valM = argument;
                            argument = "";
                        }
                        if (valM != "")
                        {
                            int index = tryIntParse(valM);
                            listeDiffuseurs.Add(index);
                        }
                    }
                }

                // Same "userId:right" format as slot 4, filling _slRightL1.
                argument = getArgument(this.paramSEI, 19);
                if (argument != "")
                {
                    while (argument != "")
                    {
                        find = argument.IndexOf(',');
                        if (find != -1)
                        {
                            valeur = argument.Substring(0, find);
                            argument = argument.Substring(find + 1);
                        }
                        else
                        {
                            valeur = argument;
                            argument = "";
                        }
                        find = valeur.IndexOf(':');
                        if (find != -1)
                        {
                            valeur2 = valeur.Substring(find + 1);
                            valeur = valeur.Substring(0, find);
                            int userId = tryIntParse(valeur);
                            int right = tryIntParse(valeur2);
                            SElementRights er = new SElementRights();
                            er._userID = userId;
                            er._right = right;
                            this._slRightL1.Add(er);
                        }
                    }
                }

                argument = getArgument(this.paramSEI, 20);
                if (argument != "") 
                    jobStats = tryIntParse(argument);

                // These text slots (21, 29 to 33 and 35) are assigned straight from getArgument,
                // without the emptiness test used for the other slots.
                statsConfig = getArgument(this.paramSEI, 21);

                argument = getArgument(this.paramSEI, 22);
                if (argument != "") _widthHeight = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 23);
                if (argument != "")
                    googleSync = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 24);
                if (argument != "")
                    defaultColor1 = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 25);
                if (argument != "")
                    defaultColor2 = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 26);
                if (argument != "")
                    defaultColor3 = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 27);
                if (argument != "")
                    thumbnailType = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 28);
                if (argument != "")
                    excelExport = tryIntParse(argument);

                excelSheet = getArgument(this.paramSEI, 29);
                excelName = getArgument(this.paramSEI, 30);
                excelS1 = getArgument(this.paramSEI, 31);
                excelS2 = getArgument(this.paramSEI, 32);
                author = getArgument(this.paramSEI, 33);

                argument = getArgument(this.paramSEI, 34);
                if (argument != "")
                    var5 = tryIntParse(argument);
                background = getArgument(this.paramSEI, 35);

                // Bit 1 sets playlistAnnonceur and bit 2 sets playlistStats, matching flag1 in
                // faitArgument.
                argument = getArgument(this.paramSEI, 36);
                if (argument != "")
                {
                    int flag = 0;
                    try
                    {
                        flag = tryIntParse(argument);
                    }
                    catch { }
                    if ((flag & 1) != 0) playlistAnnonceur = true;
                    if ((flag & 2) != 0) playlistStats = true;
                }

                argument = getArgument(this.paramSEI, 37);
                if (argument != "")
                    soundLevel = tryIntParse(argument);

                argument = getArgument(this.paramSEI, 38);
                if (argument != "") 
                    var6 = tryIntParse(argument);
            }
            }
            catch { }
        }

        /// <summary>
        /// Copies the persisted content fields from source, but not name, type, level, dirType,
        /// created, encoded or masterLevel. putArgument must follow the copy of paramSEI so the
        /// decoded fields come from source. The publication fields are cleared after decoding,
        /// because decoding would restore them, and faitArgument runs last to rebuild paramSEI
        /// without slots 9 to 13 and the republish bits. A null source throws
        /// NullReferenceException at the first line.
        /// </summary>
        public void CopyMediaItems(MediaItems source)
        {
            description = source.description;
            title = source.title;
            subtype = source.subtype;
            sizex = source.sizex;
            sizey = source.sizey;
            lastModified = source.lastModified;
            company_ID = source.company_ID;
            duration = source.duration;
            paramSEI = source.paramSEI;
            condSEI = source.condSEI;
            descriptionRTF = source.descriptionRTF;
            _typeIDRens = source._typeIDRens;
            realName = source.realName;
            _subtitleChannel = source._subtitleChannel;
            _audioChannel = source._audioChannel;

            Param6 = source.Param6;
            canvaId = source.canvaId;
            createdBy = source.createdBy;
            lastModifiedBy = source.lastModifiedBy;

            putArgument();

            _publishedDate = "";
            _publishedName = "";
            _publishedDir = "";
            _publishedDir1 = "";
            _publishedCount = 0;
            _publishedWebDate = "";
            _mustRePublish = false;
            _mustRePublish1 = false;
            _publishedState = false;
            _publishedState1 = false;

            faitArgument();
        }

        /// <summary>
        /// Works in two stages, each with its own try. First it shortens the text fields through
        /// valideLongueur, which also turns null into "". Then it rebuilds paramSEI from scratch. A
        /// field at its default (0, "", false or an empty list) writes no slot, and putArgument's
        /// reset restores that default when the slot is absent.
        /// </summary>
        public void faitArgument()
        {
            try
            {
                name = valideLongueur(name, 255);
                subtype = valideLongueur(subtype, 255);
                title = valideLongueur(title, 255);
                description = valideLongueur(description, 255);
                // Carriage returns become spaces and trailing newlines are dropped; for example,
                // "a\r\nb\r\n" becomes "a \nb ". The one-for-one replacement keeps the length set
                // by valideLongueur.
                description = description.Replace('\r', ' ');
                description = description.TrimEnd('\n');
                description = description.TrimEnd('\r');
                realName = valideLongueur(realName, 255);
            }
            catch { }

            try
            {
            // Starting from "" means a slot whose field is now at its default disappears from the
            // string; addArgument is called in slot order 1 to 38.
            this.paramSEI = "";

            if (this.var1 != 0)
                this.paramSEI = addArgument(this.paramSEI, 1, this.var1.ToString());
            if (this.var2 != 0)
                this.paramSEI = addArgument(this.paramSEI, 2, this.var2.ToString());
            if (this.var3 != 0)
                this.paramSEI = addArgument(this.paramSEI, 3, this.var3.ToString());

            if (this._slRightL.Count != 0)
            {
                string res = "";
                for(int i = 0; i < this._slRightL.Count; i ++)
                {
                    if (res != "")
                        res += ",";
                    res += this._slRightL[i]._userID.ToString() + ":" + this._slRightL[i]._right.ToString();
                }
                this.paramSEI = addArgument(this.paramSEI, 4, res);
            }

            int flag = 0;
            if (_forbidOpen)
                flag += 1;
            if (_forbidModify) 
                flag += 2;
            if (_playoutMustShow) 
                flag += 4;
            if (_playoutUseCustomTitle) 
                flag += 8;
            if (_playoutMustShow1) flag += 16;
            if (_playoutMustShow2) flag += 32;
            // Each shifted constant equals the bit putArgument tests: 512 >> 3 is 64, 1024 >> 3 is
            // 128, and so on up to 65536 >> 3 = 8192. For example, _forbidModify with _clockOn = 2
            // gives 2 + 512 = 514.
            if (_logoOn == 1) flag += (512 >> 3);
            if (_logoOn == 2) flag += (1024 >> 3);
            if (_clockOn == 1) flag += (2048 >> 3);
            if (_clockOn == 2) flag += (4096 >> 3);
            if (_tickerOn == 1) flag += (8192 >> 3);
            if (_tickerOn == 2) flag += (16384 >> 3);
            if (_mustRePublish) flag += (32768 >> 3);
            if (_mustRePublish1) flag += (65536 >> 3);
            if (flag != 0)
                this.paramSEI = addArgument(this.paramSEI, 5, flag.ToString());

            if (_playoutCustomTitle != "")
            {
                this.paramSEI = addArgument(this.paramSEI, 6, _playoutCustomTitle);
            }
            if (_playoutCustomDescription != "")
            {
                this.paramSEI = addArgument(this.paramSEI, 7, _playoutCustomDescription);
            }
            if (_playoutDelay != 0)
                this.paramSEI = addArgument(this.paramSEI, 8, _playoutDelay.ToString());

            // Name, date and directory are written whenever the count is non-zero, even if they
            // are empty; putArgument reads them back only for a positive count.
            if (_publishedCount != 0)
            {
                this.paramSEI = addArgument(this.paramSEI, 9, _publishedCount.ToString());
                this.paramSEI = addArgument(this.paramSEI, 10, _publishedName);
                this.paramSEI = addArgument(this.paramSEI, 11, _publishedDate);
                this.paramSEI = addArgument(this.paramSEI, 12, _publishedDir);
            }

            if (_publishedWebDate != "")
                this.paramSEI = addArgument(this.paramSEI, 13, _publishedWebDate);

            if (var4 != 0) 
                this.paramSEI = addArgument(this.paramSEI, 14, var4.ToString());

            if (_customProp != "")
                this.paramSEI = addArgument(this.paramSEI, 15, _customProp);

            if (_subtitleChannel != 0)
                this.paramSEI = addArgument(this.paramSEI, 16, _subtitleChannel.ToString());

            if (_audioChannel != 0)
                this.paramSEI = addArgument(this.paramSEI, 17, _audioChannel.ToString());

            // Joined with commas, so [3, 7] is stored as "3,7".
            if (this.listeDiffuseurs.Count != 0)
            {
                string res = "";
                for (int i = 0; i < this.listeDiffuseurs.Count; i++)
                {
                    if (res != "")
                        res += ",";
                    res += this.listeDiffuseurs[i].ToString();
                }
                this.paramSEI = addArgument(this.paramSEI, 18, res);
            }

            // Written in the same "userId:right" format as slot 4, for example "12:3,15:1".
            if (this._slRightL1.Count != 0)
            {
                string res = "";
                for (int i = 0; i < this._slRightL1.Count; i++)
                {
                    if (res != "")
                        res += ",";
                    res += this._slRightL1[i]._userID.ToString() + ":" + this._slRightL1[i]._right.ToString();
                }
                this.paramSEI = addArgument(this.paramSEI, 19, res);
            }

            if (this.jobStats != 0)
                this.paramSEI = addArgument(this.paramSEI, 20, jobStats.ToString());

            if (this.statsConfig != "")
                this.paramSEI = addArgument(this.paramSEI, 21, this.statsConfig);

            if (_widthHeight != 0)
                this.paramSEI = addArgument(this.paramSEI, 22, _widthHeight.ToString());

            if (this.googleSync != 0)
                this.paramSEI = addArgument(this.paramSEI, 23, this.googleSync.ToString());

            if (this.defaultColor1 != 0)
                this.paramSEI = addArgument(this.paramSEI, 24, this.defaultColor1.ToString());

            if (this.defaultColor2 != 0)
                this.paramSEI = addArgument(this.paramSEI, 25, this.defaultColor2.ToString());

            if (this.defaultColor3 != 0)
                this.paramSEI = addArgument(this.paramSEI, 26, this.defaultColor3.ToString());

            if (this.thumbnailType != 0)
                this.paramSEI = addArgument(this.paramSEI, 27, this.thumbnailType.ToString());

            if (this.excelExport != 0)
                this.paramSEI = addArgument(this.paramSEI, 28, this.excelExport.ToString());

            if (this.excelSheet != "")
                this.paramSEI = addArgument(this.paramSEI, 29, this.excelSheet);

            if (this.excelName != "")
                this.paramSEI = addArgument(this.paramSEI, 30, this.excelName);

            if (this.excelS1 != "")
                this.paramSEI = addArgument(this.paramSEI, 31, this.excelS1);

            if (this.excelS2 != "")
                this.paramSEI = addArgument(this.paramSEI, 32, this.excelS2);

            if (this.author != "")
                this.paramSEI = addArgument(this.paramSEI, 33, this.author);

            if (this.var5 != 0)
                this.paramSEI = addArgument(this.paramSEI, 34, this.var5.ToString());

            if (this.background != "")
                this.paramSEI = addArgument(this.paramSEI, 35, this.background);

            // playlistAnnonceur adds 1 and playlistStats adds 2, so both together store "3" in
            // slot 36.
            int flag1 = 0;
            if (playlistAnnonceur) flag1++;
            if (playlistStats) flag1 += 2;
            if (flag1 != 0) this.paramSEI = addArgument(this.paramSEI, 36, flag1.ToString());

            if (this.soundLevel != 0)
                this.paramSEI = addArgument(this.paramSEI, 37, this.soundLevel.ToString());

            if (this.var6 != 0)
                this.paramSEI = addArgument(this.paramSEI, 38, this.var6.ToString());
            }
            catch { }

        }

        /// <summary>
        /// Sorts by title, falling back to name only when title is exactly "". String.Compare is
        /// culture-sensitive and orders null before any string. An obj that is not a MediaItems
        /// throws InvalidCastException, and a null obj throws NullReferenceException when its title
        /// is read.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            MediaItems doInsert = (MediaItems)obj;
            string tx1 = this.title;
            if (tx1 == "")
                tx1 = this.name;
            string tx2 = doInsert.title;
            if (tx2 == "")
                tx2 = doInsert.name;
            int res = String.Compare(tx1, tx2);
            return res;
        }
    }

    /// <summary>
    /// Holds one user id and right value, parsed from and written as "userId:right" in slots 4 and
    /// 19 of paramSEI.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class SElementRights : INotifyPropertyChanged
    {
        public int _userID;
        public int _right;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public SElementRights()
        {
            _userID = 0;
            _right = 0;
        }

        /// <summary>
        /// Returns true when both numbers match and false for a null argument.
        /// </summary>
        public bool compare(SElementRights mi)
        {
            try
            {
                if (mi == null) return false;
                if (this._userID != mi._userID) return false;
                if (this._right != mi._right) return false;
            }
            catch { }
            return true;
        }
    }
}
