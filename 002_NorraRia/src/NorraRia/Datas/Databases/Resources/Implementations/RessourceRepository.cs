/*
 * Reads, inserts, updates and deletes rows of the SQL Server table ressourcesTVT and maps them to
 * and from ressource objects. Most operations come as a pair of overloads: one opens its own
 * SqlConnection, calls the overload that takes a connection, then disposes it, while the other
 * runs on a connection the caller already opened and owns. Rows belong to an owner through the
 * ownerId and ownerType pair, and the two UpdateAll methods walk a Room's or a Batiment's resource
 * list to insert new entries and update modified ones. Caught errors are logged at error level and
 * their message is kept in the error field; some methods rethrow them and others do not.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Resources.Interfaces;

namespace NorraRia.Datas.Databases.Resources.Implementations
{
    /// <summary>
    /// Keeps no open connection between calls; each wrapper overload creates and disposes its own,
    /// so a single instance can serve many calls.
    /// </summary>
    public class RessourceRepository : IRessourceRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// Used only by the read wrapper. The constructor sets it to the same value as
        /// _connectionString, so reads and writes go to the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<RessourceRepository> _logger;
        /// <summary>
        /// Holds the message of the most recent caught exception. Every method on this instance
        /// shares it and overwrites it, so it reflects only the latest failure.
        /// </summary>
        string error = "";

        public RessourceRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<RessourceRepository> logger)
        {
            // A null ConnectionString stops construction here instead of failing later at the
            // first OpenAsync.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException("ConnectionString");
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        /// <summary>
        /// Writes every message at error level, including the full UPDATE statement text that
        /// UpdateAsync logs before each update.
        /// </summary>
        void AjouteDebugSQL(string message)
        {
            _logger.LogError(message);
        }
        //_________________________________________________________________________________________
        // services
        //_________________________________________________________________________________________
        public async Task<List<ressource>> GetRessourcesAsync(int ownerId, int ownerType, int mode)
        {
            // Starts empty, so a failed open or query hands back an empty list, never null; the
            // only trace of the failure is the log entry.
            var mil = new List<ressource>();
            var myConnection = new SqlConnection(_connectionStringRead);
            try
            {            
                await myConnection.OpenAsync();
                // The inner overload catches its own query errors, so this catch only handles
                // failures from OpenAsync or constructing the connection.
                mil = await GetRessourcesAsync(myConnection, ownerId, ownerType, mode);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL(@"getressourcesSQL: error=" + error);
            }
            finally { myConnection?.Dispose(); }
            return mil;
        }
        //_________________________________________________________________________________________
        public async Task<List<ressource>> GetRessourcesAsync(SqlConnection myConnection, int ownerId, int ownerType, int mode)
        {
            // Rows added before an exception stay in the list; if reading fails on the fourth row,
            // the caller gets the first three and no exception.
            var mil = new List<ressource>();
            try
            {
                // In mode 0 the owner pair filters the rows; for example ownerId 12 and ownerType
                // 1 returns every row whose ownerId is 12 and ownerType is 1.
                string SQL = @"SELECT * FROM ressourcesTVT WHERE (ressourcesTVT.ownerId=@ownerId) AND (ressourcesTVT.ownerType=@ownerType);";
                if(mode != 0)
                {
                    // With any nonzero mode, ownerId is matched against the compteur column and
                    // ownerType is ignored; for example (57, 0, 1) selects the row whose compteur
                    // is 57.
                    SQL = @"SELECT * FROM ressourcesTVT WHERE ((ressourcesTVT.compteur)=@ownerId);"; 
                }
                using (SqlCommand myCommand = new SqlCommand(SQL, myConnection))
                {
                    myCommand.Parameters.Add("@ownerId", System.Data.SqlDbType.Int).Value = ownerId;                    
                    // @ownerType is added only in mode 0, because the other query has no such
                    // placeholder.
                    if (mode == 0) myCommand.Parameters.Add("@ownerType", System.Data.SqlDbType.Int).Value = ownerType;
                    using (SqlDataReader myReader = await myCommand.ExecuteReaderAsync())
                    {
                        while (await myReader.ReadAsync())
                        {
                            var newress = new ressource();

                            // Ordinals assume SELECT * returns compteur, ownerId, ownerType, Type,
                            // Name, Param1 to Param5, Flags in that order; adding or reordering
                            // table columns shifts these reads. A NULL column leaves the matching
                            // property at its default.
                            if (!myReader.IsDBNull(0)) { newress.id = myReader.GetInt32(0); }
                            if (!myReader.IsDBNull(1)) { newress.ownerId = myReader.GetInt32(1); }
                            if (!myReader.IsDBNull(2)) { newress.ownerType = myReader.GetInt32(2); }
                            if (!myReader.IsDBNull(3)) { newress.Type = myReader.GetInt32(3); }
                            if (!myReader.IsDBNull(4)) { newress.Name = myReader.GetString(4); }
                            if (!myReader.IsDBNull(5)) { newress.Param1 = myReader.GetString(5); }
                            if (!myReader.IsDBNull(6)) { newress.Param2 = myReader.GetString(6); }
                            if (!myReader.IsDBNull(7)) { newress.Param3 = myReader.GetString(7); }
                            if (!myReader.IsDBNull(8)) { newress.Param4 = myReader.GetString(8); }
                            if (!myReader.IsDBNull(9)) { newress.Param5 = myReader.GetString(9); }
                            if (!myReader.IsDBNull(10)) { newress.Flags = myReader.GetInt32(10); }
                            mil.Add(newress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL(@"getressourcesSQL: error=" + error);
            }
            return mil;
        }
        //_____________________________________________________________________________
        public async Task UpdateAsync(ressource user)
        {
            var myConnection = new SqlConnection(_connectionString);
            try
            {       
                await myConnection.OpenAsync();
                // The inner overload logs and rethrows, and this catch logs again without
                // rethrowing, so one failure gives two log entries and the caller sees no
                // exception.
                await UpdateAsync(myConnection, user);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("FloorUpdateSQL: error:" + error);
            }
            finally { myConnection?.Dispose(); }
        }
        //______________________________________________________________________________________________________________
        //  update une ressource
        //______________________________________________________________________________________________________________
        public async Task UpdateAsync(SqlConnection myConnection, ressource user)
        {
            try
            {
                // Every column except compteur is overwritten, so the object must carry all
                // current values and not only the changed ones.
                string ressourcesUpdateSQL = @"UPDATE ressourcesTVT SET ressourcesTVT.[Name]=@Name";

                ressourcesUpdateSQL += ",ressourcesTVT.[ownerId]=@ownerId";
                ressourcesUpdateSQL += ",ressourcesTVT.[ownerType]=@ownerType";
                ressourcesUpdateSQL += ",ressourcesTVT.[Flags]=@Flags";
                ressourcesUpdateSQL += ",ressourcesTVT.[Type]=@Type";

                ressourcesUpdateSQL += ",ressourcesTVT.[Param1]=@Param1";
                ressourcesUpdateSQL += ",ressourcesTVT.[Param2]=@Param2";
                ressourcesUpdateSQL += ",ressourcesTVT.[Param3]=@Param3";
                ressourcesUpdateSQL += ",ressourcesTVT.[Param4]=@Param4";
                ressourcesUpdateSQL += ",ressourcesTVT.[Param5]=@Param5";

                // The row is matched on compteur using user.id; when no row has that id, zero rows
                // change and no error is raised.
                ressourcesUpdateSQL += " WHERE ((ressourcesTVT.compteur)=@id);";
                AjouteDebugSQL("ressourcesUpdateSQL:" + ressourcesUpdateSQL);

                using (SqlCommand myCommand = new SqlCommand(ressourcesUpdateSQL, myConnection))
                {
                    // Null strings are stored as empty strings and not as NULL, so reading the row
                    // back yields "" where the object had null.
                    myCommand.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 255).Value = user.Name ?? "";
                    myCommand.Parameters.Add("@ownerId", System.Data.SqlDbType.Int).Value = user.ownerId;
                    myCommand.Parameters.Add("@ownerType", System.Data.SqlDbType.Int).Value = user.ownerType;
                    myCommand.Parameters.Add("@Flags", System.Data.SqlDbType.Int).Value = user.Flags;
                    myCommand.Parameters.Add("@Type", System.Data.SqlDbType.Int).Value = user.Type;

                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar,4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("ressourcesUpdateSQL error:" + error);
                // Rethrown so the UpdateAll methods stop at the first failed update and their
                // callers see it.
                throw;
            }
        }
        //_____________________________________________________________________
        public async Task InsertAsync(ressource user)
        {
            var myConnection = new SqlConnection(_connectionString);
            try
            {
                await myConnection.OpenAsync();
                // Only an exact empty Name skips the insert, and only after the connection is
                // opened; a null Name passes this check and the inner overload stores it as "".
                if(user.Name == "")
                {
                    return;
                }
                // The new id returned by the inner overload is not assigned to user, so after this
                // call the object still has id 0.
                await InsertAsync(myConnection, user);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("ressourcesInsertSQL: error:" + error);
            }
            finally { myConnection?.Dispose(); }
        }
        //______________________________________________________________________________________________________________

        public async Task<int> InsertAsync(SqlConnection myConnection, ressource user)
        {
        
            // Unlike the other connection-taking methods, this one has no try/catch, so a failed
            // insert throws to the caller; the wrapper overload catches and logs it, and the
            // UpdateAll methods log it and throw it on.
            string ressourcesInsertSQL = @"INSERT INTO ressourcesTVT(";
            // The column list and the VALUES list below must stay in the same order, because SQL
            // pairs them by position.
            ressourcesInsertSQL += "[ownerId]";
            ressourcesInsertSQL += ",[ownerType]";
            ressourcesInsertSQL += ",[Flags]";
            ressourcesInsertSQL += ",[Type]";
            ressourcesInsertSQL += ",[Name]";
        
            ressourcesInsertSQL += ",[Param1]";
            ressourcesInsertSQL += ",[Param2]";
            ressourcesInsertSQL += ",[Param3]";
            ressourcesInsertSQL += ",[Param4]";
            ressourcesInsertSQL += ",[Param5]";
        
            ressourcesInsertSQL += ") VALUES (";
            ressourcesInsertSQL += "@ownerId";
            ressourcesInsertSQL += ",@ownerType";
            ressourcesInsertSQL += ",@Flags";
            ressourcesInsertSQL += ",@Type";
            ressourcesInsertSQL += ",@Name";
        
            ressourcesInsertSQL += ",@Param1";
            ressourcesInsertSQL += ",@Param2";
            ressourcesInsertSQL += ",@Param3";
            ressourcesInsertSQL += ",@Param4";
            ressourcesInsertSQL += ",@Param5";
            ressourcesInsertSQL += ");";
        
            using (SqlCommand myCommand = new SqlCommand(ressourcesInsertSQL, myConnection))
            {
                myCommand.Parameters.Add("@ownerId", System.Data.SqlDbType.Int).Value = user.ownerId;
                myCommand.Parameters.Add("@ownerType", System.Data.SqlDbType.Int).Value = user.ownerType;
                myCommand.Parameters.Add("@Flags", System.Data.SqlDbType.Int).Value = user.Flags;
                myCommand.Parameters.Add("@Type", System.Data.SqlDbType.Int).Value = user.Type;
        
                myCommand.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar,255).Value = user.Name ?? "";
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
       
                await myCommand.ExecuteNonQueryAsync();
                // The same command and connection are reused; @@Identity returns the last identity
                // value generated in this connection's session, and the parameters still attached
                // are unused by this query.
                myCommand.CommandText = "Select @@Identity";
                // If the session produced no identity value, ExecuteScalarAsync yields DBNull and
                // Convert.ToInt32 throws, which reaches the caller because this method has no
                // catch.
                return Convert.ToInt32(await myCommand.ExecuteScalarAsync());
            }
        }
       //______________________________________________________________________________________________________________
        public async Task<bool> UpdateAllForRoomAsync(SqlConnection myConnection, Room site)
        {
            bool isNew = false;
            try
            {
                // A null or empty list returns false without sending anything to the database.
                if (site.ressources != null && site.ressources.Count>0)
                { 
                    for(int i=0;i< site.ressources.Count; i++)
                    {
                        var newress = site.ressources[i];
                        // An id of 0 marks a resource that was never saved. Its owner fields are
                        // overwritten with the room's id and ownerType 1 before the insert,
                        // whatever values the object held, and its modifs flag is left unchanged.
                        if (newress.id == 0)
                        {
                            newress.ownerId = site.id;
                            newress.ownerType = 1;
                            // The id is written back so that a later call updates this resource
                            // instead of inserting it again; resources with a nonzero id and
                            // modifs false are skipped.
                            newress.id = await InsertAsync(myConnection, newress);
                            isNew = true;
                        }
                        else if(newress.modifs)
                        {
                            await UpdateAsync(myConnection, newress);
                            // The modified flag is cleared only after UpdateAsync returns;
                            // UpdateAsync logs and rethrows its errors, so the flag stays set
                            // when the row was not written.
                            newress.modifs = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("FloorUpdateAllSQL error:" + error);
                // Rethrown so a caller running several writes on the same connection can stop or
                // roll back its own work.
                throw;
            }
            // True when at least one resource was inserted during this call. Resources inserted
            // before an exception keep their new ids, and the exception goes on to the caller.
            return isNew;
        }
        //______________________________________________________________________________________________________________
        public async Task<bool> UpdateAllForBatimentAsync(SqlConnection myConnection, Batiment site)
        {
            // Same flow as UpdateAllForRoomAsync; only the ownerType written to new rows differs.
            bool isNew = false;
            try
            {
                if (site.ressources != null && site.ressources.Count > 0)
                {
                    for (int i = 0; i < site.ressources.Count; i++)
                    {
                        var newress = site.ressources[i];
                        if (newress.id == 0)
                        {
                            newress.ownerId = site.id;
                            // ownerType 2 keeps resources owned by a Batiment apart from
                            // room-owned ones (1) that share the same ownerId number; reading them
                            // back needs mode 0 with ownerType 2.
                            newress.ownerType = 2;
                            newress.id = await InsertAsync(myConnection, newress);
                            isNew = true;
                        }
                        else if (newress.modifs)
                        {
                            await UpdateAsync(myConnection, newress);
                            newress.modifs = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("FloorUpdateAllSQL error:" + error);
                throw;
            }
            return isNew;
        }
        //______________________________________________________________________________________________________________
        //  supprime 
        //______________________________________________________________________________________________________________
        public async Task DeleteAsync(int id)
        {
            var myConnection = new SqlConnection(_connectionString);
            try
            {          
                await myConnection.OpenAsync();        
                // The inner overload swallows its own errors, so this catch only sees failures
                // from opening the connection.
                await DeleteAsync(myConnection, id);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("FloorUpdateSQL: error:" + error);
            }
            finally { myConnection?.Dispose(); }
        }
        //______________________________________________________________________________________________________________
        public async Task DeleteAsync(SqlConnection myConnection, int id)
        {
            try
            {
                // Deletes by compteur; an id with no matching row deletes nothing and raises no
                // error.
                string ressourcesDeleteSQL = @"DELETE FROM ressourcesTVT WHERE (((ressourcesTVT.compteur)=@id));";
                using (SqlCommand myCommand = new SqlCommand(ressourcesDeleteSQL, myConnection))
                {
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                // The error is logged and not rethrown, so the caller cannot tell a failed delete
                // from a successful one.
                AjouteDebugSQL(@"ressourcesDeleteSQL: duration of SQL: " + e.Message);
            }
        }
        //__________________________________________________________________________________________________________
        public async Task DeleteAllAsync(SqlConnection myConnection, int ownerId, int ownerType)
        {
            // Has no self-opening overload; the caller must pass an already opened connection.
            try
            {
                // Removes every resource of one owner; for example ownerId 12 with ownerType 1
                // removes the rows of room 12 and leaves those stored with ownerId 12 and
                // ownerType 2.
                string ressourcesDeleteSQL = @"DELETE FROM ressourcesTVT WHERE (((ressourcesTVT.ownerId)=@ownerId) AND ((ressourcesTVT.ownerType)=@ownerType));";
                using (SqlCommand myCommand = new SqlCommand(ressourcesDeleteSQL, myConnection))
                {
                    myCommand.Parameters.Add("@ownerId", System.Data.SqlDbType.Int).Value = ownerId;
                    myCommand.Parameters.Add("@ownerType", System.Data.SqlDbType.Int).Value = ownerType;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                // Swallowed like in DeleteAsync, so a caller running other deletes afterwards
                // carries on as if this one succeeded.
                AjouteDebugSQL("ressourcesDeleteAllSQL error:" + e.Message);
            }
        }
    }
}
