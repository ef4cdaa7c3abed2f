/*
 * Reads, updates, inserts and deletes rows of the SQL Server table capteurs, mapping each row to a
 * capteur object. Every public method opens its own SqlConnection and disposes it on return, so
 * calls share no connection or transaction. Every value goes in as a typed SqlParameter, and every
 * method catches every exception, logs it through AjouteDebugSQL and stores its message in the
 * error field. Callers therefore never see a failure: reads return an empty or partial list,
 * inserts return 0, and updates and deletes just return.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data.SqlTypes;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Sensors.Implementations;

public class CapteurRepository : ICapteurRepository
{
    /// <summary>
    /// Connection string used for every write.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Connection string for reads; the constructor sets it to the same value as _connectionString.
    /// </summary>
    private readonly string _connectionStringRead;
    private readonly ILogger<CapteurRepository> _logger;
  
    /// <summary>
    /// Holds the message of the most recent exception caught by any method; each new failure
    /// overwrites it.
    /// </summary>
    private String error = "";

    /// <summary>
    /// Throws ArgumentNullException when the configuration's ConnectionString or the logger is
    /// null, so every later method can assume both are set.
    /// </summary>
    public CapteurRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<CapteurRepository> logger)
    {
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _connectionStringRead = _connectionString;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Writes at Error level whatever it is given, so both exception messages and the query text
    /// logged by UpdateAsync, CreateAsync and command 3 of GereCapteurCommandeAsync appear as
    /// errors in the log.
    /// </summary>
    private void AjouteDebugSQL(string message)
    {
        _logger.LogError(message);
    }

    /// <summary>
    /// Mode 0 returns the sensors whose batID equals site, ordered by name. Any other mode matches
    /// compteur against the same site value, so it returns at most one row per key. An empty list
    /// means either no match or a failure.
    /// </summary>
    public async Task<List<capteur>> GetCapteursAsync(int site, int mode)
    {
        var _cs = new List<capteur>();
        String query;

        using SqlConnection myConnection = new(_connectionStringRead);
        try
        {
            await myConnection.OpenAsync();
            // Both queries use SELECT *, so the reads below depend on the table's column order:
            // ordinal 0 must be the key, 1 IEEE, and so on up to 18.
            if (mode == 0) query = "SELECT * FROM capteurs WHERE ((capteurs.batID)=@site) ORDER BY capteurs.name;";
            else query = "SELECT * FROM capteurs WHERE ((capteurs.compteur)=@site);";

            using SqlCommand myCommand = new(query, myConnection);
            myCommand.Parameters.Add("@site", System.Data.SqlDbType.Int).Value = site;
            
            using SqlDataReader myReader = await myCommand.ExecuteReaderAsync();

            while (await myReader.ReadAsync())
            {
                var c = new capteur();
                // A NULL column is skipped and keeps the field's default value in the new capteur,
                // so no row is dropped for missing data.
                if (!myReader.IsDBNull(0)) c.id = myReader.GetInt32(0);
                if (!myReader.IsDBNull(1)) c.IEEE = myReader.GetString(1);
                if (!myReader.IsDBNull(2)) c.name = myReader.GetString(2);
                if (!myReader.IsDBNull(3)) c.batID = myReader.GetInt32(3);
                if (!myReader.IsDBNull(4)) c.roomID = myReader.GetInt32(4);
                if (!myReader.IsDBNull(5)) c.bat = myReader.GetInt32(5);
                if (!myReader.IsDBNull(6)) c.batDate = myReader.GetDateTime(6);

                if (!myReader.IsDBNull(7)) c.occupancy = myReader.GetInt32(7);
                if (!myReader.IsDBNull(8)) c.occupancyDate = myReader.GetDateTime(8);
                if (!myReader.IsDBNull(9)) c.lastMessage = myReader.GetDateTime(9);
                if (!myReader.IsDBNull(10)) c.Param1 = myReader.GetString(10);
                if (!myReader.IsDBNull(11)) c.Param2 = myReader.GetString(11);
                if (!myReader.IsDBNull(12)) c.Param3 = myReader.GetString(12);
                if (!myReader.IsDBNull(13)) c.Param4 = myReader.GetString(13);
                if (!myReader.IsDBNull(14)) c.Param5 = myReader.GetString(14);
                if (!myReader.IsDBNull(15)) c.Flags = myReader.GetInt32(15);
                if (!myReader.IsDBNull(16)) c.ctype = myReader.GetInt32(16);
                if (!myReader.IsDBNull(17)) c.ipx800ID = myReader.GetInt32(17);
                if (!myReader.IsDBNull(18)) c.ipx800Port = myReader.GetInt32(18);
                // If an exception occurs while rows are read, the rows already added stay in _cs
                // and are returned after logging.
                _cs.Add(c);
            }
        }
        catch (Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("getcapteursSQL: error=" + error);
        }

        return _cs;
    }

    /// <summary>
    /// Overwrites the editable columns of the row whose compteur equals user.id. It leaves bat,
    /// batDate, occupancy, occupancyDate and lastMessage untouched; GereCapteurCommandeAsync sets
    /// those. A user.id that matches no row updates nothing and raises no error.
    /// </summary>
    public async Task UpdateAsync(capteur user)
    {
        using SqlConnection myConnection = new(_connectionString);
        try
        {
            await myConnection.OpenAsync();

            String query = "UPDATE capteurs SET capteurs.[IEEE]=@IEEE";
            query += ",capteurs.[name]=@name";
            query += ",capteurs.[batID]=@batID";
            query += ",capteurs.[roomID]=@roomID";
            query += ",capteurs.[Param1]=@Param1";
            query += ",capteurs.[Param2]=@Param2";
            query += ",capteurs.[Param3]=@Param3";
            query += ",capteurs.[Param4]=@Param4";
            query += ",capteurs.[Param5]=@Param5";
            query += ",capteurs.[flags]=@flags";
            query += ",capteurs.[ctype]=@ctype";
            query += ",capteurs.[ipx800ID]=@ipx800ID";
            query += ",capteurs.[ipx800Port]=@ipx800Port";
            query += " WHERE ((capteurs.compteur)=@id);";
            // Logs the SQL text only, with no parameter values.
            AjouteDebugSQL("capteurUpdateCE:" + query);
            using SqlCommand myCommand = new(query);
            myCommand.Connection = myConnection;
            // Null strings are stored as empty strings, never as NULL. A value longer than the
            // declared size of 255 or 4000 characters is handled by SqlClient, not checked here.
            myCommand.Parameters.Add("@IEEE", System.Data.SqlDbType.NVarChar, 255).Value = user.IEEE ?? "";
            myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
            myCommand.Parameters.Add("@batID", System.Data.SqlDbType.Int).Value = user.batID;
            myCommand.Parameters.Add("@roomID", System.Data.SqlDbType.Int).Value = user.roomID;
            myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
            myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
            myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
            myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
            myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
            myCommand.Parameters.Add("@flags", System.Data.SqlDbType.Int).Value = user.Flags;
            myCommand.Parameters.Add("@ctype", System.Data.SqlDbType.Int).Value = user.ctype;
            myCommand.Parameters.Add("@ipx800ID", System.Data.SqlDbType.Int).Value = user.ipx800ID;
            myCommand.Parameters.Add("@ipx800Port", System.Data.SqlDbType.Int).Value = user.ipx800Port;
            myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = user.id;
                
            await myCommand.ExecuteNonQueryAsync();
        }
        catch(Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("capteurUpdateCE error:" + error);
        }
    }

    /// <summary>
    /// Deletes the one row whose compteur equals id; an id with no row leaves the table unchanged.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        using SqlConnection myConnection = new(_connectionString);
        try
        {
            await myConnection.OpenAsync();
            String query = "DELETE FROM capteurs WHERE (((capteurs.compteur)=@id));";
            using SqlCommand myCommand = new(query, myConnection);
            myCommand.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                
            await myCommand.ExecuteNonQueryAsync();
        }
        catch(Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("capteurDeleteSQL: duration of SQL: " + e.Message);
        }
    }

    /// <summary>
    /// Deletes every sensor whose batID equals batimentId, so one call can remove many rows.
    /// </summary>
    public async Task DeleteAllByBatimentAsync(int batimentId)
    {
        using SqlConnection myConnection = new(_connectionString);
        try
        {
            await myConnection.OpenAsync();
            String query = "DELETE FROM capteurs WHERE (((capteurs.batID)=@batimentId));";
            using SqlCommand myCommand = new(query, myConnection);
            myCommand.Parameters.Add("@batimentId", System.Data.SqlDbType.Int).Value = batimentId;
                
            await myCommand.ExecuteNonQueryAsync();
        }
        catch(Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("capteurDeleteAllSQL error:" + e.Message);
        }
    }

    /// <summary>
    /// Inserts a new sensor and returns its generated compteur value, also written into user.id. A
    /// return of 0 means the insert was skipped or failed.
    /// </summary>
    public async Task<int> CreateAsync(capteur user)
    {
        using SqlConnection myConnection = new(_connectionString);
        try
        { 
            // Skips only when both fields are exactly empty strings. If IEEE is null and name is
            // "", the check is false and a row with two empty strings is inserted.
            if (user.IEEE == "" && user.name == "") return 0;

            await myConnection.OpenAsync();
            
            String query = "INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[flags],[ctype],[ipx800ID],[ipx800Port],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (";
            query += "@IEEE,";
            query += "@name,";
            query += "@batID,";
            query += "@roomID,";
            query += "@flags,";
            query += "@ctype,";
            query += "@ipx800ID,";
            query += "@ipx800Port,";
            query += "@Param1,";
            query += "@Param2,";
            query += "@Param3,";
            query += "@Param4,";
            query += "@Param5);";
            AjouteDebugSQL("capteurAddSql:" + query);
            using SqlCommand myCommand = new(query, myConnection);
            myCommand.Parameters.Add("@IEEE", System.Data.SqlDbType.NVarChar, 255).Value = user.IEEE ?? "";
            myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = user.name ?? "";
            myCommand.Parameters.Add("@batID", System.Data.SqlDbType.Int).Value = user.batID;
            myCommand.Parameters.Add("@roomID", System.Data.SqlDbType.Int).Value = user.roomID;
            myCommand.Parameters.Add("@flags", System.Data.SqlDbType.Int).Value = user.Flags;
            myCommand.Parameters.Add("@ctype", System.Data.SqlDbType.Int).Value = user.ctype;
            myCommand.Parameters.Add("@ipx800ID", System.Data.SqlDbType.Int).Value = user.ipx800ID;
            myCommand.Parameters.Add("@ipx800Port", System.Data.SqlDbType.Int).Value = user.ipx800Port;
            myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param1 ?? "";
            myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param2 ?? "";
            myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param3 ?? "";
            myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param4 ?? "";
            myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.Param5 ?? "";
            await myCommand.ExecuteNonQueryAsync();

            // The same command and connection are reused so that @@Identity reads the identity
            // produced by the INSERT just run in this session. The parameters added above stay on
            // the command but the new text does not use them.
            myCommand.CommandText = "Select @@Identity";
            var result = await myCommand.ExecuteScalarAsync();
            // For example, if the server returns 42 as a numeric, Convert.ToInt32 gives 42, which
            // is stored in user.id and returned.
            user.id = Convert.ToInt32(result);

            return user.id;
        }
        catch (Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("capteurAddSql: error:" + error);
            // Returning 0 on failure relies on 0 not being a real key; callers cannot tell a
            // failure from the skip above.
            return 0;
        }
    }

    /// <summary>
    /// Applies one status change to the row whose compteur equals idCapteur, chosen by numCom.
    /// numParam is the integer value written, dt is used only by commands 2 and 3, and Param1 only
    /// by command 4. Any other numCom opens the connection and changes nothing.
    /// </summary>
    public async Task GereCapteurCommandeAsync(int idCapteur, int numCom, int numParam, DateTime dt, string Param1)
    {
        using SqlConnection myConnection = new(_connectionString);
        try
        {
            await myConnection.OpenAsync();
            String query;
            switch (numCom)
            {
                // Command 1 sets the sensor type, ctype, to numParam.
                case 1:
                    query = "UPDATE capteurs SET capteurs.[ctype]=@ctype WHERE ((capteurs.compteur)=@idCapteur);";
                    using (SqlCommand myCommand = new(query, myConnection))
                    {
                        myCommand.Parameters.Add("@ctype", System.Data.SqlDbType.Int).Value = numParam;
                        myCommand.Parameters.Add("@idCapteur", System.Data.SqlDbType.Int).Value = idCapteur;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                    break;

                // Command 2 records a battery level, numParam, and its time dt. A dt outside the
                // range of SQL datetime (earlier than the year 1753) makes the command fail, and
                // the failure is caught and logged.
                case 2:
                    query = "UPDATE capteurs SET capteurs.[bat]=@bat,capteurs.[batDate]=@batDate WHERE ((capteurs.compteur)=@idCapteur);";
                    using (SqlCommand myCommand = new(query, myConnection))
                    {
                        myCommand.Parameters.Add("@bat", System.Data.SqlDbType.Int).Value = numParam;
                        myCommand.Parameters.Add("@batDate", System.Data.SqlDbType.DateTime).Value = dt;
                        myCommand.Parameters.Add("@idCapteur", System.Data.SqlDbType.Int).Value = idCapteur;
                        await myCommand.ExecuteNonQueryAsync();
                    }
                    break;

                // Command 3 records occupancy and also writes dt into batDate. For example,
                // numParam 1 with dt at 10:00 sets occupancy to 1 and both occupancyDate and
                // batDate to 10:00.
                case 3:
                    query = "UPDATE capteurs SET capteurs.[occupancy]=@occupancy,capteurs.[occupancyDate]=@occupancyDate,capteurs.[batDate]=@batDate WHERE ((capteurs.compteur)=@idCapteur);";
                    using (SqlCommand myCommand = new(query, myConnection))
                    {
                        myCommand.Parameters.Add("@occupancy", System.Data.SqlDbType.Int).Value = numParam;
                        myCommand.Parameters.Add("@occupancyDate", System.Data.SqlDbType.DateTime).Value = dt;
                        myCommand.Parameters.Add("@batDate", System.Data.SqlDbType.DateTime).Value = dt;
                        myCommand.Parameters.Add("@idCapteur", System.Data.SqlDbType.Int).Value = idCapteur;
                        await myCommand.ExecuteNonQueryAsync();
                        // Logged after the update runs, so the line appears only when
                        // ExecuteNonQueryAsync did not throw.
                        AjouteDebugSQL("gereCapteurCommande: id=" + idCapteur.ToString() + " occupancy=" + numParam.ToString());
                    }
                    break;

                // Command 4 replaces Param1 only; a null value is stored as an empty string, as in
                // UpdateAsync.
                case 4:
                    query = "UPDATE capteurs SET capteurs.[Param1]=@param1 WHERE ((capteurs.compteur)=@idCapteur);";
                    using (SqlCommand myCommand = new(query, myConnection))
                    {
                        myCommand.Parameters.Add("@param1", System.Data.SqlDbType.NVarChar, 4000).Value = Param1 ?? "";
                        myCommand.Parameters.Add("@idCapteur", System.Data.SqlDbType.Int).Value = idCapteur;
                        await myCommand.ExecuteNonQueryAsync();
                    }

                    break;
            }
        }
        catch(Exception e)
        {
            error = e.Message;
            AjouteDebugSQL("gereCapteurCommande: error:" + error);
        }
    }
}
