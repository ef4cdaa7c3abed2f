/*
 * Holds one dated message with a URL and size. CompareTo compares the other item's date with this
 * one, so sorting puts the latest date first.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class TVTFacebookItem : IComparable
    {
        public string dates = "";
        public DateTime date;
        public string message = "";
        public string url = "";
        public int width;
        public int height;
        int IComparable.CompareTo(object obj)
        {
            TVTFacebookItem Temp = (TVTFacebookItem)obj;
            return Temp.date.CompareTo(this.date);
        }
        public TVTFacebookItem()
        {
        }
    }
}
