/*
 * Reads, inserts, updates and deletes rows of the SQL Server table bookingElt, and carries changes
 * down to the batiments, rooms, floors, ressources, capteurs and IPX800s attached to a record
 * through the injected repositories. The public methods open their own SqlConnection, while the
 * overloads that take a connection let UpdateCompleteAsync write the record and most of its
 * children over one open connection. UpdateCompleteAsync chooses insert or update from idBElt
 * being 0. It then walks each child list, adding items whose id is 0, updating items whose modifs
 * flag is set, and replaying and emptying the pending delete lists. Each method catches its own
 * exceptions, stores the message in error and logs it, so callers see no exception and must judge
 * success from the object's state, such as idBElt still being 0.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Booking.Interfaces;
using QuaviZo.sources;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using NorraRia.Datas.Databases.Resources.Interfaces;

namespace NorraRia.Datas.Databases.Booking.Implementations;

/// <summary>
/// Apart from the error field, the methods share no mutable state; each call builds its own
/// connection and commands.
/// </summary>
public class TVTBookingEltRepository : ITVTBookingEltRepository
{
    private readonly string _connectionString;
    /// <summary>
    /// Holds the same value as _connectionString; only GetTVTRoomBookingEltsAsync opens connections
    /// with it, while every write uses _connectionString.
    /// </summary>
    private readonly string _connectionStringRead;
    private readonly ILogger<TVTBookingEltRepository> _logger;
    private readonly IBatimentRepository _batimentRepository;
    private readonly IRoomRepository _roomRepository;
    private readonly IFloorRepository _floorRepository;
    private readonly ICapteurRepository _capteurRepository;
    private readonly IIPX800Repository _ipx800Repository;
    private readonly IRessourceRepository _ressourceRepository;
    /// <summary>
    /// Holds the message of the most recent exception in any method. Each catch overwrites it.
    /// UpdateCompleteAsync clears it before the record update and reads it back afterwards.
    /// </summary>
    private string error = "";

    public TVTBookingEltRepository(
        ITVToolsConfiguration tvToolsConfiguration,
        ILogger<TVTBookingEltRepository> logger,
        IBatimentRepository batimentRepository,
        IRoomRepository roomRepository,
        IFloorRepository floorRepository,
        ICapteurRepository capteurRepository,
        IIPX800Repository ipx800Repository,
        IRessourceRepository ressourceRepository)
    {
        // A null connection string in the configuration stops construction here, so no later
        // method has to check it.
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _connectionStringRead = _connectionString;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _batimentRepository = batimentRepository ?? throw new ArgumentNullException(nameof(batimentRepository));
        _roomRepository = roomRepository ?? throw new ArgumentNullException(nameof(roomRepository));
        _floorRepository = floorRepository ?? throw new ArgumentNullException(nameof(floorRepository));
        _capteurRepository = capteurRepository ?? throw new ArgumentNullException(nameof(capteurRepository));
        _ipx800Repository = ipx800Repository ?? throw new ArgumentNullException(nameof(ipx800Repository));
        _ressourceRepository = ressourceRepository ?? throw new ArgumentNullException(nameof(ressourceRepository));
    }

    /// <summary>
    /// Every message passes through here and is logged at Error level, plain trace lines from
    /// UpdateCompleteAsync and UpdateAsync included.
    /// </summary>
    private void AjouteDebugSQL(string message)
    {
        _logger.LogError(message);
    }

    /// <summary>
    /// Returns rows of bookingElt ordered by filename, either all rows of one company or the one
    /// row whose compteur matches id. On any failure it returns the rows read before the exception,
    /// or an empty list if none were read.
    /// </summary>
    public async Task<List<TVTBookingElt>> GetTVTRoomBookingEltsAsync(int companyId, int id)
    {
        var list = new List<TVTBookingElt>();
        using var myConnection = new SqlConnection(_connectionStringRead);
        try
        {
            await myConnection.OpenAsync();
            string query;
            // The id selects the filter: (companyId 7, id 0) filters on company_ID = 7, while (7,
            // 12) filters on compteur = 12 and ignores the company entirely.
            if (id == 0)
                query = "SELECT * FROM bookingElt WHERE ((bookingElt.company_ID)=@param) ORDER BY bookingElt.filename;";
            else
                query = "SELECT * FROM bookingElt WHERE ((bookingElt.compteur)=@param) ORDER BY bookingElt.filename;";

            using (var myCommand = new SqlCommand(query, myConnection))
            {
                // Both query texts use the same parameter name, so the value chosen here by the
                // same id == 0 test always lines up with the branch above.
                myCommand.Parameters.Add("@param", SqlDbType.Int).Value = id == 0 ? companyId : id;
                using (var myReader = await myCommand.ExecuteReaderAsync())
                {
                    while (await myReader.ReadAsync())
                    {
                        // Columns are read by position from SELECT *, so this mapping depends on
                        // the table's column order. A column added or moved before position 23
                        // shifts the fields, or makes a GetInt32 or GetString call throw, which
                        // the catch below turns into a shorter list. A NULL column leaves that
                        // field at the TVTBookingElt default.
                        var data = new TVTBookingElt();
                        if (!myReader.IsDBNull(0)) data.idBElt = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) data.company_ID = myReader.GetInt32(1);
                        if (!myReader.IsDBNull(2)) data.filename = myReader.GetString(2);
                        if (!myReader.IsDBNull(3)) data.mode = myReader.GetInt32(3);
                        if (!myReader.IsDBNull(4)) data.mode1 = myReader.GetInt32(4);
                        if (!myReader.IsDBNull(5)) data.Description = myReader.GetString(5);
                        if (!myReader.IsDBNull(6)) data.nbreJours = myReader.GetInt32(6);
                        if (!myReader.IsDBNull(7)) data.nbreJours1 = myReader.GetInt32(7);
                        if (!myReader.IsDBNull(8)) data.url = myReader.GetString(8);
                        if (!myReader.IsDBNull(9)) data.user = myReader.GetString(9);
                        if (!myReader.IsDBNull(10)) data.password = myReader.GetString(10);
                        if (!myReader.IsDBNull(11)) data.logoID = myReader.GetInt32(11);
                        if (!myReader.IsDBNull(12)) data.logo = myReader.GetString(12);
                        if (!myReader.IsDBNull(13)) data.calendarNum = myReader.GetInt32(13);
                        if (!myReader.IsDBNull(14)) data.TVTKeyID = myReader.GetString(14);
                        if (!myReader.IsDBNull(15)) data.TVTKeyRoomListG = myReader.GetString(15);
                        if (!myReader.IsDBNull(16)) data.Flags1 = myReader.GetInt32(16);
                        if (!myReader.IsDBNull(17)) data.Flags2 = myReader.GetInt32(17);
                        if (!myReader.IsDBNull(18)) data.Param1 = myReader.GetString(18);
                        if (!myReader.IsDBNull(19)) data.Param2 = myReader.GetString(19);
                        if (!myReader.IsDBNull(20)) data.Param3 = myReader.GetString(20);
                        if (!myReader.IsDBNull(21)) data.Param4 = myReader.GetString(21);
                        if (!myReader.IsDBNull(22)) data.Param5 = myReader.GetString(22);
                        if (!myReader.IsDBNull(23)) data.Param6 = myReader.GetString(23);

                        list.Add(data);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Rows already added to list stay in it and are returned below.
            error = ex.Message;
            AjouteDebugSQL(error);
        }
        return list;
    }

    /// <summary>
    /// Deletes one bookingElt row by its Compteur key. It then finds the Site rows whose bookingElt
    /// column holds that key and deletes each through _batimentRepository on the same open
    /// connection.
    /// </summary>
    public async Task DeleteAsync(int bookingEltId)
    {
        using var myConnection = new SqlConnection(_connectionString);
        try
        {
            await myConnection.OpenAsync();
            var InsertQuery = "DELETE FROM bookingElt WHERE (((bookingElt.Compteur)=@bookingEltId));";
            using (var myCommand = new SqlCommand(InsertQuery, myConnection))
            {
                // The parameter stays attached to myCommand, so the Site query below reuses it
                // without adding it again.
                myCommand.Parameters.Add("@bookingEltId", SqlDbType.Int).Value = bookingEltId;
                await myCommand.ExecuteNonQueryAsync();

                var batlist = new List<int>();
                InsertQuery = "SELECT * FROM Site WHERE ((Site.bookingElt)=@bookingEltId);";
                // The command object is reused: only its text changes, and the @bookingEltId value
                // is still the one set above.
                myCommand.CommandText = InsertQuery;

                using (var myReader = await myCommand.ExecuteReaderAsync())
                {
                    while (await myReader.ReadAsync())
                    {
                        int id = 0;
                        // Only the first column of each Site row is read, and values of 0 or NULL
                        // are skipped, so batlist holds non-zero ids only.
                        if (!myReader.IsDBNull(0)) id = myReader.GetInt32(0);
                        if (id != 0) batlist.Add(id);
                    }
                    // The reader is closed before the deletes because they run on myConnection,
                    // and a connection without multiple active result sets can't run another
                    // command while a reader is open.
                    myReader.Close();
                    if (batlist.Count > 0)
                    {
                        for (int i = 0; i < batlist.Count; i++)
                        {
                            // If one batiment delete throws, the ones after it are not attempted,
                            // and the bookingElt row, already deleted above, stays deleted.
                            await _batimentRepository.DeleteAsync(myConnection, batlist[i]);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AjouteDebugSQL("TVTBookingUpdateSQL: error:" + error);
        }
    }

    /// <summary>
    /// Saves a whole record tree. A new record (idBElt 0) is inserted, and its Batiments go through
    /// AddAllAsync. An existing record is updated only if modifs is set, each batiment is added or
    /// synced, and deleteBatiments is replayed last.
    /// </summary>
    public async Task UpdateCompleteAsync(TVTBookingElt user, int companyId)
    {
        using var myConnection = new SqlConnection(_connectionString);
        // The filename is read before the try, so a null user throws here and that exception
        // reaches the caller, unlike every failure further down.
        AjouteDebugSQL("TVTBookingUpdateSQL: " + user.filename);
        try
        {
            await myConnection.OpenAsync();
            if (user.idBElt == 0)
            {
                // AddAsync writes the generated key into user.idBElt. If the insert fails it
                // swallows the exception and leaves idBElt at 0, which the next line detects and
                // which stops the save with modifs still set.
                await AddAsync(myConnection, user, companyId);
                if (user.idBElt == 0) return;
                user.modifs = false;
                if (user.Batiments != null && user.Batiments.Count > 0)
                {
                    // On the insert path only AddAllAsync is called, so deleteBatiments and the
                    // per-batiment child lists are not looked at for a new record.
                    await _batimentRepository.AddAllAsync(myConnection, user);
                }
            }
            else
            {
                if (user.modifs)
                {
                    // UpdateAsync never throws, so clearing error first and checking its length
                    // afterwards is the only way to learn whether it failed. On failure modifs
                    // stays true, and the next call retries the update.
                    error = "";
                    await UpdateAsync(myConnection, user);
                    if (error.Length == 0) user.modifs = false;
                }
                if (user.Batiments != null && user.Batiments.Count > 0)
                {
                    for (int i = 0; i < user.Batiments.Count; i++)
                    {
                        var bat = user.Batiments[i];
                        // Logged at Error level for every batiment on every save, not only on
                        // failure.
                        AjouteDebugSQL("TVTBookingUpdateSQL bat: id=" + bat.id + " name=" + bat.name + " modifs=" + bat.modifs + " param1=" + bat.Param1);

                        if (bat.id == 0)
                        {
                            // A new batiment is linked to the parent by user.idBElt. Its Rooms,
                            // Floors, capteurs and IPX800s are not walked here, because the loops
                            // below run only in the branch for existing batiments.
                            await _batimentRepository.AddAsync(myConnection, bat, user.idBElt);
                            bat.modifs = false;
                        }
                        else
                        {
                            if (bat.modifs)
                            {
                                await _batimentRepository.UpdateAsync(myConnection, bat);
                                bat.modifs = false;
                            }
                            if (bat.Rooms != null && bat.Rooms.Count > 0)
                            {
                                for (int j = 0; j < bat.Rooms.Count; j++)
                                {
                                    var rm = bat.Rooms[j];
                                    if (rm.id == 0)
                                    {
                                        rm.modifs = false;
                                        // The room is linked to its batiment through site before
                                        // the add, which works because this branch only runs when
                                        // bat.id is already non-zero.
                                        rm.site = bat.id;
                                        await _roomRepository.AddAsync(myConnection, rm);
                                    }
                                    else
                                    {
                                        if (rm.modifs)
                                        {
                                            rm.modifs = false;
                                            await _roomRepository.UpdateAsync(myConnection, rm);
                                        }
                                    }
                                }
                            }
                            // Pending ressource deletes run after rooms are added or updated and
                            // before pending room deletes. The list is replaced only after every
                            // delete returns, so if one throws, the outer catch ends the save and
                            // the whole list stays pending for the next call.
                            if (bat.deletedRessources != null && bat.deletedRessources.Count > 0)
                            {
                                for (int j = 0; j < bat.deletedRessources.Count; j++)
                                {
                                    await _ressourceRepository.DeleteAsync(myConnection, bat.deletedRessources[j]);
                                }
                                // A fresh empty list keeps a second save from replaying the same
                                // deletes.
                                bat.deletedRessources = new List<int>();
                            }
                            if (bat.deletedRooms != null && bat.deletedRooms.Count > 0)
                            {
                                for (int j = 0; j < bat.deletedRooms.Count; j++)
                                {
                                    await _roomRepository.DeleteAsync(myConnection, bat.deletedRooms[j]);
                                }
                                bat.deletedRooms = new List<int>();
                            }

                            if (bat.Floors != null && bat.Floors.Count > 0)
                            {
                                for (int j = 0; j < bat.Floors.Count; j++)
                                {
                                    var fl = bat.Floors[j];
                                    if (fl.id == 0)
                                    {
                                        fl.modifs = false;
                                        // The floor is linked to its batiment through idBat,
                                        // mirroring site on rooms.
                                        fl.idBat = bat.id;
                                        await _floorRepository.AddAsync(myConnection, fl);
                                    }
                                    else
                                    {
                                        if (fl.modifs)
                                        {
                                            fl.modifs = false;
                                            await _floorRepository.UpdateAsync(myConnection, fl);
                                        }
                                    }
                                }
                            }
                            if (bat.deletedFloors != null && bat.deletedFloors.Count > 0)
                            {
                                for (int j = 0; j < bat.deletedFloors.Count; j++)
                                {
                                    await _floorRepository.DeleteAsync(myConnection, bat.deletedFloors[j]);
                                }
                                bat.deletedFloors = new List<int>();
                            }

                            // Set by any capteur create, update or delete in this batiment. A
                            // batiment then gets one UpdateCapteurLastModifiedAsync call however
                            // many capteurs changed: two edited capteurs plus one deleted still
                            // make a single call.
                            bool updateCapteurLastModified = false;

                            if (bat.capteurs != null && bat.capteurs.Count > 0)
                            {
                                for (int j = 0; j < bat.capteurs.Count; j++)
                                {
                                    var sens = bat.capteurs[j];
                                    if (sens.id == 0)
                                    {
                                        sens.modifs = false;
                                        sens.batID = bat.id;
                                        // The capteur repository is called without myConnection,
                                        // so these writes use a connection of their own. The
                                        // returned id is written back so that a later save treats
                                        // the capteur as existing and does not create it again.
                                        sens.id = await _capteurRepository.CreateAsync(sens);
                                        updateCapteurLastModified = true;
                                    }
                                    else
                                    {
                                        if (sens.modifs)
                                        {
                                            sens.modifs = false;
                                            await _capteurRepository.UpdateAsync(sens);
                                            updateCapteurLastModified = true;
                                        }
                                    }
                                }
                            }
                            if (bat.deletedCapteurs != null && bat.deletedCapteurs.Count > 0)
                            {
                                for (int j = 0; j < bat.deletedCapteurs.Count; j++)
                                {
                                    await _capteurRepository.DeleteAsync(bat.deletedCapteurs[j]);
                                }
                                bat.deletedCapteurs = new List<int>();
                                // A non-empty delete list alone is enough to mark the batiment,
                                // even if no capteur was created or edited.
                                updateCapteurLastModified = true;
                            }
                            if (updateCapteurLastModified)
                            {
                                // Runs after both the capteur adds and updates and the capteur
                                // deletes, so it follows every capteur change made for this
                                // batiment.
                                await _batimentRepository.UpdateCapteurLastModifiedAsync(bat.id);
                            }

                            if (bat.IPX800s != null && bat.IPX800s.Count > 0)
                            {
                                for (int j = 0; j < bat.IPX800s.Count; j++)
                                {
                                    var ipx = bat.IPX800s[j];
                                    if (ipx.id == 0)
                                    {
                                        ipx.modifs = false;
                                        ipx.batimentId = bat.id;
                                        // As with capteurs, the IPX800 is written outside
                                        // myConnection, and the new id is stored so that later
                                        // saves update it instead of creating it again.
                                        ipx.id = await _ipx800Repository.CreateAsync(ipx);
                                    }
                                    else
                                    {
                                        if (ipx.modifs)
                                        {
                                            ipx.modifs = false;
                                            await _ipx800Repository.UpdateAsync(ipx);
                                        }
                                    }
                                }
                            }
                            if (bat.deletedIPX800s != null && bat.deletedIPX800s.Count > 0)
                            {
                                for (int j = 0; j < bat.deletedIPX800s.Count; j++)
                                {
                                    await _ipx800Repository.DeleteAsync(bat.deletedIPX800s[j]);
                                }
                                bat.deletedIPX800s = new List<int>();
                            }
                        }
                    }
                }

                // Whole-batiment deletes run only after every batiment in Batiments has been
                // processed, and only on the update path.
                if (user.deleteBatiments != null && user.deleteBatiments.Count > 0)
                {
                    for (int i = 0; i < user.deleteBatiments.Count; i++)
                    {
                        await _batimentRepository.DeleteAsync(myConnection, user.deleteBatiments[i]);
                    }
                    user.deleteBatiments = new List<int>();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown by a child call ends the walk here. Objects processed before it
            // keep their cleared flags and emptied lists, while the rest keep their pending
            // changes for the next call.
            error = ex.Message;
            AjouteDebugSQL("TVTBookingUpdateSQL: error:" + error);
        }
    }

    /// <summary>
    /// Opens a connection for a stand-alone update of the record's own fields; no child objects are
    /// touched. A failure to open is caught here, and a failure of the UPDATE is caught inside the
    /// overload.
    /// </summary>
    public async Task UpdateAsync(TVTBookingElt user)
    {
        using var myConnection = new SqlConnection(_connectionString);
        try
        {
            await myConnection.OpenAsync();
            await UpdateAsync(myConnection, user);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AjouteDebugSQL("TVTBookingUpdateSQL: error:" + error);
        }
    }

    /// <summary>
    /// Writes every stored field except company_ID, matching the row by Compteur = idBElt. An
    /// idBElt that matches no row changes nothing and records no error, because the affected row
    /// count is not read.
    /// </summary>
    public async Task UpdateAsync(SqlConnection myConnection, TVTBookingElt user)
    {
        try
        {
            var cmd = "UPDATE bookingElt SET bookingElt.[filename]=@filename";
            cmd += ",bookingElt.[mode]=@mode";
            cmd += ",bookingElt.[mode1]=@mode1";
            cmd += ",bookingElt.[Description]=@Description";
            cmd += ",bookingElt.[nbreJours]=@nbreJours";
            cmd += ",bookingElt.[nbreJours1]=@nbreJours1";
            cmd += ",bookingElt.[url]=@url";
            cmd += ",bookingElt.[user]=@user";
            cmd += ",bookingElt.[password]=@password";
            cmd += ",bookingElt.[logoID]=@logoID";
            cmd += ",bookingElt.[logo]=@logo";
            cmd += ",bookingElt.[calendarNum]=@calendarNum";
            cmd += ",bookingElt.[TVTKeyID]=@TVTKeyID";
            cmd += ",bookingElt.[TVTKeyRoomListG]=@TVTKeyRoomListG";
            cmd += ",bookingElt.[Flags1]=@Flags1";
            cmd += ",bookingElt.[Flags2]=@Flags2";
            cmd += ",bookingElt.[Param1]=@Param1";
            cmd += ",bookingElt.[Param2]=@Param2";
            cmd += ",bookingElt.[Param3]=@Param3";
            cmd += ",bookingElt.[Param4]=@Param4";
            cmd += ",bookingElt.[Param5]=@Param5";
            cmd += ",bookingElt.[Param6]=@Param6";
            cmd += " WHERE ((bookingElt.Compteur)=@idBElt);";

            // Logs the statement text, which holds only parameter names and no values.
            AjouteDebugSQL("TVTBookingEltUpdate:" + cmd);

            using (var myCommand = new SqlCommand(cmd, myConnection))
            {
                // Null strings are sent as empty strings, so a field that was null before the save
                // is stored as "" instead of NULL.
                myCommand.Parameters.Add("@filename", SqlDbType.NVarChar, 255).Value = user.filename ?? "";
                myCommand.Parameters.Add("@mode", SqlDbType.Int).Value = user.mode;
                myCommand.Parameters.Add("@mode1", SqlDbType.Int).Value = user.mode1;
                myCommand.Parameters.Add("@Description", SqlDbType.NVarChar, 4000).Value = user.Description ?? "";
                myCommand.Parameters.Add("@nbreJours", SqlDbType.Int).Value = user.nbreJours;
                myCommand.Parameters.Add("@nbreJours1", SqlDbType.Int).Value = user.nbreJours1;
                myCommand.Parameters.Add("@url", SqlDbType.NVarChar, 255).Value = user.url ?? "";
                myCommand.Parameters.Add("@user", SqlDbType.NVarChar, 255).Value = user.user ?? "";
                myCommand.Parameters.Add("@password", SqlDbType.NVarChar, 255).Value = user.password ?? "";
                myCommand.Parameters.Add("@logoID", SqlDbType.Int).Value = user.logoID;
                myCommand.Parameters.Add("@logo", SqlDbType.NVarChar, 255).Value = user.logo ?? "";
                myCommand.Parameters.Add("@calendarNum", SqlDbType.Int).Value = user.calendarNum;
                myCommand.Parameters.Add("@TVTKeyID", SqlDbType.NVarChar, 255).Value = user.TVTKeyID ?? "";
                myCommand.Parameters.Add("@TVTKeyRoomListG", SqlDbType.NVarChar, 255).Value = user.TVTKeyRoomListG ?? "";
                myCommand.Parameters.Add("@Flags1", SqlDbType.Int).Value = user.Flags1;
                myCommand.Parameters.Add("@Flags2", SqlDbType.Int).Value = user.Flags2;
                myCommand.Parameters.Add("@Param1", SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                myCommand.Parameters.Add("@Param2", SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                myCommand.Parameters.Add("@Param3", SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                myCommand.Parameters.Add("@Param4", SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                myCommand.Parameters.Add("@Param5", SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                // Param6 alone is sent as Text, while the other Param fields are NVarChar 4000;
                // the insert in AddAsync uses the same types.
                myCommand.Parameters.Add("@Param6", SqlDbType.Text).Value = user.Param6 ?? "";
                myCommand.Parameters.Add("@idBElt", SqlDbType.Int).Value = user.idBElt;

                await myCommand.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AjouteDebugSQL("TVTBookingEltUpdate: error:" + error);
        }
    }

    /// <summary>
    /// Inserts a new bookingElt row under the given companyId (user.company_ID is not used) and
    /// stores the generated key in user.idBElt. The caller supplies an already opened connection.
    /// On failure idBElt keeps its previous value, which UpdateCompleteAsync reads as a failure
    /// when that value is 0.
    /// </summary>
    public async Task AddAsync(SqlConnection myConnection, TVTBookingElt user, int companyId)
    {
        try
        {
            var cmd = "INSERT INTO bookingElt([company_ID],[filename],";
            cmd += "[mode],[mode1],[Description],[nbreJours],[nbreJours1],[url],[user],[password],[logoID],[logo],[calendarNum],";
            cmd += "[TVTKeyID],[TVTKeyRoomListG],[Flags1],[Flags2],";
            cmd += "[Param1],[Param2],[Param3],[Param4],[Param5],[Param6]) VALUES (";
            cmd += "@companyId,";
            cmd += "@filename,";
            cmd += "@mode,";
            cmd += "@mode1,";
            cmd += "@Description,";
            cmd += "@nbreJours,";
            cmd += "@nbreJours1,";
            cmd += "@url,";
            cmd += "@user,";
            cmd += "@password,";
            cmd += "@logoID,";
            cmd += "@logo,";
            cmd += "@calendarNum,";
            cmd += "@TVTKeyID,";
            cmd += "@TVTKeyRoomListG,";
            cmd += "@Flags1,";
            cmd += "@Flags2,";
            cmd += "@Param1,";
            cmd += "@Param2,";
            cmd += "@Param3,";
            cmd += "@Param4,";
            cmd += "@Param5,";
            cmd += "@Param6);";

            using (var myCommand = new SqlCommand(cmd, myConnection))
            {
                // The parameters are added in the same order as the column list above. SQL Server
                // matches them by name, so the order only helps with reading.
                myCommand.Parameters.Add("@companyId", SqlDbType.Int).Value = companyId;
                myCommand.Parameters.Add("@filename", SqlDbType.NVarChar, 255).Value = user.filename ?? "";
                myCommand.Parameters.Add("@mode", SqlDbType.Int).Value = user.mode;
                myCommand.Parameters.Add("@mode1", SqlDbType.Int).Value = user.mode1;
                myCommand.Parameters.Add("@Description", SqlDbType.NVarChar, 4000).Value = user.Description ?? "";
                myCommand.Parameters.Add("@nbreJours", SqlDbType.Int).Value = user.nbreJours;
                myCommand.Parameters.Add("@nbreJours1", SqlDbType.Int).Value = user.nbreJours1;
                myCommand.Parameters.Add("@url", SqlDbType.NVarChar, 255).Value = user.url ?? "";
                myCommand.Parameters.Add("@user", SqlDbType.NVarChar, 255).Value = user.user ?? "";
                myCommand.Parameters.Add("@password", SqlDbType.NVarChar, 255).Value = user.password ?? "";
                myCommand.Parameters.Add("@logoID", SqlDbType.Int).Value = user.logoID;
                myCommand.Parameters.Add("@logo", SqlDbType.NVarChar, 255).Value = user.logo ?? "";
                myCommand.Parameters.Add("@calendarNum", SqlDbType.Int).Value = user.calendarNum;
                myCommand.Parameters.Add("@TVTKeyID", SqlDbType.NVarChar, 255).Value = user.TVTKeyID ?? "";
                myCommand.Parameters.Add("@TVTKeyRoomListG", SqlDbType.NVarChar, 255).Value = user.TVTKeyRoomListG ?? "";
                myCommand.Parameters.Add("@Flags1", SqlDbType.Int).Value = user.Flags1;
                myCommand.Parameters.Add("@Flags2", SqlDbType.Int).Value = user.Flags2;
                myCommand.Parameters.Add("@Param1", SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
                myCommand.Parameters.Add("@Param2", SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
                myCommand.Parameters.Add("@Param3", SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
                myCommand.Parameters.Add("@Param4", SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
                myCommand.Parameters.Add("@Param5", SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
                myCommand.Parameters.Add("@Param6", SqlDbType.Text).Value = user.Param6 ?? "";

                await myCommand.ExecuteNonQueryAsync();

                // The identity query has to run on the same connection as the INSERT, because
                // @@Identity is scoped to the session. The command is reused with new text, and
                // the parameters still attached to it are simply unused.
                myCommand.CommandText = "Select @@Identity";
                var result = await myCommand.ExecuteScalarAsync();
                // @@Identity comes back as a numeric value, which ExecuteScalar returns as a
                // decimal. Convert.ToInt32 turns it into an int where a direct cast to int would
                // throw.
                user.idBElt = Convert.ToInt32(result);
            }
        }
        catch (Exception ex)
        {
            // The key is not changed on failure, so a failed insert leaves user.idBElt at 0.
            error = ex.Message;
            AjouteDebugSQL("TVTBookingEltAddSQL error: " + ex.Message);
        }
    }
}
