/*
 * Serializable record linking a counter and diffId to an mdbId and mdbType, with a last-modified
 * time.
 */
using System;

namespace QuaviZo.sources
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class statsDiffs
    {
        public int    counter = 0;
        public int    diffId = 0;
        public int    mdbId = 0;
        public int    mdbType = 0;
        public DateTime lastModified;
    }
}
