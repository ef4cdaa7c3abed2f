/*
 * Reads and writes rows of the Computers table in SQL Server. It also answers the grouping,
 * counting and search queries used to pick devices for OTA rollout rings. Every public method
 * opens its own connection and runs parameterized commands. Exceptions raised while running them
 * are logged, and the method returns a fallback instead of rethrowing: null, false, 0, or whatever
 * list or counts it had built so far. Before each ring search the eligibility service rewrites the
 * eligibility columns, while the count and statistics methods read whatever the last refresh left.
 * The family listing adds a sentinel entry for devices missing Brand or Hardware, which the
 * sub-family listing recognizes and breaks down further.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using QuaviZo.sources;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Devices.Interfaces;
using NorraRia.Datas.Databases.Deployments.Models;

namespace NorraRia.Datas.Databases.Devices.Implementations
{
    /// <summary>
    /// Raw ADO.NET implementation of IComputerRepository
    /// Uses SqlConnection and SqlCommand for database operations
    /// </summary>
    public class ComputerRepository : IComputerRepository
    {
        /// <summary>
        /// Connection string for the write methods: insert, update, delete and the lastModified
        /// stamp.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string for the SELECT and COUNT methods. The constructor gives it the same
        /// value as _connectionString, so reads and writes reach the same database; giving it its
        /// own value would redirect only the read methods.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<ComputerRepository> _logger;
        /// <summary>
        /// Used only by SearchDevicesForRingSelectionAsync, which refreshes the eligibility columns
        /// through it before every search.
        /// </summary>
        private readonly IOtaEligibilityService _otaEligibilityService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tvToolsConfiguration">TVTools configuration</param>
        /// <param name="logger">Logger</param>
        public ComputerRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ComputerRepository> logger,
            IOtaEligibilityService otaEligibilityService)
        {
            // Fails fast on a missing connection string so every method can assume one exists.
            // nameof on the property reports the parameter name as "ConnectionString".
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _otaEligibilityService = otaEligibilityService ?? throw new ArgumentNullException(nameof(otaEligibilityService));
        }

        #region Private Methods

        /// <summary>
        /// Map SqlDataReader to TVTComputer object
        /// </summary>
        /// <param name="reader">SqlDataReader</param>
        /// <returns>TVTComputer object</returns>
        private TVTComputer MapReaderToComputer(SqlDataReader reader)
        {
            // Fields keep their defaults for any NULL column. For example, a NULL dateCommande
            // stays default(DateTime) with Year 1, which the insert and update methods then send
            // back as NULL because of their Year > 1900 check.
            var computer = new TVTComputer();

            // Columns are read by position, so this relies on SELECT * returning the Computers
            // columns in exactly this order with these types. Adding or reordering a column before
            // ordinal 19 shifts every later field. A type mismatch, such as a bigint where
            // GetInt32 is called, throws InvalidCastException, which the calling method logs and
            // turns into null or a partial list.
            if (!reader.IsDBNull(0)) computer.compteur = reader.GetInt32(0);
            if (!reader.IsDBNull(1)) computer.company_ID = reader.GetInt32(1);
            if (!reader.IsDBNull(2)) computer.PCName = reader.GetString(2);
            if (!reader.IsDBNull(3)) computer.type = reader.GetInt32(3);
            if (!reader.IsDBNull(4)) computer.machineCode = reader.GetString(4);
            if (!reader.IsDBNull(5)) computer.MAC = reader.GetString(5);
            if (!reader.IsDBNull(6)) computer.Level = reader.GetInt32(6);
            if (!reader.IsDBNull(7)) computer.Param1 = reader.GetString(7);
            if (!reader.IsDBNull(8)) computer.Param2 = reader.GetString(8);
            if (!reader.IsDBNull(9)) computer.Param3 = reader.GetString(9);
            if (!reader.IsDBNull(10)) computer.Param4 = reader.GetString(10);
            if (!reader.IsDBNull(11)) computer.Param5 = reader.GetString(11);
            if (!reader.IsDBNull(12)) computer.lastModified = reader.GetDateTime(12);
            if (!reader.IsDBNull(13)) computer.compteurLANVORIX = reader.GetInt32(13);
            if (!reader.IsDBNull(14)) computer.dateCommande = reader.GetDateTime(14);
            if (!reader.IsDBNull(15)) computer.dateFinGarantie = reader.GetDateTime(15);
            if (!reader.IsDBNull(16)) computer.numeroSerie = reader.GetString(16);
            if (!reader.IsDBNull(17)) computer.numeroCommande = reader.GetString(17);
            if (!reader.IsDBNull(18)) computer.site = reader.GetString(18);
            // Only ordinals 0 through 19 are read; any further columns in the SELECT * result are
            // ignored by this mapper.
            if (!reader.IsDBNull(19)) computer.state = reader.GetInt32(19);

            return computer;
        }

        #endregion

        #region INTERFACE IMPLEMENTATION

        /// <summary>
        /// Get computer by ID
        /// </summary>
        /// <param name="id">Computer ID</param>
        /// <returns>Computer or null if not found</returns>
        public async Task<QuaviZo.sources.TVTComputer?> GetComputerByIdAsync(int id)
        {
            // The connection is created before the try, so an exception from the SqlConnection
            // constructor, such as a malformed connection string, reaches the caller instead of
            // being logged. The using declaration disposes the connection on every return path,
            // including the early returns inside the try.
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                // Matches on compteurLANVORIX, not on the compteur identity key that the update and
                // delete methods use.
                const string query = "SELECT * FROM Computers WHERE Computers.compteurLANVORIX = @Id";
                using var command = new SqlCommand(query, connection);
                // The parameter is typed Int, so the comparison is numeric and the value is never
                // spliced into the SQL text.
                command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is mapped. If several rows share this value, the rest are
                // ignored, and with no ORDER BY, SQL Server decides which row comes first.
                return await reader.ReadAsync() ? MapReaderToComputer(reader) : null;
            }
            catch (Exception ex)
            {
                // After logging, control falls through to return null, so a caller cannot tell a
                // database error from a missing row.
                _logger.LogError(ex, "Error retrieving computer by ID {Id}: {Message}", id, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get computer by PC name
        /// </summary>
        /// <param name="pcName">PC name</param>
        /// <returns>Computer or null if not found</returns>
        public async Task<QuaviZo.sources.TVTComputer?> GetComputerByNameAsync(string pcName)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                const string query = "SELECT * FROM Computers WHERE Computers.PCName = @PCName";
                using var command = new SqlCommand(query, connection);
                // NVarChar(255) declares the parameter size; SqlClient cuts a longer value to 255
                // characters before it is sent.
                command.Parameters.Add("@PCName", System.Data.SqlDbType.NVarChar, 255).Value = pcName;

                using var reader = await command.ExecuteReaderAsync();
                // PCName is matched by equality under the column's collation, so whether case
                // matters depends on the database. As with the ID lookup, only the first matching
                // row is returned.
                return await reader.ReadAsync() ? MapReaderToComputer(reader) : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving computer by name {PCName}: {Message}", pcName, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get computer by MAC address
        /// </summary>
        /// <param name="mac">MAC address</param>
        /// <returns>Computer or null if not found</returns>
        public async Task<QuaviZo.sources.TVTComputer?> GetComputerByMacAsync(string mac)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();

                const string query = "SELECT * FROM Computers WHERE Computers.MAC = @MAC";
                using var command = new SqlCommand(query, connection);
                // The MAC is compared as exact text. An address stored with colons will not match
                // the same address written with dashes, so callers must use the stored format.
                command.Parameters.Add("@MAC", System.Data.SqlDbType.NVarChar, 255).Value = mac;

                using var reader = await command.ExecuteReaderAsync();
                return await reader.ReadAsync() ? MapReaderToComputer(reader) : null;
            }
            catch (Exception ex)
            {
                // A database failure and an unknown MAC both end in a null result.
                _logger.LogError(ex, "Error retrieving computer by MAC {MAC}: {Message}", mac, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Search computer by compteurLANVORIX (LANVORIX unique ID)
        /// </summary>
        /// <param name="compteurLANVORIX">LANVORIX Unique ID</param>
        /// <returns>Computer or null if not found</returns>
        public async Task<QuaviZo.sources.TVTComputer?> GetComputerByCompteurLANVORIXAsync(int compteurLANVORIX)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                const string query = "SELECT * FROM Computers WHERE Computers.compteurLANVORIX = @CompteurLANVORIX";
                using var command = new SqlCommand(query, connection);
                // Runs the same filter as GetComputerByIdAsync, so both methods return the same
                // row for the same integer.
                command.Parameters.Add("@CompteurLANVORIX", System.Data.SqlDbType.Int).Value = compteurLANVORIX;

                using var reader = await command.ExecuteReaderAsync();
                // Null means either that no row has this compteurLANVORIX or that the query failed
                // and was logged.
                return await reader.ReadAsync() ? MapReaderToComputer(reader) : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving computer by compteurLANVORIX {CompteurLANVORIX}: {Message}", compteurLANVORIX, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get all computers
        /// </summary>
        /// <returns>List of all computers</returns>
        public async Task<List<QuaviZo.sources.TVTComputer>> GetAllComputersAsync()
        {
            var computers = new List<QuaviZo.sources.TVTComputer>();
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();

                // Sorted by PCName so callers get an alphabetical list. In SQL Server ascending
                // order, rows with a NULL PCName come first.
                const string query = "SELECT * FROM Computers ORDER BY Computers.PCName";
                using var command = new SqlCommand(query, connection);
                using var reader = await command.ExecuteReaderAsync();

                // If reading fails partway, the catch logs the error and the rows already added
                // are still returned. A partial list looks the same to the caller as a complete
                // one.
                while (await reader.ReadAsync())
                {
                    computers.Add(MapReaderToComputer(reader));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all computers: {Message}", ex.Message);
            }

            // Empty both when the table has no rows and when opening or querying failed.
            return computers;
        }

        /// <summary>
        /// Get computers by company ID
        /// </summary>
        /// <param name="companyId">Company ID</param>
        /// <returns>List of computers</returns>
        public async Task<List<QuaviZo.sources.TVTComputer>> GetComputersByCompanyIdAsync(int companyId)
        {
            var computers = new List<QuaviZo.sources.TVTComputer>();
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();

                // Filters on company_ID and keeps the same PCName ordering as
                // GetAllComputersAsync.
                const string query = "SELECT * FROM Computers WHERE Computers.company_ID = @CompanyId ORDER BY Computers.PCName";
                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@CompanyId", System.Data.SqlDbType.Int).Value = companyId;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    computers.Add(MapReaderToComputer(reader));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving computers for company {CompanyId}: {Message}", companyId, ex.Message);
            }

            // An unknown company and a failed query both yield an empty list.
            return computers;
        }

        /// <summary>
        /// Add new computer
        /// </summary>
        /// <param name="computer">Computer to add</param>
        /// <returns>ID of added computer or 0 if failed</returns>
        public async Task<int> AddComputerAsync(QuaviZo.sources.TVTComputer computer)
        {
            // Writes go through _connectionString; see the field comments for how it relates to
            // the read connection.
            using var connection = new SqlConnection(_connectionString);

            int newId = 0;
            try
            {
                await connection.OpenAsync();

                // The INSERT and SELECT SCOPE_IDENTITY() run as one batch in one scope, so the
                // value returned is the identity generated by this insert, not one produced by a
                // trigger or another session. ExecuteScalarAsync reads the first column of the
                // first result set. The INSERT produces none, so that result set is the SELECT.
                // compteur is not in the column list; its value comes back through
                // SCOPE_IDENTITY().
                const string query = @"INSERT INTO Computers
                    (company_ID, PCName, type, machineCode, MAC, Level,
                     Param1, Param2, Param3, Param4, Param5,
                     lastModified, compteurLANVORIX, dateCommande, dateFinGarantie,
                     numeroSerie, numeroCommande, site, state)
                    VALUES
                    (@company_ID, @PCName, @type, @machineCode, @MAC, @Level,
                     @Param1, @Param2, @Param3, @Param4, @Param5,
                     @lastModified, @compteurLANVORIX, @dateCommande, @dateFinGarantie,
                     @numeroSerie, @numeroCommande, @site, @state);
                    SELECT SCOPE_IDENTITY();";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@company_ID", System.Data.SqlDbType.Int).Value = computer.company_ID;
                // Null strings are sent as empty strings, so a null on the object is stored as ''
                // and reads back through MapReaderToComputer as "" rather than null.
                command.Parameters.Add("@PCName", System.Data.SqlDbType.NVarChar, 255).Value = computer.PCName ?? string.Empty;
                command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = computer.type;
                command.Parameters.Add("@machineCode", System.Data.SqlDbType.NVarChar, 255).Value = computer.machineCode ?? string.Empty;
                command.Parameters.Add("@MAC", System.Data.SqlDbType.NVarChar, 255).Value = computer.MAC ?? string.Empty;
                command.Parameters.Add("@Level", System.Data.SqlDbType.Int).Value = computer.Level;
                // Size -1 declares NVARCHAR(MAX), so the five Param values are sent without length
                // truncation, unlike the 255-character columns.
                command.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param1 ?? string.Empty;
                command.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param2 ?? string.Empty;
                command.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param3 ?? string.Empty;
                command.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param4 ?? string.Empty;
                command.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param5 ?? string.Empty;
                // default(DateTime) has Year 1, which lies outside SQL DATETIME's range starting
                // in 1753. Any lastModified in year 1900 or earlier is replaced by the local
                // DateTime.Now. For example, a lastModified left at default or set to 1899-12-31
                // is stored as the current time.
                command.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = computer.lastModified.Year > 1900 ? computer.lastModified : DateTime.Now;
                command.Parameters.Add("@compteurLANVORIX", System.Data.SqlDbType.Int).Value = computer.compteurLANVORIX;
                // The same cutoff sends NULL for the order and warranty dates. A dateFinGarantie
                // left at default(DateTime) is stored as NULL, and on the next read
                // MapReaderToComputer leaves it at default again, so the value round-trips.
                command.Parameters.Add("@dateCommande", System.Data.SqlDbType.DateTime).Value = computer.dateCommande.Year > 1900 ? computer.dateCommande : DBNull.Value;
                command.Parameters.Add("@dateFinGarantie", System.Data.SqlDbType.DateTime).Value = computer.dateFinGarantie.Year > 1900 ? computer.dateFinGarantie : DBNull.Value;
                command.Parameters.Add("@numeroSerie", System.Data.SqlDbType.NVarChar, 255).Value = computer.numeroSerie ?? string.Empty;
                command.Parameters.Add("@numeroCommande", System.Data.SqlDbType.NVarChar, 255).Value = computer.numeroCommande ?? string.Empty;
                command.Parameters.Add("@site", System.Data.SqlDbType.NVarChar, 255).Value = computer.site ?? string.Empty;
                command.Parameters.Add("@state", System.Data.SqlDbType.Int).Value = computer.state;

                var result = await command.ExecuteScalarAsync();
                // SCOPE_IDENTITY() returns a numeric value that arrives as a decimal, and
                // Convert.ToInt32 narrows it. If the batch yields DBNull, Convert.ToInt32 throws
                // InvalidCastException, and the catch returns 0.
                newId = Convert.ToInt32(result);
                // The generated key is written back onto the caller's object, so the same instance
                // can be passed straight to UpdateComputerAsync or DeleteComputerAsync. On
                // failure, compteur keeps whatever value it had.
                computer.compteur = newId;

                _logger.LogInformation("Computer {PCName} added with ID {Id}", computer.PCName, newId);

                return newId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding computer {PCName}: {Message}", computer.PCName, ex.Message);
            }

            // Reached only after an exception, when newId is normally still 0; callers read 0 as
            // failure.
            return newId;
        }

        /// <summary>
        /// Update computer
        /// </summary>
        /// <param name="computer">Computer to update</param>
        /// <returns>True if updated</returns>
        public async Task<bool> UpdateComputerAsync(QuaviZo.sources.TVTComputer computer)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Every column is overwritten from the object. A caller should load the full row
                // through a Get method and change fields on it. A freshly constructed TVTComputer
                // would turn its strings into '' and send NULL for the order and warranty dates.
                const string query = @"UPDATE Computers SET
                    company_ID = @company_ID,
                    PCName = @PCName,
                    type = @type,
                    machineCode = @machineCode,
                    MAC = @MAC,
                    Level = @Level,
                    Param1 = @Param1,
                    Param2 = @Param2,
                    Param3 = @Param3,
                    Param4 = @Param4,
                    Param5 = @Param5,
                    lastModified = @lastModified,
                    compteurLANVORIX = @compteurLANVORIX,
                    dateCommande = @dateCommande,
                    dateFinGarantie = @dateFinGarantie,
                    numeroSerie = @numeroSerie,
                    numeroCommande = @numeroCommande,
                    site = @site,
                    state = @state
                    WHERE compteur = @compteur";

                using var command = new SqlCommand(query, connection);
                // The row is chosen by compteur, the identity key that AddComputerAsync writes
                // back and MapReaderToComputer reads at ordinal 0, not by compteurLANVORIX.
                command.Parameters.Add("@compteur", System.Data.SqlDbType.Int).Value = computer.compteur;
                command.Parameters.Add("@company_ID", System.Data.SqlDbType.Int).Value = computer.company_ID;
                command.Parameters.Add("@PCName", System.Data.SqlDbType.NVarChar, 255).Value = computer.PCName ?? string.Empty;
                command.Parameters.Add("@type", System.Data.SqlDbType.Int).Value = computer.type;
                command.Parameters.Add("@machineCode", System.Data.SqlDbType.NVarChar, 255).Value = computer.machineCode ?? string.Empty;
                command.Parameters.Add("@MAC", System.Data.SqlDbType.NVarChar, 255).Value = computer.MAC ?? string.Empty;
                command.Parameters.Add("@Level", System.Data.SqlDbType.Int).Value = computer.Level;
                command.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param1 ?? string.Empty;
                command.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param2 ?? string.Empty;
                command.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param3 ?? string.Empty;
                command.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param4 ?? string.Empty;
                command.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, -1).Value = computer.Param5 ?? string.Empty;
                // lastModified is written from the object, so a caller that wants a fresh stamp
                // must set it or leave it at default, which becomes DateTime.Now through the Year
                // > 1900 check.
                command.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = computer.lastModified.Year > 1900 ? computer.lastModified : DateTime.Now;
                command.Parameters.Add("@compteurLANVORIX", System.Data.SqlDbType.Int).Value = computer.compteurLANVORIX;
                command.Parameters.Add("@dateCommande", System.Data.SqlDbType.DateTime).Value = computer.dateCommande.Year > 1900 ? computer.dateCommande : DBNull.Value;
                command.Parameters.Add("@dateFinGarantie", System.Data.SqlDbType.DateTime).Value = computer.dateFinGarantie.Year > 1900 ? computer.dateFinGarantie : DBNull.Value;
                command.Parameters.Add("@numeroSerie", System.Data.SqlDbType.NVarChar, 255).Value = computer.numeroSerie ?? string.Empty;
                command.Parameters.Add("@numeroCommande", System.Data.SqlDbType.NVarChar, 255).Value = computer.numeroCommande ?? string.Empty;
                command.Parameters.Add("@site", System.Data.SqlDbType.NVarChar, 255).Value = computer.site ?? string.Empty;
                command.Parameters.Add("@state", System.Data.SqlDbType.Int).Value = computer.state;

                // The affected-row count is ignored. A compteur that matches no row still logs an
                // update and returns true.
                await command.ExecuteNonQueryAsync();

                _logger.LogInformation("Computer {Id} - {PCName} updated", computer.compteur, computer.PCName);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating computer {Id} - {PCName}: {Message}", computer.compteur, computer.PCName, ex.Message);
            }

            // False means only that an exception was caught; a missing row does not produce false.
            return false;
        }

        /// <summary>
        /// Delete computer
        /// </summary>
        /// <param name="id">Computer ID</param>
        /// <returns>True if deleted</returns>
        public async Task<bool> DeleteComputerAsync(int id)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                // Deletes by compteur, not by compteurLANVORIX. Since the affected-row count is
                // ignored, an ID matching no row still returns true.
                const string query = "DELETE FROM Computers WHERE compteur = @Id";
                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                await command.ExecuteNonQueryAsync();

                _logger.LogInformation("Computer {Id} deleted", id);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting computer {Id}: {Message}", id, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Update last AH modification DateTime
        /// </summary>
        /// <param name="id">Computer ID</param>
        /// <returns>True if updated</returns>
        public async Task<bool> UpdateLastModifiedAsync(int id)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                const string query = "UPDATE Computers SET lastModified = @lastModified WHERE compteur = @Id";
                using var command = new SqlCommand(query, connection);
                // DateTime.Now is the local time of the machine running this code, the same clock
                // used by the insert and update fallback for lastModified.
                command.Parameters.Add("@lastModified", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

                // Like UpdateComputerAsync, this does not check how many rows changed, so an
                // unknown ID still returns true.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating lastModified for computer {Id}: {Message}", id, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Get distinct families within a ScheduleLevelPath
        /// Families are brand+hardware combinations
        /// </summary>
        public async Task<List<(string Brand, string Hardware, int DeviceCount)>> GetDistinctFamiliesAsync(string scheduleLevelPath, int deviceType)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            var families = new List<(string Brand, string Hardware, int DeviceCount)>();

            try
            {
                await connection.OpenAsync();

                // LIKE @LevelPath + '%' is a prefix match. A path "A/B" selects rows under "A/B"
                // and also under "A/BC". An empty path selects every row whose path is not NULL.
                // Brand, Hardware, type, state and eligibility conditions are repeated in the
                // orphan query below so that the two results partition the same device set.
                const string query = @"
                    SELECT
                        Brand,
                        Hardware,
                        COUNT(*) AS DeviceCount
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand IS NOT NULL
                      AND Hardware IS NOT NULL
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                    GROUP BY Brand, Hardware
                    ORDER BY Brand, Hardware";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // IS NOT NULL in the query already excludes NULLs, so these checks only drop
                    // empty or whitespace values. Such devices are not counted by the orphan query
                    // either, which looks only for NULLs, so they appear in no family.
                    var brand = reader.IsDBNull(0) ? null : reader.GetString(0);
                    var hardware = reader.IsDBNull(1) ? null : reader.GetString(1);
                    // COUNT(*) is an int in SQL Server, which GetInt32 reads directly.
                    var count = reader.GetInt32(2);

                    if (!string.IsNullOrWhiteSpace(brand) && !string.IsNullOrWhiteSpace(hardware))
                    {
                        families.Add((brand, hardware, count));
                    }
                }

                // Also count devices with missing Brand or Hardware (orphans)
                const string orphanQuery = @"
                    SELECT COUNT(*) AS OrphanCount
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      AND (Brand IS NULL OR Hardware IS NULL)";

                // The orphan filter keeps the same path, type, state and eligibility conditions
                // and inverts the NULL checks. The family counts plus the orphan count cover every
                // selected device except those with blank names.
                using var orphanCommand = new SqlCommand(orphanQuery, connection);
                orphanCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                orphanCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                var orphanCountResult = await orphanCommand.ExecuteScalarAsync();
                // COUNT(*) always returns one row, so the null branch is only a fallback.
                var orphanCount = orphanCountResult != null ? Convert.ToInt32(orphanCountResult) : 0;

                if (orphanCount > 0)
                {
                    _logger.LogWarning("[ComputerRepository] Found {OrphanCount} devices with missing Brand/Hardware information (state=3, type={DeviceType}, path={ScheduleLevelPath})",
                        orphanCount, deviceType, scheduleLevelPath);
                    // The sentinel tuple is appended after the sorted families, so it is always
                    // the last entry. GetDistinctSubFamiliesAsync compares against these exact two
                    // strings, so changing either text here requires the same change there. For
                    // example, 12 devices with NULL Hardware produce ("⚠️ INCONNU", "Informations
                    // manquantes", 12).
                    families.Add(("⚠️ INCONNU", "Informations manquantes", orphanCount));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving distinct families for ScheduleLevelPath {ScheduleLevelPath}: {Message}", scheduleLevelPath, ex.Message);
            }

            // After an exception, the families read so far are returned, possibly without the
            // orphan entry.
            return families;
        }

        /// <summary>
        /// Get distinct sub-families (by DisplayFirmware) within a specific family
        /// </summary>
        public async Task<List<(string DisplayFirmware, int DeviceCount)>> GetDistinctSubFamiliesAsync(string scheduleLevelPath, string brand, string hardware, int deviceType)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            var subFamilies = new List<(string DisplayFirmware, int DeviceCount)>();

            try
            {
                await connection.OpenAsync();

                // Handle orphan families (missing Brand/Hardware)
                if (brand == "⚠️ INCONNU" && hardware == "Informations manquantes")
                {
                    // Check for NULL Brand
                    const string brandNullQuery = @"
                        SELECT COUNT(*) FROM Computers
                        WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                          AND [type] = @DeviceType
                          AND state = 3
                          AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                          AND Brand IS NULL";

                    // The two counts split the orphans without overlap. The first counts NULL
                    // Brand whatever the Hardware; the second counts only NULL Hardware with Brand
                    // present. Example: 2 rows with NULL Brand (one also NULL Hardware) and 3 with
                    // Brand but NULL Hardware give "Brand manquant" 2 and "Hardware manquant" 3.
                    // That totals the 5 orphans GetDistinctFamiliesAsync reported for the same
                    // path and type.
                    using var brandCommand = new SqlCommand(brandNullQuery, connection);
                    brandCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    brandCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                    // COUNT(*) always yields a value, so Convert.ToInt32 is applied without a null
                    // check here.
                    var brandNullCount = Convert.ToInt32(await brandCommand.ExecuteScalarAsync());
                    if (brandNullCount > 0)
                    {
                        subFamilies.Add(("Brand manquant", brandNullCount));
                    }

                    // Check for NULL Hardware
                    const string hardwareNullQuery = @"
                        SELECT COUNT(*) FROM Computers
                        WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                          AND [type] = @DeviceType
                          AND state = 3
                          AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                          AND Brand IS NOT NULL
                          AND Hardware IS NULL";

                    using var hwCommand = new SqlCommand(hardwareNullQuery, connection);
                    hwCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    hwCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                    // Same conversion as the brand count; a zero count adds no entry.
                    var hwNullCount = Convert.ToInt32(await hwCommand.ExecuteScalarAsync());
                    if (hwNullCount > 0)
                    {
                        subFamilies.Add(("Hardware manquant", hwNullCount));
                    }

                    // Returning here keeps the sentinel strings from ever being used as real Brand
                    // and Hardware values in the firmware grouping below. Because zero counts add
                    // nothing, the list can be empty.
                    return subFamilies;
                }

                // Brand and Hardware are compared by equality, so callers should pass the exact
                // values returned by GetDistinctFamiliesAsync. The path, type, state and
                // eligibility conditions match those of the family listing, so the sub-family
                // counts add up to that family's DeviceCount.
                const string query = @"
                    SELECT
                        DisplayFirmware,
                        COUNT(*) AS DeviceCount
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand = @Brand
                      AND Hardware = @Hardware
                      AND DisplayFirmware IS NOT NULL
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                    GROUP BY DisplayFirmware
                    ORDER BY DisplayFirmware";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@Brand", System.Data.SqlDbType.NVarChar).Value = brand;
                command.Parameters.Add("@Hardware", System.Data.SqlDbType.NVarChar).Value = hardware;
                command.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string? displayFirmware = reader.IsDBNull(0) ? null : reader.GetString(0);
                    var count = reader.GetInt32(1);

                    // Empty or whitespace firmware groups are dropped here and not counted by the
                    // NULL-only query below, so those devices fall out of both.
                    if (!string.IsNullOrWhiteSpace(displayFirmware))
                    {
                        subFamilies.Add((displayFirmware, count));
                    }
                }

                // Also count devices with missing DisplayFirmware but valid Brand/Hardware
                const string orphanQuery = @"
                    SELECT COUNT(*) FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand = @Brand
                      AND Hardware = @Hardware
                      AND DisplayFirmware IS NULL
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)";

                // Counts the devices of this family whose DisplayFirmware is NULL, using the same
                // conditions as the grouping above.
                using var firmwareCommand = new SqlCommand(orphanQuery, connection);
                firmwareCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                firmwareCommand.Parameters.Add("@Brand", System.Data.SqlDbType.NVarChar).Value = brand;
                firmwareCommand.Parameters.Add("@Hardware", System.Data.SqlDbType.NVarChar).Value = hardware;
                firmwareCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                var orphanCount = Convert.ToInt32(await firmwareCommand.ExecuteScalarAsync());
                if (orphanCount > 0)
                {
                    _logger.LogWarning("[ComputerRepository] Found {Count} devices with missing DisplayFirmware ({Brand}/{Hardware})",
                        orphanCount, brand, hardware);
                    // Appended after the sorted firmware rows, so it comes last. Example: 4
                    // devices with Brand and Hardware set but NULL DisplayFirmware add ("⚠️
                    // Firmware non défini", 4).
                    subFamilies.Add(("⚠️ Firmware non défini", orphanCount));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving sub-families for {Brand}/{Hardware} in ScheduleLevelPath {ScheduleLevelPath}: {Message}",
                    brand, hardware, scheduleLevelPath, ex.Message);
            }

            // After an exception, the sub-families gathered before the failure are returned.
            return subFamilies;
        }

        /// <summary>
        /// Get count of devices in a family (Brand/Hardware)
        /// </summary>
        public async Task<int> GetDeviceCountByFamilyAsync(string scheduleLevelPath, string brand, string hardware)
        {
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();

                // This count has no type, state or eligibility filter. It includes every row under
                // the path with that Brand and Hardware, so offline or ineligible devices make it
                // larger than the DeviceCount GetDistinctFamiliesAsync returns for the same pair.
                const string query = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand = @Brand
                      AND Hardware = @Hardware";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@Brand", System.Data.SqlDbType.NVarChar).Value = brand;
                command.Parameters.Add("@Hardware", System.Data.SqlDbType.NVarChar).Value = hardware;

                var result = await command.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting devices for family {Brand}/{Hardware}: {Message}", brand, hardware, ex.Message);
                // 0 is returned both for a family with no rows and for a failed query.
                return 0;
            }
        }

        /// <summary>
        /// Get count of devices in a sub-family (Brand/Hardware/DisplayFirmware)
        /// </summary>
        public async Task<int> GetDeviceCountBySubFamilyAsync(string scheduleLevelPath, string brand, string hardware, string displayFirmware)
        {
            using var connection = new SqlConnection(_connectionStringRead);

            try
            {
                await connection.OpenAsync();

                // Uses the same broad filter as the family count plus DisplayFirmware equality.
                // Rows with NULL DisplayFirmware never match, because = NULL is not true in SQL.
                const string query = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand = @Brand
                      AND Hardware = @Hardware
                      AND DisplayFirmware = @DisplayFirmware";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@Brand", System.Data.SqlDbType.NVarChar).Value = brand;
                command.Parameters.Add("@Hardware", System.Data.SqlDbType.NVarChar).Value = hardware;
                command.Parameters.Add("@DisplayFirmware", System.Data.SqlDbType.NVarChar).Value = displayFirmware;

                var result = await command.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting devices for sub-family {Brand}/{Hardware}/{DisplayFirmware}: {Message}", brand, hardware, displayFirmware, ex.Message);
                // As with the family count, an error and an empty sub-family both give 0.
                return 0;
            }
        }

        /// <summary>
        /// Get device IDs ONLY for a specific sub-family (Brand/Hardware/DisplayFirmware)
        /// </summary>
        public async Task<List<int>> GetDeviceIdsBySubFamilyAsync(string scheduleLevelPath, string brand, string hardware, string displayFirmware)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            var deviceIds = new List<int>();

            try
            {
                await connection.OpenAsync();

                // Returns compteurLANVORIX values, the same IDs that
                // SearchDevicesForRingSelectionAsync exposes as Id and accepts in
                // excludeDeviceIds, not compteur. Like the two counts above, it ignores type,
                // state and eligibility. Results are ordered by PCName.
                const string query = @"
                    SELECT compteurLANVORIX
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND Brand = @Brand
                      AND Hardware = @Hardware
                      AND DisplayFirmware = @DisplayFirmware
                    ORDER BY PCName";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@Brand", System.Data.SqlDbType.NVarChar).Value = brand;
                command.Parameters.Add("@Hardware", System.Data.SqlDbType.NVarChar).Value = hardware;
                command.Parameters.Add("@DisplayFirmware", System.Data.SqlDbType.NVarChar).Value = displayFirmware;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // compteurLANVORIX is read without a NULL check, so a NULL value throws, is logged,
                    // and returns only the IDs read before that row.
                    deviceIds.Add(reader.GetInt32(0));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving device IDs for sub-family {Brand}/{Hardware}/{DisplayFirmware}: {Message}",
                    brand, hardware, displayFirmware, ex.Message);
            }

            // After an exception, the IDs read before the failure are returned.
            return deviceIds;
        }

        /// <summary>
        /// Search for devices that can be selected for rollout range
        /// Searches across multiple families simultaneously if familyFilters is provided
        /// </summary>
        public async Task<List<DeviceSelectionDto>> SearchDevicesForRingSelectionAsync(
            string scheduleLevelPath,
            List<(string Brand, string Hardware, List<string> FirmwareFilters)> familyFilters,
            int deviceType,
            string? searchTerm = null,
            List<int>? excludeDeviceIds = null,
            int limit = 100)
        {
            // Created before the try, so constructor exceptions reach the caller. The eligibility
            // refresh below runs before this connection is opened.
            using var connection = new SqlConnection(_connectionStringRead);
            var devices = new List<DeviceSelectionDto>();

            try
            {
                // Update device eligibility BEFORE querying (batch update)
                _logger.LogInformation("[ComputerRepository] Updating device eligibility before ring selection...");
                // The refresh runs on every search, before the query, so the IsOtaEligible filter
                // sees current values. If it throws, the catch logs the error and an empty list is
                // returned without querying.
                var updateResult = await _otaEligibilityService.UpdateEligibilityColumnsAsync();

                _logger.LogInformation(
                    "[ComputerRepository] Eligibility updated: {Total} devices, {OtaEligible} eligible for OTA, {Reports} for reports, {Alarms} for alarms (Mode: {Mode}, Errors: {Errors}, Duration: {Duration}ms)",
                    updateResult.TotalDevices,
                    updateResult.OtaEligibleDevices,
                    updateResult.ReportsEligibleDevices,
                    updateResult.AlarmsEligibleDevices,
                    updateResult.Mode,
                    updateResult.ParseErrors,
                    updateResult.ElapsedMilliseconds);

                await connection.OpenAsync();

                // Build family filter conditions
                var familyConditions = new List<string>();
                var parameters = new List<SqlParameter>();
                // paramIndex is shared across all families, so every firmware entry gets unique
                // parameter names. Example: [(B1,H1,[F1,F2]), (B2,H2,[F3])] uses indexes 0 and 1
                // for the first family and 2 for the second, giving AND ((( ..0.. ) OR ( ..1.. ))
                // OR (( ..2.. ))).
                int paramIndex = 0;

                foreach (var (brand, hardware, firmwareFilters) in familyFilters)
                {
                    // A family whose firmware list is null or empty adds no condition, so it does
                    // not limit results to its Brand and Hardware. If every family is like that,
                    // no family filter applies at all.
                    if (firmwareFilters != null && firmwareFilters.Count > 0)
                    {
                        // Create conditions for each firmware filter
                        var firmwareConditions = new List<string>();
                        foreach (var firmware in firmwareFilters)
                        {
                            firmwareConditions.Add($"(Brand = @Brand{paramIndex} AND Hardware = @Hardware{paramIndex} AND DisplayFirmware = @Firmware{paramIndex})");

                            // A null brand, hardware or firmware is sent as DBNull. Since Brand =
                            // NULL is never true in SQL, that entry matches no rows.
                            parameters.Add(new SqlParameter($"@Brand{paramIndex}", brand ?? (object)DBNull.Value));
                            parameters.Add(new SqlParameter($"@Hardware{paramIndex}", hardware ?? (object)DBNull.Value));
                            parameters.Add(new SqlParameter($"@Firmware{paramIndex}", firmware ?? (object)DBNull.Value));

                            paramIndex++;
                        }

                        if (firmwareConditions.Count > 0)
                        {
                            familyConditions.Add("(" + string.Join(" OR ", firmwareConditions) + ")");
                        }
                    }
                }

                // Exits early only when all three are empty. With a path but no families or search
                // term, the query returns every eligible device under the path, up to limit.
                if (familyConditions.Count == 0 && string.IsNullOrWhiteSpace(searchTerm) && string.IsNullOrWhiteSpace(scheduleLevelPath))
                {
                    _logger.LogWarning("SearchDevicesForRingSelectionAsync: No filters provided (no family, no search term, no scheduleLevelPath)");
                    return devices;
                }

                // The family blocks are ORed together and the whole group is ANDed onto the fixed
                // path, type, state and eligibility conditions.
                var familyWhereClause = familyConditions.Count > 0 ? "AND (" + string.Join(" OR ", familyConditions) + ")" : "";

                // Interpolation adds only fixed text fragments and the integer exclusion IDs;
                // names, paths and search terms are bound as parameters. The exclusion list is
                // inlined, so each distinct list produces different SQL text. TOP (@Limit) needs
                // the parentheses to accept a parameter. Because ORDER BY PCName applies before
                // TOP, the result is the first limit devices alphabetically.
                var query = $@"
                    SELECT TOP (@Limit)
                        compteurLANVORIX AS Id,
                        PCName AS Name,
                        Brand,
                        Hardware,
                        DisplayFirmware,
                        ScheduleLevelFullPath,
                        DeploymentStatus,
                        AssignedDeploymentRing,
                        DeploymentLastUpdate,
                        IsOtaEligible
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      {familyWhereClause}
                      {(string.IsNullOrWhiteSpace(searchTerm) ? "" : "AND (PCName LIKE @SearchTerm OR ScheduleLevelFullPath LIKE @SearchTerm)")}
                      {(excludeDeviceIds != null && excludeDeviceIds.Count > 0 ? $"AND compteurLANVORIX NOT IN ({string.Join(",", excludeDeviceIds)})" : "")}
                    ORDER BY PCName";

                _logger.LogInformation("[ComputerRepository] SearchDevicesForRingSelection - LevelPath: {LevelPath}, FamilyFilters: {FamilyCount}, SearchTerm: {SearchTerm}, Limit: {Limit}",
                    scheduleLevelPath, familyFilters?.Count ?? 0, searchTerm ?? "(null)", limit);

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                command.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                // A limit of 0 returns no rows; the value is passed through unchecked.
                command.Parameters.Add("@Limit", System.Data.SqlDbType.Int).Value = limit;

                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // Wrapping the term in % turns it into a contains match on either PCName or
                    // the path. A % or _ typed in the term acts as a LIKE wildcard. Example:
                    // "lobby" becomes "%lobby%".
                    command.Parameters.Add("@SearchTerm", System.Data.SqlDbType.NVarChar).Value = $"%{searchTerm}%";
                }

                // Add family filter parameters
                foreach (var param in parameters)
                {
                    // The SqlParameter objects themselves go into this command's collection. A
                    // SqlParameter can belong to only one collection, which is why
                    // GetDeviceCountsForRingSelectionAsync copies its parameters instead.
                    command.Parameters.Add(param);
                }

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by their aliases through GetOrdinal. Id is read without a
                    // NULL check. ScheduleLevelFullPath fills ScheduleLevelPath.
                    // AssignedDeploymentRing and DeploymentLastUpdate are read as int and
                    // DateTime, so their column types must match. IsSelected always starts false.
                    devices.Add(new DeviceSelectionDto
                    {
                        Id = reader.GetInt32(reader.GetOrdinal("Id")),
                        Name = reader.IsDBNull(reader.GetOrdinal("Name")) ? null : reader.GetString(reader.GetOrdinal("Name")),
                        Brand = reader.IsDBNull(reader.GetOrdinal("Brand")) ? null : reader.GetString(reader.GetOrdinal("Brand")),
                        Hardware = reader.IsDBNull(reader.GetOrdinal("Hardware")) ? null : reader.GetString(reader.GetOrdinal("Hardware")),
                        DisplayFirmware = reader.IsDBNull(reader.GetOrdinal("DisplayFirmware")) ? null : reader.GetString(reader.GetOrdinal("DisplayFirmware")),
                        ScheduleLevelPath = reader.IsDBNull(reader.GetOrdinal("ScheduleLevelFullPath")) ? null : reader.GetString(reader.GetOrdinal("ScheduleLevelFullPath")),
                        DeploymentStatus = reader.IsDBNull(reader.GetOrdinal("DeploymentStatus")) ? null : reader.GetString(reader.GetOrdinal("DeploymentStatus")),
                        AssignedRing = reader.IsDBNull(reader.GetOrdinal("AssignedDeploymentRing")) ? null : reader.GetInt32(reader.GetOrdinal("AssignedDeploymentRing")),
                        LastOtaUpdate = reader.IsDBNull(reader.GetOrdinal("DeploymentLastUpdate")) ? null : reader.GetDateTime(reader.GetOrdinal("DeploymentLastUpdate")),
                        IsSelected = false
                    });
                }

                _logger.LogInformation("[ComputerRepository] SearchDevicesForRingSelection: Found {Count} devices", devices.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching devices for ring selection: {Message}", ex.Message);
            }

            // Empty when no filter was given, when the refresh or query failed, or when nothing
            // matched; partial when reading failed partway.
            return devices;
        }

        /// <summary>
        /// Get device count for ring selection search
        /// Returns (onlineCount, totalCount)
        /// Uses family filters (multiple families supported)
        /// </summary>
        public async Task<(int OnlineCount, int TotalCount)> GetDeviceCountsForRingSelectionAsync(
            string scheduleLevelPath,
            List<(string Brand, string Hardware, List<string> FirmwareFilters)> familyFilters,
            int deviceType,
            string? searchTerm = null,
            List<int>? excludeDeviceIds = null)
        {
            // No eligibility refresh happens here, so the counts use the flags left by the last
            // SearchDevicesForRingSelectionAsync. Calling this before a search can give numbers
            // that disagree with the search results.
            using var connection = new SqlConnection(_connectionStringRead);

            int onlineCount = 0;
            int totalCount = 0;

            try
            {
                await connection.OpenAsync();

                // Build family filter conditions
                var familyConditions = new List<string>();
                var parameters = new List<SqlParameter>();
                int paramIndex = 0;

                // The family filter is built the same way as in
                // SearchDevicesForRingSelectionAsync: shared index, families with empty firmware
                // lists skipped, and null values sent as DBNull. The two must stay in step for the
                // counts to match the search.
                foreach (var (brand, hardware, firmwareFilters) in familyFilters)
                {
                    if (firmwareFilters != null && firmwareFilters.Count > 0)
                    {
                        var firmwareConditions = new List<string>();
                        foreach (var firmware in firmwareFilters)
                        {
                            firmwareConditions.Add($"(Brand = @Brand{paramIndex} AND Hardware = @Hardware{paramIndex} AND DisplayFirmware = @Firmware{paramIndex})");

                            parameters.Add(new SqlParameter($"@Brand{paramIndex}", brand ?? (object)DBNull.Value));
                            parameters.Add(new SqlParameter($"@Hardware{paramIndex}", hardware ?? (object)DBNull.Value));
                            parameters.Add(new SqlParameter($"@Firmware{paramIndex}", firmware ?? (object)DBNull.Value));

                            paramIndex++;
                        }

                        if (firmwareConditions.Count > 0)
                        {
                            familyConditions.Add("(" + string.Join(" OR ", firmwareConditions) + ")");
                        }
                    }
                }

                // Unlike the search, there is no early return when everything is empty. An empty
                // path with no families and no term counts every eligible device of that type
                // whose path is not NULL.
                var familyWhereClause = familyConditions.Count > 0 ? "AND (" + string.Join(" OR ", familyConditions) + ")" : "";

                // Count online devices (state = 3) with eligible OR unverified eligibility
                var onlineQuery = $@"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      {familyWhereClause}
                      {(string.IsNullOrWhiteSpace(searchTerm) ? "" : "AND (PCName LIKE @SearchTerm OR ScheduleLevelFullPath LIKE @SearchTerm)")}
                      {(excludeDeviceIds != null && excludeDeviceIds.Count > 0 ? $"AND compteurLANVORIX NOT IN ({string.Join(",", excludeDeviceIds)})" : "")}";

                // The online count keeps state = 3 and has no TOP, so it can exceed the search
                // limit. Example: 8 matching devices at state 3 and 4 at other states give (8,
                // 12).
                using (var onlineCommand = new SqlCommand(onlineQuery, connection))
                {
                    onlineCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    onlineCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                    if (!string.IsNullOrWhiteSpace(searchTerm))
                    {
                        onlineCommand.Parameters.Add("@SearchTerm", System.Data.SqlDbType.NVarChar).Value = $"%{searchTerm}%";
                    }

                    // Add family filter parameters (deep copy to avoid parameter collection conflicts)
                    foreach (var param in parameters)
                    {
                        // Copied by name and value only, so SqlClient infers each copy's type from
                        // the value; a string becomes NVarChar and DBNull stays NULL.
                        onlineCommand.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                    }

                    var onlineResult = await onlineCommand.ExecuteScalarAsync();
                    onlineCount = onlineResult != null ? Convert.ToInt32(onlineResult) : 0;
                }

                // Count total devices (including offline state != 3) with eligible OR unverified eligibility
                var totalQuery = $@"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      {familyWhereClause}
                      {(string.IsNullOrWhiteSpace(searchTerm) ? "" : "AND (PCName LIKE @SearchTerm OR ScheduleLevelFullPath LIKE @SearchTerm)")}
                      {(excludeDeviceIds != null && excludeDeviceIds.Count > 0 ? $"AND compteurLANVORIX NOT IN ({string.Join(",", excludeDeviceIds)})" : "")}";

                // Same text as the online query without the state condition, so the total is
                // always at least the online count. The variable reuses the name onlineCommand but
                // runs totalQuery.
                using (var onlineCommand = new SqlCommand(totalQuery, connection))
                {
                    onlineCommand.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    onlineCommand.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;

                    if (!string.IsNullOrWhiteSpace(searchTerm))
                    {
                        onlineCommand.Parameters.Add("@SearchTerm", System.Data.SqlDbType.NVarChar).Value = $"%{searchTerm}%";
                    }

                    // Add family filter parameters (deep copy to avoid parameter collection conflicts)
                    foreach (var param in parameters)
                    {
                        onlineCommand.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                    }

                    var totalResult = await onlineCommand.ExecuteScalarAsync();
                    totalCount = totalResult != null ? Convert.ToInt32(totalResult) : 0;
                }

                _logger.LogInformation("[ComputerRepository] GetDeviceCountsForRingSelection: Online={OnlineCount}, Total={TotalCount}",
                    onlineCount, totalCount);

                return (onlineCount, totalCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting devices for ring selection: {Message}", ex.Message);
            }

            // After an exception, the counts computed before the failure are returned. For
            // example, (8, 0) means the total query failed.
            return (onlineCount, totalCount);
        }

        /// <summary>
        /// Get OTA deployment statistics for device selection
        /// </summary>
        public async Task<(int TotalDevices, int EligibleDevices, int NotEligibleDevices, int OrphanDevices, int MissingFirmwareDevices)> GetOtaDeploymentStatsAsync(
            string scheduleLevelPath,
            int deviceType)
        {
            // Five separate COUNT queries share one connection without a transaction, so each
            // number reflects its own moment. No eligibility refresh runs first.
            using var connection = new SqlConnection(_connectionStringRead);

            int totalDevices = 0;
            int eligibleDevices = 0;
            int notEligibleDevices = 0;
            int orphanDevices = 0;
            int missingFirmwareDevices = 0;

            try
            {
                await connection.OpenAsync();

                // Total devices with state=3
                var totalQuery = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3";

                // Every state 3 device of this type under the path, whatever its eligibility.
                using (var cmd = new SqlCommand(totalQuery, connection))
                {
                    cmd.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    cmd.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                    var result = await cmd.ExecuteScalarAsync();
                    totalDevices = result != null ? Convert.ToInt32(result) : 0;
                }

                // OTA-eligible devices (eligible OR unverified)
                var eligibleQuery = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)";

                // Eligible plus not eligible equals the total only when every row's IsOtaEligible
                // is 1, 0 or NULL. Example: total 50 with 5 rows at 0 gives eligible 45 and not
                // eligible 5.
                using (var cmd = new SqlCommand(eligibleQuery, connection))
                {
                    cmd.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    cmd.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                    var result = await cmd.ExecuteScalarAsync();
                    eligibleDevices = result != null ? Convert.ToInt32(result) : 0;
                }

                // Explicitly ineligible devices (excluded from OTA)
                var notEligibleQuery = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND IsOtaEligible = 0";

                using (var cmd = new SqlCommand(notEligibleQuery, connection))
                {
                    cmd.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    cmd.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                    var result = await cmd.ExecuteScalarAsync();
                    notEligibleDevices = result != null ? Convert.ToInt32(result) : 0;
                }

                // Orphan devices (missing Brand or Hardware)
                var orphanQuery = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      AND (Brand IS NULL OR Hardware IS NULL)";

                // Orphans and missing-firmware devices are both subsets of the eligible count and
                // never overlap, because the second requires Brand and Hardware to be set.
                // Example: eligible 45 with 3 orphans and 4 missing firmware leaves 38 with Brand,
                // Hardware and DisplayFirmware all non-NULL.
                using (var cmd = new SqlCommand(orphanQuery, connection))
                {
                    cmd.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    cmd.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                    var result = await cmd.ExecuteScalarAsync();
                    orphanDevices = result != null ? Convert.ToInt32(result) : 0;
                }

                // Missing firmware devices (valid Brand/Hardware but no firmware)
                var missingFirmwareQuery = @"
                    SELECT COUNT(*)
                    FROM Computers
                    WHERE ScheduleLevelFullPath LIKE @LevelPath + '%'
                      AND [type] = @DeviceType
                      AND state = 3
                      AND (IsOtaEligible = 1 OR IsOtaEligible IS NULL)
                      AND Brand IS NOT NULL
                      AND Hardware IS NOT NULL
                      AND DisplayFirmware IS NULL";

                // Uses the same condition as the sub-family listing's "Firmware non défini" entry,
                // but summed across every family under the path.
                using (var cmd = new SqlCommand(missingFirmwareQuery, connection))
                {
                    cmd.Parameters.Add("@LevelPath", System.Data.SqlDbType.NVarChar).Value = scheduleLevelPath;
                    cmd.Parameters.Add("@DeviceType", System.Data.SqlDbType.Int).Value = deviceType;
                    var result = await cmd.ExecuteScalarAsync();
                    missingFirmwareDevices = result != null ? Convert.ToInt32(result) : 0;
                }

                _logger.LogInformation("[ComputerRepository] GetOtaDeploymentStatsAsync - Total: {Total}, Eligible: {Eligible}, NotEligible: {NotEligible}, Orphans: {Orphans}, MissingFirmware: {MissingFirmware}",
                    totalDevices, eligibleDevices, notEligibleDevices, orphanDevices, missingFirmwareDevices);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting OTA deployment stats: {Message}", ex.Message);
            }

            // After an exception, the counts not yet computed stay 0, so a trailing zero may mean
            // a failed query rather than no devices.
            return (totalDevices, eligibleDevices, notEligibleDevices, orphanDevices, missingFirmwareDevices);
        }

        #endregion
    }
}
