/*
 * Reads and writes rows of the SolumGateways SQL Server table and turns each row into a
 * SolumGatewayModel. Every public method opens its own SqlConnection from the connection string
 * captured at construction, runs one parameterized command and disposes the command, reader and
 * connection through await using, so calls share no connection or transaction. All row-returning
 * queries pass through MapReaderToModel, and the list queries sort by gatewayCode. CreateAsync and
 * UpdateAsync bind the same columns in the same way, sending DBNull for null optional values.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Implementations;

/// <summary>
/// Repository pour les passerelles Solum.
/// </summary>
public class SolumGatewayRepository : ISolumGatewayRepository
{
    /// <summary>
    /// Used to open a new connection in each method; SqlClient pools connections per connection
    /// string, so repeated opens reuse physical connections.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SolumGatewayRepository> _logger;

    public SolumGatewayRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<SolumGatewayRepository> logger)
    {
        // A null connection string fails here at construction instead of at the first query; an
        // empty string passes this check.
        _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Récupère une passerelle par son ID interne
    /// </summary>
    public async Task<SolumGatewayModel?> GetByIdAsync(int compteur)
    {
        // Disposed when the method returns, which hands the connection back to the pool even if
        // the query throws.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        const string sql = "SELECT * FROM SolumGateways WHERE compteur = @Compteur";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

        await using var reader = await command.ExecuteReaderAsync();
        // Only the first row is mapped; when no row has this compteur the method returns null
        // instead of throwing.
        if (await reader.ReadAsync())
        {
            return MapReaderToModel(reader);
        }

        return null;
    }

    /// <summary>
    /// Récupère une passerelle par son code Solum
    /// </summary>
    public async Task<SolumGatewayModel?> GetByGatewayCodeAsync(string gatewayCode)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        const string sql = "SELECT * FROM SolumGateways WHERE gatewayCode = @GatewayCode";

        await using var command = new SqlCommand(sql, connection);
        // A null code is sent as an empty string, so the lookup can match rows whose code is
        // empty; sending NULL would match nothing, because gatewayCode = NULL is never true in
        // SQL.
        command.Parameters.Add("@GatewayCode", System.Data.SqlDbType.NVarChar, 100).Value = gatewayCode ?? string.Empty;

        await using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return MapReaderToModel(reader);
        }

        return null;
    }

    /// <summary>
    /// Récupère toutes les passerelles
    /// </summary>
    public async Task<List<SolumGatewayModel>> GetAllAsync()
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Returns an empty list, not null, when the table has no rows.
        const string sql = "SELECT * FROM SolumGateways ORDER BY gatewayCode";

        await using var command = new SqlCommand(sql, connection);

        var gateways = new List<SolumGatewayModel>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            gateways.Add(MapReaderToModel(reader));
        }

        return gateways;
    }

    /// <summary>
    /// Récupère les passerelles d'une société
    /// </summary>
    public async Task<List<SolumGatewayModel>> GetByCompanyAsync(int companyCompteur)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Same shape as GetAllAsync but filtered on the company; an unknown companyCompteur gives
        // an empty list.
        const string sql = "SELECT * FROM SolumGateways WHERE companyCompteur = @CompanyCompteur ORDER BY gatewayCode";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

        var gateways = new List<SolumGatewayModel>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            gateways.Add(MapReaderToModel(reader));
        }

        return gateways;
    }

    /// <summary>
    /// Récupère les passerelles en ligne d'une société
    /// </summary>
    public async Task<List<SolumGatewayModel>> GetOnlineGatewaysAsync(int companyCompteur)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Rows whose isOnline is NULL fail the isOnline = 1 test, which matches the mapper reading
        // a NULL isOnline as false.
        const string sql = "SELECT * FROM SolumGateways WHERE companyCompteur = @CompanyCompteur AND isOnline = 1 ORDER BY gatewayCode";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

        var gateways = new List<SolumGatewayModel>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            gateways.Add(MapReaderToModel(reader));
        }

        return gateways;
    }

    /// <summary>
    /// Crée une nouvelle passerelle
    /// </summary>
    public async Task<int> CreateAsync(SolumGatewayModel gateway)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // compteur is not inserted; SCOPE_IDENTITY returns the identity value generated by this
        // INSERT in this scope, so identities created by triggers on other tables do not leak into
        // the result.
        const string sql = @"
                INSERT INTO SolumGateways (
                    gatewayCode, companyCompteur, gatewayName, ipAddress,
                    isOnline, lastSeenAt, lastConnectionDate, createdAt
                ) VALUES (
                    @GatewayCode, @CompanyCompteur, @GatewayName, @IpAddress,
                    @IsOnline, @LastSeenAt, @LastConnectionDate, @CreatedAt
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@GatewayCode", System.Data.SqlDbType.NVarChar, 100).Value = gateway.GatewayCode ?? string.Empty;
        command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = gateway.CompanyCompteur;
        // The object cast lets the null-coalescing operator pick DBNull.Value when the name is
        // null, so the column is stored as NULL rather than as an empty string.
        command.Parameters.Add("@GatewayName", System.Data.SqlDbType.NVarChar, 255).Value = (object?)gateway.GatewayName ?? DBNull.Value;
        command.Parameters.Add("@IpAddress", System.Data.SqlDbType.NVarChar, 50).Value = (object?)gateway.IpAddress ?? DBNull.Value;
        command.Parameters.Add("@IsOnline", System.Data.SqlDbType.Bit).Value = gateway.IsOnline;
        command.Parameters.Add("@LastSeenAt", System.Data.SqlDbType.DateTime).Value = (object?)gateway.LastSeenAt ?? DBNull.Value;
        command.Parameters.Add("@LastConnectionDate", System.Data.SqlDbType.DateTime).Value = (object?)gateway.LastConnectionDate ?? DBNull.Value;
        // A CreatedAt left at its default (DateTime.MinValue, year 1) is replaced by the current
        // UTC time; SQL DateTime cannot hold dates before 1753, so the default value would make
        // the insert fail.
        command.Parameters.Add("@CreatedAt", System.Data.SqlDbType.DateTime).Value = gateway.CreatedAt == default ? DateTime.UtcNow : gateway.CreatedAt;

        var result = await command.ExecuteScalarAsync();
        // Falls back to 0 when the scalar is null; callers can read 0 as "no identity returned".
        return result != null ? (int)result : 0;
    }

    /// <summary>
    /// Met à jour une passerelle
    /// </summary>
    public async Task<bool> UpdateAsync(SolumGatewayModel gateway)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // createdAt is left out of the SET list, so an update never changes the creation time;
        // every other column is overwritten with the model's values, nulls included, so a partly
        // filled model clears the fields it leaves empty.
        const string sql = @"
                UPDATE SolumGateways SET
                    gatewayCode = @GatewayCode,
                    companyCompteur = @CompanyCompteur,
                    gatewayName = @GatewayName,
                    ipAddress = @IpAddress,
                    isOnline = @IsOnline,
                    lastSeenAt = @LastSeenAt,
                    lastConnectionDate = @LastConnectionDate
                WHERE compteur = @Compteur";

        await using var command = new SqlCommand(sql, connection);
        // The row to update is chosen by gateway.Compteur; a model whose Compteur was never set
        // (0) updates nothing unless a row has compteur 0.
        command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = gateway.Compteur;
        command.Parameters.Add("@GatewayCode", System.Data.SqlDbType.NVarChar, 100).Value = gateway.GatewayCode ?? string.Empty;
        command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = gateway.CompanyCompteur;
        command.Parameters.Add("@GatewayName", System.Data.SqlDbType.NVarChar, 255).Value = (object?)gateway.GatewayName ?? DBNull.Value;
        command.Parameters.Add("@IpAddress", System.Data.SqlDbType.NVarChar, 50).Value = (object?)gateway.IpAddress ?? DBNull.Value;
        command.Parameters.Add("@IsOnline", System.Data.SqlDbType.Bit).Value = gateway.IsOnline;
        command.Parameters.Add("@LastSeenAt", System.Data.SqlDbType.DateTime).Value = (object?)gateway.LastSeenAt ?? DBNull.Value;
        command.Parameters.Add("@LastConnectionDate", System.Data.SqlDbType.DateTime).Value = (object?)gateway.LastConnectionDate ?? DBNull.Value;

        var rowsAffected = await command.ExecuteNonQueryAsync();
        // False when no row has the given compteur, so callers can tell "not found" from success.
        return rowsAffected > 0;
    }

    /// <summary>
    /// Supprime une passerelle
    /// </summary>
    public async Task<bool> DeleteAsync(int compteur)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // Removes at most the rows whose compteur matches; the result is false when none did.
        const string sql = "DELETE FROM SolumGateways WHERE compteur = @Compteur";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

        var rowsAffected = await command.ExecuteNonQueryAsync();
        return rowsAffected > 0;
    }

    /// <summary>
    /// Vérifie si une passerelle existe par son code
    /// </summary>
    public async Task<bool> ExistsAsync(string gatewayCode)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // COUNT(1) always returns exactly one int row, so the cast below gets 0 rather than null
        // when no gateway has the code.
        const string sql = "SELECT COUNT(1) FROM SolumGateways WHERE gatewayCode = @GatewayCode";

        await using var command = new SqlCommand(sql, connection);
        // As in GetByGatewayCodeAsync, a null code is checked as an empty string.
        command.Parameters.Add("@GatewayCode", System.Data.SqlDbType.NVarChar, 100).Value = gatewayCode ?? string.Empty;

        var count = (int)await command.ExecuteScalarAsync();
        return count > 0;
    }

    /// <summary>
    /// Compte les passerelles d'une société
    /// </summary>
    public async Task<int> CountByCompanyAsync(int companyCompteur)
    {
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // COUNT(*) yields one row even for a company with no gateways, so the cast returns 0 for
        // that case.
        const string sql = "SELECT COUNT(*) FROM SolumGateways WHERE companyCompteur = @CompanyCompteur";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

        var count = await command.ExecuteScalarAsync();
        return (int)count;
    }

    /// <summary>
    /// Columns are found by name through GetOrdinal, so the column order produced by SELECT * does
    /// not matter. A NULL gatewayCode becomes an empty string, the name, IP address and both dates
    /// become null, and a NULL isOnline becomes false. compteur, companyCompteur and createdAt are
    /// read without a null check, so a NULL in any of them makes the read throw. Any column missing
    /// from the result set makes GetOrdinal throw as well.
    /// </summary>
    private SolumGatewayModel MapReaderToModel(SqlDataReader reader)
    {
        return new SolumGatewayModel
        {
            Compteur = reader.GetInt32(reader.GetOrdinal("compteur")),
            GatewayCode = reader.IsDBNull(reader.GetOrdinal("gatewayCode")) ? string.Empty : reader.GetString(reader.GetOrdinal("gatewayCode")),
            CompanyCompteur = reader.GetInt32(reader.GetOrdinal("companyCompteur")),
            GatewayName = reader.IsDBNull(reader.GetOrdinal("gatewayName")) ? null : reader.GetString(reader.GetOrdinal("gatewayName")),
            IpAddress = reader.IsDBNull(reader.GetOrdinal("ipAddress")) ? null : reader.GetString(reader.GetOrdinal("ipAddress")),
            IsOnline = !reader.IsDBNull(reader.GetOrdinal("isOnline")) && reader.GetBoolean(reader.GetOrdinal("isOnline")),
            LastSeenAt = reader.IsDBNull(reader.GetOrdinal("lastSeenAt")) ? null : reader.GetDateTime(reader.GetOrdinal("lastSeenAt")),
            LastConnectionDate = reader.IsDBNull(reader.GetOrdinal("lastConnectionDate")) ? null : reader.GetDateTime(reader.GetOrdinal("lastConnectionDate")),
            CreatedAt = reader.GetDateTime(reader.GetOrdinal("createdAt"))
        };
    }
}
