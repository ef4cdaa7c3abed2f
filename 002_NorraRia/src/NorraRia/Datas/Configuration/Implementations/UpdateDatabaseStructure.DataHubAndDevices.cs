/*
 * Brings the SQL Server schema for DataHub, OTA deployment and device monitoring up to date
 * through the class's shared table, column and index helpers, and fills the structured hardware
 * columns of Computers from each device's Param1 text. Every method works on a connection the
 * caller has already opened and never opens or closes it. The table-building methods log and
 * rethrow, so a failure stops the caller. The Param1 migration, the DataHub seed row and the
 * foreign-key helper log and swallow their errors. The migration's SELECT and UPDATE name Brand,
 * Hardware, DisplayFirmware, TVToolsVersion and ScheduleLevelFullPath on Computers, so those
 * columns must exist before it runs.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using QuaviZo.sources;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations;

public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
{
    /// <summary>
    /// Migre les données hardware depuis Param1 vers les colonnes structurées
    /// Parse Param1 pour extraire: Brand, Hardware, DisplayFirmware, Version, ScheduleLevelFullPath
    /// </summary>
    public async Task MigrateHardwareInfoAsync(SqlConnection connection)
    {
        // The outer catch only logs and returns, so a failed SELECT or a closed connection never
        // reaches the caller; the caller cannot tell a failed migration from one that had nothing
        // to do.
        try
        {
            _logger.LogInformation("[UpdateDatabaseStructure_Computers] Migration des données hardware - START");

            // A row is picked only if it has Param1 and at least one of the five target columns is
            // still null, so rows fully migrated earlier are skipped on later runs. The UPDATE
            // below still rewrites all five columns of each picked row, not only the null ones.
            string selectQuery = @"
                    SELECT compteurLANVORIX, Param1
                    FROM Computers
                    WHERE Param1 IS NOT NULL
                      AND (Brand IS NULL OR Hardware IS NULL OR DisplayFirmware IS NULL OR TVToolsVersion IS NULL OR ScheduleLevelFullPath IS NULL)";

            using var selectCommand = new SqlCommand(selectQuery, connection);
            // Every row is buffered into a list first, because the UPDATEs below reuse the same
            // connection and cannot run while this reader is still open.
            using var reader = await selectCommand.ExecuteReaderAsync();
        
            // The list holds each row's integer key and its raw Param1 text, and it drives the
            // second pass below.
            var devicesToParse = new List<(int Id, string Param1)>();
        
            while (await reader.ReadAsync())
            {
                int id = reader.GetInt32(0);
                // Column 0 is read with GetInt32, so compteurLANVORIX must be an INT. A DBNull in
                // Param1 becomes a C# null rather than throwing.
                string? param1 = reader.IsDBNull(1) ? null : reader.GetString(1);

                // Empty and whitespace-only Param1 values pass the SQL filter but are dropped
                // here, so they are never counted as devices to migrate.
                if (!string.IsNullOrWhiteSpace(param1))
                {
                    devicesToParse.Add((id, param1));
                }
            }

            // Closing the reader frees the connection for the UPDATE commands. Without MARS, SQL
            // Server rejects a second command while a data reader is open on the connection.
            await reader.CloseAsync();

            _logger.LogInformation("[UpdateDatabaseStructure_Computers] {Count} devices à migrer", devicesToParse.Count);

            // Counts only rows whose UPDATE finished without an exception, so it can end below
            // devicesToParse.Count.
            int migratedCount = 0;

            foreach (var device in devicesToParse)
            {
                int id = device.Id;
                string? param1 = device.Param1;
                // Each device has its own try, so a Param1 that fails to parse or an UPDATE that
                // fails is logged and skipped, and the loop goes on with the next device.
                try
                {
                    // Utiliser la classe TVTComputer pour parser Param1
                    var tempComputer = new QuaviZo.sources.TVTComputer { Param1 = param1 };
                    // Brand, Hardware, Display and version are read from this instance after
                    // putArgument has run, so this call must come before the parameters are built
                    // below.
                    tempComputer.putArgument();

                    // Parser le chemin complet du niveau depuis Param1 (type 12)
                    string? scheduleLevelFullPath = null;
                    if (!string.IsNullOrWhiteSpace(param1))
                    {
                        // Param1 is split on the '¤' character into entries. For example,
                        // "a¤12,X/Y¤b" gives three entries; the second starts with "12,", so
                        // Substring(3) yields "X/Y". The break keeps the first such entry only,
                        // and when none matches the path stays null.
                        var args = param1.Split('¤');
                        foreach (var arg in args)
                        {
                            // The check is an ordinal-sensitive prefix match on the three
                            // characters "12,", so an entry such as "120,..." does not match.
                            if (arg.StartsWith("12,"))
                            {
                                scheduleLevelFullPath = arg.Substring(3);
                                break;
                            }
                        }
                    }

                    // Mettre à jour la base de données
                    string updateQuery = @"
                            UPDATE Computers
                            SET Brand = @Brand,
                                Hardware = @Hardware,
                                DisplayFirmware = @DisplayFirmware,
                                TVToolsVersion = @TVToolsVersion,
                                ScheduleLevelFullPath = @ScheduleLevelFullPath
                            WHERE compteurLANVORIX = @Id";

                    // A new command is built for each device, with Id in the WHERE clause, so each
                    // UPDATE touches at most the one row read earlier.
                    using var updateCommand = new SqlCommand(updateQuery, connection);
                    updateCommand.Parameters.AddWithValue("@Id", id);
                    // A null property becomes DBNull.Value, which writes SQL NULL. A row left with
                    // any null column still matches the SELECT filter and is parsed again on the
                    // next run.
                    updateCommand.Parameters.AddWithValue("@Brand", tempComputer.Brand ?? (object)DBNull.Value);
                    updateCommand.Parameters.AddWithValue("@Hardware", tempComputer.Hardware ?? (object)DBNull.Value);
                    // The parsed Display property is stored in the DisplayFirmware column, and
                    // version is stored in TVToolsVersion.
                    updateCommand.Parameters.AddWithValue("@DisplayFirmware", tempComputer.Display ?? (object)DBNull.Value);
                    updateCommand.Parameters.AddWithValue("@TVToolsVersion", tempComputer.version ?? (object)DBNull.Value);
                    updateCommand.Parameters.AddWithValue("@ScheduleLevelFullPath", scheduleLevelFullPath ?? (object)DBNull.Value);
                

                    await updateCommand.ExecuteNonQueryAsync();
                    // Counted only after ExecuteNonQueryAsync returns, even when no row matched
                    // the Id.
                    migratedCount++;
                }
                catch (Exception ex)
                {
                    // The warning is logged with the device key, and the row stays as it was, so a
                    // later run selects it again.
                    _logger.LogWarning(ex, "[UpdateDatabaseStructure_Computers] Impossible de parser Param1 pour device {Id}", id);
                }
            }

            // The summary shows successes against the number of non-blank rows picked. For
            // example, 40/42 means two devices hit the per-device catch.
            _logger.LogInformation("[UpdateDatabaseStructure_Computers] {MigratedCount}/{TotalCount} devices migrés avec succès",
                migratedCount, devicesToParse.Count);
        

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[UpdateDatabaseStructure_Computers] Erreur lors de la migration des données hardware");
        }
    }

    /// <summary>
    /// Crée les tables DataHub pour l'architecture centralisée simplifiée
    /// </summary>
    public async Task CreateDataHubTablesAsync(SqlConnection connection)
    {
        try
        {
            // Tables are created before their columns, and columns before the indexes that name
            // them, because an index cannot reference a column that does not exist yet.
            _logger.LogInformation("Création des tables DataHub (architecture simplifiée)...");

            // Table DataHubApiKeys
            await this.CreateTableSQLAsync(connection, "DataHubApiKeys", "Id");
            // Each field is added through the shared CreateFieldSQLAsync helper with a table name,
            // a column name and a SQL type string that goes into the column definition.
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "ServerId", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "ClientName", "NVARCHAR(200)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "ApiKeyPrefix", "NVARCHAR(20)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "ApiKeyHash", "NVARCHAR(500)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "AccessLevel", "NVARCHAR(20)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "IsActive", "BIT");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "CreatedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "LastUsedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "TotalRequests", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "LastIpAddress", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "ExpiresAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "RateLimitPerMinute", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubApiKeys", "MaxRecordSets", "INT");
            // The unique index on ServerId allows at most one DataHubApiKeys row for each ServerId
            // value, and it is created only after that column has been added above.
            await this.CreateUniqueIndexSQLAsync(connection, "DataHubApiKeys", "UQ_DataHubApiKeys_ServerId", "ServerId");

            // Table DataHubMappings
            await this.CreateTableSQLAsync(connection, "DataHubMappings", "Id");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "ClientServerId", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "ClientRecordSetId", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "ServerRecordSetId", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "SourceUrl", "NVARCHAR(2000)");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "SourceHash", "NVARCHAR(64)");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "CreatedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "LastAccessedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "LastSyncedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "AccessCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubMappings", "CreatedByServerId", "NVARCHAR(50)");
            // The column list is passed as one comma-separated string, which makes a composite
            // unique key: one mapping row for each ClientServerId and ClientRecordSetId pair.
            await this.CreateUniqueIndexSQLAsync(connection, "DataHubMappings", "UQ_DataHubMappings_ClientServer", "ClientServerId, ClientRecordSetId");
            // These are non-unique indexes, so several mappings may share a SourceHash or a
            // ServerRecordSetId.
            await this.CreateIndexSQLAsync(connection, "DataHubMappings", "IX_DataHubMappings_SourceHash", "SourceHash");
            await this.CreateIndexSQLAsync(connection, "DataHubMappings", "IX_DataHubMappings_ServerRecordSetId", "ServerRecordSetId");

            // Table DataHubSubscriptions
            await this.CreateTableSQLAsync(connection, "DataHubSubscriptions", "Id");
            await this.CreateFieldSQLAsync(connection, "DataHubSubscriptions", "ServerId", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DataHubSubscriptions", "MappingId", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubSubscriptions", "SubscribedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubSubscriptions", "LastHeartbeatAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubSubscriptions", "IsActive", "BIT");
            // The composite unique key allows one subscription row for each ServerId and MappingId
            // pair. The two single-column indexes below support lookups by either column alone.
            await this.CreateUniqueIndexSQLAsync(connection, "DataHubSubscriptions", "UQ_DataHubSubscriptions_ServerMapping", "ServerId, MappingId");
            await this.CreateIndexSQLAsync(connection, "DataHubSubscriptions", "IX_DataHubSubscriptions_ServerId", "ServerId");
            await this.CreateIndexSQLAsync(connection, "DataHubSubscriptions", "IX_DataHubSubscriptions_MappingId", "MappingId");

            // Table DataHubCleanupLog
            await this.CreateTableSQLAsync(connection, "DataHubCleanupLog", "Id");
            // DataHubCleanupLog gets columns but no index, and nothing in this method writes to
            // it.
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "CleanedAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "RecordSetId", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "MappingId", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "Reason", "NVARCHAR(200)");
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "InactiveDays", "INT");
            await this.CreateFieldSQLAsync(connection, "DataHubCleanupLog", "SubscriberCount", "INT");

            // Table RecordSetCache - Ajouter colonnes DataHub Managed (architecture simplifiée)
            await this.CreateFieldSQLAsync(connection, "RecordSetCache", "IsDataHubManaged", "BIT");
            // These three columns are added to the existing RecordSetCache table, which this
            // method does not create, so that table must already exist.
            await this.CreateFieldSQLAsync(connection, "RecordSetCache", "DataHubMappingId", "INT");
            await this.CreateFieldSQLAsync(connection, "RecordSetCache", "DataHubLastSync", "DATETIME2");

            // Table RssAppRateLimit - Persistance du Rate Limiter pour coordination interne
            await this.CreateTableSQLAsync(connection, "RssAppRateLimit", "Id");
            await this.CreateFieldSQLAsync(connection, "RssAppRateLimit", "LastRequestAt", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "RssAppRateLimit", "ProcessId", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "RssAppRateLimit", "OperationName", "NVARCHAR(200)");
            // This is the only field call here that passes a fifth argument, a default clause, so
            // CreatedAt is filled with the current UTC time when an insert leaves it out.
            await this.CreateFieldSQLAsync(connection, "RssAppRateLimit", "CreatedAt", "DATETIME2", "DEFAULT GETUTCDATE()");
            await this.CreateIndexSQLAsync(connection, "RssAppRateLimit", "IX_RssAppRateLimit_LastRequestAt", "LastRequestAt");

            _logger.LogInformation("Tables DataHub créées avec succès (architecture simplifiée)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création des tables DataHub");
            // Unlike the migration and seed methods, this one rethrows after logging, so a schema
            // failure stops whatever called it.
            throw;
        }
    }

    /// <summary>
    /// Initialise les données de test pour DataHub (optionnel)
    /// </summary>
    public async Task InitializeDataHubDataAsync(SqlConnection connection)
    {
        try
        {
            _logger.LogInformation("Initialisation des données DataHub...");

            // Créer une API Key de test si la table est vide
            var checkQuery = "SELECT COUNT(*) FROM DataHubApiKeys";
            // COUNT(*) over the whole table decides the seeding, so running this again after any
            // row exists inserts nothing.
            using var checkCommand = new SqlCommand(checkQuery, connection);
            // Convert.ToInt32 turns the scalar COUNT(*) result into an int for the zero test
            // below.
            int count = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

            // The row is inserted only when the table is empty, so at most one seed row comes from
            // this method, however many times it runs.
            if (count == 0)
            {
                _logger.LogInformation("Aucune API Key trouvée. Création d'une clé de test...");

                // IsActive, CreatedAt, TotalRequests, RateLimitPerMinute and MaxRecordSets are
                // written as literals in the SQL (1, GETUTCDATE(), 0, 60, 100). Only the five text
                // columns are parameters.
                var insertQuery = @"
                        INSERT INTO DataHubApiKeys (
                            ServerId, ClientName, ApiKeyPrefix, ApiKeyHash,
                            AccessLevel, IsActive, CreatedAt, TotalRequests,
                            RateLimitPerMinute, MaxRecordSets
                        ) VALUES (
                            @ServerId, @ClientName, @ApiKeyPrefix, @ApiKeyHash,
                            @AccessLevel, 1, GETUTCDATE(), 0,
                            60, 100
                        )";

                // All parameter values are fixed strings. AccessLevel is set to "read", and
                // ExpiresAt and LastUsedAt stay NULL because they are not in the column list.
                using var insertCommand = new SqlCommand(insertQuery, connection);
                insertCommand.Parameters.AddWithValue("@ServerId", "test-server");
                insertCommand.Parameters.AddWithValue("@ClientName", "Test Server (Development)");
                insertCommand.Parameters.AddWithValue("@ApiKeyPrefix", "DH_test");
                insertCommand.Parameters.AddWithValue("@ApiKeyHash", "DH_test_DEVELOPMENT_KEY_REPLACE_IN_PRODUCTION");
                insertCommand.Parameters.AddWithValue("@AccessLevel", "read");

                // The insert relies on the unique index on ServerId created in
                // CreateDataHubTablesAsync, so that method must have run before this one.
                await insertCommand.ExecuteNonQueryAsync();

                _logger.LogWarning("API Key de test créée : DH_test_DEVELOPMENT_KEY_REPLACE_IN_PRODUCTION");
                _logger.LogWarning("⚠️ IMPORTANT : Remplacer cette clé en production !");
            }

            _logger.LogInformation("Initialisation DataHub terminée");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a missing DataHubApiKeys table or a failed
            // insert leaves the caller running with no seed row.
            _logger.LogError(ex, "Erreur lors de l'initialisation des données DataHub");
        }
    }

    /// <summary>
    /// Crée les tables de déploiement OTA V2 si elles n'existent pas
    /// </summary>
    public async Task CreateDeploymentTablesAsync(SqlConnection connection)
    {
        try
        {
            _logger.LogInformation("[UpdateDatabaseStructure_Deployments] Création des tables de déploiement OTA V2 - START");

            // Table DeploymentConfigurations
            await this.CreateTableSQLAsync(connection, "DeploymentConfigurations", "Id");
            // The five deployment tables are built in the same order as in the DataHub method:
            // table, then columns, then indexes.
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "ScheduleLevelId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "ScheduleLevelPath", "NVARCHAR(500)");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "ClientName", "NVARCHAR(200)");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "TargetVersion", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "CreatedDate", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "CreatedByUserId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "StartDate", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "InterRingDelayHours", "INT");
            // DECIMAL(5,2) holds values from -999.99 to 999.99 with two decimals, so a rate such
            // as 12.5 is stored as 12.50.
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "MaxFailureRatePercent", "DECIMAL(5,2)");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "Status", "NVARCHAR(20)");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "CurrentRing", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "TotalDevices", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "UpdatedDevices", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "FailedDevices", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "StoreLevelIndex", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "DeviceType", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentConfigurations", "SourceConfigId", "INT");
            // Each child table below stores the Id of its parent in an INT column with its own
            // index, but this method creates no foreign-key constraints between them.
            await this.CreateIndexSQLAsync(connection, "DeploymentConfigurations", "IX_DeployConfig_ScheduleLevel", "ScheduleLevelId");

            // Table DeploymentFamilies
            await this.CreateTableSQLAsync(connection, "DeploymentFamilies", "Id");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "DeploymentConfigId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "Brand", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "Hardware", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "TotalDeviceCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "UpdatedCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "FailedCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentFamilies", "LastUpdateDate", "DATETIME2");
            await this.CreateIndexSQLAsync(connection, "DeploymentFamilies", "IX_DeploymentFamily_Config", "DeploymentConfigId");

            // Table DeploymentSubFamilies
            await this.CreateTableSQLAsync(connection, "DeploymentSubFamilies", "Id");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "FamilyId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "DisplayFirmware", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "IsIncluded", "BIT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "DeviceCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "UpdatedCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "FailedCount", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "Ring2Count", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentSubFamilies", "LastUpdateDate", "DATETIME2");
            await this.CreateIndexSQLAsync(connection, "DeploymentSubFamilies", "IX_DeploymentSubFamily_Family", "FamilyId");
            // IsIncluded is a BIT column, so this index has at most three distinct keys: 0, 1 and
            // NULL.
            await this.CreateIndexSQLAsync(connection, "DeploymentSubFamilies", "IX_DeploymentSubFamily_Included", "IsIncluded");

            // Table DeploymentRingDevices
            await this.CreateTableSQLAsync(connection, "DeploymentRingDevices", "Id");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "DeploymentConfigId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "RingNumber", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "DeviceId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "DeviceName", "NVARCHAR(200)");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "Brand", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "Hardware", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "DisplayFirmware", "NVARCHAR(100)");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "AssignedDate", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "UpdateStatus", "NVARCHAR(20)");
            await this.CreateFieldSQLAsync(connection, "DeploymentRingDevices", "UpdateDate", "DATETIME2");
            await this.CreateIndexSQLAsync(connection, "DeploymentRingDevices", "IX_RingDevices_Config", "DeploymentConfigId");
            await this.CreateIndexSQLAsync(connection, "DeploymentRingDevices", "IX_RingDevices_Ring", "RingNumber");
            await this.CreateIndexSQLAsync(connection, "DeploymentRingDevices", "IX_RingDevices_Device", "DeviceId");
            // The composite index on DeploymentConfigId and RingNumber comes in addition to the
            // two single-column indexes on those same columns.
            await this.CreateIndexSQLAsync(connection, "DeploymentRingDevices", "IX_RingDevices_Config_Ring", "DeploymentConfigId, RingNumber");

            // Table DeploymentLogs
            await this.CreateTableSQLAsync(connection, "DeploymentLogs", "Id");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "DeploymentConfigId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "Timestamp", "DATETIME2");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "EventType", "NVARCHAR(50)");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "Ring", "INT");
            // NVARCHAR(MAX) leaves Message without a fixed length, and no index is created on it.
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "Message", "NVARCHAR(MAX)");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "DeviceId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "FamilyId", "INT");
            await this.CreateFieldSQLAsync(connection, "DeploymentLogs", "UserId", "INT");
            await this.CreateIndexSQLAsync(connection, "DeploymentLogs", "IX_DeploymentLog_Config", "DeploymentConfigId");

            // The "5 tables" in the message matches the five CreateTableSQLAsync calls in this
            // method.
            _logger.LogInformation("Tables de déploiement OTA V2 créées avec succès (5 tables)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création des tables de déploiement");
            // The error is rethrown after logging, the same as in CreateDataHubTablesAsync.
            throw;
        }
    }

    /// <summary>
    /// Ajoute les colonnes d'enrichissement pour le monitoring des devices
    /// </summary>
    public async Task AddDeviceEnrichmentStructureAsync(SqlConnection connection)
    {
        _logger.LogInformation("[DBUpdate] Starting device enrichment structure update");

        // The Computers columns are added before the DeviceLocations table is built. Neither
        // private step catches exceptions itself, so any failure reaches this catch, is logged
        // once, and is rethrown.
        try
        {
            // 1. Ajouter les colonnes à la table Computers
            await AddDeviceEnrichmentColumnsAsync(connection);

            // 2. Créer la table DeviceLocations
            await CreateDeviceLocationsTableAsync(connection);

            // This line is reached only if both steps finished without throwing. A foreign-key
            // failure inside the second step is swallowed by its own helper and still ends here.
            _logger.LogInformation("[DBUpdate] Device enrichment structure update completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DBUpdate] Error during device enrichment structure update");
            // The rethrow passes the original exception from either private step on to the caller.
            throw;
        }
    }

    /// <summary>
    /// Ajoute les colonnes d'enrichissement à la table Computers
    /// </summary>
    private async Task AddDeviceEnrichmentColumnsAsync(SqlConnection connection)
    {
        _logger.LogInformation("[DBUpdate] Adding device enrichment columns to Computers table");

        // Colonne currentElement: Dernier élément joué (nom de fichier)
        await CreateFieldSQLAsync(connection, "Computers", "currentElement", "NVARCHAR(500)");

        // Colonne Schedule: Nom du planning actif
        await CreateFieldSQLAsync(connection, "Computers", "Schedule", "NVARCHAR(200)");

        // Colonne lastUpdateTime: Dernière communication
        await CreateFieldSQLAsync(connection, "Computers", "lastUpdateTime", "DATETIME2");

        // Colonne lastMediaChangeTime: Dernier changement de média
        await CreateFieldSQLAsync(connection, "Computers", "lastMediaChangeTime", "DATETIME2");

        // Colonne alarmFlag: Alarme active
        await CreateFieldSQLAsync(connection, "Computers", "alarmFlag", "BIT");

        // Colonne alarmDate: Date de déclenchement de l'alarme
        await CreateFieldSQLAsync(connection, "Computers", "alarmDate", "DATETIME2");

        // Index pour améliorer les performances des requêtes de monitoring
        await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_LastUpdateTime", "lastUpdateTime");
        // Each new monitoring column gets its own single-column index, four in all, created after
        // its column exists.
        await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_AlarmFlag", "alarmFlag");
        await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_CurrentElement", "currentElement");
        await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_LastMediaChangeTime", "lastMediaChangeTime");

        // All six columns are added to the existing Computers table, so that table must already
        // exist.
        _logger.LogInformation("[DBUpdate] Device enrichment columns added successfully");
    }

    /// <summary>
    /// Crée la table DeviceLocations pour les coordonnées GPS et adresses
    /// </summary>
    private async Task CreateDeviceLocationsTableAsync(SqlConnection connection)
    {
        _logger.LogInformation("[DBUpdate] Creating DeviceLocations table");

        // Créer la table DeviceLocations
        await CreateTableSQLAsync(connection, "DeviceLocations", "compteur");

        // Colonnes pour l'adresse postale
        await CreateFieldSQLAsync(connection, "DeviceLocations", "address", "NVARCHAR(500)");
        // The table is created with "compteur" as the key column passed to CreateTableSQLAsync.
        // The foreign key below ties this same column to Computers.compteur.
        await CreateFieldSQLAsync(connection, "DeviceLocations", "city", "NVARCHAR(100)");
        await CreateFieldSQLAsync(connection, "DeviceLocations", "postalCode", "NVARCHAR(20)");
        await CreateFieldSQLAsync(connection, "DeviceLocations", "country", "NVARCHAR(100)");

        // Colonnes pour les coordonnées GPS
        await CreateFieldSQLAsync(connection, "DeviceLocations", "latitude", "DECIMAL(10, 8)");
        // DECIMAL(10,8) allows values up to ±99.99999999 and DECIMAL(11,8) up to ±999.99999999,
        // which covers latitude up to ±90 and longitude up to ±180 with eight decimal places.
        await CreateFieldSQLAsync(connection, "DeviceLocations", "longitude", "DECIMAL(11, 8)");

        // Âge des données
        await CreateFieldSQLAsync(connection, "DeviceLocations", "lastUpdated", "DATETIME2");

        // Index pour améliorer les performances
        await CreateIndexSQLAsync(connection, "DeviceLocations", "IX_DeviceLocations_LatLong", "latitude, longitude");
        // The composite index on latitude and longitude and the single index on city are both
        // created before the foreign key is added.
        await CreateIndexSQLAsync(connection, "DeviceLocations", "IX_DeviceLocations_City", "city");

        // Créer la contrainte de clé étrangère pour l'intégrité référentielle
        await CreateForeignKeyIfNotExistsAsync(connection, "DeviceLocations", "FK_DeviceLocations_Computers",
            "compteur", "Computers", "compteur");

        // This message is logged even when the foreign key could not be created, because that
        // helper only logs a warning.
        _logger.LogInformation("[DBUpdate] DeviceLocations table created successfully");
    }

    /// <summary>
    /// Helper method pour créer une FOREIGN KEY si elle n'existe pas
    /// </summary>
    private async Task CreateForeignKeyIfNotExistsAsync(SqlConnection connection, string tableName, string constraintName,
        string columnName, string referencedTable, string referencedColumn)
    {
        try
        {
            // Vérifier si la contrainte existe déjà
            var checkQuery = @"
                    SELECT COUNT(*)
                    FROM sys.foreign_keys
                    WHERE name = @ConstraintName
                      AND parent_object_id = OBJECT_ID(@TableName)";

            // The constraint is looked up by name and by parent table in sys.foreign_keys. If the
            // table name does not resolve, OBJECT_ID returns NULL, nothing matches, and the count
            // is 0.
            using var checkCommand = new SqlCommand(checkQuery, connection);
            checkCommand.Parameters.AddWithValue("@ConstraintName", constraintName);
            checkCommand.Parameters.AddWithValue("@TableName", tableName);

            // COUNT(*) returns a SQL int, so the direct (int) cast of the scalar result works
            // here.
            int exists = (int)await checkCommand.ExecuteScalarAsync();

            // The constraint is created only when no constraint with this name exists on this
            // table, so running this again does not add a second one.
            if (exists == 0)
            {
                // Créer la contrainte
                var createQuery = $@"
                        ALTER TABLE [{tableName.Replace("]", "]]")}]
                        ADD CONSTRAINT [{constraintName.Replace("]", "]]")}]
                        FOREIGN KEY ([{columnName.Replace("]", "]]")}])
                        REFERENCES [{referencedTable.Replace("]", "]]")}]([{referencedColumn.Replace("]", "]]")}])";

                // Each name is wrapped in square brackets with any ']' doubled, so a name with a
                // bracket in it stays one quoted identifier. The ALTER TABLE uses SQL Server's
                // default WITH CHECK, so it fails if existing rows point at missing referenced
                // keys.
                using var createCommand = new SqlCommand(createQuery, connection);
                await createCommand.ExecuteNonQueryAsync();

                _logger.LogInformation("[DBUpdate] Foreign key {ConstraintName} created on {TableName}", constraintName, tableName);
            }
            else
            {
                // The debug message records that the constraint was already there, and nothing is
                // changed.
                _logger.LogDebug("[DBUpdate] Foreign key {ConstraintName} already exists on {TableName}", constraintName, tableName);
            }
        }
        catch (Exception ex)
        {
            // Failures are downgraded to a warning and not rethrown, so a missing table or a
            // rejected constraint does not stop the table setup that called this helper.
            _logger.LogWarning(ex, "[DBUpdate] Error creating foreign key {ConstraintName} on {TableName}", constraintName, tableName);
        }
    }
}
