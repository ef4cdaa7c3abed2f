/*
 * Reads and writes rows of a SQL Server users table through ADO.NET, opening a new connection in
 * each public method. Every read selects whole rows with SELECT * and passes each row to
 * MapReaderToTVTUser, which reads columns by position, so the table's column order is part of the
 * contract. Write methods bind each TVTUser field as a typed parameter. AddUserAsync reads the new
 * identity back into user.Compteur, and DeleteUserAsync removes the user row and then the rows
 * keyed by that id in logs and logsStats. Most failures are caught and logged, after which lookups
 * return null or a list and writes return false; GetNameForSearch derives the NameForSearch value
 * written on insert and update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NorraRia.Models.Users;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Databases.Users.Implementations
{
    /// <summary>
    /// Repository implementation for accessing SQL Server based TVTools user records.
    /// </summary>
    public class TVTUserRepository : ITVTUserRepository
    {
        /// <summary>
        /// Connection string used by the write methods (update, API key update, delete, add).
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Connection string used by every read method; the constructor sets it equal to
        /// _connectionString, so reads and writes reach the same database unless that assignment is
        /// changed.
        /// </summary>
        private readonly string _connectionStringRead;
        private readonly ILogger<TVTUserRepository> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="TVTUserRepository"/> class.
        /// </summary>
        /// <param name="tvToolsConfiguration">TVTools application configuration.</param>
        /// <param name="logger">Logger.</param>
        public TVTUserRepository(ITVToolsConfiguration tvToolsConfiguration, ILogger<TVTUserRepository> logger)
        {
            // Throws ArgumentNullException when the configuration carries no connection string; a
            // null tvToolsConfiguration itself fails here with NullReferenceException, because its
            // property is read before any check.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _connectionStringRead = _connectionString;
            // The logger must be supplied, since every method logs its caught exceptions through
            // it.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Maps a database reader to a TVTUser object.
        /// </summary>
        private TVTUser MapReaderToTVTUser(SqlDataReader reader, bool import)
        {
            // Fills a new TVTUser from the reader's current row by ordinal 0 to 44, so the SELECT
            // * column order must match these positions exactly. A NULL column is skipped and
            // leaves the TVTUser default for that field. A column whose type differs from the Get
            // call throws, and that exception reaches the calling method's catch.
            var user = new TVTUser();

            if (!reader.IsDBNull(0)) user.Compteur = reader.GetInt32(0);
            if (!reader.IsDBNull(1)) user.Name = reader.GetString(1);
            // The import flag chooses which column supplies Password: column 2 when import is
            // true, column 24 when it is false. Only one of the two is ever read, and a NULL in
            // the chosen column leaves Password at its default.
            if (import && !reader.IsDBNull(2))
            {
                user.Password = reader.GetString(2);
            }
            if (!reader.IsDBNull(3)) user.Groupe = reader.GetInt32(3);
            if (!reader.IsDBNull(4)) user.email = reader.GetString(4);
            if (!reader.IsDBNull(5)) user.info = reader.GetString(5);
            if (!reader.IsDBNull(6)) user.company_ID = reader.GetInt32(6);
            if (!reader.IsDBNull(7)) user.startingLevel = reader.GetInt32(7);
            if (!reader.IsDBNull(8)) user.rightString = reader.GetString(8);
            if (!reader.IsDBNull(9)) user.startingLevelDesigns = reader.GetInt32(9);
            if (!reader.IsDBNull(10)) user.startingLevelVideos = reader.GetInt32(10);
            if (!reader.IsDBNull(11)) user.startingLevelGroups = reader.GetInt32(11);
            if (!reader.IsDBNull(12)) user.startingLevelTemplates = reader.GetInt32(12);
            if (!reader.IsDBNull(13)) user.flag = reader.GetInt32(13);
            // Runs once per mapped row at information level, so a list call writes one log entry
            // per user returned.
            _logger.LogInformation("MapReaderToTVTUser user.flag=" + user.flag);
            if (!reader.IsDBNull(14)) user.startingLevelTemplates1 = reader.GetString(14);
            if (!reader.IsDBNull(15)) user.Admin = reader.GetInt32(15);
            if (!reader.IsDBNull(16)) user.referencedUser = reader.GetInt32(16);
            if (!reader.IsDBNull(17)) user.startingLevelDatabase = reader.GetInt32(17);
            if (!reader.IsDBNull(18)) user.startingLevelTemplates1b = reader.GetInt32(18);
            if (!reader.IsDBNull(19)) user.dashboardNum = reader.GetInt32(19);
            if (!reader.IsDBNull(20)) user.startingLevelDashboard = reader.GetInt32(20);
            if (!reader.IsDBNull(21)) user.startingLevelMessage = reader.GetInt32(21);
            if (!reader.IsDBNull(22)) user.param1 = reader.GetString(22);
            if (!reader.IsDBNull(23)) user.param2 = reader.GetString(23);
            // This is the non-import source of Password, and the only one used by the single-user
            // lookups, which all pass false. The write methods send Password back through the
            // @param3 parameter.
            if (!import && !reader.IsDBNull(24))
            {
                user.Password = reader.GetString(24);
            }
            if (!reader.IsDBNull(25)) user.param4 = reader.GetString(25);
            if (!reader.IsDBNull(26)) user.param5 = reader.GetString(26);
            if (!reader.IsDBNull(27)) user.headLevelDesigns = reader.GetInt32(27);
            if (!reader.IsDBNull(28)) user.headLevelVideos = reader.GetInt32(28);
            if (!reader.IsDBNull(29)) user.headLevelTemplates = reader.GetInt32(29);
            if (!reader.IsDBNull(30)) user.headLevelDatabase = reader.GetInt32(30);
            if (!reader.IsDBNull(31)) user.headLevelTemplates1b = reader.GetInt32(31);
            if (!reader.IsDBNull(32)) user.headLevel = reader.GetInt32(32);
            if (!reader.IsDBNull(33)) user.bookingConfigurationNum = reader.GetInt32(33);
            if (!reader.IsDBNull(34)) user.startingLevelCommands = reader.GetInt32(34);
            if (!reader.IsDBNull(35)) user.startingLevelMD = reader.GetInt32(35);
            if (!reader.IsDBNull(36)) user.param6 = reader.GetString(36);
            if (!reader.IsDBNull(37)) user.param7 = reader.GetString(37);
            if (!reader.IsDBNull(38)) user.param8 = reader.GetString(38);
            if (!reader.IsDBNull(39)) user.userType = reader.GetInt32(39);
            if (!reader.IsDBNull(40)) user.var1 = reader.GetInt32(40);
            if (!reader.IsDBNull(41)) user.var2 = reader.GetInt32(41);
            if (!reader.IsDBNull(42)) user.nameForSearch = reader.GetString(42);
            // Column 43, when it holds a non-empty string, replaces the Name read from column 1.
            // For example, column 1 "a_b" with column 43 "A B" gives Name "A B", while NULL or ""
            // in column 43 keeps "a_b". Because UpdateUserAsync writes Name to both the Name and
            // fullName columns, a read followed by an update stores the overriding value in both.
            string intComp = "";
            if (!reader.IsDBNull(43))
            {
                intComp = reader.GetString(43);
            }
            if (!string.IsNullOrEmpty(intComp))
            {
                user.Name = intComp;
            }
            if (!reader.IsDBNull(44)) user.AIApiKey = reader.GetString(44);

            // Runs only after every column is read, so rightString here is the final value taken
            // from column 8.
            user.R.chargeRights(user.rightString);
            return user;
        }

        // User operations
        /// <summary>
        /// Retrieves users for a company.
        /// </summary>
        public async Task<List<TVTUser>> GetUserListAsync(int companyId, bool import, int id = 0, int type = 0, string nameForSearch = "")
        {
            // The list is returned even when an exception occurs. Rows mapped before a mid-read
            // failure stay in it, so an empty or partial list does not by itself mean that no
            // users exist.
            List<TVTUser> userList = new List<TVTUser>();
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                // Default query, used for type 0 and any type other than 1 or 2: every user of the
                // company, sorted by name.
                string qry = "SELECT * FROM users WHERE ((users.company_ID)=@companyId) ORDER BY users.name;";
                // Type 1 narrows to users whose Admin column equals id. Type 2 runs a full-text
                // CONTAINS over Name, email and NameForSearch, which needs a full-text index on
                // those columns; if the query fails, the error is logged and an empty list is
                // returned.
                switch (type)
                {
                    case 1:
                        qry = "SELECT * FROM users WHERE (((users.company_ID)=@companyId) AND ((users.Admin)=@id)) ORDER BY users.name;";
                        break;
                    case 2:
                        qry = "SELECT * FROM users WHERE (((users.company_ID)=@companyId) AND Contains((Name, email, NameForSearch),@searchTerm)) ORDER BY users.name;";
                        break;
                }
                using var command = new SqlCommand(qry, connection);
                command.Parameters.Add("@companyId", System.Data.SqlDbType.Int).Value = companyId;
                // Only the parameter the chosen query references is added. For type 2 the term is
                // wrapped in double quotes with a trailing asterisk, so "mar" becomes "\"mar*\"",
                // a full-text prefix term matching words that begin with mar.
                if (type == 1) command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                else if (type == 2) command.Parameters.Add("@searchTerm", System.Data.SqlDbType.NVarChar).Value = "\"" + nameForSearch + "*\"";

                // The using declarations dispose the reader before the command and the connection,
                // in reverse order of declaration, when the method exits.
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Each row is mapped with the caller's import flag, which decides the Password
                    // column as described in MapReaderToTVTUser.
                    var user = MapReaderToTVTUser(reader, import);
                    userList.Add(user);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving user list for company {CompanyId}: {Message}", companyId, e.Message);
            }
            return userList;
        }

        /// <summary>
        /// Retrieves a user by name (specifically from the 'Name' field).
        /// </summary>
        public async Task<TVTUser?> GetUserByNameAsync(string email)
        {
            // Matches on the Name column even though the parameter is called email; the query has
            // no userType filter, unlike most GetUserAsync modes.
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                string qry = "SELECT * FROM users WHERE (users.Name=@email);";
                using var command = new SqlCommand(qry, connection);
                command.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 50).Value = email;
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is mapped, and with no ORDER BY it is not defined which row
                // comes first when several share the same Name. No match or an error both give
                // null.
                if (await reader.ReadAsync())
                {
                    return MapReaderToTVTUser(reader, false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving user by name {Email}: {Message}", email, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Retrieves a user with flexible lookup modes.
        /// </summary>
        public async Task<TVTUser?> GetUserAsync(string email, int mode = 0, int admin = 0)
        {
            // The read connection is opened per call and disposed on exit through the using
            // declaration.
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                string qry;
                // Mode 0 matches email with userType 0 or NULL; mode 1 matches Name with userType
                // 0, NULL or 15; mode 2 matches email together with Admin equal to admin; mode 3
                // matches email with userType 1; mode 4 matches the AIApiKey column; any other
                // mode matches email with no type filter.
                switch (mode)
                {
                    case 0: qry = "SELECT * FROM users WHERE users.email=@email AND (users.userType=0 OR users.userType IS NULL);"; break;
                    case 1: qry = "SELECT * FROM users WHERE users.Name=@email AND (users.userType=0 OR users.userType IS NULL OR users.userType=15);"; break;
                    case 2: qry = "SELECT * FROM users WHERE (users.email=@email AND users.Admin=@admin);"; break;
                    case 3: qry = "SELECT * FROM users WHERE users.email=@email AND users.userType=1;"; break;
                    case 4: qry = "SELECT * FROM users WHERE users.AIApiKey=@email;"; break;
                    default: qry = "SELECT * FROM users WHERE users.email=@email;"; break;
                }

                using var command = new SqlCommand(qry, connection);
                // @email is bound in every mode, and in mode 4 it carries the API key value rather
                // than an address.
                command.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 255).Value = email;
                // admin is ignored unless mode is 2, the only query that references @admin.
                if (mode == 2) command.Parameters.Add("@admin", System.Data.SqlDbType.Int).Value = admin;

                using var reader = await command.ExecuteReaderAsync();
                // Only the first matching row is returned, mapped with import false; no match
                // gives null.
                if (await reader.ReadAsync()) return MapReaderToTVTUser(reader, false);
            }
            catch (Exception e)
            {
                // In mode 4 the logged value is replaced by "***", so the key used for the lookup
                // is not written to the log.
                _logger.LogError(e, "Error retrieving user by email {Email}, mode {Mode}: {Message}", mode == 4 ? "***" : email, mode, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Retrieves a user by ID.
        /// </summary>
        public async Task<TVTUser?> GetUserByIdAsync(int id)
        {
            using var connection = new SqlConnection(_connectionStringRead);
            try
            {
                await connection.OpenAsync();
                // Looks up by Compteur, the id that AddUserAsync fills in and that the update and
                // delete methods use as their key.
                string qry = "SELECT * FROM users WHERE (users.Compteur=@id);";
                using var command = new SqlCommand(qry, connection);
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync()) return MapReaderToTVTUser(reader, false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error retrieving user by ID {Id}: {Message}", id, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Updates an existing user.
        /// </summary>
        public async Task<bool> UpdateUserAsync(TVTUser user)
        {
            // Uses the write connection string; the connection is disposed on exit through the
            // using declaration.
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // Overwrites every listed column of the row whose Compteur matches. company_ID and
                // AIApiKey are not in the list, so an update leaves them unchanged, and the API
                // key is changed only through UpdateUserAPIKeyAsync.
                string qry = "UPDATE users SET users.[Name]=@Name,users.[param1]=@param1,users.[param2]=@param2,users.[param3]=@param3,users.[param4]=@param4,users.[param5]=@param5,users.[param6]=@param6,users.[param7]=@param7,users.[param8]=@param8,users.[Groupe]=@Groupe,users.[email]=@email,users.[info]=@info,users.[flag]=@flag,users.[startingLevel]=@startingLevel,users.[rightString]=@rightString,users.[startingLevelDesigns]=@startingLevelDesigns,users.[startingLevelCommands]=@startingLevelCommands,users.[startingLevelVideos]=@startingLevelVideos,users.[startingLevelGroups]=@startingLevelGroups,users.[startingLevelDashboard]=@startingLevelDashboard,users.[startingLevelMessage]=@startingLevelMessage,users.[startingLevelTemplates]=@startingLevelTemplates,users.[startingLevelDatabase]=@startingLevelDatabase,users.[startingLevelMD]=@startingLevelMD,users.[startingLevelTemplates1]=@startingLevelTemplates1,users.[startingLevelTemplates1b]=@startingLevelTemplates1b,users.[Admin]=@Admin,users.[dashboardNum]=@dashboardNum,users.[referencedUser]=@referencedUser,users.[bookingConfigurationNum]=@bookingConfigurationNum,users.[headLevelDesigns]=@headLevelDesigns,users.[headLevelVideos]=@headLevelVideos,users.[headLevelTemplates]=@headLevelTemplates,users.[headLevelDatabase]=@headLevelDatabase,users.[headLevelTemplates1b]=@headLevelTemplates1b,users.[headLevel]=@headLevel,users.[userType]=@userType,users.[var1]=@var1,users.[var2]=@var2,users.[NameForSearch]=@NameForSearch,users.[fullName]=@fullName WHERE ((users.Compteur)=@Compteur);";
                using var command = new SqlCommand(qry, connection);
                // Null string fields are sent as empty strings, so this update stores "" rather
                // than NULL in those columns.
                command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 50).Value = user.Name ?? string.Empty;
                command.Parameters.Add("@param1", System.Data.SqlDbType.NVarChar, 4000).Value = user.param1 ?? string.Empty;
                command.Parameters.Add("@param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.param2 ?? string.Empty;
                // Password is written through the @param3 parameter.
                command.Parameters.Add("@param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Password ?? string.Empty;
                command.Parameters.Add("@param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.param4 ?? string.Empty;
                command.Parameters.Add("@param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.param5 ?? string.Empty;
                command.Parameters.Add("@param6", System.Data.SqlDbType.NVarChar, 4000).Value = user.param6 ?? string.Empty;
                command.Parameters.Add("@param7", System.Data.SqlDbType.NVarChar, 4000).Value = user.param7 ?? string.Empty;
                command.Parameters.Add("@param8", System.Data.SqlDbType.NVarChar, 4000).Value = user.param8 ?? string.Empty;
                command.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 50).Value = user.email ?? string.Empty;
                command.Parameters.Add("@info", System.Data.SqlDbType.NVarChar, 512).Value = user.info ?? string.Empty;
                // NameForSearch is rebuilt from Name on every update, with title empty. For
                // example, Name "_a.b_" becomes " a b " after underscores and dots turn into
                // spaces, and is stored as "a b" after trimming.
                command.Parameters.Add("@NameForSearch", System.Data.SqlDbType.NVarChar, 255).Value = GetNameForSearch(user.Name ?? string.Empty, "");
                // fullName receives the same value as Name.
                command.Parameters.Add("@fullName", System.Data.SqlDbType.NVarChar, 255).Value = user.Name ?? string.Empty;
                command.Parameters.Add("@Groupe", System.Data.SqlDbType.Int).Value = user.Groupe;
                command.Parameters.Add("@flag", System.Data.SqlDbType.Int).Value = user.flag;
                command.Parameters.Add("@startingLevel", System.Data.SqlDbType.Int).Value = user.startingLevel;
                command.Parameters.Add("@startingLevelDesigns", System.Data.SqlDbType.Int).Value = user.startingLevelDesigns;
                command.Parameters.Add("@startingLevelCommands", System.Data.SqlDbType.Int).Value = user.startingLevelCommands;
                command.Parameters.Add("@startingLevelVideos", System.Data.SqlDbType.Int).Value = user.startingLevelVideos;
                command.Parameters.Add("@startingLevelGroups", System.Data.SqlDbType.Int).Value = user.startingLevelGroups;
                command.Parameters.Add("@startingLevelDashboard", System.Data.SqlDbType.Int).Value = user.startingLevelDashboard;
                command.Parameters.Add("@startingLevelMessage", System.Data.SqlDbType.Int).Value = user.startingLevelMessage;
                command.Parameters.Add("@startingLevelTemplates", System.Data.SqlDbType.Int).Value = user.startingLevelTemplates;
                command.Parameters.Add("@startingLevelDatabase", System.Data.SqlDbType.Int).Value = user.startingLevelDatabase;
                command.Parameters.Add("@startingLevelMD", System.Data.SqlDbType.Int).Value = user.startingLevelMD;
                command.Parameters.Add("@startingLevelTemplates1b", System.Data.SqlDbType.Int).Value = user.startingLevelTemplates1b;
                command.Parameters.Add("@Admin", System.Data.SqlDbType.Int).Value = user.Admin;
                command.Parameters.Add("@dashboardNum", System.Data.SqlDbType.Int).Value = user.dashboardNum;
                command.Parameters.Add("@referencedUser", System.Data.SqlDbType.Int).Value = user.referencedUser;
                command.Parameters.Add("@bookingConfigurationNum", System.Data.SqlDbType.Int).Value = user.bookingConfigurationNum;
                command.Parameters.Add("@headLevelDesigns", System.Data.SqlDbType.Int).Value = user.headLevelDesigns;
                command.Parameters.Add("@headLevelVideos", System.Data.SqlDbType.Int).Value = user.headLevelVideos;
                command.Parameters.Add("@headLevelTemplates", System.Data.SqlDbType.Int).Value = user.headLevelTemplates;
                command.Parameters.Add("@headLevelDatabase", System.Data.SqlDbType.Int).Value = user.headLevelDatabase;
                command.Parameters.Add("@headLevelTemplates1b", System.Data.SqlDbType.Int).Value = user.headLevelTemplates1b;
                command.Parameters.Add("@headLevel", System.Data.SqlDbType.Int).Value = user.headLevel;
                command.Parameters.Add("@userType", System.Data.SqlDbType.Int).Value = user.userType;
                command.Parameters.Add("@var1", System.Data.SqlDbType.Int).Value = user.var1;
                command.Parameters.Add("@var2", System.Data.SqlDbType.Int).Value = user.var2;
                command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = user.Compteur;

                // A null or empty rightString is sent as "" with size 50; otherwise the size is
                // twice the string length, so "abc" is sent with size 6.
                if (string.IsNullOrEmpty(user.rightString))
                    command.Parameters.Add("@rightString", System.Data.SqlDbType.NVarChar, 50).Value = string.Empty;
                else
                {
                    var len = user.rightString.Length;
                    command.Parameters.Add("@rightString", System.Data.SqlDbType.NVarChar, len * 2).Value = user.rightString;
                }
                command.Parameters.Add("@startingLevelTemplates1", System.Data.SqlDbType.NVarChar, 255).Value = user.startingLevelTemplates1 ?? string.Empty;

                // Returns true whenever the statement runs without error, including when no row
                // has that Compteur and nothing changes.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a failed open, is logged with the user's id and name and
                // reported as false.
                _logger.LogError(e, "Error updating user {UserId} {UserName}: {Message}", user.Compteur, user.Name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates the API key for a user.
        /// </summary>
        public async Task<bool> UpdateUserAPIKeyAsync(int userId, string AIApiKey)
        {
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // Changes only the AIApiKey column, which GetUserAsync mode 4 searches on.
                string qry = "UPDATE users SET users.[AIApiKey]=@AIApiKey WHERE users.Compteur=@userId";
                using var command = new SqlCommand(qry, connection);
                // A null key is stored as an empty string.
                command.Parameters.Add("@AIApiKey", System.Data.SqlDbType.NVarChar, 255).Value = AIApiKey ?? string.Empty;
                command.Parameters.Add("@userId", System.Data.SqlDbType.Int).Value = userId;
                // Returns true even when no row matches userId.
                await command.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error updating API Key for user {UserId}: {Message}", userId, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a user.
        /// </summary>
        public async Task<bool> DeleteUserAsync(int id)
        {
            // Uses the write connection, which stays open across all three deletes in
            // DeleteUserInternalAsync.
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                // The deletes run as separate statements with no transaction. If a later one
                // throws, the earlier deletes have already taken effect, and the method returns
                // false.
                await DeleteUserInternalAsync(connection, id);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error deleting user {UserId}: {Message}", id, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The caller owns the connection and must have opened it. The user row is removed first,
        /// then that id's rows in logs and then in logsStats.
        /// </summary>
        private async Task DeleteUserInternalAsync(SqlConnection connection, int id)
        {
            using (var command = new SqlCommand("DELETE FROM users WHERE (((users.Compteur)=@id));", connection))
            {
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                await command.ExecuteNonQueryAsync();
            }
            using (var command = new SqlCommand("DELETE FROM logs WHERE (((logs.idUser)=@id));", connection))
            {
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                await command.ExecuteNonQueryAsync();
            }
            using (var command = new SqlCommand("DELETE FROM logsStats WHERE (((logsStats.idUser)=@id));", connection))
            {
                command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = id;
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Adds a new user to the repository.
        /// </summary>
        public async Task<bool> AddUserAsync(TVTUser user, int company_ID)
        {
            // The connection is opened outside the inner try, whose catch is the only catch here.
            // A failed OpenAsync therefore propagates to the caller instead of returning false.
            using var connection = new SqlConnection(_connectionString);
            try
            {
                await connection.OpenAsync();
                try
                {
                    // The column list leaves out Compteur, param1 and AIApiKey, so they take
                    // whatever values the table assigns by default. company_ID comes from the
                    // method argument, not from user.company_ID.
                    string qry = "INSERT INTO users([Name],[Groupe],[email],[info],[company_ID],[flag],[startingLevel],[rightString],[startingLevelDesigns],[startingLevelCommands],[startingLevelVideos],[startingLevelGroups],[startingLevelDashboard],[startingLevelMessage],[startingLevelTemplates],[startingLevelDatabase],[startingLevelMD],[startingLevelTemplates1],[startingLevelTemplates1b],[Admin],[dashboardNum],[referencedUser],[bookingConfigurationNum],[headLevelDesigns],[headLevelVideos],[headLevelTemplates],[headLevelDatabase],[headLevelTemplates1b],[headLevel],[param2],[param3],[param4],[param5],[param6],[param7],[param8],[userType],[var1],[var2],[NameForSearch],[fullName]) VALUES (";
                    qry += "@Name,@Groupe,@email,@info,@company_ID,@flag,@startingLevel,@rightString,@startingLevelDesigns,@startingLevelCommands,@startingLevelVideos,@startingLevelGroups,@startingLevelDashboard,@startingLevelMessage,@startingLevelTemplates,@startingLevelDatabase,@startingLevelMD,@startingLevelTemplates1,@startingLevelTemplates1b,@Admin,@dashboardNum,@referencedUser,@bookingConfigurationNum,@headLevelDesigns,@headLevelVideos,@headLevelTemplates,@headLevelDatabase,@headLevelTemplates1b,@headLevel,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@userType,@var1,@var2,@NameForSearch,@fullName)";

                    // Changes the caller's object: a null Name or Password becomes "" and stays
                    // that way after the call.
                    if (user.Name == null) user.Name = "";
                    if (user.Password == null) user.Password = "";
                    using var myCommand = new SqlCommand(qry, connection);
                    myCommand.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 50).Value = user.Name ?? string.Empty;
                    myCommand.Parameters.Add("@Groupe", System.Data.SqlDbType.Int).Value = user.Groupe;
                    myCommand.Parameters.Add("@email", System.Data.SqlDbType.NVarChar, 50).Value = user.email ?? string.Empty;
                    myCommand.Parameters.Add("@info", System.Data.SqlDbType.NVarChar, 512).Value = user.info ?? string.Empty;
                    myCommand.Parameters.Add("@company_ID", System.Data.SqlDbType.Int).Value = company_ID;
                    myCommand.Parameters.Add("@flag", System.Data.SqlDbType.Int).Value = user.flag;
                    myCommand.Parameters.Add("@startingLevel", System.Data.SqlDbType.Int).Value = user.startingLevel;
                    myCommand.Parameters.Add("@startingLevelDesigns", System.Data.SqlDbType.Int).Value = user.startingLevelDesigns;
                    myCommand.Parameters.Add("@startingLevelCommands", System.Data.SqlDbType.Int).Value = user.startingLevelCommands;
                    myCommand.Parameters.Add("@startingLevelVideos", System.Data.SqlDbType.Int).Value = user.startingLevelVideos;
                    myCommand.Parameters.Add("@startingLevelGroups", System.Data.SqlDbType.Int).Value = user.startingLevelGroups;
                    myCommand.Parameters.Add("@startingLevelDashboard", System.Data.SqlDbType.Int).Value = user.startingLevelDashboard;
                    myCommand.Parameters.Add("@startingLevelMessage", System.Data.SqlDbType.Int).Value = user.startingLevelMessage;
                    myCommand.Parameters.Add("@startingLevelTemplates", System.Data.SqlDbType.Int).Value = user.startingLevelTemplates;
                    myCommand.Parameters.Add("@startingLevelDatabase", System.Data.SqlDbType.Int).Value = user.startingLevelDatabase;
                    myCommand.Parameters.Add("@startingLevelMD", System.Data.SqlDbType.Int).Value = user.startingLevelMD;
                    myCommand.Parameters.Add("@startingLevelTemplates1b", System.Data.SqlDbType.Int).Value = user.startingLevelTemplates1b;
                    myCommand.Parameters.Add("@Admin", System.Data.SqlDbType.Int).Value = user.Admin;
                    myCommand.Parameters.Add("@dashboardNum", System.Data.SqlDbType.Int).Value = user.dashboardNum;
                    myCommand.Parameters.Add("@referencedUser", System.Data.SqlDbType.Int).Value = user.referencedUser;
                    myCommand.Parameters.Add("@bookingConfigurationNum", System.Data.SqlDbType.Int).Value = user.bookingConfigurationNum;
                    myCommand.Parameters.Add("@headLevelDesigns", System.Data.SqlDbType.Int).Value = user.headLevelDesigns;
                    myCommand.Parameters.Add("@headLevelVideos", System.Data.SqlDbType.Int).Value = user.headLevelVideos;
                    myCommand.Parameters.Add("@headLevelTemplates", System.Data.SqlDbType.Int).Value = user.headLevelTemplates;
                    myCommand.Parameters.Add("@headLevelDatabase", System.Data.SqlDbType.Int).Value = user.headLevelDatabase;
                    myCommand.Parameters.Add("@headLevelTemplates1b", System.Data.SqlDbType.Int).Value = user.headLevelTemplates1b;
                    myCommand.Parameters.Add("@headLevel", System.Data.SqlDbType.Int).Value = user.headLevel;
                    myCommand.Parameters.Add("@param2", System.Data.SqlDbType.NVarChar, 4000).Value = user.param2 ?? string.Empty;
                    // As in UpdateUserAsync, Password is stored through the @param3 parameter.
                    myCommand.Parameters.Add("@param3", System.Data.SqlDbType.NVarChar, 4000).Value = user.Password ?? string.Empty;
                    myCommand.Parameters.Add("@param4", System.Data.SqlDbType.NVarChar, 4000).Value = user.param4 ?? string.Empty;
                    myCommand.Parameters.Add("@param5", System.Data.SqlDbType.NVarChar, 4000).Value = user.param5 ?? string.Empty;
                    myCommand.Parameters.Add("@param6", System.Data.SqlDbType.NVarChar, 4000).Value = user.param6 ?? string.Empty;
                    myCommand.Parameters.Add("@param7", System.Data.SqlDbType.NVarChar, 4000).Value = user.param7 ?? string.Empty;
                    myCommand.Parameters.Add("@param8", System.Data.SqlDbType.NVarChar, 4000).Value = user.param8 ?? string.Empty;
                    myCommand.Parameters.Add("@userType", System.Data.SqlDbType.Int).Value = user.userType;
                    myCommand.Parameters.Add("@var1", System.Data.SqlDbType.Int).Value = user.var1;
                    myCommand.Parameters.Add("@var2", System.Data.SqlDbType.Int).Value = user.var2;
                    // Name is non-null at this point, so GetNameForSearch returns a string. For
                    // example, "x_y." is stored as "x y".
                    myCommand.Parameters.Add("@NameForSearch", System.Data.SqlDbType.NVarChar, 255).Value = GetNameForSearch(user.Name, "") ?? string.Empty;
                    myCommand.Parameters.Add("@fullName", System.Data.SqlDbType.NVarChar, 255).Value = user.Name ?? string.Empty;

                    // A null or empty rightString is sent as "" with size 50; otherwise the size
                    // is twice the length plus one, so "abc" gives (3 + 1) * 2 = 8.
                    if (user.rightString == null || user.rightString == "")
                        myCommand.Parameters.Add("@rightString", System.Data.SqlDbType.NVarChar, 50).Value = string.Empty;
                    else
                    {
                        var lngt = user.rightString.Length;
                        lngt = lngt + 1;
                        myCommand.Parameters.Add("@rightString", System.Data.SqlDbType.NVarChar, lngt * 2).Value = user.rightString;
                    }
                    myCommand.Parameters.Add("@startingLevelTemplates1", System.Data.SqlDbType.NVarChar, 255).Value = user.startingLevelTemplates1 ?? string.Empty;
                    await myCommand.ExecuteNonQueryAsync();
                    // Reuses the same command and connection, so @@Identity reads the identity
                    // value generated in this session by the insert just run. The insert's
                    // parameters stay attached but are not referenced by this text.
                    myCommand.CommandText = "SELECT @@Identity";
                    object result = await myCommand.ExecuteScalarAsync();
                    // The new id is written back into user.Compteur, so the caller can use the
                    // same object right away with UpdateUserAsync, DeleteUserAsync or
                    // GetUserByIdAsync.
                    user.Compteur = Convert.ToInt32(result);
                    myCommand.Dispose();
                    return true;
                }
                catch (Exception e)
                {
                    // Only the exception message is logged here, without the exception object, so
                    // no stack trace is recorded for insert failures.
                    _logger.LogError("TVTUserSQL error=:" + e.Message);
                    return false;
                }
            }
            finally
            {
                // The finally block disposes the connection on every path, including a failed
                // open, in addition to the using declaration.
                if (connection != null) connection.Dispose();
            }
        }

        /// <summary>
        /// Generates a cleaned search string from a name or title.
        /// </summary>
        public string GetNameForSearch(string name, string title)
        {
            // Null input gives null and empty input gives "", before any other processing.
            if (name == null) return null;
            if (name == "") return "";
            string ret = "";
            // The title is used only when it is non-empty and name starts with "ID". For example,
            // name "ID42" with title "My_Title." gives "My Title". Both calls in this class pass
            // "" as title, so they always take the name branch.
            if (title != "" && title != null && name.StartsWith("ID")) { ret = title.Replace('_', ' '); }
            else { ret = name.Replace('_', ' '); }
            // Underscores and then dots become spaces, so "a_b.c" turns into "a b c".
            ret = ret.Replace('.', ' ');
            // Only leading and trailing whitespace is removed; inner runs are kept, so "a__b" ends
            // as "a  b" with two spaces.
            ret = ret.TrimStart();
            ret = ret.TrimEnd();
            return ret;
        }
    }
}
