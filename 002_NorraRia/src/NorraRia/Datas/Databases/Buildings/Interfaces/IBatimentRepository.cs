using Microsoft.Data.SqlClient;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Buildings.Interfaces
{
    /// <summary>
    /// Buildings (table Site). Overloads taking a SqlConnection run on a connection the caller
    /// opens and owns.
    /// </summary>
    public interface IBatimentRepository
    {
        Task UpdateCapteurLastModifiedAsync(int id);
        Task UpdateAsync(SqlConnection myConnection, Batiment user);
        Task DeleteAsync(SqlConnection myConnection, int id);
        Task AddAsync(SqlConnection myConnection, Batiment user, int bookingEltId);
        Task AddAllAsync(SqlConnection myConnection, TVTBookingElt b);
    }
}
