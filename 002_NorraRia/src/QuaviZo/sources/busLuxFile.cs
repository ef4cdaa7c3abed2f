/*
 * Named byte payload with a timestamp. The constructor sets name to empty and res to null, and dt
 * stays DateTime.MinValue.
 */
using System;

namespace QuaviZo.sources
{
    public class busLuxFile
    {
        public string name { get; set; }
        public DateTime dt { get; set; }
        public byte[] res { get; set; }

        public busLuxFile()
        {
            this.name = "";
            this.res = null;
        }
    }
}
