/*
 * Stores and reads company and device settings in SQL Server through short-lived connections, one
 * per call, using parameterized commands. Company rows in Companies hold the name, license key,
 * parameter strings and credentials. Device IPTV settings are parsed out of the S2 column of
 * Computers, and per-device counters are upserted into MasterDBVersions. A single static cache,
 * shared by every instance and guarded by one lock, remembers the last successful company login;
 * methods that rewrite company name or password clear it so later logins query the database again.
 * Almost every failure is caught, logged and turned into a sentinel result instead of an
 * exception.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Implementations.Configuration
{
    public class ConfigurationRepository : IConfigurationRepository
    {
        /// <summary>
        /// Guards the three static cache fields below; because they are static, every repository
        /// instance in the process shares this one lock and one cached login.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Together with the next two fields these hold only the most recent successful login; an
        /// empty password or an id of 0 means nothing is cached.
        /// </summary>
        private static string _cachedCompanyName = "";
        private static string _cachedCredentials = "";
        private static int _cachedCompanyId = 0;
        
        /// <summary>
        /// Taken from the DeviceConnectionString setting; each method builds a new SqlConnection
        /// from it and disposes it when the method returns.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<ConfigurationRepository> _logger;
        private readonly ICryptoService _cryptoService;
        private readonly IDeviceCryptographicService _deviceCryptoService;

        public ConfigurationRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ConfigurationRepository> logger,
            ICryptoService cryptoService,
            IDeviceCryptographicService deviceCryptoService)
        {
            // A null connection string fails at construction time with an ArgumentNullException
            // whose parameter name is "DeviceConnectionString", rather than failing at the first
            // query.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
            _deviceCryptoService = deviceCryptoService ?? throw new ArgumentNullException(nameof(deviceCryptoService));
        }

        /// <summary>
        /// Returns null both when no row matches and when the query throws, so a caller cannot tell
        /// a missing company from a database error; only the log shows which.
        /// </summary>
        public async Task<CompanyConfiguration?> GetCompanyConfigurationAsync(int companyId)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = @"
                    SELECT companyID, companyName, [key], parameters, ftpConfig, iptvConfig
                    FROM Companies
                    WHERE companyID = @CompanyId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@CompanyId", companyId);

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Columns are read by ordinal, so the indexes 0 to 5 must stay in step with
                    // the column order of the SELECT above; each text column maps SQL NULL to a C#
                    // null.
                    return new CompanyConfiguration
                    {
                        CompanyId = reader.GetInt32(0),
                        CompanyName = reader.IsDBNull(1) ? null : reader.GetString(1),
                        LicenseKey = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Parameters = reader.IsDBNull(3) ? null : reader.GetString(3),
                        FtpConfig = reader.IsDBNull(4) ? null : reader.GetString(4),
                        IptvConfig = reader.IsDBNull(5) ? null : reader.GetString(5)
                    };
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving company configuration for ID {CompanyId}: {Message}", 
                    companyId, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null argument is rejected before the try block, so that ArgumentNullException reaches
        /// the caller instead of being logged and turned into false.
        /// </summary>
        public async Task<bool> UpdateCompanyConfigurationAsync(CompanyConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = @"
                    UPDATE Companies
                    SET companyName = @CompanyName,
                        [key] = @LicenseKey,
                        parameters = @Parameters,
                        ftpConfig = @FtpConfig,
                        iptvConfig = @IptvConfig
                    WHERE companyID = @CompanyId";

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@CompanyId", configuration.CompanyId);
                // Null properties are sent as DBNull, so a null in the model clears that column
                // rather than leaving its old value in place.
                command.Parameters.AddWithValue("@CompanyName", configuration.CompanyName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@LicenseKey", configuration.LicenseKey ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Parameters", configuration.Parameters ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@FtpConfig", configuration.FtpConfig ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@IptvConfig", configuration.IptvConfig ?? (object)DBNull.Value);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                // The cache is cleared after the UPDATE runs even when no row matched, because the
                // name stored in the cache may no longer match the database.
                ClearCachedCredentials();
                // True when at least one row with this companyID was updated; false for an unknown
                // id or an error.
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating company configuration for ID {CompanyId}: {Message}", 
                    configuration.CompanyId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes only the license key column; ChangeKeyAsync calls this after validating the key.
        /// </summary>
        public async Task<bool> UpdateCompanyLicenseKeyAsync(int companyId, string licenseKey)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = "UPDATE Companies SET [key] = @LicenseKey WHERE companyID = @CompanyId";
                
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@CompanyId", companyId);
                command.Parameters.AddWithValue("@LicenseKey", licenseKey ?? (object)DBNull.Value);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating company license key for ID {CompanyId}: {Message}", 
                    companyId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the literal "OK changeCompany" whenever the statement runs without throwing,
        /// even if no row matched; on failure it returns the exception message itself instead of a
        /// code.
        /// </summary>
        public async Task<string> UpdateCompanyNameAndPasswordAsync(int companyId, string companyName, string password)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                var query = "UPDATE Companies SET [Name] = @CompanyName, [password] = @Password WHERE companyID = @CompanyId";
                
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@CompanyId", companyId);
                command.Parameters.AddWithValue("@CompanyName", companyName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Password", password ?? (object)DBNull.Value);

                await command.ExecuteNonQueryAsync();
                ClearCachedCredentials();
                return "OK changeCompany";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating company name and password for ID {CompanyId}: {Message}", 
                    companyId, ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the company id when the row exists and was updated, and 0 when the company is
        /// missing or an error occurs; a company whose id is itself 0 cannot be told apart from
        /// failure.
        /// </summary>
        public async Task<int> UpdateCompanyAuthenticationAsync(int companyId, string companyName, string password)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // First check if company exists
                var checkQuery = "SELECT COUNT(*) FROM Companies WHERE companyID = @CompanyId";
                using var checkCommand = new SqlCommand(checkQuery, connection);
                checkCommand.Parameters.AddWithValue("@CompanyId", companyId);
                
                // COUNT(*) always yields one int row, so the direct cast is applied to a non-null
                // value.
                int exists = (int)await checkCommand.ExecuteScalarAsync();
                if (exists == 0)
                {
                    _logger.LogWarning("Company with ID {CompanyId} not found for authentication update", companyId);
                    return 0;
                }
                
                // Update company credentials
                var updateQuery = @"
                    UPDATE Companies
                    SET companyName = @CompanyName,
                        password = @Password
                    WHERE companyID = @CompanyId;
                    
                    SELECT @CompanyId AS ConnectionId;";
                    
                using var updateCommand = new SqlCommand(updateQuery, connection);
                updateCommand.Parameters.AddWithValue("@CompanyId", companyId);
                updateCommand.Parameters.AddWithValue("@CompanyName", companyName ?? (object)DBNull.Value);
                updateCommand.Parameters.AddWithValue("@Password", password ?? (object)DBNull.Value);
                
                // The batch's UPDATE produces no result set, so ExecuteScalar returns the value
                // from the trailing SELECT, which echoes @CompanyId; for companyId 17 the method
                // returns 17.
                object? result = await updateCommand.ExecuteScalarAsync();
                ClearCachedCredentials();
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating company authentication for ID {CompanyId}: {Message}", 
                    companyId, ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns one of four strings: "invalid key", "ok", "Error updating license key", or
        /// "Error: " followed by the exception message.
        /// </summary>
        public async Task<string> ChangeKeyAsync(int id, string key)
        {
            try
            {
                // Extract Matru data and verify the key is valid
                var matruData = new MatruDataResult();
                // The key is first checked by the device crypto service, and only the boolean it
                // returns decides whether the key is stored; a key it rejects never reaches the
                // database.
                if (!await _deviceCryptoService.ExtractMatruDataAsync(key, matruData))
                {
                    return "invalid key";
                }
                
                // Update key in database
                if (await UpdateCompanyLicenseKeyAsync(id, key))
                {
                    return "ok";
                }
                
                return "Error updating license key";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error changing key for company ID {CompanyId}: {Message}", id, ex.Message);
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns the license key for the company, or null when the company is missing, its key
        /// column is NULL, or the lookup fails.
        /// </summary>
        public async Task<string?> SearchKeyAsync(int id)
        {
            try
            {
                CompanyConfiguration? config = await GetCompanyConfigurationAsync(id);
                return config?.LicenseKey;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching key for company ID {CompanyId}: {Message}", id, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Always returns a configuration object: with no matching row, an empty S2 value or a
        /// database error, it keeps its default values and HasIptv stays false.
        /// </summary>
        public async Task<DeviceIptvConfiguration> GetDeviceIptvConfigurationAsync(int deviceId)
        {
            var config = new DeviceIptvConfiguration();
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                
                // Read the IPTV settings from the Computers table
                var query = "SELECT counterID, S2 FROM Computers WHERE counterID = @DeviceId";
                
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@DeviceId", deviceId);
                
                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    string? s2 = reader.IsDBNull(1) ? null : reader.GetString(1);
                    
                    if (!string.IsNullOrEmpty(s2))
                    {
                        // Extract IPTV tariff and language from S2 field
                        config.IptvTariff = ExtractIptvParameter(s2, 2);
                        config.KodiLanguage = ExtractIptvParameter(s2, 3);
                        
                        // Check if IPTV is available (tariff not zero)
                        if (!string.IsNullOrEmpty(config.IptvTariff) && config.IptvTariff != "0")
                        {
                            config.HasIptv = true;
                            config.ChannelsUrl = $"IPTV/Devices/ID{deviceId}/channels.m3u";
                        }
                    }
                }
                
                return config;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving IPTV configuration for device ID {DeviceId}: {Message}", 
                    deviceId, ex.Message);
                return config;
            }
        }

        /// <summary>
        /// Upserts the row for this device and reports which branch ran: "1" after updating an
        /// existing row, "2" after inserting a new one, "0" when an exception occurred.
        /// </summary>
        public async Task<string> UpdateMasterDBVersionAsync(int id, int count, int cur)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();

                // Check if record exists
                var checkQuery = "SELECT COUNT(*) FROM MasterDBVersions WHERE DeviceId = @DeviceId";
                using var checkCommand = new SqlCommand(checkQuery, connection);
                checkCommand.Parameters.AddWithValue("@DeviceId", id);
                
                // Convert.ToInt32 turns the COUNT(*) scalar into an int; any count above zero
                // takes the update branch.
                int exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());
                
                if (exists > 0)
                {
                    // Update existing record
                    var updateQuery = @"
                        UPDATE MasterDBVersions 
                        SET Count = @Count, Current = @Current, LastUpdated = GETDATE() 
                        WHERE DeviceId = @DeviceId";
                        
                    using var updateCommand = new SqlCommand(updateQuery, connection);
                    updateCommand.Parameters.AddWithValue("@DeviceId", id);
                    updateCommand.Parameters.AddWithValue("@Count", count);
                    updateCommand.Parameters.AddWithValue("@Current", cur);
                    
                    await updateCommand.ExecuteNonQueryAsync();
                    return "1";
                }
                else
                {
                    // Insert new record
                    var insertQuery = @"
                        INSERT INTO MasterDBVersions (DeviceId, Count, Current, LastUpdated)
                        VALUES (@DeviceId, @Count, @Current, GETDATE())";
                        
                    using var insertCommand = new SqlCommand(insertQuery, connection);
                    insertCommand.Parameters.AddWithValue("@DeviceId", id);
                    insertCommand.Parameters.AddWithValue("@Count", count);
                    insertCommand.Parameters.AddWithValue("@Current", cur);
                    
                    await insertCommand.ExecuteNonQueryAsync();
                    return "2";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating master DB version for ID {Id}: {Message}", id, ex.Message);
                return "0";
            }
        }

        /// <summary>
        /// Resets all three cache fields together under the lock, so a concurrent login check never
        /// sees a name from one login paired with the password or id of another.
        /// </summary>
        private static void ClearCachedCredentials()
        {
            lock (_cacheLock)
            {
                _cachedCompanyName = "";
                _cachedCredentials = "";
                _cachedCompanyId = 0;
            }
        }

        /// <summary>
        /// Reads the value of entry paramNumber from text shaped like "1,a;2,5;3,en", where each
        /// entry is a number, a comma and a value, and entries are separated by semicolons; it
        /// returns an empty string when the entry is absent or the text does not fit the format.
        /// </summary>
        private string ExtractIptvParameter(string source, int paramNumber)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;
                
            int firstIndex = -1;
            int secondIndex = -1;
            int paramSequence = -1;

            do
            {
                // Find next separator
                secondIndex = source.IndexOf(',', firstIndex + 1);
                if (secondIndex == -1) 
                    return string.Empty;
                    
                // Extract parameter number
                string numPart = source.Substring(firstIndex + 1, secondIndex - firstIndex - 1);
                // A number part that is not an integer stops the search at once, so any entry
                // after a malformed one is never reached.
                if (!int.TryParse(numPart, out paramSequence))
                    return string.Empty;
                
                // Exit if we've gone past the requested parameter
                if (paramSequence > paramNumber)
                    return string.Empty;
                    
                // If this is the parameter we want
                if (paramSequence == paramNumber)
                {
                    // Find the end of this parameter value
                    firstIndex = source.IndexOf(';', secondIndex + 1);
                    // Example for "1,a;2,5;3,en": asking for 2 finds the comma at index 5 and the
                    // semicolon at 7 and returns "5"; asking for 3 finds no further semicolon and
                    // returns the tail, "en".
                    if (firstIndex == -1)
                    {
                        // It's the last parameter
                        return source.Substring(secondIndex + 1);
                    }
                    else
                    {
                        return source.Substring(secondIndex + 1, firstIndex - secondIndex - 1);
                    }
                }
                
                // Move to next parameter
                firstIndex = source.IndexOf(';', secondIndex + 1);
                
            } while (firstIndex != -1);
            
            return string.Empty;
        }

        /// <summary>
        /// Returns the company id as a string on success and "0" when the name and password do not
        /// match or an error occurs.
        /// </summary>
        public async Task<string> AuthenticateCompanyAsync(string companyName, string password)
        {
            lock (_cacheLock)
            {
                // The cache is used only when it holds a login (non-empty password, non-zero id)
                // and both name and password match exactly, case included; the lock is released
                // before any await, since await is not allowed inside a lock.
                if (!string.IsNullOrEmpty(_cachedCredentials)
                    && _cachedCompanyId != 0
                    && string.Equals(_cachedCompanyName, companyName, StringComparison.Ordinal)
                    && string.Equals(_cachedCredentials, password, StringComparison.Ordinal))
                {
                    return _cachedCompanyId.ToString();
                }
            }
            
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                var query = @"
            SELECT companyID 
            FROM Companies 
            WHERE companyName = @CompanyName AND password = @Password";
                       
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@CompanyName", companyName ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Password", password ?? (object)DBNull.Value);
                
                // ExecuteScalar takes companyID from the first row only, so if several rows match
                // the same name and password, one of them is returned.
                object? result = await command.ExecuteScalarAsync();
                
                if (result != null && result != DBNull.Value)
                {
                    int connectionId = Convert.ToInt32(result);
                    lock (_cacheLock)
                    {
                        // An id of 0 is returned to the caller but never cached, since the cache
                        // uses 0 to mean that nothing is stored.
                        if (connectionId != 0)
                        {
                            // A successful login replaces whatever was cached before; null inputs
                            // are stored as empty strings.
                            _cachedCompanyName = companyName ?? "";
                            _cachedCredentials = password ?? "";
                            _cachedCompanyId = connectionId;
                        }
                    }
                    return connectionId.ToString();
                }
                
                _logger.LogWarning("Authentication failed for company: {CompanyName}", companyName);
                return "0";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error authenticating company {CompanyName}: {Message}", 
                    companyName, ex.Message);
                return "0"; // Failed authentication
            }
        }
    }
}
