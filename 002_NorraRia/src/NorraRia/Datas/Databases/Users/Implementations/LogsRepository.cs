/*
 * Reads, inserts and deletes rows of the logs table through parameterised SqlClient commands, each
 * on its own connection. Filter builds the shared condition on element or user and on type,
 * binding its parameters onto the command it is given. GetLogsAsync and DeleteLogsAsync append
 * that string to their SQL. DeleteAsync gives a fresh command to a builder callback, which binds
 * parameters and returns the statement, then runs it.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Users.Implementations;

/// <summary>
/// Repository of the logs table (compteur, type, idElt, idUser, dt, Param1, Param2). mode 0
/// selects the entries of element id, mode 1 those of user id; type 0 means every type. Errors
/// are logged and reported as an empty list, 0 or false.
/// </summary>
public class LogsRepository : ILogsRepository
{
    /// <summary>
    /// CleanupLogsAsync removes the entries older than this.
    /// </summary>
    private const int RetentionDays = 365;

    private readonly string _connectionString;
    private readonly ILogger<LogsRepository> _logger;

    public LogsRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<LogsRepository> logger)
    {
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The entries between the two dates, oldest first. A non-empty idList (ids separated by
    /// commas) restricts them to those elements.
    /// </summary>
    public async Task<List<logs>> GetLogsAsync(int id, int type, int mode, DateTime startDate, DateTime endDate, string idList)
    {
        // Created before the try, so a failure during reading still returns the rows already read,
        // which may be a partial list.
        var list = new List<logs>();
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            // The text is set later, because Filter and the id loop must add parameters before the
            // final SQL is known.
            using var command = new SqlCommand("", connection);
            string sql = "SELECT compteur, type, idElt, idUser, dt, Param1, Param2 FROM logs WHERE dt >= @start AND dt <= @end" + Filter(command, id, type, mode);
            command.Parameters.Add("@start", SqlDbType.DateTime).Value = startDate;
            command.Parameters.Add("@end", SqlDbType.DateTime).Value = endDate;
            // Entries are trimmed and blanks dropped, so " 4, ,7 " gives "4" and "7". A
            // non-numeric entry makes int.Parse throw before any read, so the method returns an
            // empty list.
            var ids = (idList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ids.Length > 0)
            {
                var names = new List<string>();
                for (int i = 0; i < ids.Length; i++)
                {
                    // Each id gets its own parameter, so "4,7" becomes IN (@id0,@id1) and never
                    // enters the SQL as text. These names do not clash with Filter's @id.
                    names.Add("@id" + i);
                    command.Parameters.Add("@id" + i, SqlDbType.Int).Value = int.Parse(ids[i]);
                }
                sql += " AND idElt IN (" + string.Join(",", names) + ")";
            }
            command.CommandText = sql + " ORDER BY dt";
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new logs
                {
                    compteur = reader.GetInt32(0),
                    type = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    idElt = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    idUser = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                    dt = reader.IsDBNull(4) ? DateTime.MinValue : reader.GetDateTime(4),
                    Param1 = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Param2 = reader.IsDBNull(6) ? "" : reader.GetString(6)
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading logs: {Message}", ex.Message);
        }
        return list;
    }

    /// <summary>
    /// Returns the new entry's id, 0 on error.
    /// </summary>
    public async Task<int> InsertLogAsync(logs log)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            using var command = new SqlCommand(
                "INSERT INTO logs (type, idElt, idUser, dt, Param1, Param2) VALUES (@type, @idElt, @idUser, @dt, @Param1, @Param2); SELECT CAST(SCOPE_IDENTITY() AS INT);", connection);
            command.Parameters.Add("@type", SqlDbType.Int).Value = log.type;
            command.Parameters.Add("@idElt", SqlDbType.Int).Value = log.idElt;
            command.Parameters.Add("@idUser", SqlDbType.Int).Value = log.idUser;
            // The SQL datetime type rejects dates before 1753, so a DateTime.MinValue dt fails the
            // insert and the method returns 0.
            command.Parameters.Add("@dt", SqlDbType.DateTime).Value = log.dt;
            // Null texts are stored as empty strings, matching GetLogsAsync, which reads NULL back
            // as an empty string.
            command.Parameters.Add("@Param1", SqlDbType.NVarChar, 512).Value = log.Param1 ?? "";
            command.Parameters.Add("@Param2", SqlDbType.NVarChar, 512).Value = log.Param2 ?? "";
            // The new identity is also written into the caller's object.
            log.compteur = Convert.ToInt32(await command.ExecuteScalarAsync());
            return log.compteur;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error inserting log: {Message}", ex.Message);
            return 0;
        }
    }

    public async Task<bool> DeleteLogsAsync(int id, int type, int mode)
    {
        // WHERE 1=1 lets Filter's output, which always begins with AND, be appended as is. Every
        // type is deleted when type is 0.
        return await DeleteAsync(command => "DELETE FROM logs WHERE 1=1" + Filter(command, id, type, mode));
    }

    public async Task<bool> DeleteAllUserLogsAsync(int userId)
    {
        return await DeleteAsync(command =>
        {
            command.Parameters.Add("@idUser", SqlDbType.Int).Value = userId;
            return "DELETE FROM logs WHERE idUser = @idUser";
        });
    }

    public async Task<bool> CleanupLogsAsync()
    {
        return await DeleteAsync(command =>
        {
            // Uses local time, not UTC, so the one-year cutoff is exact only if dt is written in
            // local time.
            command.Parameters.Add("@limit", SqlDbType.DateTime).Value = DateTime.Now.AddDays(-RetentionDays);
            return "DELETE FROM logs WHERE dt < @limit";
        });
    }

    /// <summary>
    /// The conditions on element or user, and type, with their parameters added to command.
    /// </summary>
    private static string Filter(SqlCommand command, int id, int type, int mode)
    {
        command.Parameters.Add("@id", SqlDbType.Int).Value = id;
        // Any mode other than 1, not only 0, filters by element.
        string sql = mode == 1 ? " AND idUser = @id" : " AND idElt = @id";
        if (type != 0)
        {
            command.Parameters.Add("@type", SqlDbType.Int).Value = type;
            sql += " AND type = @type";
        }
        return sql;
    }

    /// <summary>
    /// Returns true whenever the statement runs, even if it deleted no rows. Only an exception
    /// gives false.
    /// </summary>
    private async Task<bool> DeleteAsync(Func<SqlCommand, string> build)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            using var command = new SqlCommand("", connection);
            command.CommandText = build(command);
            await command.ExecuteNonQueryAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting logs: {Message}", ex.Message);
            return false;
        }
    }
}
