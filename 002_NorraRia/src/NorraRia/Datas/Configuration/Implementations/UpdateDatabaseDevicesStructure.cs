/*
 * Creates each listed devices-database table that is missing on SQL Server, using one connection
 * and one existence check per table. The table list is a static array of names and column
 * definitions, walked in order. A table already present is left exactly as it is, so columns added
 * to the list later never reach an existing table. Failures are gathered into a single boolean
 * instead of thrown, and one failed table does not stop the others.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    /// <summary>
    /// Creates the tables of the devices database ({prefix}_TVToolsLANVORIX), which has no other
    /// DDL. Columns follow the order in which the DatabasesDevices repositories read them by
    /// position after SELECT *.
    /// </summary>
    public class UpdateDatabaseDevicesStructure : IUpdateDatabaseDevicesStructure
    {
        /// <summary>
        /// Taken once from the configuration at construction; each call opens its own connection
        /// with it.
        /// </summary>
        readonly string _connectionString;
        private readonly ILogger<UpdateDatabaseDevicesStructure> _logger;

        // mainOptions is read by name: bufSX1..30 and bufVX1..30.
        private static readonly string _bufColumns = string.Join(", ",
            Enumerable.Range(1, 30).Select(i => $"[bufSX{i}] NVARCHAR(255)")
                .Concat(Enumerable.Range(1, 30).Select(i => $"[bufVX{i}] INT")));

        /// <summary>
        /// Each entry becomes CREATE TABLE [Name] (Columns) verbatim, so Columns must be valid
        /// T-SQL column definitions. mainOptions gets an IDENTITY key, then the 60 buffer columns:
        /// 30 NVARCHAR and 30 INT.
        /// </summary>
        private static readonly (string Name, string Columns)[] _tables =
        {
            ("Companies", "[companyID] INT IDENTITY(1,1) PRIMARY KEY, [companyName] NVARCHAR(255), [key] NVARCHAR(4000), [parameters] NVARCHAR(MAX), [ftpConfig] NVARCHAR(MAX), [iptvConfig] NVARCHAR(MAX), [Name] NVARCHAR(255), [password] NVARCHAR(255)"),
            ("mainOptions", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, " + _bufColumns),
            ("Computers", "[counterID] INT IDENTITY(1,1) PRIMARY KEY, [PCName] NVARCHAR(255), [machineCode] NVARCHAR(255), [type] INT, [company_ID] INT, [Description] NVARCHAR(4000), [MaintenanceType] INT, [MaintenanceLogin] NVARCHAR(255), [MaintenancePassword] NVARCHAR(255), [MaintenanceName] NVARCHAR(255), [S1] NVARCHAR(4000), [S2] NVARCHAR(4000), [S3] NVARCHAR(4000), [S4] NVARCHAR(4000), [S5] NVARCHAR(4000), [S6] NVARCHAR(4000), [Level] INT"),
            ("DeviceStates", "[DeviceId] INT PRIMARY KEY, [LastUpdateTime] DATETIME, [CompanyId] INT, [CurrentState] NVARCHAR(MAX), [ErrorState] NVARCHAR(MAX), [DownloadState] NVARCHAR(MAX), [StartTime] DATETIME, [StateData] XML"),
            ("PPCCommands", "[PPCID] INT PRIMARY KEY, [EndFlag] INT, [CreatedTime] DATETIME, [StateData] XML"),
            ("DeviceRegistrationCodes", "[Id] INT IDENTITY(1,1) PRIMARY KEY, [RegistrationCode] NVARCHAR(20), [MachineCode] NVARCHAR(255), [IPAddress] NVARCHAR(50), [CreatedAt] DATETIME, [ExpiresAt] DATETIME, [DeviceType] INT, [DeviceName] NVARCHAR(255), [ScheduleLevelId] INT, [ScheduleLevelName] NVARCHAR(255), [Status] INT, [CompanyId] INT, [ValidatedAt] DATETIME, [DeviceId] INT"),
            ("DeviceSessionCache", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [GuidId] NVARCHAR(50), [DeviceId] NVARCHAR(255), [UserId] INT, [DeviceData] NVARCHAR(MAX), [LastAccess] DATETIME, [ExpiresAt] DATETIME"),
            ("RefreshTokens", "[id] INT IDENTITY(1,1) PRIMARY KEY, [token] NVARCHAR(255), [user_id] INT, [username] NVARCHAR(255), [issued_at] DATETIME, [expires_at] DATETIME, [is_revoked] BIT, [device_info] NVARCHAR(1000), [ip_address] NVARCHAR(50), [jwt_id] NVARCHAR(255)"),
            ("MapBox", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [type] INT, [param1] NVARCHAR(MAX), [param2] NVARCHAR(MAX), [param3] NVARCHAR(MAX), [param4] NVARCHAR(MAX), [asked] DATETIME, [last] DATETIME"),
            ("MapBoxMT", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [type] INT, [param1] NVARCHAR(MAX), [param2] NVARCHAR(MAX), [param3] NVARCHAR(MAX), [param4] NVARCHAR(MAX), [asked] DATETIME, [last] DATETIME, [authorized] INT, [refreshEvery] INT, [maxCallsPerDay] INT, [iparam1] INT, [iparam2] INT, [iparam3] INT, [iparam4] INT"),
            ("MediasInfo", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [idTVT] INT, [Title] NVARCHAR(255), [filename] NVARCHAR(255), [startD] DATETIME, [endD] DATETIME, [maxCount] INT, [param1] NVARCHAR(MAX), [param2] NVARCHAR(MAX), [param3] NVARCHAR(MAX), [param4] NVARCHAR(MAX)"),
            ("MediasI", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [idTVT] INT, [Title] NVARCHAR(255), [filename] NVARCHAR(255), [startD] DATETIME, [endD] DATETIME, [maxCount] INT, [param1] NVARCHAR(MAX), [param2] NVARCHAR(MAX), [param3] NVARCHAR(MAX), [param4] NVARCHAR(MAX)"),
            ("statsMDB", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [mdbId] INT, [mdbName] NVARCHAR(512), [mdbRecordId] INT, [Title] NVARCHAR(255), [lastModified] DATETIME"),
            ("statsMDBSub", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [statsMDBId] INT, [idComputer] INT, [startD] DATETIME, [version] INT"),
            // StatsMdbRepository reads the first five columns by position; StatisticsRepository
            // writes the last five.
            ("statsDiffs", "[compteur] INT IDENTITY(1,1) PRIMARY KEY, [diffId] INT, [mdbId] INT, [mdbType] INT, [lastModified] DATETIME, [DeviceId] INT, [MediaId] INT, [Type] INT, [PlayDate] DATETIME, [CreateDate] DATETIME"),
            ("Statistics", "[Id] INT IDENTITY(1,1) PRIMARY KEY, [DeviceId] INT, [MediaId] INT, [PlayDate] DATETIME, [AdditionalInfo] NVARCHAR(4000), [CreateDate] DATETIME"),
            ("MasterDBVersions", "[DeviceId] INT PRIMARY KEY, [Count] INT, [Current] INT, [LastUpdated] DATETIME"),
        };

        public UpdateDatabaseDevicesStructure(ITVToolsConfiguration tvToolsConfiguration,
                                ILogger<UpdateDatabaseDevicesStructure> logger)
        {
            // A null DeviceConnectionString fails construction; nameof here yields just
            // "DeviceConnectionString" as the parameter name.
            _connectionString = tvToolsConfiguration.DeviceConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.DeviceConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A second call creates only the tables still missing, so a run that stopped part way can
        /// be repeated.
        /// </summary>
        public async Task<bool> UpdateDatabaseDefinitionSQLAsync()
        {
            // Starts true and only ever turns false, so one failure anywhere makes the whole call
            // return false.
            bool result = true;
            try
            {
                // One connection serves all tables and is disposed when the method returns.
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();
                // A failed table is logged and the next one is still tried.
                foreach (var (name, columns) in _tables)
                {
                    try
                    {
                        // Existence is the only test: a table with the right name but older
                        // columns counts as done.
                        if (!await DoesTableExistSQLAsync(connection, name))
                        {
                            // The name and columns come from the static array, not from callers;
                            // each table is sent as its own statement.
                            using var command = new SqlCommand($"CREATE TABLE [{name}] ({columns});", connection);
                            await command.ExecuteNonQueryAsync();
                            _logger.LogInformation("Created table {TableName} in the devices database", name);
                        }
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        _logger.LogError(ex, "Error creating table {TableName} in the devices database", name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the connection cannot be opened, so no table is checked or created.
                // For example, a wrong server in the connection string returns false after one
                // logged error.
                _logger.LogError(ex, "Error updating devices database definition");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Queries INFORMATION_SCHEMA.TABLES of the connection's current database by name only, in
        /// any schema. That view also lists views, so a view with the same name counts as an
        /// existing table.
        /// </summary>
        private static async Task<bool> DoesTableExistSQLAsync(SqlConnection connection, string tableName)
        {
            using var command = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", connection);
            // Typed as NVARCHAR(128), the length of a SQL Server identifier.
            command.Parameters.Add("@TableName", SqlDbType.NVarChar, 128).Value = tableName;
            // COUNT(*) comes back as an int boxed in object; any count above zero means the table
            // is present.
            return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
        }
    }
}
