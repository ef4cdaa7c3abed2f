/*
 * Holds one scheduled element: a name, start and end times, a schedule id, a parameter string and
 * a list of SEItem children, plus many XmlIgnore fields that live only in memory. XmlSerializer
 * writes only the public fields without XmlIgnore, so the in-memory options reach storage only
 * through paramSE, which faitArgument rebuilds as numbered arguments joined with "¤" by
 * addArgument. Call faitArgument after changing those options and before saving or calling
 * compare. CompareTo sorts by _StartTime, copieSElement builds a copy with its counters and ids
 * set to zero, and compare tests field-by-field equality down to the child items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class SElement : INotifyPropertyChanged,IComparable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when at least one handler is subscribed; the null check
        /// avoids a NullReferenceException when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// copieSElement resets this to 0 on the copy, and compare requires it to match.
        /// </summary>
        public int CompteurSE;
        public string SEName;
        /// <summary>
        /// Decides the sort order in CompareTo; the constructor defaults it to 1900-01-01.
        /// </summary>
        public DateTime _StartTime;
        public DateTime _EndTime;
        public int ScheduleID;
        public string paramSE;
        public List<SEItem> _seil;
        /// <summary>
        /// copieSElement does not copy this list, and compare does not check it.
        /// </summary>
        public List<SEItem> _seilLie;

        /// <summary>
        /// Every field from here down is skipped by XmlSerializer; the option fields among them are
        /// saved only as the arguments that faitArgument packs into paramSE.
        /// </summary>
        [XmlIgnore()]
        public int tempId;
        [XmlIgnore()]
        public DateTime firstOldStartTime;
        [XmlIgnore()]
        public DateTime firstOldEndTime;
        [XmlIgnore()]
        public DateTime oldStartTime;
        [XmlIgnore()]
        public DateTime _previousStartTime;
        [XmlIgnore()]
        public DateTime oldEndTime;
        [XmlIgnore()]
        public DateTime _previousEndTime;
        [XmlIgnore()]
        public int toutesles;
        [XmlIgnore()]
        public int jusqua;
        [XmlIgnore()]
        public List<int> repet;
        /// <summary>
        /// Adds 1 to the ARG 6 bit sum in faitArgument.
        /// </summary>
        [XmlIgnore()]
        public bool _ilEstLie;        // ARG 6 - 1
        [XmlIgnore()]
        public bool _ilEstLie1;      // ARG 6 - 4
        [XmlIgnore()]
        public bool _sizeToContent; // ARG 6 - 2
        [XmlIgnore()]
        public int _BColor;         // ARG 5
        [XmlIgnore()]
        public bool _modeCycle;     // ARG 1
        [XmlIgnore()]
        public bool _modeCycle1;     // ARG 7
        /// <summary>
        /// Written as ARG 8 only when nonzero.
        /// </summary>
        [XmlIgnore()]
        public int lie;           // ARG 8
        [XmlIgnore()]
        public List<SElement> SElementLie;
        /// <summary>
        /// Packed together with numModeLiaison as modeLiaison*100 + numModeLiaison for ARG 9; for
        /// example 2 and 5 give 205.
        /// </summary>
        [XmlIgnore()]
        public int modeLiaison;
        [XmlIgnore()]
        public int numModeLiaison;
        [XmlIgnore()]
        public int _totalDuration;  // duration totale de l'element
        /// <summary>
        /// Written as ARG 10, each entry as userID:right.
        /// </summary>
        [XmlIgnore()]
        public List<SElementRights> _seRightL;
        [XmlIgnore()]
        public int scheduleLevel;
        

        /// <summary>
        /// Sets every date the serializer stores, plus the previous times, to 1900-01-01 rather
        /// than DateTime.MinValue. Creates the lists so that copieSElement and faitArgument can
        /// read Count without a null check. repet stays null, and faitArgument tests for that.
        /// </summary>
        public SElement()
        {
            _StartTime = new DateTime(1900, 1, 1, 0, 0, 0);
            _EndTime = new DateTime(1900, 1, 1, 0, 0, 0);
            _previousEndTime = new DateTime(1900, 1, 1, 0, 0, 0);
            _previousStartTime = new DateTime(1900, 1, 1, 0, 0, 0);
            CompteurSE = 0;
            _totalDuration = 0;
            paramSE = "";
            lie = 0;
            modeLiaison = 0;
            numModeLiaison = 0;
            _seil = new List<SEItem>();
            _seilLie = new List<SEItem>();
            _seRightL = new List<SElementRights>();
        }
        /// <summary>
        /// An earlier _StartTime sorts first, and equal times compare as 0. A non-SElement argument
        /// throws InvalidCastException, and null throws NullReferenceException on the field access.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            SElement Temp = (SElement)obj;
            if (Temp._StartTime > _StartTime)
                return -1;
            if (Temp._StartTime < _StartTime)
                return 1;
            return 0;
        }
        /// <summary>
        /// Copies the name, times, paramSE and _totalDuration, and copies each child through
        /// copieSEItem with CompteurSEI and SEID cleared. CompteurSE and ScheduleID are set to 0,
        /// so compare finds the copy different whenever the source's values are nonzero. _seilLie
        /// and the XmlIgnore fields are not copied; the options come across only as paramSE.
        /// </summary>
        public SElement copieSElement()
        {
            SElement temp = new SElement();
            temp.CompteurSE = 0;
            temp.SEName = this.SEName;
            temp._StartTime = this._StartTime;
            temp._EndTime = this._EndTime;
            temp.ScheduleID = 0;
            temp.paramSE = this.paramSE;
            temp._totalDuration = this._totalDuration;

            int i, n = this._seil.Count;
            if (n > 0)
            {
                for (i = 0; i < n; i++)
                {
                    SEItem sei = this._seil[i];
                    SEItem seit = sei.copieSEItem();
                    seit.CompteurSEI = 0;
                    seit.SEID = 0;
                    temp._seil.Add(seit);
                }
            }
            return temp;
        }
        /// <summary>
        /// Rebuilds paramSE from scratch in argument order 1 to 10 and skips zero, false and empty
        /// values. For example, _modeCycle true, toutesles 3, _ilEstLie and _sizeToContent give
        /// "1,1¤2,3¤6,3".
        /// </summary>
        public void faitArgument()
        {
            string arg;
            arg = "";
            // ARG 1
            if (this._modeCycle)
                arg = addArgument(arg, 1, "1");
            // ARG 2
            if (this.toutesles != 0)
                arg = addArgument(arg, 2, this.toutesles.ToString());
            // ARG 3
            if (this.jusqua != 0)
                arg = addArgument(arg, 3, this.jusqua.ToString());
            // ARG 4
            if (this.repet != null && this.repet.Count > 0)
            {
                string temp = "";
                // Joins repet with commas, so [2,4] becomes ARG 4 as "4,2,4".
                for (int j=0; j<this.repet.Count; j++)
                {
                    if (temp == "")
                        temp = repet[j].ToString();
                    else
                        temp = temp + "," + repet[j].ToString();
                }
                arg = addArgument(arg, 4, temp);
            }
            // ARg 5
            if (this._BColor != 0)
                arg = addArgument(arg, 5, this._BColor.ToString());
            // ARG 6
            int y = 0;
            // ARG 6 is a bit sum: _ilEstLie 1, _sizeToContent 2 and _ilEstLie1 4, so all three
            // give 7 and none skips the argument.
            if (_ilEstLie)
                y = y + 1;
            if (_ilEstLie1)
                y = y + 4;
            if (_sizeToContent)
                y = y + 2;
            if (y != 0)
                arg = addArgument(arg, 6, y.ToString());
            if (_modeCycle1)
                arg = addArgument(arg, 7, "1");
            // ARG 8
            if (this.lie != 0)
                arg = addArgument(arg, 8, this.lie.ToString());
            // ARG 9
            int x = this.modeLiaison * 100 + this.numModeLiaison;
            // A zero combined value, with both liaison fields at 0, omits ARG 9.
            if (x != 0)
                arg = addArgument(arg, 9, x.ToString());

            // Joins the rights as comma-separated userID:right pairs; for example user 5 with
            // right 1 and user 7 with right 2 give "10,5:1,7:2".
            if (this._seRightL.Count != 0)
            {
                string s = "";
                for (int i=0; i<this._seRightL.Count; i++)
                {
                    if (s != "")
                        s += ",";
                    s = s + this._seRightL[i]._userID.ToString() + ":" + this._seRightL[i]._right.ToString();
                }
                arg = addArgument(arg, 10, s);
            }
            this.paramSE = arg;
        }
        /// <summary>
        /// A null source counts as empty, and a null or empty arg returns source unchanged, so that
        /// argument is left out. The first argument has no leading "¤". For example,
        /// addArgument("1,1", 2, "3") gives "1,1¤2,3".
        /// </summary>
        public string addArgument(string source, int num, string arg)
        {
            if (source == null)
                source = "";
            if (arg == null || arg == "")
                return source;
            if (source == "")
                return (source + num.ToString() + "," + arg);
            return (source + "¤" + num.ToString() + "," + arg);
        }
        /// <summary>
        /// Returns false for a null mi or on the first mismatch. Any exception thrown during the
        /// checks is caught, and the method then returns result, which is still true.
        /// </summary>
        public Boolean compare(SElement mi)
        {
            Boolean result = true;
            try
            {


                if (mi == null)
                    return false;
                if (CompteurSE != mi.CompteurSE)
                    return false;
                if (SEName != mi.SEName)
                    return false;
                if (_StartTime != mi._StartTime)
                    return false;
                // The end time is ignored when this element's own _sizeToContent is set; mi's flag
                // is not checked.
                if (_EndTime != mi._EndTime && _sizeToContent == false)
                    return false;
                if (ScheduleID != mi.ScheduleID)
                    return false;
                // The XmlIgnore options are compared only through paramSE, so both sides need a
                // fresh faitArgument for option changes to count.
                if (paramSE != mi.paramSE)
                    return false;
                if (_seil != null && mi._seil == null)
                    return false;
                if (_seil == null && mi._seil != null)
                    return false;
                if (_seil != null && mi._seil != null)
                {
                    if (_seil.Count != mi._seil.Count)
                        return false;
                    for (int i = 0; i < _seil.Count; i++)
                    {
                        // A null entry in this list is skipped, and mi's entry at the same index
                        // is not checked.
                        if (_seil[i] != null)
                        {
                            if (!_seil[i].compare(mi._seil[i]))
                                return false;
                        }
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
