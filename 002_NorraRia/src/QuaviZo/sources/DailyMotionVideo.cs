/*
 * Property holders for one page of video results: the outer type carries page, limit, total and
 * has_more around an array of entries, each with four string fields.
 */
using System;

namespace QuaviZo.sources
{
    public class DailyMotionVideo
    {
        public int page { get; set; }
        public int limit { get; set; }
        public int total { get; set; }
        public Boolean has_more { get; set; }
        public DailyMotionVideoInternalList[] list { get; set; }
    }

    public class DailyMotionVideoInternalList
    {
        public string id { get; set; }

        public string title { get; set; }

        public string channel { get; set; }

        public string owner { get; set; }
    }
}
