/*
 * Reads and writes rows of a SQL Server Floors table, mapping each row to a Floor keyed by the
 * compteur column and linked to a building through idBat. Methods that take only values open and
 * dispose their own connection. The overloads that take a SqlConnection expect the caller to pass
 * one that is already open, so several statements can share it. Every failure is logged at error
 * level and its message kept in a shared field; GetFloorsAsync, InsertAsync, AddAsync and the
 * connection-taking delete methods rethrow, while UpdateLastModifiedAsync, both UpdateAsync
 * overloads and the connection-opening DeleteAsync swallow the error after logging it.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using QuaviZo.sources;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Buildings.Interfaces;

namespace NorraRia.Datas.Databases.Buildings.Implementations
{
    /// <summary>
    /// An instance holds only two connection strings, a logger and the last error text, so
    /// concurrent calls on one instance share only the error field.
    /// </summary>
    public class FloorRepository : IFloorRepository
    {
        /// <summary>
        /// Used by every method that opens its own connection to write: UpdateLastModifiedAsync,
        /// UpdateAsync(Floor), InsertAsync and DeleteAsync(int).
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Used only by GetFloorsAsync; the constructor copies the write string into it, so reads
        /// and writes currently reach the same database.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<FloorRepository> _logger;

        /// <summary>
        /// Holds the message of the most recent exception caught by any method. It is overwritten
        /// on each failure and never cleared on success, so it can describe an older call.
        /// </summary>
        private string error = "";

        /// <summary>
        /// Throws ArgumentNullException when the configuration's ConnectionString or the logger is
        /// null. A null tvToolsConfiguration fails with NullReferenceException instead, because its
        /// member is read before any check.
        /// </summary>
        public FloorRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<FloorRepository> logger)
        {
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Every message goes out at error level, including the plain SQL text that some methods
        /// log just before running a statement that succeeds.
        /// </summary>
        private void AjouteDebugSQL(string message)
        {
            _logger.LogError(message);
        }

        /// <summary>
        /// With mode 0, site is a building id and the result is every floor of that building,
        /// sorted by name. With any other mode, site is matched against the floor key compteur. For
        /// example, (12, 0) returns all floors of building 12, and (12, 1) returns at most the
        /// floor whose key is 12.
        /// </summary>
        public async Task<List<Floor>> GetFloorsAsync(int site, int mode)
        {
            List<Floor> mil = new List<Floor>();
            using (SqlConnection myConnection = new SqlConnection(_connectionStringRead))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string sSQL;
                    if (mode == 0)
                        sSQL = "SELECT * FROM Floors WHERE ((Floors.idBat)=@site) ORDER BY Floors.name;";
                    else
                        sSQL = "SELECT * FROM Floors WHERE ((Floors.compteur)=@site);";

                    using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                    {
                        myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = site;
                        using (SqlDataReader myReader = await myCommand.ExecuteReaderAsync())
                        {
                            while (await myReader.ReadAsync())
                            {
                                // Columns are read by position from SELECT *, so the table's
                                // column order must match these ordinals, with id first and
                                // lastModified 17th. Adding or reordering columns in the table
                                // shifts the mapping or makes a Get call throw. A NULL column
                                // leaves the Floor property at its default.
                                Floor f = new Floor();
                                if (!myReader.IsDBNull(0))
                                    f.id = myReader.GetInt32(0);
                                if (!myReader.IsDBNull(1))
                                    f.idBat = myReader.GetInt32(1);
                                if (!myReader.IsDBNull(2))
                                    f.name = myReader.GetString(2);
                                if (!myReader.IsDBNull(3))
                                    f.description = myReader.GetString(3);
                                if (!myReader.IsDBNull(4))
                                    f.order = myReader.GetInt32(4);
                                if (!myReader.IsDBNull(5))
                                    f.planID = myReader.GetInt32(5);
                                if (!myReader.IsDBNull(6))
                                    f.planName = myReader.GetString(6);
                                if (!myReader.IsDBNull(7))
                                    f.Param1 = myReader.GetString(7);
                                if (!myReader.IsDBNull(8))
                                    f.Param2 = myReader.GetString(8);
                                if (!myReader.IsDBNull(9))
                                    f.Param3 = myReader.GetString(9);
                                if (!myReader.IsDBNull(10))
                                    f.Param4 = myReader.GetString(10);
                                if (!myReader.IsDBNull(11))
                                    f.Param5 = myReader.GetString(11);
                                if (!myReader.IsDBNull(12))
                                    f.planName2 = myReader.GetString(12);
                                if (!myReader.IsDBNull(13))
                                    f.planID2 = myReader.GetInt32(13);
                                if (!myReader.IsDBNull(14))
                                    f.planMask = myReader.GetString(14);
                                if (!myReader.IsDBNull(15))
                                    f.planID3 = myReader.GetInt32(15);
                                if (!myReader.IsDBNull(16))
                                    f.lastModified = myReader.GetDateTime(16);

                                mil.Add(f);
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    error = err.Message;
                    AjouteDebugSQL("getFloorsSQL: error=" + error);
                    // Rethrown, so a failed read is not taken for a building that has no floors.
                    throw;
                }
            }
            // Empty when no row matches; errors never reach this line because the catch rethrows.
            return mil;
        }

        /// <summary>
        /// Sets only lastModified, to the local clock, on the row whose compteur equals id. An
        /// unknown id updates zero rows without error, and a failure is only logged, so the caller
        /// cannot tell whether the stamp was written.
        /// </summary>
        public async Task UpdateLastModifiedAsync(int id, int idUser)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string sSQL = "UPDATE Floors SET lastModified=@lastModified WHERE ((Floors.[compteur])=@id);";
                    using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                    {
                        myCommand.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        // The statement text, not the parameter values, is logged at error level
                        // on every call, before execution.
                        AjouteDebugSQL("updateLastModifFloorSQL:" + sSQL);
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception err)
                {
                    error = err.Message;
                    AjouteDebugSQL("updateLastModifFloorSQL error:" + error);
                }
            }
        }

        /// <summary>
        /// Opens its own connection and delegates to the overload below. That overload catches and
        /// logs its own errors without rethrowing, so this catch only sees failures to open the
        /// connection, and neither path lets the caller know the update failed.
        /// </summary>
        public async Task UpdateAsync(Floor user)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    await UpdateAsync(myConnection, user);
                }
                catch (Exception err)
                {
                    error = err.Message;
                    AjouteDebugSQL("FloorUpdateSQL: error:" + error);
                }
            }
        }

        /// <summary>
        /// Overwrites every listed column of the row whose compteur equals user.id with the values
        /// held in the Floor, so a partly filled Floor blanks the columns it leaves empty. idBat is
        /// not in the SET list, so a floor cannot be moved to another building here. Needs an open
        /// connection from the caller.
        /// </summary>
        public async Task UpdateAsync(SqlConnection myConnection, Floor user)
        {
            try
            {
                string sSQL;
                sSQL = "UPDATE Floors SET Floors.[name]=@name";
                sSQL += ",Floors.[description]=@Description";
                sSQL += ",Floors.[order]=@order";
                sSQL += ",Floors.[planID]=@planID";
                sSQL += ",Floors.[planID2]=@planID2";
                sSQL += ",Floors.[planID3]=@planID3";
                sSQL += ",Floors.[planName]=@planName";
                sSQL += ",Floors.[lastModified]=@lastModified";
                sSQL += ",Floors.[Param1]=@Param1";
                sSQL += ",Floors.[Param2]=@Param2";
                sSQL += ",Floors.[Param3]=@Param3";
                sSQL += ",Floors.[Param4]=@Param4";
                sSQL += ",Floors.[Param5]=@Param5";
                sSQL += ",Floors.[planName2]=@planName2";
                sSQL += ",Floors.[planMask]=@planMask";
                // With user.id 0 or an id that is not in the table, the statement matches no row
                // and succeeds silently.
                sSQL += " WHERE ((Floors.compteur)=@id);";

                AjouteDebugSQL("FloorsUpdateSQL:" + sSQL);
                using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                {
                    // A null string is sent as an empty string, so this method never writes NULL
                    // into these text columns. The size argument limits what SqlClient sends for
                    // each value, for example 255 characters for name.
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                    myCommand.Parameters.Add("@description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                    myCommand.Parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                    myCommand.Parameters.Add("@planID", System.Data.SqlDbType.Int).Value = user.planID;
                    myCommand.Parameters.Add("@planID2", System.Data.SqlDbType.Int).Value = user.planID2;
                    myCommand.Parameters.Add("@planID3", System.Data.SqlDbType.Int).Value = user.planID3;
                    myCommand.Parameters.Add("@planName", System.Data.SqlDbType.NVarChar, 512).Value = user.planName ?? "";
                    // Always the local time of the server running this code, whatever the Floor
                    // object carries in lastModified.
                    myCommand.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                    myCommand.Parameters.Add("@planName2", System.Data.SqlDbType.NVarChar, 512).Value = user.planName2 ?? "";
                    myCommand.Parameters.Add("@planMask", System.Data.SqlDbType.NVarChar, 512).Value = user.planMask ?? "";
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception err)
            {
                error = err.Message;
                AjouteDebugSQL("FloorsUpdateSQL error:" + error);
            }
        }

        /// <summary>
        /// Inserts a floor on a connection of its own. Unlike AddAsync, it does not read back the
        /// generated key, so user.id keeps whatever value it had; callers that need the new key
        /// must use AddAsync.
        /// </summary>
        public async Task InsertAsync(Floor user)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    // The connection is already open when this check runs. An empty name returns
                    // with no row and no error. A null name passes the check, because null is not
                    // equal to "", and is then stored as an empty string.
                    if (user.name == "")
                        return;

                    string sSQL = "INSERT INTO Floors([idBat],[name],[description],[order],[planID],[planID2],[planID3],[planName],[planName2],[planMask],[lastModified],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES ("
                        + "@idBat,@name,@description,@order,@planID,@planID2,@planID3,@planName,@planName2,@planMask,@lastModified,@Param1,@Param2,@Param3,@Param4,@Param5);";

                    using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                    {
                        SqlParameterCollection parameters = myCommand.Parameters;
                        parameters.Add("@idBat", System.Data.SqlDbType.Int).Value = user.idBat;
                        parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                        parameters.Add("@description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                        parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                        parameters.Add("@planID", System.Data.SqlDbType.Int).Value = user.planID;
                        parameters.Add("@planID2", System.Data.SqlDbType.Int).Value = user.planID2;
                        parameters.Add("@planID3", System.Data.SqlDbType.Int).Value = user.planID3;
                        parameters.Add("@planName", System.Data.SqlDbType.NVarChar, 512).Value = user.planName ?? "";
                        parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                        parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                        parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                        parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                        parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                        parameters.Add("@planName2", System.Data.SqlDbType.NVarChar, 512).Value = user.planName2 ?? "";
                        parameters.Add("@planMask", System.Data.SqlDbType.NVarChar, 512).Value = user.planMask ?? "";

                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception err)
                {
                    error = err.Message;
                    AjouteDebugSQL("FloorUpdateSQL: error:" + error);
                    // Rethrown, so a caller learns that no row was added, unlike with the update
                    // methods.
                    throw;
                }
            }
        }

        /// <summary>
        /// Callers of this overload never receive an exception; a failed delete shows only in the
        /// log and in the error field.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    // Errors inside the inner DeleteAsync are logged and rethrown there. This outer
                    // catch logs them again, along with failures to open the connection.
                    await DeleteAsync(myConnection, id);
                }
                catch (Exception err)
                {
                    error = err.Message;
                    AjouteDebugSQL("FloorUpdateSQL: error:" + error);
                }
            }
        }

        /// <summary>
        /// Deletes the row whose compteur equals id on the caller's open connection. An unknown id
        /// deletes nothing and raises no error. Failures are rethrown so the caller can stop or
        /// roll back the surrounding work.
        /// </summary>
        public async Task DeleteAsync(SqlConnection myConnection, int id)
        {
            try
            {
                string sSQL = "DELETE FROM Floors WHERE (((Floors.compteur)=@id));";

                using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                {
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception err)
            {
                error = err.Message;
                AjouteDebugSQL("FloorDeleteSQL: duration of SQL: " + err.Message);
                throw;
            }
        }

        /// <summary>
        /// Removes every floor whose idBat equals batimentId in one statement on the caller's open
        /// connection. A building with no floors deletes zero rows without error, and failures are
        /// rethrown.
        /// </summary>
        public async Task DeleteAllByBatimentAsync(SqlConnection myConnection, int batimentId)
        {
            try
            {
                string sSQL = "DELETE FROM Floors WHERE (((Floors.idBat)=@batimentId));";

                using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                {
                    myCommand.Parameters.Add("@batimentId", System.Data.SqlDbType.Int).Value = batimentId;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception err)
            {
                error = err.Message;
                AjouteDebugSQL("FloorDeleteAllSQL error:" + err.Message);
                throw;
            }
        }

        /// <summary>
        /// Inserts on the caller's open connection and, on success, writes the generated key into
        /// user.id, so the same Floor can be used in later Update or Delete calls.
        /// </summary>
        public async Task AddAsync(SqlConnection myConnection, Floor user)
        {
            try
            {
                // An empty name returns with nothing inserted and user.id left unchanged. A null
                // name passes this check and is stored as an empty string.
                if (user.name == "")
                    return;

                string sSQL = "INSERT INTO Floors([idBat],[name],[description],[order],[planID],[planID2],[planID3],[planName],[planName2],[planMask],[lastModified],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (";
                sSQL += "@idBat,";
                sSQL += "@name,";
                sSQL += "@description,";
                sSQL += "@order,";
                sSQL += "@planID,";
                sSQL += "@planID2,";
                sSQL += "@planID3,";
                sSQL += "@planName,";
                sSQL += "@planName2,";
                sSQL += "@planMask,";
                sSQL += "@lastModified,";
                sSQL += "@Param1,";
                sSQL += "@Param2,";
                sSQL += "@Param3,";
                sSQL += "@Param4,";
                sSQL += "@Param5);";

                using (SqlCommand myCommand = new SqlCommand(sSQL, myConnection))
                {
                    myCommand.Parameters.Add("@idBat", System.Data.SqlDbType.Int).Value = user.idBat;
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                    myCommand.Parameters.Add("@description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                    myCommand.Parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                    myCommand.Parameters.Add("@planID", System.Data.SqlDbType.Int).Value = user.planID;
                    myCommand.Parameters.Add("@planID2", System.Data.SqlDbType.Int).Value = user.planID2;
                    myCommand.Parameters.Add("@planID3", System.Data.SqlDbType.Int).Value = user.planID3;
                    myCommand.Parameters.Add("@planName", System.Data.SqlDbType.NVarChar, 512).Value = user.planName ?? "";
                    myCommand.Parameters.Add("@planName2", System.Data.SqlDbType.NVarChar, 512).Value = user.planName2 ?? "";
                    myCommand.Parameters.Add("@planMask", System.Data.SqlDbType.NVarChar, 512).Value = user.planMask ?? "";
                    myCommand.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";

                    await myCommand.ExecuteNonQueryAsync();

                    // The same command and connection are reused so that @@Identity is read in the
                    // session that did the insert. The parameters stay attached, but the new text
                    // does not use them. @@IDENTITY returns the last identity value made in the
                    // session in any scope, so a trigger on Floors that inserts into another table
                    // with an identity column would make this read that table's value.
                    myCommand.CommandText = "Select @@Identity";
                    var result = await myCommand.ExecuteScalarAsync();
                    // The new key is written back into the caller's Floor. Convert.ToInt32 of a
                    // DBNull result throws, and the catch below then logs and rethrows it, so user.id keeps its
                    // old value.
                    user.id = Convert.ToInt32(result);
                }
            }
            catch (Exception err)
            {
                error = err.Message;
                AjouteDebugSQL("FloorAddSQL: error:" + error);
                throw;
            }
        }
    }
}
