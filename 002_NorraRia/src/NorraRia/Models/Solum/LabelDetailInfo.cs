/*
 * Carries a label's page list, an optional active page and update time, and a RawJson string;
 * Pages starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace NorraRia.Models.Solum
{
    public class LabelDetailInfo
    {
        public List<LabelPageInfo> Pages { get; set; } = new List<LabelPageInfo>();
        public int? ActivePage { get; set; }
        public DateTime? CurrentUpdateTime { get; set; }
        public string RawJson { get; set; }
    }
}
