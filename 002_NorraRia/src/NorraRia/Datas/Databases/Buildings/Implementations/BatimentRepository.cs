/*
 * Reads and writes building rows in the Site table with SqlClient, and pulls in related data from
 * the resource, IPX800, sensor, room and floor repositories injected at construction.
 * GetBatimentsAsync fills Batiment objects by column position, loads resources on its own
 * connection, then loads IPX800s, sensors, rooms and floors for each building and links rooms to
 * sensor ids. The small Update methods stamp a time, a state or one value on a single Site or
 * IPX800 row. The whole-row writers read the new key back with @@Identity on the same connection.
 * Deletes clear child rows through the other repositories before removing the Site row. Most
 * methods catch their exceptions, log them through AjouteDebugSQL and keep the last message in the
 * shared error field.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using NorraRia.Datas.Databases.Resources.Interfaces;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Buildings.Implementations
{
    /// <summary>
    /// Repository pour les bâtiments
    /// </summary>
    public class BatimentRepository : IBatimentRepository
    {
       
        /// <summary>
        /// Connection string for every write and delete; each public method opens its own
        /// connection from it, except the overloads that take an open SqlConnection from the
        /// caller.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string used by GetBatimentsAsync for reads; the constructor sets it to the
        /// same value as the write string.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<BatimentRepository> _logger;
        private readonly IRessourceRepository _ressourceRepository;
        private readonly IIPX800Repository _ipx800Repository;
        private readonly ICapteurRepository _capteurRepository;
        private readonly IRoomRepository _roomRepository;
        private readonly IFloorRepository _floorRepository;

        /// <summary>
        /// Last exception message caught by any method of this instance. It is overwritten on each
        /// failure and never cleared, and it is shared by all concurrent calls on the same
        /// instance.
        /// </summary>
        private string error = "";

        /// <summary>
        /// Every dependency is required: a null logger, repository or connection string throws
        /// ArgumentNullException at construction, so no method needs its own null checks on these
        /// fields.
        /// </summary>
        public BatimentRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<BatimentRepository> logger,
            IRessourceRepository ressourceRepository,
            IIPX800Repository ipx800Repository,
            ICapteurRepository capteurRepository,
            IRoomRepository roomRepository,
            IFloorRepository floorRepository)
        {
            // nameof on the property yields just "ConnectionString", so that is the parameter name
            // reported when the configured string is null.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ressourceRepository = ressourceRepository ?? throw new ArgumentNullException(nameof(ressourceRepository));
            _ipx800Repository = ipx800Repository ?? throw new ArgumentNullException(nameof(ipx800Repository));
            _capteurRepository = capteurRepository ?? throw new ArgumentNullException(nameof(capteurRepository));
            _roomRepository = roomRepository ?? throw new ArgumentNullException(nameof(roomRepository));
            _floorRepository = floorRepository ?? throw new ArgumentNullException(nameof(floorRepository));
        }

      

        /// <summary>
        /// Every diagnostic in this class, including the logged SQL text in the update paths, goes
        /// out at error level through this one helper.
        /// </summary>
        private void AjouteDebugSQL(string message)
        {
            _logger.LogError(message);
        }

        /// <summary>
        /// Tests one bit of val, counting from 0 at the least significant bit. Example: val 6
        /// (binary 110) with numByte 1 gives mask 2, and 6 &amp; 2 = 2 is non-zero, so the result
        /// is true. val 5 (binary 101) gives 5 &amp; 2 = 0, so the result is false.
        /// </summary>
        private bool GetBitFromValue(int val, int numByte)
        {
            int tmap = 1 << numByte;
            if ((val & tmap) != 0)
            {
                return true;
            }
            return false;
        }

        #region Get

        /// <summary>
        /// With mode 0, returns every building of the booking element bookingElt, sorted by name.
        /// With any other mode, the same argument is matched against the Site key instead, so the
        /// result holds at most one building. Failures during the read are logged and the rows read
        /// so far are still returned.
        /// </summary>
        public async Task<List<Batiment>> GetBatimentsAsync(int bookingElt, int mode = 0)
        {
            List<Batiment> milb = new List<Batiment>();
            using (SqlConnection myConnection = new SqlConnection(_connectionStringRead))
            {
                bool bResultSql = false;
                try
                {
                    await myConnection.OpenAsync();
                    string sCmdText;
                    // Both queries use SELECT *, so the reads below depend on the physical column
                    // order of Site. Columns 0 to 14 must stay id, bookingElt, name, description,
                    // Flags1, Flags2, Param1 to Param5, then three date columns with ubeeState
                    // between the first two.
                    if (mode == 0)
                    {
                         sCmdText = "SELECT * FROM Site WHERE ((Site.bookingElt)=@bookingElt) ORDER BY Site.name;";
                    }
                    else
                    {
                        sCmdText = "SELECT * FROM Site WHERE ((Site.compteur)=@bookingElt);";
                    }
                    using (SqlCommand myCommand = new SqlCommand(sCmdText, myConnection))
                    {
                        myCommand.Parameters.Add("@bookingElt", System.Data.SqlDbType.Int).Value = bookingElt;
                        using (SqlDataReader myReader = await myCommand.ExecuteReaderAsync())
                        {
                            while (await myReader.ReadAsync())
                            {
                                Batiment mr = new Batiment();
                                // Each column is read only when it is not NULL, so a NULL leaves
                                // that field of Batiment at whatever default the type gives it.
                                if (!myReader.IsDBNull(0)) mr.id = myReader.GetInt32(0);
                                if (!myReader.IsDBNull(1)) mr.bookingElt = myReader.GetInt32(1);
                                if (!myReader.IsDBNull(2)) mr.name = myReader.GetString(2);
                                if (!myReader.IsDBNull(3)) mr.description = myReader.GetString(3);
                                if (!myReader.IsDBNull(4)) mr.Flags1 = myReader.GetInt32(4);
                                if (!myReader.IsDBNull(5)) mr.Flags2 = myReader.GetInt32(5);
                                if (!myReader.IsDBNull(6)) mr.Param1 = myReader.GetString(6);
                                if (!myReader.IsDBNull(7)) mr.Param2 = myReader.GetString(7);
                                if (!myReader.IsDBNull(8)) mr.Param3 = myReader.GetString(8);
                                if (!myReader.IsDBNull(9)) mr.Param4 = myReader.GetString(9);
                                if (!myReader.IsDBNull(10)) mr.Param5 = myReader.GetString(10);
                                if (!myReader.IsDBNull(11)) mr.capteurLastModified = myReader.GetDateTime(11);
                                if (!myReader.IsDBNull(12)) mr.ubeeState = myReader.GetInt32(12);
                                if (!myReader.IsDBNull(13)) mr.ubeeStateLastModified = myReader.GetDateTime(13);
                                if (!myReader.IsDBNull(14)) mr.lastModifiedEvent = myReader.GetDateTime(14);
                                milb.Add(mr);
                            }
                            // The reader is closed first because SqlClient refuses a second
                            // command on a connection that still has an open reader, unless
                            // multiple active result sets are enabled. The resource queries below
                            // reuse this connection.
                            myReader.Close();
                            if (milb != null && milb.Count > 0)
                            {
                                for (int i = 0; i < milb.Count; i++)
                                {
                                    // Resources are loaded inside the try on the same open
                                    // connection. If any of these calls fails, bResultSql stays
                                    // false, so the building list is returned without IPX800s,
                                    // sensors, rooms or floors.
                                    var ressources = await _ressourceRepository.GetRessourcesAsync(myConnection, milb[i].id, 2, 0);
                                    milb[i].ressources = ressources;
                                }
                            }
                            // This flag is set only after every row and every resource list has
                            // loaded. It gates the second enrichment pass below.
                            bResultSql = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("getBatimentCE: error=" + error);
                }
                // This pass runs outside the try, after the connection has finished its work. An
                // exception from these repository calls therefore reaches the caller instead of
                // being logged here.
                if (bResultSql && milb != null && milb.Count > 0)
                {
                    for (int i = 0; i < milb.Count; i++)
                    {
                        var ipx800s = await _ipx800Repository.GetIPX800Async(milb[i].id, 0);
                        milb[i].IPX800s = ipx800s;
                        var capteurs = await _capteurRepository.GetCapteursAsync(milb[i].id, 0);
                        milb[i].capteurs = capteurs;
                        var rooms = await _roomRepository.GetRoomsAsync(milb[i].id, 0);
                        milb[i].Rooms = rooms;
                        if (milb[i].Rooms != null && milb[i].Rooms.Count > 0)
                        {
                            for (int k = 0; k < milb[i].Rooms.Count; k++)
                            {
                                // Each room is stamped with the booking element id read from its
                                // building row, which is the right value in both modes.
                                milb[i].Rooms[k].idBElt = milb[i].bookingElt;
                            }
                        }
                        var floors = await _floorRepository.GetFloorsAsync(milb[i].id, 0);
                        milb[i].Floors = floors;
                        // Sensor-to-room linking runs only when the building has both sensors and
                        // rooms. Each match stops at the first room with the sensor's roomID, and
                        // a later sensor matching the same room overwrites the earlier id, so the
                        // last one in list order wins.
                        if (milb[i].capteurs != null && milb[i].capteurs.Count > 0 && milb[i].Rooms != null && milb[i].Rooms.Count > 0)
                        {
                            for (int j = 0; j < milb[i].capteurs.Count; j++)
                            {
                                capteur mr = milb[i].capteurs[j];
                                // A roomID of 0 skips only the idCapteur branch below; the
                                // idCapteurLum branch has no such guard.
                                if (mr.roomID != 0)
                                {
                                    // Only ctype 0 or 21 qualifies, and only when bit 1 of Flags
                                    // is set. Example: Flags 3 (binary 11) passes, while Flags 1
                                    // fails and leaves the room untouched.
                                    if (mr.ctype == 0 || mr.ctype == 21)
                                    {
                                        bool small = GetBitFromValue(mr.Flags, 1);
                                        if (small)
                                        {
                                            for (int k = 0; k < milb[i].Rooms.Count; k++)
                                            {
                                                Room mh2 = milb[i].Rooms[k];
                                                if (mh2.id == mr.roomID)
                                                {
                                                    mh2.idCapteur = mr.id;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // ctype 1 or 22 fills idCapteurLum without any flag test. A roomID
                                // of 0 links only if some room itself has id 0.
                                if (mr.ctype == 1 || mr.ctype == 22)
                                {
                                    for (int k = 0; k < milb[i].Rooms.Count; k++)
                                    {
                                        Room mh2 = milb[i].Rooms[k];
                                        if (mh2.id == mr.roomID)
                                        {
                                            mh2.idCapteurLum = mr.id;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The list is never null: an empty list means either no matching rows or a failure
                // before the first row was read.
                return milb;
            }
        }

        /// <summary>
        /// Stamps capteurLastModified on the Site row whose key is id. A key that matches nothing
        /// updates zero rows without error. Failures are logged and swallowed, so the task
        /// completes normally either way.
        /// </summary>
        public async Task UpdateCapteurLastModifiedAsync(int id)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE Site SET Site.[capteurLastModified]=@maDate WHERE ((Site.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        // DateTime.Now is the local clock of the process running this code, not
                        // the database server's clock. All the timestamps written by this class
                        // come from it.
                        myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateCapteurLastModifiedSQL1" + error);
                }
            }
        }

        /// <summary>
        /// Writes state and its timestamp together on one IPX800 row, so the two columns always
        /// change in the same statement.
        /// </summary>
        public async Task UpdateIPX800LastModifiedAsync(int id, int state)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE IPX800 SET IPX800.[stateLastModified]=@maDate,IPX800.[state]=@state WHERE ((IPX800.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@state", System.Data.SqlDbType.Int).Value = state;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("IPX800UpdateLastModifiedSQL1" + error);
                }
            }
        }

        /// <summary>
        /// Stores the two inputs and two outputs of one IPX800 row in a single statement. The
        /// column names intput1 and intput2 are spelled as in the table and must stay that way.
        /// </summary>
        public async Task UpdateIPX800ValsAsync(int id, int i1, int i2, int o1, int o2)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE IPX800 SET IPX800.[valsLastModified]=@maDate,IPX800.[intput1]=@intput1,IPX800.[intput2]=@intput2,IPX800.[output1]=@output1,IPX800.[output2]=@output2 WHERE ((IPX800.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@intput1", System.Data.SqlDbType.Int).Value = i1;
                        myCommand.Parameters.Add("@intput2", System.Data.SqlDbType.Int).Value = i2;
                        myCommand.Parameters.Add("@output1", System.Data.SqlDbType.Int).Value = o1;
                        myCommand.Parameters.Add("@output2", System.Data.SqlDbType.Int).Value = o2;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("IPX800ValsLastModifiedSQL1" + error);
                }
            }
        }

        /// <summary>
        /// Sets ubeeState on the Site row with key id and stamps ubeeStateLastModified in the same
        /// statement. GetBatimentsAsync reads these values back at columns 12 and 13.
        /// </summary>
        public async Task UpdateUbeeLastModifiedAsync(int id, int state)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE Site SET Site.[ubeeStateLastModified]=@maDate,Site.[ubeeState]=@ubeeState WHERE ((Site.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@ubeeState", System.Data.SqlDbType.Int).Value = state;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateUbeeLastModifiedSQL1" + error);
                }
            }
        }

        /// <summary>
        /// Stamps only lastModifiedEvent. The whole-row update paths below also set this column as
        /// part of their own statement.
        /// </summary>
        public async Task UpdateLastModifiedEventAsync(int id)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE Site SET Site.[lastModifiedEvent]=@maDate WHERE ((Site.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateLastModifiedEventSQL1" + error);
                }
            }
        }

        /// <summary>
        /// Param5 is written only here and by the two Add methods; UpdateAsync and UpdateAllAsync
        /// leave it unchanged. A null value is stored as an empty string.
        /// </summary>
        public async Task UpdateParam5Async(int id, string param5)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    string update = "UPDATE Site SET Site.[Param5]=@Param5 WHERE ((Site.compteur)=@id);";
                    using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                    {
                        myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = param5 ?? "";
                        myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateParam5SQL1" + error);
                }
            }
        }

        #endregion

        #region Update 

        /// <summary>
        /// Opens a connection and hands it to the overload. The overload catches its own SQL
        /// errors, so this catch mostly sees failures to open the connection.
        /// </summary>
        public async Task UpdateAsync(Batiment user)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    // The overload runs the Site update and then the resource update on this same
                    // connection, with no transaction around them.
                    await UpdateAsync(myConnection, user);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("getBatimentCE: error=" + error);
                }
            }
        }

        /// <summary>
        /// Rewrites the editable columns of an existing building and then its resources, using the
        /// caller's open connection. bookingElt and Param5 are not touched. An id that matches no
        /// row updates nothing, yet the resource update still runs.
        /// </summary>
        public async Task UpdateAsync(SqlConnection myConnection, Batiment user)
        {
            try
            {
                // The same three-step preparation on user (metArgument, set lastModified,
                // faitArgument) appears in every whole-row write. Keep it ahead of the parameter
                // binding so the bound values come from the prepared object.
                user.metArgument();
                user.lastModified = DateTime.Now;
                user.faitArgument();
                string update = "UPDATE Site SET Site.[name]=@name";
                update += ",Site.[Description]=@Description";
                update += ",Site.[Flags1]=@Flags1";
                update += ",Site.[Flags2]=@Flags2";
                update += ",Site.[Param1]=@Param1";
                update += ",Site.[Param2]=@Param2";
                update += ",Site.[Param3]=@Param3";
                update += ",Site.[Param4]=@Param4";
                update += ",Site.[lastModifiedEvent]=@maDate";
                update += " WHERE ((Site.compteur)=@id);";
                // These two log calls record the SQL text and the Param1 value at error level on
                // every update, not only when an update fails.
                AjouteDebugSQL("BatimentUpdateSQL:" + update);
                AjouteDebugSQL("BatimentUpdateSQL Param1:" + user.Param1);
                using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                {
                    // String parameters carry an explicit size: 255 for name and 4000 for the
                    // others. SqlClient sends at most that many characters, and null values become
                    // empty strings.
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                    myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                    myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                    myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                    await myCommand.ExecuteNonQueryAsync();
                    // This runs only if the UPDATE did not throw, because an exception jumps to
                    // the catch and skips the resource update.
                    await _ressourceRepository.UpdateAllForBatimentAsync(myConnection, user);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                AjouteDebugSQL("BatimentUpdateSQL error:" + error);
            }
        }

        /// <summary>
        /// Creates a minimal Site row from bookingElt, name and description; every other column
        /// takes its database default. Returns the new key, or 0 when anything fails.
        /// </summary>
        public async Task<int> InsertAsync(Batiment bat)
        {
            int nid = 0;
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    // The same SqlCommand is reused afterwards for the identity query, which keeps
                    // both statements on one connection and session.
                    string sCmdText = "INSERT INTO Site([bookingElt],[name],[Description]) VALUES (@bookingElt,@name,@Description);";
                    using (SqlCommand myCommand = new SqlCommand(sCmdText, myConnection))
                    {
                        myCommand.Parameters.Add("@bookingElt", System.Data.SqlDbType.Int).Value = bat.bookingElt;
                        myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = bat.name ?? "";
                        myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = bat.description ?? "";
                        await myCommand.ExecuteNonQueryAsync();
                        // @@Identity is scoped to the session, so it must run on this connection
                        // right after the insert. It returns the last identity value the session
                        // generated in any table.
                        myCommand.CommandText = "Select @@Identity";
                        var identity = await myCommand.ExecuteScalarAsync();
                        // @@Identity comes back as a numeric value, which Convert.ToInt32 narrows.
                        // A DBNull result throws here and lands in the catch, which leaves nid at
                        // 0.
                        nid = Convert.ToInt32(identity);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateAllCE error:" + error);
                }
                return nid;
            }
        }

        /// <summary>
        /// Saves every building of b in a single loop: id 0 means insert, anything else means
        /// update. The returned flag is true only when at least one building was inserted. With no
        /// transaction, a failure stops the loop and leaves earlier rows written.
        /// </summary>
        public async Task<bool> UpdateAllAsync(TVTBookingElt b)
        {
            bool berr = false;
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    if (b.Batiments != null && b.Batiments.Count > 0)
                    {
                        for (int i = 0; i < b.Batiments.Count; i++)
                        {
                            Batiment user = b.Batiments[i];
                            user.metArgument();
                            user.lastModified = DateTime.Now;
                            user.faitArgument();
                            // New buildings take b.idBElt as their booking element; updated ones
                            // keep the bookingElt already stored in the table.
                            if (user.id == 0)
                            {
                                user.bookingElt = b.idBElt;
                                string insert = "INSERT INTO Site([bookingElt],[name],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4]) VALUES (@bookingElt,@name,@Description,@Flags1,@Flags2,@Param1,@Param2,@Param3,@Param4);";
                                using (SqlCommand myCommand = new SqlCommand(insert, myConnection))
                                {
                                    // The inserted row leaves Param5 at its database default,
                                    // unlike AddAsync and AddAllAsync, which write it.
                                    myCommand.Parameters.Add("@bookingElt", System.Data.SqlDbType.Int).Value = b.idBElt;
                                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                                    myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                                    myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                                    myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                                    await myCommand.ExecuteNonQueryAsync();
                                    // The new key is written back into the Batiment object, so a
                                    // second call with the same list updates the row instead of
                                    // inserting it again.
                                    myCommand.CommandText = "Select @@Identity";
                                    var identity = await myCommand.ExecuteScalarAsync();
                                    user.id = Convert.ToInt32(identity);
                                    // The flag is set only after a successful insert and identity
                                    // read. Updates never change it.
                                    berr = true;
                                }
                            }
                            else
                            {
                                // This is the same statement UpdateAsync builds, but here no
                                // resource update follows it.
                                string update = "UPDATE Site SET Site.[name]=@name";
                                update += ",Site.[Description]=@Description";
                                update += ",Site.[Flags1]=@Flags1";
                                update += ",Site.[Flags2]=@Flags2";
                                update += ",Site.[Param1]=@Param1";
                                update += ",Site.[Param2]=@Param2";
                                update += ",Site.[Param3]=@Param3";
                                update += ",Site.[Param4]=@Param4";
                                update += ",Site.[lastModifiedEvent]=@maDate";
                                update += " WHERE ((Site.compteur)=@id);";
                                AjouteDebugSQL("BatimentUpdateAllCE:" + update);
                                using (SqlCommand myCommand = new SqlCommand(update, myConnection))
                                {
                                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                                    myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                                    myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                                    myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                                    myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                                    await myCommand.ExecuteNonQueryAsync();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("BatimentUpdateAllCE error:" + error);
                }
                // After a caught failure, the value reflects only the inserts that happened before
                // it.
                return berr;
            }
        }

        #endregion

        #region Add

        /// <summary>
        /// Deletes the building and its children through the overload, then the resources with type
        /// argument 2, the same value GetBatimentsAsync passes when loading them.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    await myConnection.OpenAsync();
                    // Any exception from the overload's child deletions skips the resource
                    // deletion on the next line and is logged here.
                    await DeleteAsync(myConnection, id);
                    await _ressourceRepository.DeleteAllAsync(myConnection, id, 2);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    AjouteDebugSQL("getBatimentCE: error=" + error);
                }
            }
        }

        /// <summary>
        /// Removes rooms and floors on the caller's connection, then sensors and IPX800s through
        /// their repositories by building id alone, and finally the Site row. The child deletes run
        /// outside this method's try, so their exceptions propagate to the caller.
        /// </summary>
        public async Task DeleteAsync(SqlConnection myConnection, int id)
        {
            // The children go first, so no room, floor, sensor or IPX800 is left pointing at a
            // Site key that no longer exists.
            await _roomRepository.DeleteAllBySiteAsync(myConnection, id);
            await _floorRepository.DeleteAllByBatimentAsync(myConnection, id);
            await _capteurRepository.DeleteAllByBatimentAsync(id);
            await _ipx800Repository.DeleteAllByBatimentAsync(id);
            try
            {
                string delete = "DELETE FROM Site WHERE (((Site.compteur)=@id));";
                using (SqlCommand myCommand = new SqlCommand(delete, myConnection))
                {
                    myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                    await myCommand.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                // A failed Site delete keeps its message in error but is not logged, and the
                // method returns normally.
                error = ex.Message;
            }
        }

        /// <summary>
        /// Inserts a full Site row under bookingEltId on the caller's connection, writes the new
        /// key into user.id, and then adds the building's rooms.
        /// </summary>
        public async Task AddAsync(SqlConnection myConnection, Batiment user, int bookingEltId)
        {
            try
            {
                user.metArgument();
                user.lastModified = DateTime.Now;
                user.faitArgument();
                // The bookingEltId argument overrides whatever bookingElt the object carried, and
                // the inserted row uses this overriding value.
                user.bookingElt = bookingEltId;
                string insert = "INSERT INTO Site([bookingElt],[name],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (@bookingElt,@name,@Description,@Flags1,@Flags2,@Param1,@Param2,@Param3,@Param4,@Param5);";
                using (SqlCommand myCommand = new SqlCommand(insert, myConnection))
                {
                    myCommand.Parameters.Add("@bookingElt", System.Data.SqlDbType.Int).Value = user.bookingElt;
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                    myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                    myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                    myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                    myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                    myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                    myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                    myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                    myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                    await myCommand.ExecuteNonQueryAsync();
                    // The key is read back before the rooms are added, so AddAllForBatimentAsync
                    // sees the new id in user.
                    myCommand.CommandText = "Select @@Identity";
                    var identity = await myCommand.ExecuteScalarAsync();
                    user.id = Convert.ToInt32(identity);
                    // Only rooms are passed on from here. If the insert or identity read throws,
                    // the rooms are never added.
                    await _roomRepository.AddAllForBatimentAsync(myConnection, user);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                AjouteDebugSQL("BatimentAddSQL: error:" + error);
            }
        }

        /// <summary>
        /// Inserts every building of b as a new row, whatever its current id. b.Batiments must not
        /// be null: a null list throws inside the try and is only logged.
        /// </summary>
        public async Task AddAllAsync(SqlConnection myConnection, TVTBookingElt b)
        {
            try
            {
                // One try wraps the whole loop, so the first failure stops the remaining buildings
                // and leaves earlier rows and their rooms written.
                for (int i = 0; i < b.Batiments.Count; i++)
                {
                    Batiment user = b.Batiments[i];
                    user.metArgument();
                    user.lastModified = DateTime.Now;
                    user.faitArgument();
                    user.bookingElt = b.idBElt;
                    // modifs is cleared before the insert and stays cleared even if this
                    // building's insert then fails.
                    user.modifs = false;
                    string insert = "INSERT INTO Site([bookingElt],[name],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (@bookingElt,@name,@Description,@Flags1,@Flags2,@Param1,@Param2,@Param3,@Param4,@Param5);";
                    using (SqlCommand myCommand = new SqlCommand(insert, myConnection))
                    {
                        myCommand.Parameters.Add("@bookingElt", System.Data.SqlDbType.Int).Value = user.bookingElt;
                        myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
                        myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = user.description ?? "";
                        myCommand.Parameters.Add("@Flags1", System.Data.SqlDbType.Int).Value = user.Flags1;
                        myCommand.Parameters.Add("@Flags2", System.Data.SqlDbType.Int).Value = user.Flags2;
                        myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                        myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                        myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                        myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                        myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                        await myCommand.ExecuteNonQueryAsync();
                        myCommand.CommandText = "Select @@Identity";
                        var identity = await myCommand.ExecuteScalarAsync();
                        user.id = Convert.ToInt32(identity);
                        // b.Batiments[i] is the same object as user, which already holds its new
                        // id from the identity read above.
                        await _roomRepository.AddAllForBatimentAsync(myConnection, b.Batiments[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                AjouteDebugSQL("BatimentAddAllSQL: error:" + error);
            }
        }

        #endregion
    }
}
