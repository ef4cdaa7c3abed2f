/*
 * Declares reads of a site's floors, selected by a mode value. Writes run on a SqlConnection that
 * the caller supplies, and all floors of one building can be deleted together.
 */
using Microsoft.Data.SqlClient;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Buildings.Interfaces
{
    /// <summary>
    /// Floors of a building (table Floors).
    /// </summary>
    public interface IFloorRepository
    {
        Task<List<Floor>> GetFloorsAsync(int site, int mode);
        Task UpdateAsync(SqlConnection myConnection, Floor user);
        Task DeleteAsync(SqlConnection myConnection, int id);
        Task DeleteAllByBatimentAsync(SqlConnection myConnection, int batimentId);
        Task AddAsync(SqlConnection myConnection, Floor user);
    }
}
