/*
 * Reads and writes the SQL Server tables JournalModif and jobs, and each database method opens its
 * own connection. A JournalModif row records that a machine is working on an item, identified by
 * type and numID. SignaleChangementPourMediaItemAsync inserts an open row (done 0) and returns its
 * identity. FinChangementPourMediaItemAsync closes that row by its counter, or inserts an already
 * finished row when the counter is 0. The Verifie and Cherche methods look for rows from other
 * machines that are open or were unlocked after a given time. Each database method catches every
 * exception, logs it, and returns its default (0, empty string, false or null) instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.JournalModif.Implementations;

public class JournalModifRepository : IJournalModifRepository
{
    /// <summary>
    /// Connection string used by the methods that insert, update or delete.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Used by the read-only queries; the constructor gives it the same value as _connectionString.
    /// </summary>
    private readonly string _connectionStringRead;
    private readonly ILogger<JournalModifRepository> _logger;
    private const string fromWho = "JournalModifRepository";

    public JournalModifRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<JournalModifRepository> logger)
    {
        // A null connection string stops construction at once instead of failing at the first
        // query; an empty string is not rejected here.
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _connectionStringRead = _connectionString;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // --- Private Helpers ---

    private async Task AjouteDebugSQLAsync(string message)
    {
        // Only writes a debug log entry and awaits nothing, so the returned task is already
        // complete and callers' awaits add no delay.
        _logger.LogDebug("JournalModifRepository: {Message}", message);
    }

    /// <summary>
    /// Turns text read from a reader into an int, with 0 for anything unparsable: "12" gives 12,
    /// while "abc" gives 0, and so does "", which is what DBNull.ToString() returns for a NULL
    /// column.
    /// </summary>
    private int MyIntParse(string value)
    {
        if (int.TryParse(value, out int result))
        {
            return result;
        }
        return 0;
    }

    // --- Journal Modif Implementation ---

    public async Task<int> SignaleChangementPourMediaItemAsync(int IDMachine, int numID, int type, string user)
    {
        // Stays 0 if opening, inserting or converting fails, so callers get 0 rather than an
        // exception.
        int changementID = 0;
        using var connection = new SqlConnection(_connectionString);
        
        try
        {
            await connection.OpenAsync();
            
            // The batch inserts an open row with no unlockDate, then SELECT SCOPE_IDENTITY()
            // returns the identity generated by this insert in this scope, not one made by other
            // sessions.
            const string query = @"INSERT INTO JournalModif([IDMachine],[type],[numID],[lockDate],[done],[user]) 
                                VALUES (@IDMachine, @type, @numID, @maDate, 0, @user);
                                SELECT SCOPE_IDENTITY();";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@IDMachine", System.Data.SqlDbType.Int).Value = IDMachine;
            command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = type;
            command.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
            command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
            // A null user is stored as an empty string instead of NULL.
            command.Parameters.Add("@user", System.Data.SqlDbType.NVarChar, 255).Value = user ?? string.Empty;
            
            var result = await command.ExecuteScalarAsync();
            // SCOPE_IDENTITY() comes back as a decimal, which Convert.ToInt32 converts; a DBNull
            // result would throw here and fall into the catch, leaving 0.
            changementID = Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SignaleChangementPourMediaItemAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("JournalModifRepository signaleChangementPourMediaItem error: " + ex.Message);
            // The parameter dump is logged only when a user was given.
            if (user != null)
            {
                await AjouteDebugSQLAsync($"IDMachine={IDMachine} numID={numID} type={type} user={user}");
            }
        }
        
        return changementID;
    }

    public async Task CleanJournalModifAsync(int numID, int type)
    {
        using var connection = new SqlConnection(_connectionString);
        
        try
        {
            await connection.OpenAsync();
            
            // Removes every journal row for the item, from all machines and whether open or done.
            const string query = @"DELETE FROM JournalModif 
                                WHERE (numID = @numID) AND (type = @type)";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
            command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = type;
            
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CleanJournalModifAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("cleanJournalModif error: " + ex.Message);
        }
    }

    public async Task FinChangementPourMediaItemAsync(int compteurJournalModif, int done, int IDMachine, int numID, int type, string user)
    {
        using var connection = new SqlConnection(_connectionString);
        // Declared outside the try so the catch can log which SQL was being run; it is still empty
        // if OpenAsync failed.
        string query = string.Empty;

        try
        {
            await connection.OpenAsync();
            
            using var command = new SqlCommand();
            command.Connection = connection;

            // A counter of 0 means there is no open row to close, which is what
            // SignaleChangementPourMediaItemAsync returns on failure. In that case a complete row
            // is inserted with both lock and unlock times set to now. Otherwise the existing row
            // is closed.
            if (compteurJournalModif == 0)
            {
                query = @"INSERT INTO JournalModif([IDMachine],[type],[numID],[lockDate],[unlockDate],[done]) 
                              VALUES (@IDMachine, @type, @numID, @maDate, @maDate1, @done)";
                command.CommandText = query;
                command.Parameters.Add("@IDMachine", System.Data.SqlDbType.Int).Value = IDMachine;
                command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = type;
                command.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
                command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.Add("@maDate1", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.Add("@done", System.Data.SqlDbType.Int).Value = done;
            }
            else
            {
                // Only unlockDate and done change; if no row has this compteur, nothing is updated
                // and no error is raised.
                query = @"UPDATE JournalModif 
                              SET unlockDate = @maDate1, done = @done 
                              WHERE (compteur = @compteurJournalModif)";
                command.CommandText = query;
                command.Parameters.Add("@maDate1", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.Add("@done", System.Data.SqlDbType.Int).Value = done;
                command.Parameters.Add("@compteurJournalModif", System.Data.SqlDbType.Int).Value = compteurJournalModif;
            }

            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in FinChangementPourMediaItemAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("finChangementPourMediaItem myQuery: " + query);
            await AjouteDebugSQLAsync("finChangementPourMediaItem error: " + ex.Message);
        }
    }

    public async Task<string> VerifieChangementPourMediaItemAsync(int IDMachine, int numID, int type, DateTime dt)
    {
        // Empty means no matching row from another machine was found, or the query failed.
        string res = string.Empty;
        using var connection = new SqlConnection(_connectionStringRead);

        try
        {
            await connection.OpenAsync();
            
            // Parentheses matter: the machine, type and numID filters apply to both branches, so
            // only rows for this item from other machines match, either still open or finished after dt.
            const string query = @"SELECT JournalModif.[user], JournalModif.[done] FROM JournalModif 
                                WHERE (
                                    (JournalModif.[IDMachine] <> @IDMachine) AND 
                                    (JournalModif.[type] = @type) AND 
                                    (JournalModif.[numID] = @numID) AND 
                                    ((JournalModif.[done] = 0) OR 
                                    ((JournalModif.[unlockDate] > @maDate) AND (JournalModif.[done] = 1)))
                                )";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@IDMachine", System.Data.SqlDbType.Int).Value = IDMachine;
            command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = type;
            command.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
            command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = dt;
            
            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is examined, and without an ORDER BY which row comes first is not
            // defined.
            if (await reader.ReadAsync())
            {
                // Returns the user of the first matching row. If that row has done 1, the result
                // becomes "changed" instead. For example, an open row from machine 3 with user
                // "ana" gives "ana", while a row finished after dt gives "changed".
                res = reader["user"].ToString();
                string doneStr = reader["done"].ToString();
                // done is read through its string form, so a NULL column counts as 0 and the row
                // keeps its user value.
                int doneInt = MyIntParse(doneStr);
                if (doneInt == 1)
                {
                    res = "changed";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in VerifieChangementPourMediaItemAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("JournalModifRepository verifieChangementPourMediaItemCE error: " + ex.Message);
        }

        return res;
    }

    public async Task<bool> ChercheChangementsBoolAsync(int IDMachine, DateTime dt)
    {
        bool res = false;
        using var connection = new SqlConnection(_connectionStringRead);

        try
        {
            await connection.OpenAsync();
            
            // TOP(1) 1 only tests whether such a row exists. Rows of type 1 are ignored. Open rows
            // have a NULL unlockDate, so the comparison is unknown and they never match; only
            // items closed after dt count.
            const string query = @"SELECT TOP(1) 1 FROM JournalModif 
                                WHERE (JournalModif.[IDMachine] <> @IDMachine) AND 
                                      (JournalModif.[type] <> 1) AND 
                                      (JournalModif.[unlockDate] > @maDate)";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@IDMachine", System.Data.SqlDbType.Int).Value = IDMachine;
            command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = dt;
            
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                res = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ChercheChangementsBoolAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("JournalModifRepository chercheChangementsBoolSQL error: " + ex.Message);
        }

        return res;
    }

    public async Task<List<changementsBase>?> ChercheChangementsAsync(int IDMachine, DateTime dt)
    {
        // Stays null rather than becoming an empty list when nothing matches or the query fails,
        // so callers must check for null.
        List<changementsBase>? res = null;
        using var connection = new SqlConnection(_connectionStringRead);

        try
        {
            await connection.OpenAsync();
            
            // Uses the same filter as ChercheChangementsBoolAsync, so that method returns true
            // exactly when this list is non-null, barring errors. DISTINCT merges repeated edits
            // of one item by one machine. The same item changed by two machines still yields two
            // entries.
            const string query = @"SELECT DISTINCT JournalModif.[type], JournalModif.[numID], JournalModif.[IDMachine] 
                                FROM JournalModif 
                                WHERE (JournalModif.[IDMachine] <> @IDMachine) AND 
                                      (JournalModif.[type] <> 1) AND 
                                      (JournalModif.[unlockDate] > @maDate)";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@IDMachine", System.Data.SqlDbType.Int).Value = IDMachine;
            command.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = dt;
            
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                res ??= new List<changementsBase>();
                var c = new changementsBase
                {
                    type = MyIntParse(reader["type"].ToString()),
                    id = MyIntParse(reader["numID"].ToString()),
                    IDMachine = MyIntParse(reader["IDMachine"].ToString())
                };
                res.Add(c);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ChercheChangementsAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("JournalModifRepository chercheChangementsCE error: " + ex.Message);
        }

        return res;
    }

    // --- Jobs / EncodeJobs Implementation ---

    public async Task DeleteJobAsync(int numID)
    {
        using var connection = new SqlConnection(_connectionString);
        
        try
        {
            await connection.OpenAsync();
            
            // Deletes every jobs row with this numID, whatever its type or state.
            const string query = "DELETE FROM Jobs WHERE numID = @numID";
            
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
            
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteJobAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("deleteJobSQL error: " + ex.Message);
        }
    }

    public async Task CreateNewJobAsync(int numID, string filename, int mustVLC, string serverFileName, int dirPictures, int typeJob = 0)
    {
        using var connection = new SqlConnection(_connectionString);
        
        try
        {
            await connection.OpenAsync();
            
            bool doit = true;
            // The duplicate check only looks for a pending (doneJob 0) job of typeJob 1 for this
            // numID, whatever typeJob is requested. When one exists, nothing is inserted.
            const string checkQuery = @"SELECT jobs.[numID] FROM jobs 
                                     WHERE (jobs.[typeJob] = 1) AND (jobs.[doneJob] = 0) AND (jobs.[numID] = @numID)";
            
            await AjouteDebugSQLAsync("createNewJob checkQuery: " + checkQuery);
            
            using (var checkCommand = new SqlCommand(checkQuery, connection))
            {
                checkCommand.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
                // The reader is disposed when this block ends, before the insert runs on the same
                // connection. A SqlConnection without multiple active result sets cannot run a
                // second command while a reader is open.
                using var reader = await checkCommand.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    await AjouteDebugSQLAsync("createNewJob: Job is already there for this ID!");
                    doit = false;
                }
            }

            await AjouteDebugSQLAsync($"createNewJob doit: {doit}");

            if (doit)
            {
                // The job's parameters go into generic columns: mustVLC into v2, dirPictures into
                // v3, filename into s1 and serverFileName into s2.
                const string insertQuery = @"INSERT INTO jobs([typeJob],[doneJob],[numID],[v2],[v3],[creationDate],[s1],[s2]) 
                                        VALUES (@typeJob, 0, @numID, @mustVLC, @dirPictures, @creationDate, @filename, @serverFileName)";
                
                await AjouteDebugSQLAsync(insertQuery);
                
                using var checkCommand = new SqlCommand(insertQuery, connection);
                // A typeJob of 0, the default, is stored as 1. For example, CreateNewJobAsync(5,
                // "a.mp4", 0, null, 0) inserts a job with typeJob 1.
                checkCommand.Parameters.Add("@typeJob", System.Data.SqlDbType.Int).Value = typeJob != 0 ? typeJob : 1;
                checkCommand.Parameters.Add("@numID", System.Data.SqlDbType.Int).Value = numID;
                checkCommand.Parameters.Add("@mustVLC", System.Data.SqlDbType.Int).Value = mustVLC;
                checkCommand.Parameters.Add("@dirPictures", System.Data.SqlDbType.Int).Value = dirPictures;
                checkCommand.Parameters.Add("@creationDate", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                checkCommand.Parameters.Add("@filename", System.Data.SqlDbType.NVarChar, 255).Value = filename;
                // A null or empty server file name is stored as an empty string.
                checkCommand.Parameters.Add("@serverFileName", System.Data.SqlDbType.NVarChar, 255).Value = string.IsNullOrEmpty(serverFileName) ? string.Empty : serverFileName;
                
                await checkCommand.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CreateNewJobAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("createNewJob error: " + ex.Message);
        }
    }

    public async Task<List<encodeJob>?> GetEncodeJobsAsync()
    {
        // Stays null when the jobs table is empty or the query fails before the first row is read.
        List<encodeJob>? result = null;
        using var connection = new SqlConnection(_connectionStringRead);

        try
        {
            await connection.OpenAsync();
            
            // Columns are read by position 0 to 23 with fixed types, so the mapping depends on the
            // column order of the jobs table. A type mismatch throws into the catch, and the list
            // of rows already read is still returned.
            const string query = @"SELECT * FROM jobs";
            
            using var command = new SqlCommand(query, connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result ??= new List<encodeJob>();
                var job = new encodeJob();
                // A NULL column leaves the matching encodeJob field at whatever value the new
                // object gives it.
                if (!await reader.IsDBNullAsync(0)) job._compteur = await reader.GetFieldValueAsync<int>(0);
                if (!await reader.IsDBNullAsync(1)) job._typeJob = await reader.GetFieldValueAsync<int>(1);
                if (!await reader.IsDBNullAsync(2)) job._doneJob = await reader.GetFieldValueAsync<int>(2);
                if (!await reader.IsDBNullAsync(3)) job._errorJob = await reader.GetFieldValueAsync<string>(3);
                if (!await reader.IsDBNullAsync(4)) job._numID = await reader.GetFieldValueAsync<int>(4);
                if (!await reader.IsDBNullAsync(5)) job.creationDate = await reader.GetFieldValueAsync<DateTime>(5);
                if (!await reader.IsDBNullAsync(6)) job.effectiveDate = await reader.GetFieldValueAsync<DateTime>(6);
                if (!await reader.IsDBNullAsync(7)) job.s1 = await reader.GetFieldValueAsync<string>(7);
                if (!await reader.IsDBNullAsync(8)) job.s2 = await reader.GetFieldValueAsync<string>(8);
                if (!await reader.IsDBNullAsync(9)) job.s3 = await reader.GetFieldValueAsync<string>(9);
                if (!await reader.IsDBNullAsync(10)) job.s4 = await reader.GetFieldValueAsync<string>(10);
                if (!await reader.IsDBNullAsync(11)) job.s5 = await reader.GetFieldValueAsync<string>(11);
                if (!await reader.IsDBNullAsync(12)) job.s6 = await reader.GetFieldValueAsync<string>(12);
                if (!await reader.IsDBNullAsync(13)) job.s7 = await reader.GetFieldValueAsync<string>(13);
                if (!await reader.IsDBNullAsync(14)) job.s8 = await reader.GetFieldValueAsync<string>(14);
                if (!await reader.IsDBNullAsync(15)) job.v1 = await reader.GetFieldValueAsync<int>(15);
                if (!await reader.IsDBNullAsync(16)) job.v2 = await reader.GetFieldValueAsync<int>(16);
                if (!await reader.IsDBNullAsync(17)) job.v3 = await reader.GetFieldValueAsync<int>(17);
                if (!await reader.IsDBNullAsync(18)) job.v4 = await reader.GetFieldValueAsync<int>(18);
                if (!await reader.IsDBNullAsync(19)) job.v5 = await reader.GetFieldValueAsync<int>(19);
                if (!await reader.IsDBNullAsync(20)) job.v6 = await reader.GetFieldValueAsync<int>(20);
                if (!await reader.IsDBNullAsync(21)) job.v7 = await reader.GetFieldValueAsync<int>(21);
                if (!await reader.IsDBNullAsync(22)) job.v8 = await reader.GetFieldValueAsync<int>(22);
                if (!await reader.IsDBNullAsync(23)) job._user = await reader.GetFieldValueAsync<string>(23);
                
                // The job is added only after all 24 columns have been read, so a row that fails
                // partway is left out.
                result.Add(job);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetEncodeJobsAsync: {Message}", ex.Message);
            await AjouteDebugSQLAsync("chercheEncodeJobs error: " + ex.Message);
        }

        return result;
    }
}
