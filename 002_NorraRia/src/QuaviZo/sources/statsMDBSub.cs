/*
 * Serializable record tying a counter and version to a statsMDBId and a computer id, with a start
 * time defaulting to DateTime.MinValue.
 */
using System;

namespace QuaviZo.sources
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class statsMDBSub
    {
        public int     counter = 0;
        public int     statsMDBId = 0;
        public int     idComputer = 0;
        public DateTime startD = new DateTime();
        public int     version = 0;
    }
}
