/*
 * Brings a SQL Server database up to the schema this code expects, using one open connection that
 * the caller supplies. Each call first blanks the names of two kinds of top-level MediaItems rows.
 * It then reads the stored version from databaseVersion and compares it with a constant held in
 * the method. When the database is behind, has no version row, or force is set, it replays a long
 * ordered list of table, column, default, index, procedure and seed steps, and then writes the new
 * version. All steps run one after another on the same connection inside one try block. Any
 * failure stops the run and leaves its message in _error and in the logs.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;
using FenleVia;
namespace NorraRia.Datas.Configuration.Implementations
{
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        /// <summary>
        /// Brings the database schema up to the current level on the given open connection. The two
        /// MediaItems name resets always run first, on every call. The upgrade block runs only when
        /// there is no version row, when the stored version is below masterVersion, or when force
        /// is true. Every step replays on each upgrade, so each helper must tolerate objects that
        /// already exist. Any exception ends the run at that step and is not rethrown. Steps
        /// already done stay applied, and the message is kept in _error.
        /// </summary>
        public async Task UpdateDatabaseDefinitionSQLAsync(SqlConnection connection, bool force)
        {
            // The try covers both the unconditional MediaItems resets and the version read. A
            // failure in a reset therefore skips the version check and the whole upgrade, and only
            // the catch at the end runs.
            try
            {
                // This runs on every call, whatever the stored version. It blanks the name of
                // level-0 rows with dirType 1 and type 1.
                string sql = "UPDATE MediaItems SET MediaItems.[name]='' WHERE (MediaItems.[type]=1 AND MediaItems.[dirType]=1 AND MediaItems.[level]=0);";
                // The command variable is declared once, outside the using statements. Each later
                // using assigns a new SqlCommand to it, and that using disposes it. The same
                // variable is reused for every later one-statement command in the method.
                SqlCommand command;
                using (command = new SqlCommand(sql, connection))
                {
                    // The affected-row count that ExecuteNonQueryAsync returns is discarded. Zero
                    // matching rows is a normal result here, not an error.
                    await command.ExecuteNonQueryAsync();
                }

                // This is the same reset for type 0 rows. It also runs before the version check.
                sql = "UPDATE MediaItems SET MediaItems.[name]='' WHERE (MediaItems.[type]=0 AND MediaItems.[dirType]=1 AND MediaItems.[level]=0);";
                // The statement differs from the one above only in the type value (0 instead of
                // 1). Both filter on dirType 1 and level 0, so rows at any other level keep their
                // names.
                using (command = new SqlCommand(sql, connection))
                {
                    // These resets are awaited before databaseVersion is read. A database that is
                    // already at the current version still has these names cleared on every call.
                    await command.ExecuteNonQueryAsync();
                }

                // Only the first row returned is read. Column index 1 is expected to hold the
                // numeric version as an INT.
                sql = "SELECT * FROM databaseVersion;";
                // This using stays open until the end of the upgrade block, so versionCommand is
                // disposed only after the version row has been written. The reader it produces is
                // closed much earlier.
                using (SqlCommand versionCommand = new SqlCommand(sql, connection))
                {
                    // Raising this number makes every database with a lower stored version replay
                    // the whole upgrade list on its next start.
                    int masterVersion = 296;
                    // numVersion holds the stored version as it was before this call. It stays 0
                    // when the table is empty or the column is NULL. The same value later decides
                    // between UPDATE and INSERT and is written to both debug messages.
                    int numVersion = 0;
                    // doit works as a 0/1 flag. Only the branches below set it to 1, and only the
                    // value 1 lets the upgrade block run.
                    int doit = 0;

                    // The reader is closed at the end of this inner using, before any other
                    // command runs on the connection. Unless the connection string enables
                    // multiple active result sets, SQL Server allows only one open reader per
                    // connection, and the helper calls below would fail while it stayed open.
                    using (SqlDataReader reader = await versionCommand.ExecuteReaderAsync())
                    {
                        // ReadAsync returns false when databaseVersion has no rows. That routes
                        // control to the else branch, which requests a full upgrade.
                        bool found = await reader.ReadAsync();
                        if (found)
                        {
                            string buf = reader["version"].ToString();
                            // A NULL version leaves numVersion at 0. The row then counts as older
                            // than masterVersion.
                            if (!reader.IsDBNull(1))
                            {
                                // GetInt32 throws an InvalidCastException when the column is not
                                // an INT. Such an exception leaves the method through the catch,
                                // so no upgrade runs and _error receives the cast message.
                                numVersion = reader.GetInt32(1);
                            }
                            // With force set, the upgrade runs even when the stored version equals
                            // or exceeds masterVersion.
                            if (numVersion < masterVersion || force)
                            {
                                // Worked cases with masterVersion 296: a stored 295 sets doit
                                // because 295 < 296. A stored 296 with force false leaves doit at
                                // 0, so nothing after the debug line runs. A stored 300 with force
                                // true sets doit, and the UPDATE near the end then writes 296 over
                                // 300.
                                doit = 1;
                            }
                        }
                        else
                        {
                            // An empty databaseVersion table is treated as needing the full
                            // upgrade.
                            doit = 1;
                        }
                    }
                    // The message puts no separator between the label and the stored number. A
                    // database at 295 logs "UpdateDatabaseDefinitionSQLAsync dllVersion=296
                    // databaseVersion295". This line runs whether or not the upgrade follows.
                    AjouteDebugSQL("UpdateDatabaseDefinitionSQLAsync dllVersion=" + masterVersion.ToString() + " databaseVersion" + numVersion.ToString());
                    // Every schema change, seed and version write after this point sits inside
                    // this branch. A call with doit 0 ends here after the two MediaItems resets
                    // and the version read.
                    if (doit == 1)
                    {
                        // These procedures and indexes are ensured before the table and column
                        // list below. They therefore run against the structure that existed before
                        // this upgrade.
                        await EnsureStoredProcedureExistsAsync(connection);
                        // Each ensure call is awaited before the next one starts. If any of them
                        // throws, the rest of the block, including the version write, is skipped.
                        // The next start then sees the old version and replays everything.
                        await EnsureLevelIndexExistsAsync(connection);
                        // Like the calls around it, this one receives only the connection. The
                        // order of these ensure calls is the only sequencing between them in this
                        // method.
                        await EnsureFindDuplicateMediaItemsProcedureExistsAsync(connection);
                        await EnsureGetFullScheduleLevelNameProcedureExistsAsync(connection);
                        await EnsureGetScheduleLevelIdFromPathProcedureExistsAsync(connection);
                        // This call and the index call two lines down are repeated at the end of
                        // the block. Both must be safe to run twice in the same upgrade.
                        await EnsureGetScheduleLevelsHierarchyProcedureExistsAsync(connection);
                        // This call sits between the two hierarchy calls that are repeated later.
                        // Unlike those two, it is not called again after the table list.
                        await EnsureConsolidateComputersScheduleLevelPathProcedureExistsAsync(connection);
                        await EnsureScheduleLevelsHierarchyIndexExistsAsync(connection);



                        // This clears bufMemo1 in every mainOptions row, on every upgrade.
                        using (command = new SqlCommand("UPDATE mainOptions SET mainOptions.[bufMemo1]=@bufMemo1;", connection))
                        {
                            // The parameter is typed NVARCHAR(255) and set to an empty string, so
                            // bufMemo1 becomes '' and not NULL. The UPDATE has no WHERE clause, so
                            // every row in mainOptions is affected.
                            command.Parameters.Add("@bufMemo1", System.Data.SqlDbType.NVarChar, 255).Value = "";
                            await command.ExecuteNonQueryAsync();
                        }

                        // This clears bufMemo1 in every usersOptions row, on every upgrade.
                        using (command = new SqlCommand("UPDATE usersOptions SET usersOptions.[bufMemo1]=@bufMemo1;", connection))
                        {
                            // This mirrors the mainOptions update. It also has no WHERE clause, so
                            // every usersOptions row gets an empty bufMemo1 each time the upgrade
                            // block runs.
                            command.Parameters.Add("@bufMemo1", System.Data.SqlDbType.NVarChar, 255).Value = "";
                            await command.ExecuteNonQueryAsync();
                        }

                        // The third argument names the key column of a new table. The table list
                        // mixes "compteur", "Id" and "id", and code reading these tables must use
                        // the same name.
                        await CreateTableSQLAsync(connection, "userProfiles", "compteur");
                        // Column calls for a table always follow its CreateTableSQLAsync call.
                        // Every ALTER that adds a column therefore targets a table that the
                        // previous step has just ensured.
                        await CreateFieldSQLAsync(connection, "userProfiles", "profile", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "userProfiles", "profileName", "NVARCHAR(255)");

                        // This group sets up Serveurs with a compteur key, five NVARCHAR(255) text
                        // columns and one INT column, added in the order listed.
                        await CreateTableSQLAsync(connection, "Serveurs", "compteur");
                        await CreateFieldSQLAsync(connection, "Serveurs", "Company", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Serveurs", "key1", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Serveurs", "key2", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Serveurs", "URL", "NVARCHAR(255)");
                        // This column name contains a space, so any SQL that uses it needs bracket
                        // quoting.
                        await CreateFieldSQLAsync(connection, "Serveurs", "Last Connexion", "NVARCHAR(255)");
                        // Problem is the only INT column in this group. Every other Serveurs
                        // column added here is NVARCHAR(255).
                        await CreateFieldSQLAsync(connection, "Serveurs", "Problem", "INT");

                        // Companies gets a column here, but this method makes no table-creation
                        // call for it. Adding key1 therefore depends on the Companies table
                        // already being in the database.
                        await CreateFieldSQLAsync(connection, "Companies", "key1", "INT");

                        // Applications is keyed by compteur and carries company_ID, name, Bdds,
                        // Level, five Param columns and dirType. MMessages further down repeats
                        // exactly this column set.
                        await CreateTableSQLAsync(connection, "Applications", "compteur");
                        await CreateFieldSQLAsync(connection, "Applications", "company_ID", "INT");
                        await CreateFieldSQLAsync(connection, "Applications", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Applications", "Bdds", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Applications", "Level", "INT");
                        // NVARCHAR(4000) is the largest fixed length that NVARCHAR accepts in SQL
                        // Server. Anything longer has to be declared as NVARCHAR(MAX).
                        await CreateFieldSQLAsync(connection, "Applications", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Applications", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Applications", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Applications", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Applications", "Param5", "NVARCHAR(4000)");
                        // dirType is added last in this table. The name dirType also appears in
                        // the MediaItems filters at the top of the method.
                        await CreateFieldSQLAsync(connection, "Applications", "dirType", "INT");



                        // ApplicationItems carries dashboard, type1, mid, order1, name and Param1
                        // to Param5. MMessageItems below repeats this set and adds a dt column.
                        await CreateTableSQLAsync(connection, "ApplicationItems", "compteur");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "dashboard", "INT");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "type1", "INT");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "mid", "INT");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "order1", "INT");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ApplicationItems", "Param5", "NVARCHAR(4000)");

                        // MMessages repeats the Applications column list name for name and type
                        // for type. A change to one list has to be copied to the other to keep the
                        // two tables alike.
                        await CreateTableSQLAsync(connection, "MMessages", "compteur");
                        await CreateFieldSQLAsync(connection, "MMessages", "company_ID", "INT");
                        await CreateFieldSQLAsync(connection, "MMessages", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Bdds", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Level", "INT");
                        await CreateFieldSQLAsync(connection, "MMessages", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessages", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessages", "dirType", "INT");

                        // MMessageItems has the same columns as ApplicationItems, followed by a
                        // DATETIME column named dt. That column exists only in this table of the
                        // pair.
                        await CreateTableSQLAsync(connection, "MMessageItems", "compteur");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "dashboard", "INT");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "type1", "INT");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "mid", "INT");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "order1", "INT");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "MMessageItems", "dt", "DATETIME");

                        // Languages gets a compteur key, three NVARCHAR(255) columns and two INT
                        // columns.
                        await CreateTableSQLAsync(connection, "Languages", "compteur");
                        await CreateFieldSQLAsync(connection, "Languages", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Languages", "extension", "NVARCHAR(255)");
                        // DEFAULT is a reserved keyword in T-SQL. Any query that reads or writes
                        // the Default column must write it as [Default].
                        await CreateFieldSQLAsync(connection, "Languages", "Default", "INT");
                        await CreateFieldSQLAsync(connection, "Languages", "filename", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Languages", "order1", "INT");

                        // users gets many columns added here, but this method makes no
                        // table-creation call for it. Each addition therefore depends on the users
                        // table already existing.
                        await CreateFieldSQLAsync(connection, "users", "flag", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelTemplates1", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "users", "Admin", "INT");
                        await CreateFieldSQLAsync(connection, "users", "referencedUser", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelDatabase", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelTemplates1b", "INT");
                        await CreateFieldSQLAsync(connection, "users", "dashboardNum", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelDashboard", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelMessage", "INT");
                        // param1 to param5 are added together here. param6 to param8 follow
                        // further down the same list, with the same NVARCHAR(4000) type.
                        await CreateFieldSQLAsync(connection, "users", "param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param5", "NVARCHAR(4000)");
                        // This starts a group of INT columns whose names begin with headLevel.
                        // They are added in sequence with no indexes created on them here.
                        await CreateFieldSQLAsync(connection, "users", "headLevelDesigns", "INT");
                        await CreateFieldSQLAsync(connection, "users", "headLevelVideos", "INT");
                        await CreateFieldSQLAsync(connection, "users", "headLevelTemplates", "INT");
                        await CreateFieldSQLAsync(connection, "users", "headLevelDatabase", "INT");
                        await CreateFieldSQLAsync(connection, "users", "headLevelTemplates1b", "INT");
                        await CreateFieldSQLAsync(connection, "users", "headLevel", "INT");
                        await CreateFieldSQLAsync(connection, "users", "bookingConfigurationNum", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelCommands", "INT");
                        await CreateFieldSQLAsync(connection, "users", "startingLevelMD", "INT");
                        // param6 to param8 come after bookingConfigurationNum and the other INT
                        // columns. They are added later in the list, not next to param1 to param5.
                        await CreateFieldSQLAsync(connection, "users", "param6", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param7", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "param8", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "users", "userType", "INT");
                        await CreateFieldSQLAsync(connection, "users", "var1", "INT");
                        await CreateFieldSQLAsync(connection, "users", "var2", "INT");
                        // This column is spelled NameForSearch here. The MediaItems column added
                        // further down is spelled nameForSearch.
                        await CreateFieldSQLAsync(connection, "users", "NameForSearch", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "users", "fullName", "NVARCHAR(255)");
                        // AIApiKey is stored as plain NVARCHAR(255). This method sets up no
                        // encryption or masking for it.
                        await CreateFieldSQLAsync(connection, "users", "AIApiKey", "NVARCHAR(255)");

                        // scheduledJobs uses compteur and DATETIME columns. ScheduledTasks below
                        // uses Id, DATETIME2 and TIME columns instead, so the two tables follow
                        // different type conventions.
                        await CreateTableSQLAsync(connection, "scheduledJobs", "compteur");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "company_ID", "INT");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "level", "INT");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "type", "INT");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "recurType", "INT");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "recurInterval", "INT");
                        // beginDate, endDate, jobDate and lastExecuted are all DATETIME. That type
                        // stores values to about 3.33 ms, so a time written with milliseconds such
                        // as .001 comes back rounded to .000.
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "beginDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "endDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "jobDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "lastExecuted", "DATETIME");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "scheduledJobs", "Param5", "NVARCHAR(4000)");

                        // ScheduledTasks, TaskExecutions, TaskLocks and TaskParameters all name
                        // their key column Id. Code querying these four tables has to use Id, not
                        // compteur.
                        await CreateTableSQLAsync(connection, "ScheduledTasks", "Id");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "TaskName", "NVARCHAR(100)");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "TaskType", "INT");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "Description", "NVARCHAR(500)");
                        // BIT columns hold 0, 1 or NULL. No default is added for IsEnabled in this
                        // method, so rows inserted without a value keep NULL.
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "IsEnabled", "BIT");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "RecurrenceType", "INT");
                        // TIME stores only a time of day, with no date part. StartTime here is
                        // TIME, while the StartTime column in TaskExecutions is DATETIME2.
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "StartTime", "TIME");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "EndTime", "TIME");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "IntervalMinutes", "INT");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "OriginalIntervalMinutes", "INT");
                        // DaysOfWeek is limited to 20 characters, so whatever encoding callers
                        // store for the days must fit in that length.
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "DaysOfWeek", "NVARCHAR(20)");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "DayOfMonth", "INT");
                        // NVARCHAR(MAX) can hold values far larger than the 4000-character limit
                        // used for the Param columns elsewhere in this list.
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "CustomParameters", "NVARCHAR(MAX)");
                        // DATETIME2 with its default precision keeps 100 ns steps and a range
                        // starting at year 1. DATETIME rounds to 1/300 s and starts at year 1753.
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "CreatedDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "LastExecutionDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "NextExecutionDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "ConsecutiveFailures", "INT");
                        await CreateFieldSQLAsync(connection, "ScheduledTasks", "ModifiedDate", "DATETIME2");

                        // ScheduledTaskId is a plain INT. This method declares no foreign key to
                        // ScheduledTasks, so nothing at the database level stops orphaned
                        // execution rows.
                        await CreateTableSQLAsync(connection, "TaskExecutions", "Id");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "ScheduledTaskId", "INT");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "StartTime", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "EndTime", "DATETIME2");
                        // ExecutionTimeMs is BIGINT. An INT would top out at 2,147,483,647 ms,
                        // which is about 24.8 days (2,147,483,647 / 86,400,000).
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "ExecutionTimeMs", "BIGINT");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "Status", "INT");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "ItemsProcessed", "INT");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "ErrorMessage", "NVARCHAR(MAX)");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "ExecutionDetails", "NVARCHAR(MAX)");
                        // InstanceId is NVARCHAR(100), the same length as LockedBy in TaskLocks.
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "InstanceId", "NVARCHAR(100)");
                        await CreateFieldSQLAsync(connection, "TaskExecutions", "LastHeartbeat", "DATETIME2");

                        // TaskLocks gets a TaskId, a LockedBy text and two DATETIME2 timestamps.
                        // No unique index on TaskId is created in this method.
                        await CreateTableSQLAsync(connection, "TaskLocks", "Id");
                        await CreateFieldSQLAsync(connection, "TaskLocks", "TaskId", "INT");
                        await CreateFieldSQLAsync(connection, "TaskLocks", "LockedBy", "NVARCHAR(100)");
                        await CreateFieldSQLAsync(connection, "TaskLocks", "LockedAt", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "TaskLocks", "ExpiresAt", "DATETIME2");

                        // TaskParameters links to a task through ScheduledTaskId. No constraint is
                        // declared here to prevent two rows with the same ScheduledTaskId and
                        // ParameterName.
                        await CreateTableSQLAsync(connection, "TaskParameters", "Id");
                        await CreateFieldSQLAsync(connection, "TaskParameters", "ScheduledTaskId", "INT");
                        await CreateFieldSQLAsync(connection, "TaskParameters", "ParameterName", "NVARCHAR(100)");
                        await CreateFieldSQLAsync(connection, "TaskParameters", "ParameterValue", "NVARCHAR(MAX)");
                        // IsEncrypted is only a BIT column. This method stores nothing in
                        // ParameterValue and does not encrypt it.
                        await CreateFieldSQLAsync(connection, "TaskParameters", "IsEncrypted", "BIT");

                        // The default scheduled tasks are ensured here, before the task scheduler
                        // stored procedures exist. They are ensured again after those procedures
                        // are created, so this step must not depend on them and must not duplicate
                        // rows.
                        await EnsureDefaultScheduledTasksAsync(connection);

                        // Create SchemaVersions table and related structures for schema management
                        await CreateTableSQLAsync(connection, "SchemaVersions", "Version");
                        // The key column of SchemaVersions is named Version. That differs from
                        // both compteur and Id used elsewhere in the list.
                        await CreateFieldSQLAsync(connection, "SchemaVersions", "AppliedDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "SchemaVersions", "Description", "NVARCHAR(500)");

                        // First create stored procedures
                        await CreateTaskSchedulerStoredProceduresAsync(connection);

                        // Create the default tasks
                        await EnsureDefaultScheduledTasksAsync(connection);

                        // Param6 and canvaId use the legacy text type. Text columns cannot be
                        // compared with = or used in ORDER BY without a conversion.
                        await CreateFieldSQLAsync(connection, "MediaItems", "encoded", "INT");
                        // masterLevel is INT here, and ScheduleLevels gets a column with the same
                        // name and type further down.
                        await CreateFieldSQLAsync(connection, "MediaItems", "masterLevel", "INT");
                        await CreateFieldSQLAsync(connection, "MediaItems", "Param6", "text");
                        await CreateFieldSQLAsync(connection, "MediaItems", "canvaId", "text");
                        // createdBy and lastModifiedBy are NVARCHAR(255) text columns, not INT
                        // user ids.
                        await CreateFieldSQLAsync(connection, "MediaItems", "createdBy", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MediaItems", "lastModifiedBy", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MediaItems", "nameForSearch", "NVARCHAR(255)");

                        // "user" is a reserved word in SQL Server, so queries on this column need
                        // brackets. The same applies to "user" in bookingElt and Room, and to
                        // "order" in Room and Floors.
                        await CreateFieldSQLAsync(connection, "jobs", "user", "NVARCHAR(255)");

                        // Licences has a compteur key, Level, name and three NVARCHAR(4000) Param
                        // columns.
                        await CreateTableSQLAsync(connection, "Licences", "compteur");
                        await CreateFieldSQLAsync(connection, "Licences", "Level", "INT");
                        await CreateFieldSQLAsync(connection, "Licences", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Licences", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Licences", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Licences", "Param3", "NVARCHAR(4000)");

                        // ScheduleLevels only gets columns here. No CreateTableSQLAsync call for
                        // it appears in this method, so the table has to be present beforehand.
                        await CreateFieldSQLAsync(connection, "ScheduleLevels", "ParamSL1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ScheduleLevels", "masterLevel", "INT");
                        // FlagsWA is INT here. ScheduleElementItems gets a column with the same
                        // name and type later in the list.
                        await CreateFieldSQLAsync(connection, "ScheduleLevels", "FlagsWA", "INT");

                        // bookingElt stores a url, a user and a password as NVARCHAR(255) columns.
                        // The user column needs bracket quoting in SQL.
                        await CreateTableSQLAsync(connection, "bookingElt", "compteur");
                        await CreateFieldSQLAsync(connection, "bookingElt", "company_ID", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "filename", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "mode", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "mode1", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Description", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "nbreJours", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "nbreJours1", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "url", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "user", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "password", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "logoID", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "logo", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "calendarNum", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "TVTKeyID", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "TVTKeyRoomListG", "NVARCHAR(255)");
                        // Flags1 and Flags2 are INT columns. The same pair is added to Site, the
                        // next table, to Room, and to the table keyed by compteur after Site.
                        await CreateFieldSQLAsync(connection, "bookingElt", "Flags1", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Flags2", "INT");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param5", "NVARCHAR(4000)");
                        // Param6 uses the legacy text type, as in MediaItems. It sits next to five
                        // NVARCHAR(4000) Param columns.
                        await CreateFieldSQLAsync(connection, "bookingElt", "Param6", "text");

                        // Site has an INT column named bookingElt, the same as the table above. In
                        // a query joining the two, the table name must qualify the column.
                        await CreateTableSQLAsync(connection, "Site", "compteur");
                        await CreateFieldSQLAsync(connection, "Site", "bookingElt", "INT");
                        await CreateFieldSQLAsync(connection, "Site", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Site", "Description", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Site", "Flags1", "INT");
                        await CreateFieldSQLAsync(connection, "Site", "Flags2", "INT");
                        await CreateFieldSQLAsync(connection, "Site", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Site", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Site", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Site", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Site", "Param5", "NVARCHAR(4000)");
                        // This and the other last-modified columns in Site are DATETIME, with no
                        // default set in this method.
                        await CreateFieldSQLAsync(connection, "Site", "capteurLastModified", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Site", "ubeeState", "INT");
                        await CreateFieldSQLAsync(connection, "Site", "ubeeStateLastModified", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Site", "lastModifiedEvent", "DATETIME");

                        // This table is keyed by compteur and has a batimentId INT. After its text
                        // and Param columns it gets state, output, input and timestamp columns.
                        await CreateTableSQLAsync(connection, "IPX800", "compteur");
                        await CreateFieldSQLAsync(connection, "IPX800", "batimentId", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Description", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Flags1", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "Flags2", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "IPX800", "state", "INT");
                        // stateLastModified and valslastModified are separate DATETIME columns,
                        // each placed after the values it goes with.
                        await CreateFieldSQLAsync(connection, "IPX800", "stateLastModified", "DATETIME");
                        await CreateFieldSQLAsync(connection, "IPX800", "output1", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "output2", "INT");
                        // The names intput1 and intput2 are spelled this way in the schema. Code
                        // reading the columns must use the same spelling.
                        await CreateFieldSQLAsync(connection, "IPX800", "intput1", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "intput2", "INT");
                        await CreateFieldSQLAsync(connection, "IPX800", "valslastModified", "DATETIME");

                        // Room also gets a site INT and a mid INT. It stores user and password as
                        // NVARCHAR(255), like bookingElt.
                        await CreateTableSQLAsync(connection, "Room", "compteur");
                        await CreateFieldSQLAsync(connection, "Room", "site", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "Description", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Room", "calendarName", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "calendarID", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "user", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "password", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "type", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "capacity", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "Flags1", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "Flags2", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "logoID", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "logo", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Room", "mid", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "order", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Room", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Room", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Room", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Room", "Param5", "NVARCHAR(4000)");
                        // lastStat and lastError are DATETIME. Room also gets lastModifiedEvent,
                        // like Site.
                        await CreateFieldSQLAsync(connection, "Room", "lastStat", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Room", "lastError", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Room", "signageName", "NVARCHAR(255)");
                        // Param6 is the only text-typed column in Room. Param1 to Param5 are
                        // NVARCHAR(4000).
                        await CreateFieldSQLAsync(connection, "Room", "Param6", "text");
                        await CreateFieldSQLAsync(connection, "Room", "occupied", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "lastModifiedEvent", "DATETIME");
                        // clign and clign1 are INT columns with names used as they stand. They are
                        // added last in Room.
                        await CreateFieldSQLAsync(connection, "Room", "clign", "INT");
                        await CreateFieldSQLAsync(connection, "Room", "clign1", "INT");

                        // roomStats stores hdeb, hfin, jour and jourM as INT. The date range is
                        // kept separately in startDate and endDate.
                        await CreateTableSQLAsync(connection, "roomStats", "compteur");
                        await CreateFieldSQLAsync(connection, "roomStats", "roomID", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "startDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "roomStats", "endDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "roomStats", "hdeb", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "hfin", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "jour", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "jourM", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "title", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "roomStats", "author", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "roomStats", "authorId", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "batId", "INT");
                        await CreateFieldSQLAsync(connection, "roomStats", "solId", "INT");
                        // evId is NVARCHAR(4000), the same type as eventId in RoomEvents and in
                        // the event table that follows it.
                        await CreateFieldSQLAsync(connection, "roomStats", "evId", "NVARCHAR(4000)");

                        // capteurs is keyed by compteur and gets an IEEE text column, room and
                        // building ids, and several value/date pairs.
                        await CreateTableSQLAsync(connection, "capteurs", "compteur");
                        await CreateFieldSQLAsync(connection, "capteurs", "IEEE", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "capteurs", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "capteurs", "batID", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "roomID", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "bat", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "batDate", "DATETIME");
                        // occupancy and occupancyDate form a value/timestamp pair, as do bat and
                        // batDate above.
                        await CreateFieldSQLAsync(connection, "capteurs", "occupancy", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "occupancyDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "capteurs", "lastMessage", "DATETIME");
                        await CreateFieldSQLAsync(connection, "capteurs", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "capteurs", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "capteurs", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "capteurs", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "capteurs", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "capteurs", "flags", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "ctype", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "ipx800ID", "INT");
                        await CreateFieldSQLAsync(connection, "capteurs", "ipx800Port", "INT");

                        // Floors stores its plan references as planID, planID2 and planID3 INT
                        // columns. planName, planName2 and planMask are NVARCHAR(512).
                        await CreateTableSQLAsync(connection, "Floors", "compteur");
                        await CreateFieldSQLAsync(connection, "Floors", "idBat", "INT");
                        await CreateFieldSQLAsync(connection, "Floors", "name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Floors", "description", "NVARCHAR(4000)");
                        // order is a reserved word in T-SQL. Any SQL that uses this column must
                        // write it as [order].
                        await CreateFieldSQLAsync(connection, "Floors", "order", "INT");
                        await CreateFieldSQLAsync(connection, "Floors", "planID", "INT");
                        await CreateFieldSQLAsync(connection, "Floors", "planName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Floors", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Floors", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Floors", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Floors", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Floors", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "Floors", "planName2", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Floors", "planID2", "INT");
                        await CreateFieldSQLAsync(connection, "Floors", "planMask", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Floors", "planID3", "INT");
                        await CreateFieldSQLAsync(connection, "Floors", "lastModified", "DATETIME");

                        // The four CCFUniteNotables tables share Name, dt, unite, Objet, Color and
                        // styleText. Only the third and fourth tables add myorder.
                        await CreateTableSQLAsync(connection, "CCFUniteNotables", "compteur");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "unite", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "Objet", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "Color", "INT");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables", "styleText", "INT");

                        await CreateTableSQLAsync(connection, "CCFUniteNotables2", "compteur");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "unite", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "Objet", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "Color", "INT");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables2", "styleText", "INT");

                        await CreateTableSQLAsync(connection, "CCFUniteNotables3", "compteur");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "unite", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "Objet", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "Color", "INT");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "styleText", "INT");
                        // myorder is INT and exists only in CCFUniteNotables3 and
                        // CCFUniteNotables4.
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables3", "myorder", "INT");

                        await CreateTableSQLAsync(connection, "CCFUniteNotables4", "compteur");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "unite", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "Objet", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "Color", "INT");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "styleText", "INT");
                        await CreateFieldSQLAsync(connection, "CCFUniteNotables4", "myorder", "INT");

                        // CCF gets only its compteur key and a DATETIME column dt.
                        await CreateTableSQLAsync(connection, "CCF", "compteur");
                        await CreateFieldSQLAsync(connection, "CCF", "dt", "DATETIME");

                        // GCMSites holds its descriptive fields as NVARCHAR(255). fermetures and
                        // horaire are the two longer NVARCHAR(4000) columns.
                        await CreateTableSQLAsync(connection, "GCMSites", "compteur");
                        await CreateFieldSQLAsync(connection, "GCMSites", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "Centre", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "Designation", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "Centre1", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "fermetures", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "jour", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "specialite", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "horaire", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "GCMSites", "telephone", "NVARCHAR(255)");

                        // GCMSiteUsers holds idSite and idUser pairs. This method creates no index
                        // or uniqueness rule on those two columns.
                        await CreateTableSQLAsync(connection, "GCMSiteUsers", "compteur");
                        await CreateFieldSQLAsync(connection, "GCMSiteUsers", "idSite", "INT");
                        await CreateFieldSQLAsync(connection, "GCMSiteUsers", "idUser", "INT");

                        // ressourcesTVT identifies its owner through the pair ownerId and
                        // ownerType, both INT.
                        await CreateTableSQLAsync(connection, "ressourcesTVT", "compteur");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "ownerId", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "ownerType", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Type", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesTVT", "Flags", "INT");

                        // ressourcesMess points to a room, a building and a bookingElt row through
                        // idRoom, idBat and idBElt. It also gets its own dt.
                        await CreateTableSQLAsync(connection, "ressourcesMess", "compteur");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "idRoom", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "idBat", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "idBElt", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "categorie", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Type", "INT");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Name", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Param4", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "Param5", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ressourcesMess", "dt", "DATETIME");

                        // logs uses NVARCHAR(512) for Param1 and Param2. That is shorter than the
                        // 4000 used in most other tables.
                        await CreateTableSQLAsync(connection, "logs", "compteur");
                        await CreateFieldSQLAsync(connection, "logs", "type", "INT");
                        await CreateFieldSQLAsync(connection, "logs", "idElt", "INT");
                        await CreateFieldSQLAsync(connection, "logs", "idUser", "INT");
                        await CreateFieldSQLAsync(connection, "logs", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "logs", "Param1", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "logs", "Param2", "NVARCHAR(512)");

                        // ScheduleGroups and Schedules only gain a timestamp column each here.
                        // Their tables have to exist before this line runs.
                        await CreateFieldSQLAsync(connection, "ScheduleGroups", "lastModified", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Schedules", "lastModifiedDate", "DATETIME");

                        await CreateFieldSQLAsync(connection, "ScheduleElementItems", "FlagsWA", "INT");

                        // databaseValidation ties rows to a database through databaseId,
                        // databaseLevelId and recordId. It also gets its own dt.
                        await CreateTableSQLAsync(connection, "databaseValidation", "compteur");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "databaseId", "INT");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "databaseLevelId", "INT");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "type", "INT");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "databaseName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "databaseValidation", "recordId", "INT");

                        // masterDBKeywords stores one keyword per row, with the related database
                        // id in databaseID.
                        await CreateTableSQLAsync(connection, "masterDBKeywords", "compteur");
                        await CreateFieldSQLAsync(connection, "masterDBKeywords", "databaseID", "INT");
                        await CreateFieldSQLAsync(connection, "masterDBKeywords", "dbKeyword", "NVARCHAR(255)");

                        // EmergencyTimes gets a dtStart/dtEnd pair and four Param columns. Unlike
                        // most tables here, it gets no Param5.
                        await CreateTableSQLAsync(connection, "EmergencyTimes", "compteur");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "databaseID", "INT");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "recordID", "INT");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "dtStart", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "dtEnd", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "Param2", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "Param3", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "EmergencyTimes", "Param4", "NVARCHAR(4000)");

                        // Computers gets PCName, machineCode and MAC as NVARCHAR(255).
                        // AddDeploymentColumnsToComputersAsync and
                        // AddEligibilityColumnsToComputersAsync run later and reach Computers
                        // again through separate helpers.
                        await CreateTableSQLAsync(connection, "Computers", "compteur");
                        await CreateFieldSQLAsync(connection, "Computers", "company_ID", "INT");
                        await CreateFieldSQLAsync(connection, "Computers", "PCName", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "type", "INT");
                        await CreateFieldSQLAsync(connection, "Computers", "machineCode", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "MAC", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "Level", "INT");

                        // Computers uses text for Param1 to Param5, whereas most tables use
                        // NVARCHAR(4000). Text columns cannot be compared with = or sorted without
                        // a CAST.
                        await CreateFieldSQLAsync(connection, "Computers", "Param1", "text");
                        await CreateFieldSQLAsync(connection, "Computers", "Param2", "text");
                        await CreateFieldSQLAsync(connection, "Computers", "Param3", "text");
                        await CreateFieldSQLAsync(connection, "Computers", "Param4", "text");
                        await CreateFieldSQLAsync(connection, "Computers", "Param5", "text");
                        await CreateFieldSQLAsync(connection, "Computers", "lastModified", "DATETIME");
                        // compteurLANVORIX is an INT. A column with the same name is added to
                        // ComputersStates and ComputersProblems below.
                        await CreateFieldSQLAsync(connection, "Computers", "compteurLANVORIX", "INT");
                        await CreateFieldSQLAsync(connection, "Computers", "dateCommande", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Computers", "dateFinGarantie", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Computers", "numeroSerie", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "numeroCommande", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "site", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Computers", "state", "INT");

                        // ComputersStates records a state and a stateDate per row. Its compteurC
                        // and compteurLANVORIX INT columns are added without any constraint.
                        await CreateTableSQLAsync(connection, "ComputersStates", "compteur");
                        await CreateFieldSQLAsync(connection, "ComputersStates", "compteurC", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersStates", "compteurLANVORIX", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersStates", "state", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersStates", "stateDate", "DATETIME");

                        // logsStats keeps four INT counters, compteur1 to compteur4, next to the
                        // table's own compteur key.
                        await CreateTableSQLAsync(connection, "logsStats", "compteur");
                        await CreateFieldSQLAsync(connection, "logsStats", "idUser", "INT");
                        await CreateFieldSQLAsync(connection, "logsStats", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "logsStats", "compteur1", "INT");
                        await CreateFieldSQLAsync(connection, "logsStats", "compteur2", "INT");
                        await CreateFieldSQLAsync(connection, "logsStats", "compteur3", "INT");
                        await CreateFieldSQLAsync(connection, "logsStats", "compteur4", "INT");
                        await CreateFieldSQLAsync(connection, "logsStats", "Param1", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "logsStats", "Param2", "NVARCHAR(512)");

                        // ComputersProblems repeats the state and stateDate pair from
                        // ComputersStates. It adds infos, mails and two Param columns.
                        await CreateTableSQLAsync(connection, "ComputersProblems", "compteur");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "compteurLANVORIX", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "dt", "DATETIME");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "type", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "state", "INT");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "stateDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "infos", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "mails", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "Param1", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "ComputersProblems", "Param2", "NVARCHAR(4000)");

                        // MediasDatabases and MediasDatabases2 receive identical column lists:
                        // mediaId, dataBaseId and recordId.
                        await CreateTableSQLAsync(connection, "MediasDatabases", "compteur");
                        await CreateFieldSQLAsync(connection, "MediasDatabases", "mediaId", "INT");
                        await CreateFieldSQLAsync(connection, "MediasDatabases", "dataBaseId", "INT");
                        await CreateFieldSQLAsync(connection, "MediasDatabases", "recordId", "INT");

                        await CreateTableSQLAsync(connection, "MediasDatabases2", "compteur");
                        await CreateFieldSQLAsync(connection, "MediasDatabases2", "mediaId", "INT");
                        await CreateFieldSQLAsync(connection, "MediasDatabases2", "dataBaseId", "INT");
                        await CreateFieldSQLAsync(connection, "MediasDatabases2", "recordId", "INT");

                        // uniqueIDs stores a uniqueId INT next to a userId INT. No unique index on
                        // uniqueId is created in this method.
                        await CreateTableSQLAsync(connection, "uniqueIDs", "compteur");
                        await CreateFieldSQLAsync(connection, "uniqueIDs", "uniqueId", "INT");
                        await CreateFieldSQLAsync(connection, "uniqueIDs", "userId", "INT");

                        // RoomEvents stores eventId as NVARCHAR(4000). Param1 to Param5 use the
                        // text type, and siteName and roomName are NVARCHAR(512).
                        await CreateTableSQLAsync(connection, "RoomEvents", "compteur");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "roomId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "eventId", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "status", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "author", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "authorId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "StartDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "EndDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "CreatedDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "lastModifiedDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "lastModifiedBy", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "lastModifiedId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "Param1", "text");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "Param2", "text");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "Param3", "text");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "Param4", "text");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "Param5", "text");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "bookingId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "siteId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "siteName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomEvents", "roomName", "NVARCHAR(512)");


                        // This table starts with the same columns as RoomEvents. It adds
                        // authorMail, title, description, attachments, recurrence fields and
                        // several INT flags.
                        await CreateTableSQLAsync(connection, "RoomTVToolsEvents", "compteur");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "roomId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "eventId", "NVARCHAR(4000)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "status", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "author", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "authorMail", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "authorId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "StartDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "EndDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "CreatedDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "lastModifiedDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "lastModifiedBy", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "lastModifiedId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "Param1", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "Param2", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "Param3", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "Param4", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "Param5", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "title", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "description", "text");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "participants", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "attachment1", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "attachment2", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "attachment3", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "colorID", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "categories", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "location", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "alterName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "recurrenceType", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "recurrence", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "exception", "NVARCHAR(512)");
                        // recurringEventId is INT, while eventId in this same table is
                        // NVARCHAR(4000).
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "recurringEventId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "placeN", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "placeT", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "linked", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "synchro", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "confCode", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "confirmed", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "batId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "solId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "doNotShow", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEvents", "anonymous", "INT");

                        // In this recurrence table, eventId is declared INT, unlike the
                        // NVARCHAR(4000) eventId of the event table above.
                        await CreateTableSQLAsync(connection, "RoomTVToolsEventsRecur", "compteur");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "solId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "batId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "roomId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "eventId", "INT");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "StartDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RoomTVToolsEventsRecur", "EndDate", "DATETIME");

                        // Demandes stores creation, update and assignment data as id and name
                        // pairs: an INT id beside an NVARCHAR(512) name.
                        await CreateTableSQLAsync(connection, "Demandes", "compteur");
                        await CreateFieldSQLAsync(connection, "Demandes", "userLevelId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "demandParentId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "Created", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Demandes", "CreatedId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "CreatedName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "LastUpdated", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Demandes", "LastUpdatedId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "LastUpdatedName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "Status", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "AssigneeId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "AssigneeName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "Priority", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "AuthorId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "AuthorName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "Title", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "ContentForFrontEnd", "text");
                        await CreateFieldSQLAsync(connection, "Demandes", "Extra", "text");
                        await CreateFieldSQLAsync(connection, "Demandes", "StoreName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "Demandes", "CategoryId", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "CategoryName", "NVARCHAR(512)");
                        // TicketID is INT. The Sequences table below is seeded with a TicketID
                        // counter starting at 1000.
                        await CreateFieldSQLAsync(connection, "Demandes", "TicketID", "INT");
                        await CreateFieldSQLAsync(connection, "Demandes", "StartDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Demandes", "EndDate", "DATETIME");

                        // This table uses the same Created, LastUpdated and StartDate/EndDate
                        // column pattern as Demandes. Its Extra column is text.
                        await CreateTableSQLAsync(connection, "EveryWhereTechniciens", "compteur");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "TechnicienId", "INT");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "TechnicienFullName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "userLevelId", "INT");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "userLevelName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "Created", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "CreatedId", "INT");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "CreatedName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "LastUpdated", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "LastUpdatedId", "INT");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "LastUpdatedName", "NVARCHAR(512)");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "StartDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "EndDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "EveryWhereTechniciens", "Extra", "text");

                        // UserSessionCache is keyed by compteur. Its columns are the only ones in
                        // this method declared with NOT NULL.
                        await CreateTableSQLAsync(connection, "UserSessionCache", "compteur");
                        // SQL Server rejects adding a NOT NULL column without a default to a table
                        // that already holds rows. These additions succeed only while
                        // UserSessionCache is new or empty.
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "GuidId", "NVARCHAR(50) NOT NULL");
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "UserEmail", "NVARCHAR(255) NOT NULL");
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "UserId", "INT NOT NULL");
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "UserData", "NVARCHAR(MAX) NOT NULL");
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "LastAccess", "DATETIME NOT NULL");
                        await CreateFieldSQLAsync(connection, "UserSessionCache", "ExpiresAt", "DATETIME NOT NULL");

                        // Create RefreshTokens table
                        await CreateTableSQLAsync(connection, "RefreshTokens", "id");
                        // token is NVARCHAR(255), or up to 510 bytes. That fits within SQL
                        // Server's limit for an index key, which matters for the unique token
                        // index created further down.
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "token", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "user_id", "INT");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "username", "NVARCHAR(255)");
                        // issued_at and expires_at are DATETIME. The ExpiresAt index created later
                        // is built on expires_at.
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "issued_at", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "expires_at", "DATETIME");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "is_revoked", "BIT");
                        // device_info allows 1000 characters and ip_address 50.
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "device_info", "NVARCHAR(1000)");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "ip_address", "NVARCHAR(50)");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "jwt_id", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "is_trustedDevice", "BIT");
                        await CreateFieldSQLAsync(connection, "RefreshTokens", "logasEmail", "NVARCHAR(255)");

                        // Create Sequences table
                        await CreateTableSQLAsync(connection, "Sequences", "compteur");
                        // SequenceName is NVARCHAR(100). It becomes the key of the unique index
                        // created after the migration helpers.
                        await CreateFieldSQLAsync(connection, "Sequences", "SequenceName", "NVARCHAR(100)");
                        // CurrentValue is INT, so a counter can reach at most 2,147,483,647.
                        await CreateFieldSQLAsync(connection, "Sequences", "CurrentValue", "INT");
                        await CreateFieldSQLAsync(connection, "Sequences", "Description", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "Sequences", "Created", "DATETIME");
                        await CreateFieldSQLAsync(connection, "Sequences", "LastUpdated", "DATETIME");

                        // Create RecordSetCache table
                        await CreateTableSQLAsync(connection, "RecordSetCache", "Id");
                        // RecordSetCache is keyed by Id. SourceUrl allows 2000 characters, which
                        // is 4000 bytes as NVARCHAR.
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "SourceUrl", "NVARCHAR(2000)");
                        // UrlHash and SourceType are VARCHAR, not NVARCHAR, so they hold only
                        // characters in the column's code page.
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "UrlHash", "VARCHAR(64)");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "CachePath", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "LastFetch", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "LastAccess", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "RefCount", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "ExpiresAt", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "SourceType", "VARCHAR(50)");
                        // UpdateFrequency is INT. This method sets no default for it.
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "UpdateFrequency", "INT");

                        // Add new RSS management fields
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "Title", "NVARCHAR(255)");
                        // IsPrivate, IsActive and IsFeatured get defaults further down. The other
                        // columns added in this group get none here.
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "IsPrivate", "BIT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "MediaRootId", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "MediaRootPath", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "CreatorUserId", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "IsActive", "BIT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "LastDeviceAccess", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "DeactivatedDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "DeactivationReason", "NVARCHAR(500)");
                        // ScheduledDeletionDate, DeactivatedDate and LastErrorDate are DATETIME2,
                        // like the other RecordSetCache timestamps.
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "ScheduledDeletionDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "IsFeatured", "BIT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "FeaturedOrder", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "FeaturedDate", "DATETIME2");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "FeaturedByUserId", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "ConsecutiveFailures", "INT");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "LastErrorMessage", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "LastErrorDate", "DATETIME2");
                        // DeactivationType is VARCHAR(50), unlike DeactivationReason, which is
                        // NVARCHAR(500).
                        await CreateFieldSQLAsync(connection, "RecordSetCache", "DeactivationType", "VARCHAR(50)");

                        // Table MediaUsageTracking pour suivre l'utilisation des médias
                        await CreateTableSQLAsync(connection, "MediaUsageTracking", "compteur");
                        // MediaUsageTracking refers to media through mediaId. The only index
                        // created for it in this method is on that column.
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "mediaId", "INT");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "lastUsedInPlaylist", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "lastUsedInDesign", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "lastChecked", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "firstSeen", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "isCurrentlyUsed", "BIT");
                        // usageCount is INT and isCurrentlyUsed is BIT. This method sets no
                        // default for either.
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "usageCount", "INT");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "lastModifiedTracking", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaUsageTracking", "notes", "NVARCHAR(500)");
                        // This index is created right after the table's columns, because it needs
                        // mediaId to exist.
                        await CreateIndexSQLAsync(connection, "MediaUsageTracking", "IX_MediaUsageTracking_MediaId", "mediaId");

                        // Table MediaCleanupLog pour l'audit du nettoyage
                        await CreateTableSQLAsync(connection, "MediaCleanupLog", "compteur");
                        // MediaCleanupLog is keyed by compteur and records the media id, name and
                        // path next to the action taken.
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "mediaId", "INT");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "mediaName", "NVARCHAR(255)");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "mediaPath", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "action", "NVARCHAR(50)");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "actionDate", "DATETIME");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "backupPath", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "reason", "NVARCHAR(500)");
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "performedBy", "NVARCHAR(100)");
                        // canRestore is a BIT, set per row by whatever writes to the log.
                        await CreateFieldSQLAsync(connection, "MediaCleanupLog", "canRestore", "BIT");

                        // The defaults are added after their columns exist. They apply only to
                        // rows inserted afterwards; existing NULL values are left as they are.
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "RefCount", "0");
                        // GETUTCDATE() returns the server's current time in UTC, so rows that take
                        // this default store UTC and not local time.
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "LastFetch", "GETUTCDATE()");
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "LastAccess", "GETUTCDATE()");
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "IsPrivate", "0");
                        // IsActive defaults to 1, so a new RecordSetCache row inserted without
                        // this column starts active. IsPrivate and IsFeatured default to 0.
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "IsActive", "1");
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "ConsecutiveFailures", "0");
                        // This is the last default added. All seven defaults target RecordSetCache
                        // columns created earlier in the same block.
                        await AddDefaultConstraintSQLAsync(connection, "RecordSetCache", "IsFeatured", "0");

                        // Remove old unique index on UrlHash for URLs (replaced by unique constraints on SourceUrl)
                        await DropIndexSQLAsync(connection, "RecordSetCache", "UX_RecordSetCache_UrlHash_Active");

                        // Create new unique indexes for exact matching on SourceUrl
                        await CreateUniqueIndexSQLAsync(connection, "RecordSetCache", "UX_RecordSetCache_SourceUrl", "SourceUrl");

                        // Create indexes for performance
                        await CreateIndexSQLAsync(connection, "RecordSetCache", "IX_RecordSetCache_LastAccess", "LastAccess");
                        // Each index here covers a single RecordSetCache column. Each is created
                        // after the column it uses has been added.
                        await CreateIndexSQLAsync(connection, "RecordSetCache", "IX_RecordSetCache_RefCount", "RefCount");
                        await CreateIndexSQLAsync(connection, "RecordSetCache", "IX_RecordSetCache_MediaRootId", "MediaRootId");
                        await CreateIndexSQLAsync(connection, "RecordSetCache", "IX_RecordSetCache_IsActive", "IsActive");
                        // Title is NVARCHAR(255), so its index key stays within SQL Server's key
                        // size limit.
                        await CreateIndexSQLAsync(connection, "RecordSetCache", "IX_RecordSetCache_Title", "Title");

                        // Create DataHub tables
                        await CreateDataHubTablesAsync(connection);
                        // The DataHub data step comes directly after the DataHub tables step, in
                        // this fixed order.
                        await InitializeDataHubDataAsync(connection);

                        // VEWA deployment functionality migration
                        await AddDeploymentColumnsToComputersAsync(connection);
                        // These migration helpers run after all the table and column lists above.
                        // Each is awaited in turn, and a throw from any of them stops the block
                        // before the version is written.
                        await MigrateHardwareInfoAsync(connection);
                        await MigrateScheduleLevelFullPathAsync(connection);
                        await AddEligibilityColumnsToComputersAsync(connection);
                        await AddDeviceEnrichmentStructureAsync(connection);
                        await AddDeviceInfoUpdateStructureAsync(connection);
                        // AddSolumStructureAsync runs after the device enrichment and info update
                        // helpers and before CreateDeploymentTablesAsync.
                        await AddSolumStructureAsync(connection);
                        await CreateDeploymentTablesAsync(connection);
                        await CreateAITrackingTablesAsync(connection);
                        await CreateResearchAuditTableAsync(connection);
                        // AddUserAuthenticationStructureAsync is the last migration helper. The
                        // Sequences and RefreshTokens index steps follow it.
                        await AddUserAuthenticationStructureAsync(connection);

                        // Ensure unique index on Sequences.SequenceName
                        string sqlQuery = @"
    IF NOT EXISTS (
        SELECT * FROM sys.indexes 
        WHERE name='IX_Sequences_SequenceName' AND object_id = OBJECT_ID('Sequences')
    )
    BEGIN
        CREATE UNIQUE INDEX IX_Sequences_SequenceName ON Sequences(SequenceName);
    END";
                        // The existence check is limited to indexes on the Sequences object. A
                        // rerun that finds IX_Sequences_SequenceName does nothing. Duplicate
                        // SequenceName values already stored would make the unique index build
                        // fail.
                        SqlCommand command2 = new SqlCommand(sqlQuery, connection);
                        // This runs synchronously with ExecuteNonQuery, so the calling thread
                        // blocks until SQL Server finishes. The index exists before the TicketID
                        // seed below is inserted.
                        command2.ExecuteNonQuery();

                        // Insert TicketID sequence if not exists
                        string sqlQuery2 = $@"
    IF NOT EXISTS (SELECT 1 FROM Sequences WHERE SequenceName = 'TicketID')
    BEGIN
        INSERT INTO Sequences (SequenceName, CurrentValue, Description, Created, LastUpdated) 
        VALUES ('TicketID', 1000, 'Séquence pour les numéros de tickets', GETUTCDATE(), GETUTCDATE());
    END";
                        // The TicketID row is inserted only when none exists, with CurrentValue
                        // 1000 and both dates set by GETUTCDATE(). On a replay the existing
                        // counter keeps whatever value it had reached.
                        SqlCommand command3 = new SqlCommand(sqlQuery2, connection);
                        // Like the index step above, this runs synchronously on the same
                        // connection.
                        command3.ExecuteNonQuery();

                        // The existence check matches the index name across all tables, not only
                        // RefreshTokens. Duplicate token values already stored make the unique
                        // index build fail.
                        string sqlRefreshIndexToken = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_RefreshTokens_Token') CREATE UNIQUE INDEX IX_RefreshTokens_Token ON RefreshTokens(token);";
                        // Running this inside the upgrade block means the token index is checked
                        // again on every upgrade. The IF NOT EXISTS guard makes repeated runs do
                        // nothing.
                        using (command = new SqlCommand(sqlRefreshIndexToken, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                        }

                        // This index on user_id is not unique, so one user can have any number of
                        // refresh tokens. The existence check again matches the name across all
                        // tables.
                        string sqlRefreshIndexUser = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_RefreshTokens_UserId') CREATE INDEX IX_RefreshTokens_UserId ON RefreshTokens(user_id);";
                        using (command = new SqlCommand(sqlRefreshIndexUser, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                        }

                        // This index on expires_at is a plain non-unique index. It is created or
                        // skipped with the same IF NOT EXISTS pattern.
                        string sqlRefreshIndexExpire = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_RefreshTokens_ExpiresAt') CREATE INDEX IX_RefreshTokens_ExpiresAt ON RefreshTokens(expires_at);";
                        using (command = new SqlCommand(sqlRefreshIndexExpire, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                        }

                        // The jwt_id index is non-unique. All four RefreshTokens index commands
                        // run after the RefreshTokens table and its columns were ensured above.
                        string sqlRefreshIndexJwt = "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_RefreshTokens_JwtId') CREATE INDEX IX_RefreshTokens_JwtId ON RefreshTokens(jwt_id);";
                        using (command = new SqlCommand(sqlRefreshIndexJwt, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                        }

                        // Create hierarchy stored procedures and indexes
                        _logger.LogInformation("Creating hierarchy stored procedures and indexes...");
                        // These two calls repeat the ensures made near the start of the block.
                        // Here they run after all tables and columns have been added.
                        await EnsureGetScheduleLevelsHierarchyProcedureExistsAsync(connection);
                        await EnsureScheduleLevelsHierarchyIndexExistsAsync(connection);
                        // The MediaItems hierarchy procedure and index are ensured only here,
                        // after MediaItems gained its new columns. They are not ensured at the
                        // start of the block.
                        await EnsureGetMediaItemsHierarchyProcedureExistsAsync(connection);
                        await EnsureMediaItemsHierarchyIndexExistsAsync(connection);
                        // This success message is logged only when every earlier step in the block
                        // has completed. A failure logs through the catch instead.
                        _logger.LogInformation("Hierarchy stored procedures and indexes created successfully");

                        // The new version is written once every structural step has run, so an
                        // upgrade that throws partway runs again on the next start.
                        // Only a positive stored version is updated in place. A missing row, a
                        // NULL or a 0 all take the INSERT path.
                        if (numVersion > 0)
                        {
                            // The UPDATE has no WHERE clause, so every row in databaseVersion
                            // receives masterVersion. With a stored 300 and force set, the stored
                            // value drops to 296.
                            sql = $"UPDATE databaseVersion SET databaseVersion.[version]={masterVersion};";
                            using (command = new SqlCommand(sql, connection))
                            {
                                await command.ExecuteNonQueryAsync();
                            }
                        }
                        else
                        {
                            // masterVersion is written as the quoted literal '296'. SQL Server
                            // converts it to the column's type on insert. An empty table gets its
                            // first row this way. A table whose first row had a NULL version gets
                            // another row.
                            sql = $"INSERT INTO databaseVersion([version]) VALUES ('{masterVersion}');";
                            using (command = new SqlCommand(sql, connection))
                            {
                                await command.ExecuteNonQueryAsync();
                            }
                        }
                        // numVersion still holds the value read before the upgrade. After an
                        // upgrade from 295, the message shows QuaviZoVersion=296 and
                        // databaseVersion = 295.
                        AjouteDebugSQL($"updateDatabaseDefinitionSQL QuaviZoVersion={masterVersion} databaseVersion = {numVersion}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed. Callers must inspect _error to learn that the
                // upgrade stopped partway.
                _error = ex.Message;
                // _logger records the full exception, including the stack trace. _error above
                // keeps only the message text.
                _logger.LogError(ex, "Error in UpdateDatabaseDefinitionSQLAsync");
                // The debug trace gets the message text with a "Connect SQL error:" prefix,
                // whether the failure came from a reset, the version read or an upgrade step.
                AjouteDebugSQL("Connect SQL error:" + ex.Message);
            }
        }
    }

}
