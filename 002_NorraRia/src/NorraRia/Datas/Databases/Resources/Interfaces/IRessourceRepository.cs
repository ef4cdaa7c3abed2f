/*
 * Declares data access for ressource records tied to an owner id and owner type. Most operations
 * come in two overloads: one without a connection and one that takes a caller-supplied
 * SqlConnection, so that several calls can share it.
 */
using Microsoft.Data.SqlClient;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Resources.Interfaces
{
    public interface IRessourceRepository
    {
        Task<List<ressource>> GetRessourcesAsync(int ownerId, int ownerType, int mode);
        Task<List<ressource>> GetRessourcesAsync(SqlConnection myConnection, int ownerId, int ownerType, int mode);
        Task UpdateAsync(ressource user);
        Task UpdateAsync(SqlConnection myConnection, ressource user);
        Task InsertAsync(ressource user);
        /// <summary>
        /// Only the overload that takes a connection returns an int from the insert; the other
        /// returns no value.
        /// </summary>
        Task<int> InsertAsync(SqlConnection myConnection, ressource user);
        Task<bool> UpdateAllForRoomAsync(SqlConnection myConnection, Room site);
        Task<bool> UpdateAllForBatimentAsync(SqlConnection myConnection, Batiment site);          
        Task DeleteAsync(int id);
        Task DeleteAsync(SqlConnection myConnection, int id);
        Task DeleteAllAsync(SqlConnection myConnection, int ownerId, int ownerType);
    }
}
