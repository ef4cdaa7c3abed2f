/*
 * Holds one named integer entry and raises PropertyChanged when it is changed through its
 * properties, for data binding. XmlSerializer writes the public underscore fields, because every
 * property is marked XmlIgnore, so setting a field directly or loading from XML raises no event.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;

namespace QuaviZo.sources
{
    /*
  QuaviZo - rens rights list
  */

    [Obfuscation(Exclude = true)]
    public class RensRights : INotifyPropertyChanged
    {
        public int _compteur;
        public int _val;
        public int _type;
        public string _Nom;
        public int _order;

        public RensRights()
        {
            _Nom = "";
            _compteur = 0;
            _val = 0;
        }


        /// <summary>
        /// Each setter stores the value before it notifies, so a handler that reads the property
        /// sees the new value.
        /// </summary>
        [XmlIgnore]
        public int compteur { get { return _compteur; } set { _compteur = value; OnPropertyChanged("compteur"); } }
        [XmlIgnore]
        public int type { get { return _type; } set { _type = value; OnPropertyChanged("type"); } }
        [XmlIgnore]
        public int order { get { return _order; } set { _order = value; OnPropertyChanged("order"); } }
        [XmlIgnore]
        public int val { get { return _val; } set { _val = value; OnPropertyChanged("val"); } }
        [XmlIgnore]
        public string Nom { get { return _Nom; } set { _Nom = value; OnPropertyChanged("Nom"); } }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
