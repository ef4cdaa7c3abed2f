/*
 * Holds a room statistics result: the parameters, date range and room it covers, the tab and tabj
 * arrays with tranches, maximum and total minutes, an error text and a list of detailRoomStat.
 * MaxMinutes and TotalMinutes wrap the lower-case fields and raise PropertyChanged on every set,
 * even an unchanged one. Only the fields are written by XML serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace QuaviZo.sources
{
    public class roomStatsResult : System.ComponentModel.INotifyPropertyChanged
    {
        public roomStatsParam rsp = new roomStatsParam();
        public DateTime dtStart = new DateTime(2017, 1, 1);
        public DateTime dtEnd = new DateTime(2018, 1, 1);
        public int idRoom = 0;
        public int tranches = 0;

        /// <summary>
        /// Both arrays start null until assigned.
        /// </summary>
        public int[] tab;
        public int[] tabj;
        public int maxMinutes = 0;

        [System.Xml.Serialization.XmlIgnore]
        public int MaxMinutes
        {
            get { return maxMinutes; }
            set
            {
                maxMinutes = value;
                OnPropertyChanged("MaxMinutes");
            }
        }
        public int totalMinutes = 0;
        [System.Xml.Serialization.XmlIgnore]
        public int TotalMinutes
        {
            get { return totalMinutes; }
            set
            {
                totalMinutes = value;
                OnPropertyChanged("TotalMinutes");
            }
        }
        public string error = "";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, so the setters work without
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Not serialized, so a result read back from XML has an empty drs from this initializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<detailRoomStat> drs = new List<detailRoomStat>();
    }
}
