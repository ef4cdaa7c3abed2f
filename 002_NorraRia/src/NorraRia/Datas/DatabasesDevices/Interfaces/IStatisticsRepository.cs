/*
 * Declares async saving and lookup of statistics entries per device or per media, plus the
 * recording of stats diffs for a device, media, type and date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    public interface IStatisticsRepository
    {
        Task<bool> SaveStatisticsAsync(string statistics, int deviceId);
        /// <summary>
        /// Both date bounds are optional and default to null, so a caller can leave out either end
        /// of the range.
        /// </summary>
        Task<List<StatisticsEntry>> GetDeviceStatisticsAsync(int deviceId, DateTime? startDate = null, DateTime? endDate = null);
        Task<List<StatisticsEntry>> GetMediaStatisticsAsync(int mediaId, DateTime? startDate = null, DateTime? endDate = null);

        /// <summary>
        /// Insert stats diffs to PostgreSQL statsDiffs table
        /// </summary>
        Task<bool> InsertStatsDiffsAsync(int deviceId, int mediaId, int type, DateTime date);
    }
}
