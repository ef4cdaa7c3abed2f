/*
 * A post record; created_time is a DateTime, so it stays DateTime.MinValue when never set.
 */
using System;

namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookRootItems
    {
        public string message { get; set; }
        public string id { get; set; }
        public DateTime created_time { get; set; }
        public FacebookAttachments attachments { get; set; }
    }
}
