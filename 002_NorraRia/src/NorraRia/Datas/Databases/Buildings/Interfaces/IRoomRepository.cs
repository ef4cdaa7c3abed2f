/*
 * Declares reads of a site's rooms and writes on a SqlConnection that the caller supplies. Rooms
 * are deleted one at a time or per site, and are added one at a time or all at once for a
 * Batiment.
 */
using Microsoft.Data.SqlClient;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Buildings.Interfaces
{
    /// <summary>
    /// Rooms of a building (table Room).
    /// </summary>
    public interface IRoomRepository
    {
        Task<List<Room>> GetRoomsAsync(int site, int mode);
        Task UpdateAsync(SqlConnection myConnection, Room user);
        Task DeleteAsync(SqlConnection myConnection, int id);
        Task DeleteAllBySiteAsync(SqlConnection myConnection, int siteId);
        Task AddAsync(SqlConnection myConnection, Room user);
        Task AddAllForBatimentAsync(SqlConnection myConnection, Batiment site);
    }
}
