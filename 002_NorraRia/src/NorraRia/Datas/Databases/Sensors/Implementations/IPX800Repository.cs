/*
 * Reads and writes rows of the IPX800 table in SQL Server and maps them to and from IPX800
 * objects. Each public method opens its own SqlConnection, runs parameterized SQL on it and
 * disposes it at the end of its using block. CreateAsync runs two commands on one connection.
 * Exceptions are caught inside every method, stored in the error field and logged at error level.
 * Callers therefore see an empty or partial list, a silent return, or 0 instead of an exception.
 * Update, delete and mode-1 reads match rows on the compteur column, while mode-0 reads and the
 * bulk delete match on batimentId.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Sensors.Implementations
{
    /// <summary>
    /// Holds no connection between calls, so methods can run concurrently. The only state that
    /// changes after construction is the error field, which all methods overwrite.
    /// </summary>
    public class IPX800Repository : IIPX800Repository
    {
        private readonly string _connectionString;
        /// <summary>
        /// Reads use this field and writes use _connectionString, so reads can be pointed elsewhere
        /// by changing only the constructor.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly Microsoft.Extensions.Logging.ILogger<IPX800Repository> _logger;
        /// <summary>
        /// Holds the message of the most recent caught exception from any method. It is not cleared
        /// when a later call succeeds.
        /// </summary>
        private string error = "";

        public IPX800Repository(ITVToolsConfiguration tvToolsConfiguration,
            Microsoft.Extensions.Logging.ILogger<IPX800Repository> logger)
        {
            // Throws when the configuration's ConnectionString is null. A null
            // tvToolsConfiguration fails earlier with a NullReferenceException when the property
            // is read.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException("ConnectionString");
            _connectionStringRead = _connectionString; // Utiliser la même chaîne de connexion pour la lecture
            _logger = logger ?? throw new ArgumentNullException("logger");
        }

        /// <summary>
        /// Every diagnostic goes through LogError, including the SQL text traced by UpdateAsync and
        /// CreateAsync, so those traces also appear at error level.
        /// </summary>
        private void AjouteDebugSQL(string message)
        {
            _logger.LogError(message);
        }

        /// <summary>
        /// With mode 0 and site 3, this returns every row whose batimentId is 3, sorted by name.
        /// With any other mode, site is compared to compteur instead. On failure it returns the
        /// rows already added, or an empty list if the failure came before the first row.
        /// </summary>
        public async Task<List<IPX800>> GetIPX800Async(int site, int mode)
        {
            List<IPX800> mil = new List<IPX800>();

            using (SqlConnection myConnection = new SqlConnection(_connectionStringRead))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string SQL;
                    if (mode == 0)
                    {
                        SQL = @"SELECT * FROM IPX800 WHERE ((IPX800.batimentId)=@site) ORDER BY IPX800.name;";
                    }
                    else
                    {
                        SQL = @"SELECT * FROM IPX800 WHERE ((IPX800.compteur)=@site);";
                    }


                    using (SqlCommand myCommand = new SqlCommand(SQL, myConnection))
                    {
                        // Both query variants use the single @site Int parameter, so one parameter
                        // serves either filter.
                        myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = site;

                        using (SqlDataReader myReader = await myCommand.ExecuteReaderAsync())
                        {
                            while (await myReader.ReadAsync())
                            {
                                // Columns are read by ordinal, so SELECT * must return them in
                                // exactly this order, positions 0 to 17. A NULL column leaves the
                                // property at whatever value IPX800 gives it by default. A column
                                // of another type makes the Get call throw, which ends the loop
                                // and goes to the catch below.
                                IPX800 _ipx800 = new IPX800();
                                if (!myReader.IsDBNull(0)) _ipx800.id = myReader.GetInt32(0);
                                if (!myReader.IsDBNull(1)) _ipx800.batimentId = myReader.GetInt32(1);
                                if (!myReader.IsDBNull(2)) _ipx800.name = myReader.GetString(2);
                                if (!myReader.IsDBNull(3)) _ipx800.description = myReader.GetString(3);
                                if (!myReader.IsDBNull(4)) _ipx800.Flags1 = myReader.GetInt32(4);
                                if (!myReader.IsDBNull(5)) _ipx800.Flags2 = myReader.GetInt32(5);
                                if (!myReader.IsDBNull(6)) _ipx800.Param1 = myReader.GetString(6);
                                if (!myReader.IsDBNull(7)) _ipx800.Param2 = myReader.GetString(7);
                                if (!myReader.IsDBNull(8)) _ipx800.Param3 = myReader.GetString(8);
                                if (!myReader.IsDBNull(9)) _ipx800.Param4 = myReader.GetString(9);
                                if (!myReader.IsDBNull(10)) _ipx800.Param5 = myReader.GetString(10);
                                if (!myReader.IsDBNull(11)) _ipx800.state = myReader.GetInt32(11);
                                if (!myReader.IsDBNull(12)) _ipx800.stateLastModified = myReader.GetDateTime(12);
                                if (!myReader.IsDBNull(13)) _ipx800.output1 = myReader.GetInt32(13);
                                if (!myReader.IsDBNull(14)) _ipx800.output2 = myReader.GetInt32(14);
                                if (!myReader.IsDBNull(15)) _ipx800.input1 = myReader.GetInt32(15);
                                if (!myReader.IsDBNull(16)) _ipx800.input2 = myReader.GetInt32(16);
                                if (!myReader.IsDBNull(17)) _ipx800.valsLastModified = myReader.GetDateTime(17);
                                mil.Add(_ipx800);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // The exception is swallowed here, so callers cannot tell a failed query from
                    // a table with no matching rows.
                    error = e.Message;
                    AjouteDebugSQL("getIPX800SQL: error=" + error);
                }
            }

            return mil;
        }

        /// <summary>
        /// Matches the row whose compteur equals user.id and rewrites only name, Description, the
        /// two flags and the five Param columns. batimentId, state, the outputs, the inputs and the
        /// timestamps are left untouched. If no row matches, nothing changes and no error is
        /// raised.
        /// </summary>
        public async Task UpdateAsync(IPX800 user)
        {
            using (var myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string SQL = @"UPDATE IPX800 SET IPX800.[name]=@name";
                    SQL = SQL + ",IPX800.[Description]=@Description";
                    SQL = SQL + ",IPX800.[Flags1]=@Flags1";
                    SQL = SQL + ",IPX800.[Flags2]=@Flags2";
                    SQL = SQL + ",IPX800.[Param1]=@Param1";
                    SQL = SQL + ",IPX800.[Param2]=@Param2";
                    SQL = SQL + ",IPX800.[Param3]=@Param3";
                    SQL = SQL + ",IPX800.[Param4]=@Param4";
                    SQL = SQL + ",IPX800.[Param5]=@Param5";

                    SQL = SQL + " WHERE ((IPX800.compteur)=@id);";

                    // These two trace lines run before the command executes, so they are logged
                    // even when the update later fails.
                    AjouteDebugSQL("IPX800UpdateSQL:" + SQL);
                    AjouteDebugSQL("IPX800UpdateSQL Param1:" + user.Param1);
                    using (var myCommand = new SqlCommand(SQL))
                    {
                        myCommand.Connection = myConnection;
                        // Null strings are stored as empty strings rather than NULL, so a later
                        // read returns "" instead of leaving the property at its default.
                        myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                        myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                        myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                        myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                        myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                        myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                        myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                        myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                        myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                        // user.id is bound to @id, which the WHERE clause compares with compteur.
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception k)
                {
                    error = k.Message;
                    AjouteDebugSQL("IPX800UpdateSQL error:" + error);
                }
            }
        }

        /// <summary>
        /// Deletes the row whose compteur equals id. An id with no matching row deletes nothing and
        /// raises no error.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            using (var myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string SQL = @"DELETE FROM IPX800 WHERE (((IPX800.compteur)=@id));";

                    using (var myCommand = new SqlCommand(SQL, myConnection))
                    {
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception d)
                {
                    error = d.Message;
                    // Only the exception message is logged, under this prefix.
                    AjouteDebugSQL("IPX800DeleteSQL: duration of SQL: " + d.Message);
                }
            }
        }

        /// <summary>
        /// Removes every row for the given batimentId in one statement. A building with no rows is
        /// not an error.
        /// </summary>
        public async Task DeleteAllByBatimentAsync(int batimentId)
        {
            using (var myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string SQL = @"DELETE FROM IPX800 WHERE (((IPX800.batimentId)=@batimentId));";

                    using (var myCommand = new SqlCommand(SQL, myConnection))
                    {
                        myCommand.Parameters.Add("@batimentId", System.Data.SqlDbType.Int).Value = batimentId;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception o)
                {
                    error = o.Message;
                    AjouteDebugSQL("IPX800DeleteAllSQL error:" + o.Message);
                }
            }
        }

        public async Task<int> CreateAsync(IPX800 user)
        {
            using (var myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string SQL = @"INSERT INTO IPX800([name],[batimentId],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4],[Param5])";

                    SQL = SQL + " VALUES (@name,@batimentId,@description,@Flags1,@Flags2,@Param1,@Param2,@Param3,@Param4,@Param5);";
                    AjouteDebugSQL("IPX800AddSql:" + SQL);
                    // The command is created without a connection and attached on the next line.
                    // The result is the same as passing the connection to the constructor.
                    using (var myCommand = new SqlCommand(SQL))
                    {
                        myCommand.Connection = myConnection;
                        myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                        // batimentId is written here but never by UpdateAsync, so a row's building
                        // is fixed at creation.
                        myCommand.Parameters.Add("@batimentId", System.Data.SqlDbType.Int).Value = user.batimentId;
                        myCommand.Parameters.Add("@description", System.Data.SqlDbType.NVarChar, 255).Value = user.description ?? "";
                        myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                        myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                        myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                        myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                        myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                        myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                        myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                        await myCommand.ExecuteNonQueryAsync();
                        // The insert parameters stay attached to the command but are not
                        // referenced by this text, so the scalar query ignores them.
                        myCommand.CommandText = "Select @@Identity";
                        // If @@Identity is NULL, the scalar is DBNull and Convert.ToInt32 throws
                        // InvalidCastException. The catch below then turns that into a return
                        // value of 0 and leaves user.id unchanged.
                        user.id = Convert.ToInt32(await myCommand.ExecuteScalarAsync());
                        return user.id;
                    }
                }
                catch (Exception p)
                {
                    error = p.Message;
                    AjouteDebugSQL("IPX800AddSql: error:" + error);
                    // A return of 0 is the failure signal, so callers must treat 0 as "not
                    // created" rather than as a row id.
                    return 0;
                }
            }
        }
    }
}
