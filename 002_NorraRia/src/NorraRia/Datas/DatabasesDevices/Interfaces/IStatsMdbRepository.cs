/*
 * Declares async data access for three related record sets: statsMDB rows, statsMDBSub rows tied
 * to a statsMdbId, and statsDiffs entries with their own delete and cleanup calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    public interface IStatsMdbRepository
    {
        // statsMDB
        Task<List<statsMDB>> GetStatsMdbListAsync(int id);
        Task<int> InsertStatsMdbAsync(statsMDB statsMdb);
        Task<bool> UpdateStatsMdbAsync(statsMDB statsMdb);
        Task<bool> DeleteStatsMdbAsync(int id);

        // statsMDBSub
        Task<List<statsMDBSub>> GetStatsMdbSubListAsync(int statsMdbId);
        Task<int> InsertStatsMdbSubAsync(statsMDBSub statsMdbSub);
        /// <summary>
        /// Keyed by the same statsMdbId parameter that GetStatsMdbSubListAsync uses.
        /// </summary>
        Task<bool> DeleteStatsMdbSubAsync(int statsMdbId);

        // statsDiffs
        Task<List<statsDiffs>> GetStatsDiffsListAsync(int id, int idDiff, int type, DateTime startDate, DateTime endDate);
        Task<int> InsertStatsDiffsAsync(int diffId, int mdbId, int mdbType, DateTime lastModified);
        /// <summary>
        /// Takes no arguments, unlike the keyed deletes elsewhere in this interface.
        /// </summary>
        Task<bool> DeleteStatsDiffsAsync();
        Task<bool> CleanupOldStatsDiffsAsync();
    }
}
