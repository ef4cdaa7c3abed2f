/*
 * Statistics containers. MediaStatsResults holds a named query with level, type and date range
 * plus rows. Its smdl list stays null until assigned, while each statsMediaDiff starts with an
 * empty items list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class MediaStatsResults
    {
        public string name = "";
        public int level;
        public int type;
        public DateTime dtStart;
        public DateTime dtEnd;
        public List<statsMediaDiff> smdl;

        public MediaStatsResults() { }
    }
    public class statsMediaDiff
    {
        public int id;
        public string name;
        public int totalGeneral;
        public List<statsMediaDiffComputer> items = new List<statsMediaDiffComputer>();
        
        public statsMediaDiff() { }
    }
}
