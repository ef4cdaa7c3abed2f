/*
 * Reads and writes rows of the SQL Server table userProfiles as TVTUserProfilePersonalise objects.
 * Each method opens its own SqlConnection, runs one statement and disposes the connection when the
 * method ends, so calls share no connection state. Errors are logged and swallowed instead of
 * thrown. Reads return the rows collected so far, create returns 0, and update and delete simply
 * return.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Users.Implementations;

public class TVTUserProfilePersonaliseRepository : ITVTUserProfilePersonaliseRepository
{
    private readonly string _connectionString;
    private readonly string _connectionStringRead;
    private readonly ILogger<TVTUserProfilePersonaliseRepository> _logger;

    public TVTUserProfilePersonaliseRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<TVTUserProfilePersonaliseRepository> logger)
    {
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        // The read connection string is the same value as the write one. Only GetAllAsync uses it,
        // so pointing reads elsewhere means changing just this assignment.
        _connectionStringRead = _connectionString;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<TVTUserProfilePersonalise>> GetAllAsync()
    {
        var profiles = new List<TVTUserProfilePersonalise>();

        using var connection = new SqlConnection(_connectionStringRead);
        try
        {
            await connection.OpenAsync();
            var query = "SELECT * FROM userProfiles ORDER BY profileName;";
            using var command = new SqlCommand(query, connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Columns are mapped by position, so the SELECT * relies on the table's column
                // order being compteur, profile, profileName. GetString throws on a database NULL,
                // which ends the loop through the catch below.
                var profile = new TVTUserProfilePersonalise
                {
                    Compteur = reader.GetInt32(0),
                    Profile = reader.GetString(1),
                    ProfileName = reader.GetString(2)
                };
                profiles.Add(profile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving TVTUserProfilePersonalise list: {Message}", ex.Message);
        }
        // After a failure, the caller gets the rows read before the error, which may be an empty
        // list, and cannot tell this apart from a complete result.
        return profiles;
    }

    public async Task UpdateAsync(TVTUserProfilePersonalise profile)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            var query = "UPDATE userProfiles SET profile=@profile, profileName=@profileName WHERE compteur=@compteur";
            using var command = new SqlCommand(query, connection);
            // A size of -1 makes the parameter NVARCHAR(MAX). A null value is stored as an empty
            // string rather than as a database NULL.
            command.Parameters.Add("@profile", SqlDbType.NVarChar, -1).Value = profile.Profile ?? string.Empty;
            command.Parameters.Add("@profileName", SqlDbType.NVarChar, 255).Value = profile.ProfileName ?? string.Empty;
            command.Parameters.Add("@compteur", SqlDbType.Int).Value = profile.Compteur;
            // The affected-row count is ignored, so an unknown compteur updates nothing without
            // any signal.
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating TVTUserProfilePersonalise: {Message}", ex.Message);
        }
    }

    public async Task<int> CreateAsync(string profile, string profileName)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            var query = "INSERT INTO userProfiles(profile, profileName) OUTPUT INSERTED.compteur VALUES (@profile, @profileName);";
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@profile", SqlDbType.NVarChar, -1).Value = profile ?? string.Empty;
            command.Parameters.Add("@profileName", SqlDbType.NVarChar, 255).Value = profileName ?? string.Empty;
            // OUTPUT INSERTED.compteur returns the key the database generated for the new row. If
            // the cast below fails, the exception is caught and the method returns 0.
            var result = await command.ExecuteScalarAsync();
            return (int)result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding TVTUserProfilePersonalise: {Message}", ex.Message);
            // A return of 0 is the only failure signal the caller receives.
            return 0;
        }
    }

    public async Task DeleteAsync(int id)
    {
        using var connection = new SqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync();
            var query = "DELETE FROM userProfiles WHERE compteur=@id";
            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@id", SqlDbType.Int).Value = id;
            // Deleting an id that does not exist removes nothing and raises no error.
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting TVTUserProfilePersonalise: {Message}", ex.Message);
        }
    }
}
