/*
 * Declares the RecordSetUpdateTask partial type, empty here, and an internal settings holder for
 * an update run.
 */
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models;
using NorraRia.Models.RSS;
using NorraRia.Models.Recordset;
using NorraRia.Models.Scheduling;
using System.Collections.Generic;

namespace NorraRia.Datas.Common.Services.Scheduling.Tasks
{
    public partial class RecordSetUpdateTask : ISchedulableTask
    {
    }

    internal class TaskUpdateParameters
    {
        public bool ForceUpdate { get; set; }
        /// <summary>
        /// No initializer, so this starts null, which differs from an empty list.
        /// </summary>
        public List<int>? SpecificRecordSetIds { get; set; }
        /// <summary>
        /// Starts at 10 unless a caller assigns another value.
        /// </summary>
        public int BatchSize { get; set; } = 10;
    }
}
