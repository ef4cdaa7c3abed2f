/*
 * Defines two bindable, XML-serializable types. The first is a place name that raises
 * PropertyChanged when set through PlaceS and sorts without regard to case. The second is a list
 * of such places written under TVTMeteoPlaces/TVTMeteoPlace elements. Only the Place field is
 * stored in XML; PlaceS is skipped so the name is written once.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections.Generic;


namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTMeteoPlace : INotifyPropertyChanged, IComparable
    {
        public string Place = "";

        [XmlIgnore]
        public string PlaceS
        {
            get { return Place; }
            // Assigning Place directly raises no event; only the PlaceS setter notifies, and it
            // reports the name "PlaceS".
            set { Place = value; OnPropertyChanged("PlaceS"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        int IComparable.CompareTo(object obj)
        {
            TVTMeteoPlace r = (TVTMeteoPlace)obj;
            // Ordinal and case-insensitive, so "oslo" and "Oslo" compare equal. Passing an object
            // that is not a TVTMeteoPlace throws InvalidCastException.
            return String.Compare(this.Place, r.Place,StringComparison.OrdinalIgnoreCase);
        }

        public TVTMeteoPlace()
        {
        }
    }

    [XmlRoot("TVTMeteoPlaceList")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTMeteoPlaceList : INotifyPropertyChanged
    {
        /// <summary>
        /// Serialized as a TVTMeteoPlaces element with one TVTMeteoPlace child per entry; a new
        /// instance starts with an empty list.
        /// </summary>
        [XmlArray("TVTMeteoPlaces")]
        [XmlArrayItem("TVTMeteoPlace")]
        public List<TVTMeteoPlace> placeList = new List<TVTMeteoPlace>();
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public TVTMeteoPlaceList()
        {
        }
    }
}
