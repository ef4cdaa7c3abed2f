/*
 * Declares reading, inserting and deleting logs entries. Reads are filtered by id, type, mode, a
 * start and end date, and an id list passed as a string.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Users.Interfaces
{
    public interface ILogsRepository
    {
        Task<List<logs>> GetLogsAsync(int id, int type, int mode, DateTime startDate, DateTime endDate, string idList);
        Task<int> InsertLogAsync(logs log);
        Task<bool> DeleteLogsAsync(int id, int type, int mode);
        Task<bool> DeleteAllUserLogsAsync(int userId);
        Task<bool> CleanupLogsAsync();
    }
}
