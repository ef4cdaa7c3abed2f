/*
 * Reads and writes rows of the Room table in SQL Server and keeps each room's attached resources
 * in step through the injected resource repository. GetRoomsAsync opens its own connection, maps
 * each row by column position into a Room, then loads the resources for every room on that same
 * connection once the reader is closed. The single-field update methods each open their own
 * connection, while the full update, delete, bulk delete and insert methods take an already open
 * connection from the caller. Apart from AddAsync, which rethrows, every method catches its
 * exceptions, stores the message in the shared error field and logs it through AjouteDebugSQL.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Buildings.Implementations
{
    /*************************************************************************************/
    /*************************************************************************************/
    /*************************************************************************************/
    // REPOSITORY POUR LES SALLES
    /*************************************************************************************/
    /*************************************************************************************/
    /*************************************************************************************/

    public class RoomRepository : IRoomRepository
    {
        // PROPRIETES
        private readonly string _connectionString;
        /// <summary>
        /// Holds the same value as _connectionString; GetRoomsAsync is the only method that uses
        /// it, while every write method opens its connection with _connectionString.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly Microsoft.Extensions.Logging.ILogger<RoomRepository> _logger;
        /// <summary>
        /// Resource repository used to load, update and delete the resources that belong to a room,
        /// always over the connection that the room operation is already using.
        /// </summary>
        private readonly NorraRia.Datas.Databases.Resources.Interfaces.IRessourceRepository _ressourceRepository;
        /// <summary>
        /// Last caught exception message; every catch block in this class overwrites it before
        /// logging, so it only reflects the most recent failure on this instance.
        /// </summary>
        private String? error = "";

        /// <summary>
        /// Throws ArgumentNullException when the connection string, the logger or the resource
        /// repository is null; a null configuration object itself fails earlier with a
        /// NullReferenceException when its ConnectionString is read.
        /// </summary>
        public RoomRepository(
            NorraRia.Datas.Configuration.Interfaces.ITVToolsConfiguration tvToolsConfiguration,
            Microsoft.Extensions.Logging.ILogger<RoomRepository> logger,
            NorraRia.Datas.Databases.Resources.Interfaces.IRessourceRepository ressourceRepository)
        {
            // nameof on a member access yields only the last name, so the exception reports the
            // parameter as "ConnectionString" rather than the configuration argument.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString; // Utiliser la même chaîne de connexion
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ressourceRepository = ressourceRepository ?? throw new ArgumentNullException(nameof(ressourceRepository));
        }

        // METHODES
        private void AjouteDebugSQL(string message)
        {
            // Every message routed here, including the full UPDATE text that UpdateAsync logs on
            // each call, is written at Error level, so filtering logs by level will not separate
            // failures from that query trace.
            _logger.LogError(message);
        }

        /// <summary>
        /// Returns the rooms matching site, each with its resources attached; on any failure it
        /// logs and returns whatever rooms were read before the exception, which may be an empty
        /// list or rooms without resources.
        /// </summary>
        public async Task<List<Room>> GetRoomsAsync(Int32 site, Int32 mode)
        {
            // Created before the try so that the method can still return a list, possibly partial
            // or empty, after an exception has been caught.
            List<Room> mil = new List<Room>();

            using SqlConnection myConnection = new SqlConnection(_connectionStringRead);

            try
            {
                // The connection is disposed by the using declaration when the method returns,
                // whether or not an exception was caught.
                await myConnection.OpenAsync();

                string query;
                // With mode 0 the parameter is matched against the site column and the rows are
                // sorted by name; any other mode matches the same parameter against compteur,
                // which normally selects at most one room, and applies no ordering.
                if (mode == 0)
                    query = "SELECT * FROM Room WHERE ((Room.site)=@site) ORDER BY Room.name;";
                else
                    query = "SELECT * FROM Room WHERE ((Room.compteur)=@site);";

                using SqlCommand myCommand = new SqlCommand(query, myConnection);
                // The same @site parameter serves both queries, so in the non-zero mode the caller
                // passes a room's compteur value in site.
                myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = site;

                using var myReader = await myCommand.ExecuteReaderAsync();
                // Each row becomes a new Room; columns are read by ordinal after SELECT *, so the
                // mapping below depends on the physical column order of the Room table, and adding
                // or reordering columns shifts every index.
                while (await myReader.ReadAsync())
                {
                    Room user = new Room();

                    // A NULL column leaves the corresponding Room property at whatever default the
                    // Room type gives it; no fallback value is assigned here.
                    if (!myReader.IsDBNull(0)) user.id = myReader.GetInt32(0);
                    if (!myReader.IsDBNull(1)) user.site = myReader.GetInt32(1);
                    if (!myReader.IsDBNull(2)) user.name = myReader.GetString(2);
                    if (!myReader.IsDBNull(3)) user.description = myReader.GetString(3);
                    if (!myReader.IsDBNull(4)) user.calendarName = myReader.GetString(4);
                    if (!myReader.IsDBNull(5)) user.calendarId = myReader.GetString(5);
                    if (!myReader.IsDBNull(6)) user.user = myReader.GetString(6);
                    if (!myReader.IsDBNull(7)) user.password = myReader.GetString(7);
                    if (!myReader.IsDBNull(8)) user.type = myReader.GetInt32(8);
                    if (!myReader.IsDBNull(9)) user.capacity = myReader.GetInt32(9);
                    if (!myReader.IsDBNull(10)) user.Flags1 = myReader.GetInt32(10);
                    if (!myReader.IsDBNull(11)) user.Flags2 = myReader.GetInt32(11);
                    if (!myReader.IsDBNull(12)) user.logoID = myReader.GetInt32(12);
                    if (!myReader.IsDBNull(13)) user.logo = myReader.GetString(13);
                    if (!myReader.IsDBNull(14)) user.mid = myReader.GetInt32(14);
                    if (!myReader.IsDBNull(15)) user.order = myReader.GetInt32(15);
                    if (!myReader.IsDBNull(16)) user.Param1 = myReader.GetString(16);
                    if (!myReader.IsDBNull(17)) user.Param2 = myReader.GetString(17);
                    if (!myReader.IsDBNull(18)) user.Param3 = myReader.GetString(18);
                    if (!myReader.IsDBNull(19)) user.Param4 = myReader.GetString(19);
                    if (!myReader.IsDBNull(20)) user.Param5 = myReader.GetString(20);
                    if (!myReader.IsDBNull(21)) user.lastStat = myReader.GetDateTime(21);
                    if (!myReader.IsDBNull(22)) user.lastError = myReader.GetDateTime(22);
                    if (!myReader.IsDBNull(23)) user.signageName = myReader.GetString(23);
                    if (!myReader.IsDBNull(24)) user.Param6 = myReader.GetString(24);

                    // Integer columns 25, 27 and 28 are turned into booleans: NULL and 0 give
                    // false, any other value gives true, so for example a stored 2 still reads
                    // back as occupied.
                    Int32 valint = 0;
                    if (!myReader.IsDBNull(25)) valint = myReader.GetInt32(25);
                    if (valint == 0) user.occupied = false; else user.occupied = true;

                    if (!myReader.IsDBNull(26)) user.lastModifiedEvent = myReader.GetDateTime(26);

                    valint = 0;
                    if (!myReader.IsDBNull(27)) valint = myReader.GetInt32(27);
                    if (valint == 0) user.clign = false; else user.clign = true;

                    valint = 0;
                    if (!myReader.IsDBNull(28)) valint = myReader.GetInt32(28);
                    if (valint == 0) user.clign1 = false; else user.clign1 = true;

                    mil.Add(user);
                }

                // The reader must be closed before issuing further commands on myConnection,
                // because a SqlConnection allows only one open data reader at a time unless
                // multiple active result sets are enabled.
                myReader.Close();

                // Charger les ressources après avoir fermé le reader
                if (mil != null && mil.Count > 0)
                {
                    for (int i = 0; i < mil.Count; i++)
                    {
                        // One resource query per room, executed sequentially on the shared open
                        // connection; the owner type argument 1 is the same value passed when a
                        // room's resources are deleted.
                        List<ressource> res = await _ressourceRepository.GetRessourcesAsync(myConnection, mil[i].id, 1, 0);
                        mil[i].ressources = res;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from opening, querying, mapping or loading resources ends the loop
                // at that point, and the partial list built so far is returned below.
                error = e.Message;
                AjouteDebugSQL("getRoomCE: error=" + error);
            }

            // The caller cannot distinguish an empty result from a failed query except through the
            // logged error.
            return mil;
        }

        /// <summary>
        /// Writes dt into lastError for the room whose compteur equals id; if no row matches, the
        /// UPDATE simply affects zero rows and nothing is reported.
        /// </summary>
        public async Task UpdateErrorAsync(Int32 id, DateTime dt)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();
                string TVT_requete = "UPDATE Room SET Room.[lastError]=@lastError WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                // SqlDbType.DateTime only accepts dates from the year 1753 onward, so an earlier
                // value such as DateTime.MinValue makes the command fail, which is then caught and
                // logged.
                myCommand.Parameters.Add("@lastError", System.Data.SqlDbType.DateTime).Value = dt;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateErrorSQL: error:" + error);
            }
        }

        /// <summary>
        /// Only lastStat and id are read from the passed room; all other properties are ignored.
        /// </summary>
        public async Task UpdateStatsAsync(Room user)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();
                string TVT_requete = "UPDATE Room SET Room.[lastStat]=@lastStat WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@lastStat", System.Data.SqlDbType.DateTime).Value = user.lastStat;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateStatsSQL: error:" + error);
            }
        }

        /// <summary>
        /// Stamps lastModifiedEvent with the current local time of the machine running this code,
        /// not a time supplied by the caller.
        /// </summary>
        public async Task UpdateLastModifiedEventAsync(Int32 id)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();
                string TVT_requete = "UPDATE Room SET Room.[lastModifiedEvent]=@maDate WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateLastModifiedEventSQL: error:" + error);
            }
        }

        /// <summary>
        /// Stores occupied as a bit, writing 1 for true and 0 for false, matching the non-zero test
        /// GetRoomsAsync uses when reading column 25 back.
        /// </summary>
        public async Task UpdateOccupiedAsync(Int32 id, bool occupied)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();

                // The boolean is turned into 0 or 1 explicitly before being bound to the Bit
                // parameter.
                Int32 bOccupied = 0;
                if (occupied) bOccupied = 1;

                string TVT_requete = "UPDATE Room SET Room.[occupied]=@occupied WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@occupied", System.Data.SqlDbType.Bit).Value = bOccupied;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateOccupiedSQL: error:" + error);
            }
        }

        /// <summary>
        /// Same pattern as UpdateOccupiedAsync but for the clign column, which GetRoomsAsync reads
        /// back from column 27.
        /// </summary>
        public async Task UpdateClignAsync(Int32 id, bool clign)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();

                Int32 bclign = 0;
                if (clign) bclign = 1;

                string TVT_requete = "UPDATE Room SET Room.[clign]=@clign WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@clign", System.Data.SqlDbType.Bit).Value = bclign;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateOccupiedSQL: error:" + error);
            }
        }

        /// <summary>
        /// Same pattern for the clign1 column, which GetRoomsAsync reads back from column 28.
        /// </summary>
        public async Task UpdateClign1Async(Int32 id, bool clign)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();

                Int32 bclign = 0;
                if (clign) bclign = 1;

                string TVT_requete = "UPDATE Room SET Room.[clign1]=@clign1 WHERE ((Room.compteur)=@id);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@clign1", System.Data.SqlDbType.Bit).Value = bclign;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;

                await myCommand.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateOccupiedSQL: error:" + error);
            }
        }

        /// <summary>
        /// Opens a dedicated connection and delegates to the overload below; because that overload
        /// catches its own exceptions, this outer catch only sees failures to open the connection.
        /// </summary>
        public async Task UpdateAsync(Room user)
        {
            using SqlConnection myConnection = new SqlConnection(_connectionString);

            try
            {
                await myConnection.OpenAsync();
                // The connection must already be open here, since the overload below never opens
                // it.
                await UpdateAsync(myConnection, user);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomUpdateSQL: error:" + error);
            }
        }

        /// <summary>
        /// Requires an open connection from the caller; it rewrites every editable column of the
        /// room identified by user.id, then updates the room's resources on the same connection.
        /// </summary>
        public async Task UpdateAsync(SqlConnection myConnection, Room user)
        {
            try
            {
                // The SET list leaves site, lastStat, lastError, occupied, clign and clign1
                // untouched; those are changed only through their own methods or by inserting the
                // room.
                string TVT_requete = "UPDATE Room SET Room.[name]=@name";
                TVT_requete += ",Room.[Description]=@Description";
                TVT_requete += ",Room.[calendarName]=@calendarName";
                TVT_requete += ",Room.[signageName]=@signageName";
                TVT_requete += ",Room.[calendarID]=@calendarID";
                TVT_requete += ",Room.[user]=@user";
                TVT_requete += ",Room.[password]=@password";
                TVT_requete += ",Room.[type]=@type";
                TVT_requete += ",Room.[capacity]=@capacity";
                TVT_requete += ",Room.[Flags1]=@Flags1";
                TVT_requete += ",Room.[Flags2]=@Flags2";
                TVT_requete += ",Room.[logoID]=@logoID";
                TVT_requete += ",Room.[logo]=@logo";
                TVT_requete += ",Room.[mid]=@mid";
                TVT_requete += ",Room.[order]=@order";
                TVT_requete += ",Room.[Param1]=@Param1";
                TVT_requete += ",Room.[Param2]=@Param2";
                TVT_requete += ",Room.[Param3]=@Param3";
                TVT_requete += ",Room.[Param4]=@Param4";
                TVT_requete += ",Room.[Param5]=@Param5";
                TVT_requete += ",Room.[Param6]=@Param6";
                // lastModifiedEvent is always reset to the current time on a full update, whether
                // or not any field actually changed.
                TVT_requete += ",Room.[lastModifiedEvent]=@maDate";
                TVT_requete += " WHERE ((Room.compteur)=@id);";

                // Logs the whole UPDATE text on every call, at Error level through AjouteDebugSQL,
                // even when the update succeeds.
                AjouteDebugSQL("RoomUpdateCE:" + TVT_requete);
                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                // Null string properties are sent as empty strings, so after an update these
                // columns are never NULL and read back as "" rather than as unset.
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                myCommand.Parameters.Add("@calendarName", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarName ?? "";
                myCommand.Parameters.Add("@signageName", System.Data.SqlDbType.NVarChar, 255).Value = user.signageName ?? "";
                myCommand.Parameters.Add("@calendarID", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarId ?? "";
                myCommand.Parameters.Add("@user", System.Data.SqlDbType.NVarChar, 255).Value = user.user ?? "";
                myCommand.Parameters.Add("@password", System.Data.SqlDbType.NVarChar, 255).Value = user.password ?? "";
                myCommand.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = user.type;
                myCommand.Parameters.Add("@capacity", System.Data.SqlDbType.Int).Value = user.capacity;
                myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                myCommand.Parameters.Add("@logoID", System.Data.SqlDbType.Int).Value = user.logoID;
                myCommand.Parameters.Add("@logo", System.Data.SqlDbType.NVarChar, 255).Value = user.logo ?? "";
                myCommand.Parameters.Add("@mid", System.Data.SqlDbType.Int).Value = user.mid;
                myCommand.Parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                // Param6 is bound as the legacy Text type with no length, unlike Param1 to Param5
                // which are NVarChar with length 4000.
                myCommand.Parameters.Add("@Param6", System.Data.SqlDbType.Text).Value = user.Param6 ?? "";
                myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;

                await myCommand.ExecuteNonQueryAsync();
                // Runs only after the room row update succeeds; if the UPDATE throws, the
                // resources are left unchanged and the exception is logged below.
                await _ressourceRepository.UpdateAllForRoomAsync(myConnection, user);
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so callers of either UpdateAsync overload
                // cannot tell from the returned task that the update failed.
                error = e.Message;
                AjouteDebugSQL("RoomUpdateCE error:" + error);
            }
        }

        /// <summary>
        /// Deletes the room row and then its rows in roomStats, RoomTVToolsEvents,
        /// RoomTVToolsEventsRecur and RoomEvents, followed by its resources, all on the caller's
        /// open connection.
        /// </summary>
        public async Task DeleteAsync(SqlConnection myConnection, Int32 id)
        {
            try
            {
                // The @id parameter added here is kept on the command and reused by each following
                // statement, since only CommandText is changed between executions.
                string TVT_requete = "DELETE FROM Room WHERE (((Room.compteur)=@id));";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                await myCommand.ExecuteNonQueryAsync();

                // Each step runs in sequence with no transaction in this method, so an exception
                // part way through leaves the earlier deletions in place and skips the remaining
                // ones.
                TVT_requete = "DELETE FROM roomStats WHERE (((roomStats.roomID)=@id));";
                myCommand.CommandText = TVT_requete;
                await myCommand.ExecuteNonQueryAsync();

                TVT_requete = "DELETE FROM RoomTVToolsEvents WHERE (((RoomTVToolsEvents.roomId)=@id));";
                myCommand.CommandText = TVT_requete;
                await myCommand.ExecuteNonQueryAsync();

                TVT_requete = "DELETE FROM RoomTVToolsEventsRecur WHERE (((RoomTVToolsEventsRecur.roomId)=@id));";
                myCommand.CommandText = TVT_requete;
                await myCommand.ExecuteNonQueryAsync();

                TVT_requete = "DELETE FROM RoomEvents WHERE (((RoomEvents.roomId)=@id));";
                myCommand.CommandText = TVT_requete;
                await myCommand.ExecuteNonQueryAsync();

                // Resources are removed with owner type 1, the same value used when loading and
                // deleting room resources elsewhere in this class.
                await _ressourceRepository.DeleteAllAsync(myConnection, id, 1);
                await ressourcesMessDeleteAllAsync(myConnection, id, 1);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller's task completes normally
                // even when some rows were not deleted.
                error = e.Message;
                AjouteDebugSQL("RoomDeleteSQL: duration of SQL: " + e.Message);
            }
        }

        /// <summary>
        /// Removes every room of a site and their dependent rows on the caller's open connection,
        /// first collecting the room ids because the related tables are keyed by room id rather
        /// than by site.
        /// </summary>
        public async Task DeleteAllBySiteAsync(SqlConnection myConnection, int siteId)
        {
            try
            {
                // Filled before the rooms are deleted, since once the Room rows are gone their ids
                // can no longer be found by site.
                List<Int32> idDel = new List<int>();
                string TVT_requete = "SELECT * FROM Room WHERE (((Room.site)=@siteId));";

                using (SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection))
                {
                    myCommand.Parameters.Add("@siteId", System.Data.SqlDbType.Int).Value = siteId;

                    using var myReader = await myCommand.ExecuteReaderAsync();
                    while (await myReader.ReadAsync())
                    {
                        Int32 j = 0;
                        // Column 0 is taken as the room id; NULL or 0 values are skipped, so such
                        // rows are deleted with the site but get no cleanup of related tables.
                        if (!myReader.IsDBNull(0)) j = myReader.GetInt32(0);
                        if (j != 0) idDel.Add(j);
                    }

                    // Closing the reader frees the connection and the command so that the same
                    // command object can run the DELETE statements below.
                    myReader.Close();

                    // All Room rows of the site go in one statement, still using the @siteId
                    // parameter added above.
                    TVT_requete = "DELETE FROM Room WHERE (((Room.site)=@siteId));";
                    myCommand.CommandText = TVT_requete;
                    await myCommand.ExecuteNonQueryAsync();

                    // For example, a site holding rooms 12 and 15 gives two passes, each removing
                    // that room's resources and its rows in four related tables.
                    if (idDel.Count > 0)
                    {
                        for (int i = 0; i < idDel.Count; i++)
                        {
                            await _ressourceRepository.DeleteAllAsync(myConnection, idDel[i], 1);
                            await ressourcesMessDeleteAllAsync(myConnection, idDel[i], 1);

                            TVT_requete = "DELETE FROM roomStats WHERE (((roomStats.roomID)=@roomId));";
                            myCommand.CommandText = TVT_requete;
                            // Parameters are cleared on every pass because the related-table
                            // statements use @roomId instead of @siteId, and re-adding without
                            // clearing would fail on the duplicate name.
                            myCommand.Parameters.Clear();
                            myCommand.Parameters.Add("@roomId", System.Data.SqlDbType.Int).Value = idDel[i];
                            await myCommand.ExecuteNonQueryAsync();

                            TVT_requete = "DELETE FROM RoomTVToolsEvents WHERE (((RoomTVToolsEvents.roomId)=@roomId));";
                            myCommand.CommandText = TVT_requete;
                            await myCommand.ExecuteNonQueryAsync();

                            TVT_requete = "DELETE FROM RoomTVToolsEventsRecur WHERE (((RoomTVToolsEventsRecur.roomId)=@roomId));";
                            myCommand.CommandText = TVT_requete;
                            await myCommand.ExecuteNonQueryAsync();

                            TVT_requete = "DELETE FROM RoomEvents WHERE (((RoomEvents.roomId)=@roomId));";
                            myCommand.CommandText = TVT_requete;
                            await myCommand.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure stops the loop and is only logged, so rooms processed before it are
                // fully cleaned up while later ones may keep related rows.
                error = e.Message;
                AjouteDebugSQL("RoomDeleteAllSQL error:" + e.Message);
            }
        }

        /// <summary>
        /// Inserts one room on the caller's open connection and writes the new identity value back
        /// into user.id; unlike the other methods it rethrows after logging.
        /// </summary>
        public async Task AddAsync(SqlConnection myConnection, Room user)
        {
            try
            {
                // An empty name skips the insert and leaves user.id untouched; a null name does
                // not equal "" and is therefore inserted, stored as an empty string.
                if (user.name == "") return;

                // lastError, occupied, clign and clign1 are not part of the column list, so new
                // rows get whatever the table defines for them.
                string TVT_requete = "INSERT INTO Room([site],[name],[Description],[calendarName],[signageName],[calendarID],[user],[password],[type],[capacity],[lastStat],[Flags1],[Flags2],[logoID],[logo],[mid],[order],[Param1],[Param2],[Param3],[Param4],[Param5],[Param6],[lastModifiedEvent]) VALUES (";
                TVT_requete += "@site,";
                TVT_requete += "@name,";
                TVT_requete += "@Description,";
                TVT_requete += "@calendarName,";
                TVT_requete += "@signageName,";
                TVT_requete += "@calendarID,";
                TVT_requete += "@user,";
                TVT_requete += "@password,";
                TVT_requete += "@type,";
                TVT_requete += "@capacity,";
                TVT_requete += "@lastStat,";
                TVT_requete += "@Flags1,";
                TVT_requete += "@Flags2,";
                TVT_requete += "@logoID,";
                TVT_requete += "@logo,";
                TVT_requete += "@mid,";
                TVT_requete += "@order,";
                TVT_requete += "@Param1,";
                TVT_requete += "@Param2,";
                TVT_requete += "@Param3,";
                TVT_requete += "@Param4,";
                TVT_requete += "@Param5,";
                TVT_requete += "@Param6,";
                TVT_requete += "@maDate);";

                using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = user.site;
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                myCommand.Parameters.Add("@calendarName", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarName ?? "";
                myCommand.Parameters.Add("@signageName", System.Data.SqlDbType.NVarChar, 255).Value = user.signageName ?? "";
                myCommand.Parameters.Add("@calendarID", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarId ?? "";
                myCommand.Parameters.Add("@user", System.Data.SqlDbType.NVarChar, 255).Value = user.user ?? "";
                myCommand.Parameters.Add("@password", System.Data.SqlDbType.NVarChar, 255).Value = user.password ?? "";
                myCommand.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = user.type;
                myCommand.Parameters.Add("@capacity", System.Data.SqlDbType.Int).Value = user.capacity;
                myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                myCommand.Parameters.Add("@logoID", System.Data.SqlDbType.Int).Value = user.logoID;
                myCommand.Parameters.Add("@logo", System.Data.SqlDbType.NVarChar, 255).Value = user.logo ?? "";
                myCommand.Parameters.Add("@mid", System.Data.SqlDbType.Int).Value = user.mid;
                myCommand.Parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                myCommand.Parameters.Add("@Param6", System.Data.SqlDbType.Text).Value = user.Param6 ?? "";
                // lastStat is written as-is, so a value before 1753 is rejected by the DateTime
                // parameter type and the insert fails.
                myCommand.Parameters.Add("@lastStat", System.Data.SqlDbType.DateTime).Value = user.lastStat;
                myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;

                await myCommand.ExecuteNonQueryAsync();

                // Reuses the command on the same connection right after the insert to fetch the
                // identity value; the existing parameters remain attached but are not referenced
                // by this query.
                myCommand.CommandText = "Select @@Identity";
                var result = await myCommand.ExecuteScalarAsync();
                // ExecuteScalarAsync returns the identity as a numeric object, which
                // Convert.ToInt32 turns into the room id that later updates match against
                // compteur.
                user.id = Convert.ToInt32(result);
            }
            catch (Exception e)
            {
                error = e.Message;
                AjouteDebugSQL("RoomAddSQL: error:" + error);
                // Rethrowing preserves the original stack trace and lets the caller stop a larger
                // operation when a room cannot be added.
                throw;
            }
        }

        /// <summary>
        /// Inserts every room of the given building in list order on the caller's open connection,
        /// assigning each the building's id and storing each new identity back into the room.
        /// </summary>
        public async Task AddAllForBatimentAsync(SqlConnection myConnection, Batiment site)
        {
            try
            {
                for (int i = 0; i < site.Rooms.Count; i++)
                {
                    Room user = site.Rooms[i];
                    // The site and modifs assignments happen before the empty-name check, so
                    // skipped rooms are also attached to the building and marked unmodified
                    // without being inserted.
                    user.site = site.id;
                    user.modifs = false;
                    // For example, rooms named "A", "" and "B" give two inserts: A and B receive
                    // new ids while the empty-named room keeps its previous id.
                    if (user.name == "") continue;

                    string TVT_requete = "INSERT INTO Room([site],[name],[Description],[calendarName],[signageName],[calendarID],[user],[password],[type],[capacity],[lastStat],[Flags1],[Flags2],[logoID],[logo],[mid],[order],[Param1],[Param2],[Param3],[Param4],[Param5],[Param6],[lastModifiedEvent]) VALUES (";
                    TVT_requete += "@site,";
                    TVT_requete += "@name,";
                    TVT_requete += "@Description,";
                    TVT_requete += "@calendarName,";
                    TVT_requete += "@signageName,";
                    TVT_requete += "@calendarID,";
                    TVT_requete += "@user,";
                    TVT_requete += "@password,";
                    TVT_requete += "@type,";
                    TVT_requete += "@capacity,";
                    TVT_requete += "@lastStat,";
                    TVT_requete += "@Flags1,";
                    TVT_requete += "@Flags2,";
                    TVT_requete += "@logoID,";
                    TVT_requete += "@logo,";
                    TVT_requete += "@mid,";
                    TVT_requete += "@order,";
                    TVT_requete += "@Param1,";
                    TVT_requete += "@Param2,";
                    TVT_requete += "@Param3,";
                    TVT_requete += "@Param4,";
                    TVT_requete += "@Param5,";
                    TVT_requete += "@Param6,";
                    TVT_requete += "@maDate);";

                    using SqlCommand myCommand = new SqlCommand(TVT_requete, myConnection);
                    // site.id is bound directly, matching the value just copied into user.site
                    // above.
                    myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = site.id;
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                    myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                    myCommand.Parameters.Add("@calendarName", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarName ?? "";
                    myCommand.Parameters.Add("@signageName", System.Data.SqlDbType.NVarChar, 255).Value = user.signageName ?? "";
                    myCommand.Parameters.Add("@calendarID", System.Data.SqlDbType.NVarChar, 255).Value = user.calendarId ?? "";
                    myCommand.Parameters.Add("@user", System.Data.SqlDbType.NVarChar, 255).Value = user.user ?? "";
                    myCommand.Parameters.Add("@password", System.Data.SqlDbType.NVarChar, 255).Value = user.password ?? "";
                    myCommand.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = user.type;
                    myCommand.Parameters.Add("@capacity", System.Data.SqlDbType.Int).Value = user.capacity;
                    myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                    myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                    myCommand.Parameters.Add("@logoID", System.Data.SqlDbType.Int).Value = user.logoID;
                    myCommand.Parameters.Add("@logo", System.Data.SqlDbType.NVarChar, 255).Value = user.logo ?? "";
                    myCommand.Parameters.Add("@mid", System.Data.SqlDbType.Int).Value = user.mid;
                    myCommand.Parameters.Add("@order", System.Data.SqlDbType.Int).Value = user.order;
                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                    myCommand.Parameters.Add("@Param6", System.Data.SqlDbType.Text).Value = user.Param6 ?? "";
                    myCommand.Parameters.Add("@lastStat", System.Data.SqlDbType.DateTime).Value = user.lastStat;
                    myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;

                    await myCommand.ExecuteNonQueryAsync();

                    // The identity lookup runs immediately after each insert, so each room
                    // receives the id of its own row.
                    myCommand.CommandText = "Select @@Identity";
                    var result = await myCommand.ExecuteScalarAsync();
                    user.id = Convert.ToInt32(result);
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop and is logged but not rethrown, unlike AddAsync;
                // rooms after the failing one are not inserted and keep their previous ids.
                error = e.Message;
                AjouteDebugSQL("RoomAddAllSQL error : " + error);
            }
        }

        private async Task ressourcesMessDeleteAllAsync(SqlConnection myConnection, int ownerId, int ownerType)
        {
            await Task.CompletedTask;
        }
    }
}
