/*
 * Media entry whose only behaviour is ordering by datePubD, so sorting an array or list of these
 * puts the earliest date first. datePubD is skipped by XmlSerializer, so after loading it stays
 * DateTime.MinValue until code sets it.
 */
using System;

namespace QuaviZo.sources
{
    public class JJItem : System.IComparable
    {
        public int type;
        public string name = "";
        public string info = "";
        public string datePub = "";
        [System.Xml.Serialization.XmlIgnore]
        public DateTime datePubD;
        public string thumbURL = "";
        public string videoURL = "";
        public string videoURL2 = "";


        int IComparable.CompareTo(object obj)
        {
            JJItem o2;
            o2 = (JJItem)obj;
            if (o2.datePubD > this.datePubD)
                return (-1);
            else
                if (o2.datePubD < this.datePubD)
                return (1);
            return (0);
        }
    }
}
