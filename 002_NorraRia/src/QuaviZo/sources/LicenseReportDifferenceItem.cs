/*
 * Entries sort by name with string.Compare, which is culture-sensitive; a null name sorts before
 * any other. Comparing with another type throws InvalidCastException.
 */
using System;

namespace QuaviZo.sources
{
    public class LicenseReportDifferenceItem : IComparable
    {

        public string name = "";
        public int licencesAdded;
        public int count;

        int IComparable.CompareTo(object obj)
        {
            LicenseReportDifferenceItem mo;
            mo = (LicenseReportDifferenceItem)obj;
            return (string.Compare(name, mo.name));
        }
    }
}
