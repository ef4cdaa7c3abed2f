/*
 * Creates and extends SQL Server schema for device-info tracking, an optional per-field history, a
 * research audit log and Solum ESL tables, and seeds one scheduled task row. Every step uses the
 * connection passed in and calls helpers of the partial UpdateDatabaseStructure class
 * (CreateTableSQLAsync, CreateFieldSQLAsync, CreateIndexSQLAsync and similar), one call per table,
 * column, index or default. For each table the order is the table first, then its columns, then
 * defaults and indexes, because indexes and defaults name columns that must already exist. The
 * device-info helpers catch their own failures and log them as warnings, so later steps still run.
 * The research audit and Solum entry points log an error and rethrow instead.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        #region DEVICE INFO UPDATE - NOUVELLES TABLES ET COLONNES

        /// <summary>
        /// Runs three steps in a fixed order on one connection: the LastInfoUpdate column, the
        /// ComputersConfigIndex table with its indexes, and the scheduled task row. Each step has
        /// its own try/catch that only logs a warning, so a failing step does not stop the next
        /// one. The catch here logs an error and rethrows only what still escapes those handlers.
        /// </summary>
        public async Task AddDeviceInfoUpdateStructureAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Ajout structure Device Info Update - START");

                // 1. Ajouter la colonne LastInfoUpdate dans Computers
                await AddLastInfoUpdateColumnAsync(connection);

                // 2. Créer la table ComputersConfigIndex
                await CreateComputersConfigIndexTableAsync(connection);

                // 3. Créer la tâche planifiée Device Info Update
                await EnsureDeviceInfoUpdateScheduledTaskAsync(connection);

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Structure Device Info Update créée avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateDatabaseStructure_DeviceInfo] Erreur lors de la création de la structure");
                throw;
            }
        }

        /// <summary>
        /// Adds a nullable DATETIME2 LastInfoUpdate column to Computers and then an index on it.
        /// The column comes first because the index names it. Any exception is logged as a warning
        /// and swallowed, so if the column call throws, the index call is skipped and the caller
        /// carries on.
        /// </summary>
        private async Task AddLastInfoUpdateColumnAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Ajout colonne LastInfoUpdate - START");

                await CreateFieldSQLAsync(connection, "Computers", "LastInfoUpdate", "DATETIME2 NULL");
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_LastInfoUpdate", "LastInfoUpdate");

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Colonne LastInfoUpdate ajoutée avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer LastInfoUpdate (peut déjà exister)");
            }
        }

        /// <summary>
        /// Builds ComputersConfigIndex in phases: CreateTableSQLAsync with IndexId, then eight
        /// columns, then two defaults, then the indexes. An exception in the column or default
        /// calls skips everything after it in this method and is only logged as a warning.
        /// </summary>
        private async Task CreateComputersConfigIndexTableAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Création table ComputersConfigIndex - START");

                await CreateTableSQLAsync(connection, "ComputersConfigIndex", "IndexId");
                // CompteurLANVORIX is a plain INT column. No foreign key is created for it along
                // this path; the method that would add one is marked Obsolete.
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "CompteurLANVORIX", "INT NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "ConfigType", "NVARCHAR(50) NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "ContentHash", "NVARCHAR(64) NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "FilePath", "NVARCHAR(500) NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "FileSize", "INT NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "HasChanges", "BIT NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "ChangesSummary", "NVARCHAR(500) NULL");
                await CreateFieldSQLAsync(connection, "ComputersConfigIndex", "CreatedAt", "DATETIME2 NOT NULL");

                // Defaults are added only after their columns exist. Once they are in place, an
                // insert that omits HasChanges stores 0, and one that omits CreatedAt stores the
                // server's current UTC time from GETUTCDATE().
                await AddDefaultConstraintSQLAsync(connection, "ComputersConfigIndex", "HasChanges", "0");
                await AddDefaultConstraintSQLAsync(connection, "ComputersConfigIndex", "CreatedAt", "GETUTCDATE()");

                // Runs last because the indexes reference CompteurLANVORIX, ConfigType,
                // ContentHash, HasChanges and CreatedAt, which must all exist by then.
                await CreateConfigIndexIndexesAsync(connection);

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Table ComputersConfigIndex créée avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer ComputersConfigIndex (peut déjà exister)");
            }
        }

        /// <summary>
        /// Requests four indexes inside one try block. If one call throws, the calls after it are
        /// not attempted. The failure is logged here as a warning and never reaches the handler in
        /// CreateComputersConfigIndexTableAsync.
        /// </summary>
        private async Task CreateConfigIndexIndexesAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Création index ComputersConfigIndex - START");

                // Requested as a unique index over device, config type and content hash. With it
                // in place, rows (12, A, h1) and (12, A, h1) cannot both exist, while (12, B, h1)
                // can sit beside them because the ConfigType differs.
                await CreateUniqueIndexSQLAsync(connection, "ComputersConfigIndex", "UX_ComputersConfigIndex_Hash",
                    "CompteurLANVORIX, ConfigType, ContentHash");

                // Serves reads of one device's entries of one ConfigType ordered newest first; the
                // DESC on CreatedAt matches that order.
                await CreateIndexSQLAsync(connection, "ComputersConfigIndex", "IX_ComputersConfigIndex_Device_Type",
                    "CompteurLANVORIX, ConfigType, CreatedAt DESC");

                await CreateIndexSQLAsync(connection, "ComputersConfigIndex", "IX_ComputersConfigIndex_Date",
                    "CreatedAt DESC");

                // HasChanges leads, so rows flagged with changes can be narrowed first and then
                // read by date, newest first.
                await CreateIndexSQLAsync(connection, "ComputersConfigIndex", "IX_ComputersConfigIndex_Changes",
                    "HasChanges, CreatedAt DESC");

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Index ComputersConfigIndex créés avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer les index (peuvent déjà exister)");
            }
        }

        /// <summary>
        /// Checks sys.foreign_keys for a constraint with this name on ComputersConfigIndex. It adds
        /// the foreign key to Computers.compteurLANVORIX only when none is found, so repeated calls
        /// add it at most once. The Obsolete attribute raises a build warning at any call site.
        /// </summary>
        [Obsolete("FK désactivée - intégrité gérée au niveau applicatif")]
        private async Task CreateConfigIndexForeignKeyAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Création foreign key ComputersConfigIndex -> Computers - START");

                var checkQuery = @"
                    SELECT COUNT(*)
                    FROM sys.foreign_keys
                    WHERE name = 'FK_ComputersConfigIndex_Computers'
                    AND parent_object_id = OBJECT_ID('ComputersConfigIndex')";

                using var checkCommand = new SqlCommand(checkQuery, connection);
                // COUNT(*) always returns one row, so the scalar is a number. Any value above zero
                // means the constraint is present, and the ALTER is skipped.
                var exists = Convert.ToInt32(await checkCommand.ExecuteScalarAsync()) > 0;

                if (!exists)
                {
                    var sql = @"
                        ALTER TABLE ComputersConfigIndex
                        ADD CONSTRAINT FK_ComputersConfigIndex_Computers
                        FOREIGN KEY (CompteurLANVORIX) REFERENCES Computers(compteurLANVORIX)";

                    using var command = new SqlCommand(sql, connection);
                    await command.ExecuteNonQueryAsync();

                    _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Foreign key créée avec succès");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer la FK (peut déjà exister)");
            }
        }

        #endregion

        #region DEVICE INFO UPDATE - FONCTIONNALITÉS OPTIONNELLES

        /// <summary>
        /// Crée la table ComputersFieldHistory (optionnelle - pour traçabilité fine)
        /// </summary>
        public async Task CreateComputersFieldHistoryTableAsync(SqlConnection connection)
        {
            // Creates ComputersFieldHistory in the same order as above: table, six columns, two
            // defaults, two indexes. It is not among the steps AddDeviceInfoUpdateStructureAsync
            // runs, so it happens only when called directly. Failures are logged as warnings and
            // not rethrown.
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Création table ComputersFieldHistory (optionnelle) - START");

                await CreateTableSQLAsync(connection, "ComputersFieldHistory", "HistoryId");
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "CompteurLANVORIX", "INT NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "FieldName", "NVARCHAR(100) NOT NULL");
                // OldValue and NewValue are both nullable NVARCHAR(MAX), so either side of a
                // recorded change can be NULL.
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "OldValue", "NVARCHAR(MAX) NULL");
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "NewValue", "NVARCHAR(MAX) NULL");
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "ChangedAt", "DATETIME2 NOT NULL");
                await CreateFieldSQLAsync(connection, "ComputersFieldHistory", "ChangedBy", "NVARCHAR(100) NULL");

                await AddDefaultConstraintSQLAsync(connection, "ComputersFieldHistory", "ChangedAt", "GETUTCDATE()");
                // The default is passed with its SQL quotes, 'System', because it is a string
                // literal. GETUTCDATE() above goes in unquoted because it is a function call.
                await AddDefaultConstraintSQLAsync(connection, "ComputersFieldHistory", "ChangedBy", "'System'");

                // One index serves a single device's history newest first. The next serves one
                // FieldName across all devices, also newest first.
                await CreateIndexSQLAsync(connection, "ComputersFieldHistory", "IX_ComputersFieldHistory_Device_Date",
                    "CompteurLANVORIX, ChangedAt DESC");

                await CreateIndexSQLAsync(connection, "ComputersFieldHistory", "IX_ComputersFieldHistory_Field",
                    "FieldName, ChangedAt DESC");

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Table ComputersFieldHistory créée avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer ComputersFieldHistory (peut déjà exister)");
            }
        }

        /// <summary>
        /// Crée la tâche planifiée Device Info Update (2h-4h du matin, tous les jours)
        /// </summary>
        public async Task EnsureDeviceInfoUpdateScheduledTaskAsync(SqlConnection connection)
        {
            // Inserts the task only when ScheduledTasks has no row named exactly 'Device Info
            // Update'. The name is the only thing this check compares, so a row renamed later
            // leads to a second insert on the next run. Any error, such as a missing
            // ScheduledTasks table, is logged as a warning and swallowed.
            try
            {
                var checkQuery = @"
                    SELECT COUNT(*)
                    FROM ScheduledTasks
                    WHERE TaskName = 'Device Info Update'";

                _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Vérification tâche planifiée Device Info Update...");

                using var checkCommand = new SqlCommand(checkQuery, connection);
                var countResult = await checkCommand.ExecuteScalarAsync();
                _logger.LogInformation($"[UpdateDatabaseStructure_DeviceInfo] Device Info Update task count: {countResult}");

                // COUNT(*) yields one row, but the guard still treats a null scalar as 0, which
                // would lead to an insert.
                var count = countResult == null ? 0 : Convert.ToInt32(countResult);
                if (count == 0)
                {
                    _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Création tâche planifiée Device Info Update...");

                    var insertQuery = @"
                        INSERT INTO ScheduledTasks
                        (TaskName, TaskType, Description, IsEnabled, RecurrenceType,
                         StartTime, EndTime, IntervalMinutes, CustomParameters,
                         CreatedDate, ConsecutiveFailures)
                        VALUES
                        (@TaskName, @TaskType, @Description, @IsEnabled, @RecurrenceType,
                         @StartTime, @EndTime, @IntervalMinutes, @CustomParameters,
                         @CreatedDate, @ConsecutiveFailures)";

                    using var insertCommand = new SqlCommand(insertQuery, connection);
                    insertCommand.Parameters.AddWithValue("@TaskName", "Device Info Update");
                    // Stores the int value of TaskType.DeviceInfoUpdate, so the row keeps whatever
                    // number that enum member had when it was inserted.
                    insertCommand.Parameters.AddWithValue("@TaskType", (int)NorraRia.Models.Scheduling.TaskType.DeviceInfoUpdate);
                    insertCommand.Parameters.AddWithValue("@Description", "Updates device information (hardware, storage, versions) via OTA commands");
                    insertCommand.Parameters.AddWithValue("@IsEnabled", true);
                    insertCommand.Parameters.AddWithValue("@RecurrenceType", 2);
                    // StartTime 02:00 and EndTime 04:00 are TimeSpan values, which AddWithValue
                    // sends as SQL time. IntervalMinutes is 0, and RecurrenceType is stored as the
                    // literal 2.
                    insertCommand.Parameters.AddWithValue("@StartTime", new TimeSpan(2, 0, 0));
                    insertCommand.Parameters.AddWithValue("@EndTime", new TimeSpan(4, 0, 0));
                    insertCommand.Parameters.AddWithValue("@IntervalMinutes", 0);
                    // The escaped quotes in the C# literal become plain double quotes, so the
                    // stored text is the JSON object with Mode "all", ForceUpdate false and
                    // DaysSinceLastUpdate 7.
                    insertCommand.Parameters.AddWithValue("@CustomParameters", "{\"Mode\":\"all\",\"ForceUpdate\":false,\"DaysSinceLastUpdate\":7}");
                    // CreatedDate is taken in UTC, in line with the GETUTCDATE() defaults used for
                    // the tables above.
                    insertCommand.Parameters.AddWithValue("@CreatedDate", DateTime.UtcNow);
                    insertCommand.Parameters.AddWithValue("@ConsecutiveFailures", 0);

                    await insertCommand.ExecuteNonQueryAsync();

                    _logger.LogInformation("[UpdateDatabaseStructure_DeviceInfo] Tâche planifiée Device Info Update créée avec succès");
                }
                else
                {
                    // The existing-task case logs at Debug level, so it does not appear when the
                    // minimum level is Information or higher.
                    _logger.LogDebug("[UpdateDatabaseStructure_DeviceInfo] Tâche planifiée Device Info Update existe déjà");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_DeviceInfo] Impossible de créer la tâche planifiée Device Info Update");
            }
        }

        #endregion

        #region RESEARCH AUDIT LOG

        /// <summary>
        /// Crée la table ResearchAuditLog pour tracer les recherches SQL
        /// </summary>
        public async Task CreateResearchAuditTableAsync(SqlConnection connection)
        {
            // Builds ResearchAuditLog: the table, eight columns whose type strings state no NULL
            // or NOT NULL, then two indexes. Unlike the device-info helpers, a failure here is
            // logged as an error and rethrown to the caller.
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_Research] Création de la table ResearchAuditLog - START");

                await CreateTableSQLAsync(connection, "ResearchAuditLog", "Id");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "Timestamp", "DATETIME2");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "ClientIP", "NVARCHAR(50)");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "Query", "NVARCHAR(MAX)");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "Success", "BIT");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "ErrorMessage", "NVARCHAR(500)");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "UserAgent", "NVARCHAR(500)");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "RowsReturned", "INT");
                await CreateFieldSQLAsync(connection, "ResearchAuditLog", "ExecutionTimeMs", "INT");

                // Both indexes hold the same two columns in opposite order. Timestamp DESC,
                // ClientIP serves recent activity across all clients. ClientIP, Timestamp DESC
                // serves one client's searches newest first, for example counting requests from a
                // single IP in a recent window.
                await CreateIndexSQLAsync(connection, "ResearchAuditLog", "IX_ResearchAudit_Timestamp_IP", "Timestamp DESC, ClientIP");
                await CreateIndexSQLAsync(connection, "ResearchAuditLog", "IX_ResearchAudit_IP_Timestamp", "ClientIP, Timestamp DESC");

                _logger.LogInformation("Table ResearchAuditLog créée avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la création de la table ResearchAuditLog");
                throw;
            }
        }

        #endregion

        #region SOLUM ESL UPDATE

        /// <summary>
        /// Creates the four base Solum tables first, then runs the additions meant for existing
        /// databases. The four table methods have no try/catch, so an exception there reaches the
        /// catch here, which logs it and rethrows; every later step is then skipped.
        /// AddSolumLabelsAssignmentColumnsAsync swallows its own failures, so the steps after it
        /// still run.
        /// </summary>
        public async Task AddSolumStructureAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Starting Solum ESL structure update");

            try
            {
                // 1. Create all tables if needed
                await CreateSolumCompaniesTableAsync(connection);
                await CreateSolumGatewaysTableAsync(connection);
                await CreateSolumLabelsTableAsync(connection);
                await CreateSolumLabelHistoryTableAsync(connection);

                // 2. Add new columns if needed (for existing databases)
                await AddSolumLabelsAssignmentColumnsAsync(connection);
                await CreateSolumPlaylistTimelinesTableAsync(connection);
                await AddSolumLabelsLastSentColumnsAsync(connection);

                _logger.LogInformation("[DBUpdate] Solum ESL structure update completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DBUpdate] Error during Solum ESL structure update");
                throw;
            }
        }

        /// <summary>
        /// Creates SolumCompanies via CreateTableSQLAsync with compteur, then seven columns, then
        /// an index on companyCode. There is no error handling here, so a failing call propagates
        /// to AddSolumStructureAsync and stops the Solum update.
        /// </summary>
        private async Task CreateSolumCompaniesTableAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Creating SolumCompanies table");

            await CreateTableSQLAsync(connection, "SolumCompanies", "compteur");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "companyCode", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "storeCode", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "companyName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "storeName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "isActive", "BIT");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "createdAt", "DATETIME2");
            await CreateFieldSQLAsync(connection, "SolumCompanies", "lastSyncAt", "DATETIME2");

            // Only companyCode is indexed. A lookup by storeCode alone cannot seek on this index.
            await CreateIndexSQLAsync(connection, "SolumCompanies", "IX_SolumCompanies_CompanyCode", "companyCode");

            _logger.LogInformation("[DBUpdate] SolumCompanies table created successfully");
        }

        private async Task CreateSolumGatewaysTableAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Creating SolumGateways table");

            await CreateTableSQLAsync(connection, "SolumGateways", "compteur");
            await CreateFieldSQLAsync(connection, "SolumGateways", "gatewayCode", "NVARCHAR(100)");
            // companyCompteur is a plain INT column; this method creates no foreign key or index
            // for it.
            await CreateFieldSQLAsync(connection, "SolumGateways", "companyCompteur", "INT");
            await CreateFieldSQLAsync(connection, "SolumGateways", "gatewayName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumGateways", "ipAddress", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumGateways", "isOnline", "BIT");
            await CreateFieldSQLAsync(connection, "SolumGateways", "lastSeenAt", "DATETIME2");
            await CreateFieldSQLAsync(connection, "SolumGateways", "lastConnectionDate", "DATETIME2");
            await CreateFieldSQLAsync(connection, "SolumGateways", "createdAt", "DATETIME2");

            _logger.LogInformation("[DBUpdate] SolumGateways table created successfully");
        }

        /// <summary>
        /// Creates SolumLabels with 38 columns, one helper call each, followed by two indexes.
        /// battery, batteryLevel, signal and the additional battery fields are NVARCHAR, so a
        /// numeric comparison on them in SQL needs a conversion.
        /// </summary>
        private async Task CreateSolumLabelsTableAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Creating SolumLabels table");

            await CreateTableSQLAsync(connection, "SolumLabels", "compteur");
            await CreateFieldSQLAsync(connection, "SolumLabels", "labelCode", "NVARCHAR(100)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "companyCompteur", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "gatewayCompteur", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "labelName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "modelType", "NVARCHAR(100)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "firmwareVersion", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "imageWidth", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "imageHeight", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "isColor", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "colorDepth", "NVARCHAR(20)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "colorType", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "maxPages", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "supportsDithering", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "networkStatus", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "updateStatus", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "battery", "NVARCHAR(20)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "batteryLevel", "NVARCHAR(10)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "signal", "NVARCHAR(20)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "dataChannelRssi", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "temperature", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastResponseTime", "DATETIME2");
            await CreateFieldSQLAsync(connection, "SolumLabels", "floor", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "shelfId", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "shelfFloor", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "displayOrder", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "articleId", "NVARCHAR(100)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "articleName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "templateName", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "bookingFileId", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "isRailTag", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "isWifiTag", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "ssid", "NVARCHAR(100)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "additionalBattery", "NVARCHAR(20)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "additionalBatteryLevel", "NVARCHAR(10)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "errorStatus", "NVARCHAR(200)");
            await CreateFieldSQLAsync(connection, "SolumLabels", "isActive", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabels", "createdAt", "DATETIME2");
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastSyncAt", "DATETIME2");

            // labelCode and companyCompteur are indexed; gatewayCompteur gets no index in this
            // method.
            await CreateIndexSQLAsync(connection, "SolumLabels", "IX_SolumLabels_LabelCode", "labelCode");
            await CreateIndexSQLAsync(connection, "SolumLabels", "IX_SolumLabels_CompanyCompteur", "companyCompteur");

            _logger.LogInformation("[DBUpdate] SolumLabels table created successfully");
        }

        /// <summary>
        /// SolumLabelHistory passes Id, not compteur, to CreateTableSQLAsync and uses DATETIME for
        /// its date columns. Its composite index on LabelCode, then OperationDate DESC, serves one
        /// label's history newest first.
        /// </summary>
        private async Task CreateSolumLabelHistoryTableAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Creating SolumLabelHistory table");

            await CreateTableSQLAsync(connection, "SolumLabelHistory", "Id");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "LabelCode", "NVARCHAR(50)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "OperationDate", "DATETIME");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "OperationType", "INT");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "UserEmail", "NVARCHAR(255)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "Success", "BIT");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "ErrorMessage", "NVARCHAR(MAX)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "CurrentImagePath", "NVARCHAR(500)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "NextImagePath", "NVARCHAR(500)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "ScheduleStartTime", "DATETIME");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "ScheduleEndTime", "DATETIME");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "CustomBatchId", "NVARCHAR(100)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "DetailedLogs", "NVARCHAR(MAX)");
            await CreateFieldSQLAsync(connection, "SolumLabelHistory", "ExecutionTimeMs", "INT");

            await CreateIndexSQLAsync(connection, "SolumLabelHistory", "IX_SolumLabelHistory_LabelCode_OperationDate", "LabelCode, OperationDate DESC");

            _logger.LogInformation("[DBUpdate] SolumLabelHistory table created successfully");
        }

        /// <summary>
        /// Adds three assignment columns and an index on (assignmentType, assignmentId), then calls
        /// MigrateSolumLabelsBookingDataAsync only after those calls return. Any exception is
        /// logged as a warning and not rethrown, so AddSolumStructureAsync continues. A failure
        /// before the migration call means the migration is skipped on this run.
        /// </summary>
        private async Task AddSolumLabelsAssignmentColumnsAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Adding assignment columns to SolumLabels");

            try
            {
                await CreateFieldSQLAsync(connection, "SolumLabels", "assignmentType", "NVARCHAR(20)");
                await CreateFieldSQLAsync(connection, "SolumLabels", "assignmentId", "INT");
                await CreateFieldSQLAsync(connection, "SolumLabels", "assignmentName", "NVARCHAR(200)");

                await CreateIndexSQLAsync(connection, "SolumLabels", "IX_SolumLabels_Assignment", "assignmentType, assignmentId");

                await MigrateSolumLabelsBookingDataAsync(connection);

                _logger.LogInformation("[DBUpdate] Assignment columns added to SolumLabels successfully");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[DBUpdate] Assignment columns may already exist in SolumLabels");
            }
        }

        #endregion
    }
}
