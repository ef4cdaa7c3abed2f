/*
 * Reads and writes rows of the SolumCompanies SQL Server table and turns each row into a
 * SolumCompanyModel. Every public method opens its own SqlConnection from the stored connection
 * string, runs one parameterized command, and disposes the connection, command and reader on
 * return, so calls share no state beyond that string. Read methods pass each row to
 * MapReaderToModel. Write methods return either the new identity value or whether any row was
 * touched. Null codes are sent as empty strings, so lookups, inserts and updates treat a null code
 * the same as an empty one.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Implementations
{
    public class SolumCompanyRepository : ISolumCompanyRepository
    {
        private readonly string _connectionString;
        private readonly ILogger<SolumCompanyRepository> _logger;

        /// <summary>
        /// The connection string is checked once here, so a missing value fails when the repository
        /// is constructed instead of at the first query.
        /// </summary>
        public SolumCompanyRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<SolumCompanyRepository> logger)
        {
            _connectionString = tvToolsConfiguration.ConnectionString
                ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<SolumCompanyModel?> GetByIdAsync(int compteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // SELECT * works because MapReaderToModel looks columns up by name: column order does
            // not matter, but every column it reads must exist in the result.
            const string sql = "SELECT * FROM SolumCompanies WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", SqlDbType.Int).Value = compteur;

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is mapped; when no row has this compteur the method returns null
            // instead of throwing.
            if (await reader.ReadAsync())
            {
                return MapReaderToModel(reader);
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<SolumCompanyModel?> GetByCodesAsync(string companyCode, string storeCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = "SELECT * FROM SolumCompanies WHERE companyCode = @CompanyCode AND storeCode = @StoreCode";

            using var command = new SqlCommand(sql, connection);
            // Null becomes an empty string, so a null argument matches rows whose code is the
            // empty string, never rows where the column is NULL, since SQL equality does not match
            // NULL.
            command.Parameters.Add("@CompanyCode", SqlDbType.NVarChar, 255).Value = companyCode ?? string.Empty;
            command.Parameters.Add("@StoreCode", SqlDbType.NVarChar, 255).Value = storeCode ?? string.Empty;

            using var reader = await command.ExecuteReaderAsync();
            // If several rows share this company/store pair, only the first one the server returns
            // is mapped, and the query has no ORDER BY to decide which one that is.
            if (await reader.ReadAsync())
            {
                return MapReaderToModel(reader);
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<List<SolumCompanyModel>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Sorting by company code and then store code keeps all stores of one company next to
            // each other; an empty table gives an empty list, not null.
            const string sql = "SELECT * FROM SolumCompanies ORDER BY companyCode, storeCode";

            using var command = new SqlCommand(sql, connection);
            using var reader = await command.ExecuteReaderAsync();

            var companies = new List<SolumCompanyModel>();
            while (await reader.ReadAsync())
            {
                companies.Add(MapReaderToModel(reader));
            }

            return companies;
        }

        /// <inheritdoc />
        public async Task<List<SolumCompanyModel>> GetAllActiveAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // isActive = 1 excludes rows holding 0 and rows holding NULL, which agrees with the
            // mapper reading a NULL isActive as false.
            const string sql = "SELECT * FROM SolumCompanies WHERE isActive = 1 ORDER BY companyCode, storeCode";

            using var command = new SqlCommand(sql, connection);
            using var reader = await command.ExecuteReaderAsync();

            var companies = new List<SolumCompanyModel>();
            while (await reader.ReadAsync())
            {
                companies.Add(MapReaderToModel(reader));
            }

            return companies;
        }

        /// <inheritdoc />
        public async Task<List<SolumCompanyModel>> GetByCompanyCodeAsync(string companyCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Only storeCode is sorted, because every returned row has the same company code; a
            // null argument matches only rows with an empty company code.
            const string sql = "SELECT * FROM SolumCompanies WHERE companyCode = @CompanyCode ORDER BY storeCode";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCode", SqlDbType.NVarChar, 255).Value = companyCode ?? string.Empty;

            var companies = new List<SolumCompanyModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                companies.Add(MapReaderToModel(reader));
            }

            return companies;
        }

        /// <inheritdoc />
        public async Task<int> CreateAsync(SolumCompanyModel company)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The INSERT and the SELECT run as one batch on the same command, so SCOPE_IDENTITY
            // returns the identity generated by this insert in this scope, not a value from a
            // trigger or from another session. compteur is not in the column list and comes from
            // that identity.
            const string sql = @"
                INSERT INTO SolumCompanies (
                    companyCode, storeCode, companyName, storeName,
                    isActive, createdAt, lastSyncAt
                ) VALUES (
                    @CompanyCode, @StoreCode, @CompanyName, @StoreName,
                    @IsActive, @CreatedAt, @LastSyncAt
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCode", SqlDbType.NVarChar, 255).Value = company.CompanyCode ?? string.Empty;
            command.Parameters.Add("@StoreCode", SqlDbType.NVarChar, 255).Value = company.StoreCode ?? string.Empty;
            // The names may be stored as NULL, but the codes are never sent as NULL from here,
            // which matches how the mapper reads them back.
            command.Parameters.Add("@CompanyName", SqlDbType.NVarChar, 255).Value = company.CompanyName ?? (object)DBNull.Value;
            command.Parameters.Add("@StoreName", SqlDbType.NVarChar, 255).Value = company.StoreName ?? (object)DBNull.Value;
            command.Parameters.Add("@IsActive", SqlDbType.Bit).Value = company.IsActive;
            // A CreatedAt left at default(DateTime), which is year 1, is replaced with the current
            // UTC time. SqlDbType.DateTime cannot hold dates before 1753, so the default value
            // could not be stored as it is.
            command.Parameters.Add("@CreatedAt", SqlDbType.DateTime).Value = company.CreatedAt == default ? DateTime.UtcNow : company.CreatedAt;
            command.Parameters.Add("@LastSyncAt", SqlDbType.DateTime).Value = company.LastSyncAt.HasValue ? (object)company.LastSyncAt.Value : DBNull.Value;

            var result = await command.ExecuteScalarAsync();
            // 0 is returned only when the command yields no scalar at all; otherwise the boxed int
            // from the CAST is unboxed directly.
            return result != null ? (int)result : 0;
        }

        /// <inheritdoc />
        public async Task<bool> UpdateAsync(SolumCompanyModel company)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // createdAt is not in the SET list, so an update keeps the original creation time. The
            // row is chosen by company.Compteur, which must therefore hold the id of an existing
            // row; the codes themselves can be changed.
            const string sql = @"
                UPDATE SolumCompanies SET
                    companyCode = @CompanyCode,
                    storeCode = @StoreCode,
                    companyName = @CompanyName,
                    storeName = @StoreName,
                    isActive = @IsActive,
                    lastSyncAt = @LastSyncAt
                WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", SqlDbType.Int).Value = company.Compteur;
            command.Parameters.Add("@CompanyCode", SqlDbType.NVarChar, 255).Value = company.CompanyCode ?? string.Empty;
            command.Parameters.Add("@StoreCode", SqlDbType.NVarChar, 255).Value = company.StoreCode ?? string.Empty;
            command.Parameters.Add("@CompanyName", SqlDbType.NVarChar, 255).Value = company.CompanyName ?? (object)DBNull.Value;
            command.Parameters.Add("@StoreName", SqlDbType.NVarChar, 255).Value = company.StoreName ?? (object)DBNull.Value;
            command.Parameters.Add("@IsActive", SqlDbType.Bit).Value = company.IsActive;
            command.Parameters.Add("@LastSyncAt", SqlDbType.DateTime).Value = company.LastSyncAt.HasValue ? (object)company.LastSyncAt.Value : DBNull.Value;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            // Returns false when no row has that compteur, so callers can tell a missing row from
            // a successful write.
            return rowsAffected > 0;
        }

        /// <inheritdoc />
        public async Task<bool> DeleteAsync(int compteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = "DELETE FROM SolumCompanies WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", SqlDbType.Int).Value = compteur;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            // Returns true when a row was deleted and false when no row had that compteur.
            return rowsAffected > 0;
        }

        /// <inheritdoc />
        public async Task<bool> ExistsAsync(string companyCode, string storeCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // COUNT(1) always returns exactly one row, so the scalar is an int even when nothing
            // matches, which gives 0 and therefore false.
            const string sql = "SELECT COUNT(1) FROM SolumCompanies WHERE companyCode = @CompanyCode AND storeCode = @StoreCode";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCode", SqlDbType.NVarChar, 255).Value = companyCode ?? string.Empty;
            command.Parameters.Add("@StoreCode", SqlDbType.NVarChar, 255).Value = storeCode ?? string.Empty;

            var count = (int)await command.ExecuteScalarAsync();
            return count > 0;
        }

        /// <inheritdoc />
        public async Task<int> CountAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string sql = "SELECT COUNT(*) FROM SolumCompanies";

            using var command = new SqlCommand(sql, connection);
            // COUNT(*) yields an int, 0 for an empty table, so the unboxing cast matches its type.
            return (int)await command.ExecuteScalarAsync();
        }

        /// <summary>
        /// Maps a SqlDataReader row to a SolumCompanyModel.
        /// </summary>
        private SolumCompanyModel MapReaderToModel(SqlDataReader reader)
        {
            // Looks up each column by name on the reader's current row, so the caller must already
            // have called ReadAsync and got true. NULL codes become empty strings and NULL names
            // stay null, which mirrors how the write methods store them, and a NULL isActive
            // becomes false. compteur and createdAt are read without a NULL check, so they must
            // hold values.
            return new SolumCompanyModel
            {
                Compteur = reader.GetInt32(reader.GetOrdinal("compteur")),
                CompanyCode = reader.IsDBNull(reader.GetOrdinal("companyCode")) ? string.Empty : reader.GetString(reader.GetOrdinal("companyCode")),
                StoreCode = reader.IsDBNull(reader.GetOrdinal("storeCode")) ? string.Empty : reader.GetString(reader.GetOrdinal("storeCode")),
                CompanyName = reader.IsDBNull(reader.GetOrdinal("companyName")) ? null : reader.GetString(reader.GetOrdinal("companyName")),
                StoreName = reader.IsDBNull(reader.GetOrdinal("storeName")) ? null : reader.GetString(reader.GetOrdinal("storeName")),
                IsActive = !reader.IsDBNull(reader.GetOrdinal("isActive")) && reader.GetBoolean(reader.GetOrdinal("isActive")),
                CreatedAt = reader.GetDateTime(reader.GetOrdinal("createdAt")),
                LastSyncAt = reader.IsDBNull(reader.GetOrdinal("lastSyncAt")) ? null : reader.GetDateTime(reader.GetOrdinal("lastSyncAt"))
            };
        }
    }
}
