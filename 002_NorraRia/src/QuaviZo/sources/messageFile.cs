/*
 * Wraps a list of strings for data binding. Mil exposes the same list as the field mil, but raises
 * PropertyChanged("Mil") only when the whole list is replaced, not when items are added or
 * removed. Only mil is serialized, because Mil is XmlIgnore.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class messageFile:INotifyPropertyChanged 
    {
        public List<string> mil = new List<string>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        [XmlIgnore]
        public List<string> Mil
        {
            get { return this.mil; }
            set
            {
                this.mil = value;
                OnPropertyChanged("Mil");
            }
        }
        public messageFile() { }
       
    }
}
