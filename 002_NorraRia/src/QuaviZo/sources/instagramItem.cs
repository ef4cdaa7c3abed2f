/*
 * Property-only record of a media post; timestamp is a DateTime, and the other members are strings
 * that stay null until set.
 */
using System;

namespace QuaviZo.sources
{
    public class instagramItem
    {
        public string id { get; set; }

        public string caption { get; set; }

        public string media_type { get; set; }
        public string media_url { get; set; }
        public DateTime timestamp { get; set; }
        
    }
}
