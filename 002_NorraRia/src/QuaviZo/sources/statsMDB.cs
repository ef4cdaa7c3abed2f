/*
 * Serializable record of a titled item with a counter, an mdb id, name and record id, and a
 * last-modified time.
 */
using System;

namespace QuaviZo.sources
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class statsMDB
    {
        public string Title = "";
        public int counter = 0;
        public int mdbId = 0;
        public string mdbName = "";
        public int    mdbRecordId = 0;
        public DateTime lastModified;
    }
}
