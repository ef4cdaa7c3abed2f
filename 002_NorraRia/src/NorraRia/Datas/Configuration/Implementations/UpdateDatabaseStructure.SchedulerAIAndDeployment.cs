/*
 * Extends the SQL Server schema over one open SqlConnection. It installs procedures that let
 * scheduler instances hold expiring per-task rows in TaskLocks, refresh execution heartbeats and
 * fail executions whose heartbeat went stale. It also builds AI usage, pricing and budget tables,
 * a refresh-token table, and deployment and eligibility columns and indexes on Computers, always
 * creating a table before its columns and columns before their indexes. The AI, authentication and
 * Computers-column methods rethrow failures, while the procedure, index and migration steps log
 * them and continue. A final migration fills ScheduleLevelFullPath from each device's Param1 text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations
{
    public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
    {
        /// <summary>
        /// Create task scheduler stored procedures
        /// </summary>
        private async Task CreateTaskSchedulerStoredProceduresAsync(SqlConnection connection)
        {
            // Each of the three scripts is wrapped in IF NOT EXISTS over sys.procedures and
            // creates the procedure through EXEC, because CREATE PROCEDURE must be alone in its
            // batch. An existing procedure is left untouched, so edits to a body here never reach
            // a database that already has it. Quotes inside each body are doubled ('') because the
            // body is itself a T-SQL string literal.
            try
            {
                // Procédure pour acquérir un verrou
                var lockProcSQL = @"
                    IF NOT EXISTS (SELECT * FROM sys.procedures WHERE name = 'TryAcquireTaskLock')
                    BEGIN
                        EXEC('
                        CREATE PROCEDURE TryAcquireTaskLock
                            @TaskId INT,
                            @InstanceId NVARCHAR(255),
                            @LockDuration INT
                        AS
                        BEGIN
                            SET NOCOUNT ON;
                            
                            BEGIN TRANSACTION;
                            
                            -- Nettoyer les verrous expirés
                            DELETE FROM TaskLocks 
                            WHERE ExpiresAt < GETUTCDATE();
                            
                            -- Essayer d''acquérir le verrou
                            IF NOT EXISTS (SELECT 1 FROM TaskLocks WITH (UPDLOCK, HOLDLOCK) WHERE TaskId = @TaskId)
                            BEGIN
                                INSERT INTO TaskLocks (TaskId, LockedBy, LockedAt, ExpiresAt)
                                VALUES (@TaskId, @InstanceId, GETUTCDATE(), DATEADD(SECOND, @LockDuration, GETUTCDATE()));
                                
                                COMMIT TRANSACTION;
                                RETURN 1; -- Succès
                            END
                            ELSE
                            BEGIN
                                ROLLBACK TRANSACTION;
                                RETURN 0; -- Échec
                            END
                        END
                        ')
                    END";

                // TryAcquireTaskLock first purges every expired row, then inserts one for @TaskId
                // only if no row remains, returning 1 on success and 0 otherwise. UPDLOCK with
                // HOLDLOCK keeps an update range lock on that key until the transaction ends, so a
                // concurrent call for the same TaskId waits rather than also seeing no row.
                // Example: @LockDuration 300 sets ExpiresAt five minutes after GETUTCDATE().
                using (var cmd = new SqlCommand(lockProcSQL, connection))
                {
                    // This only defines or skips the procedure; nothing is executed and no result
                    // is read.
                    await cmd.ExecuteNonQueryAsync();
                }

                // Procédure pour libérer un verrou
                var releaseLockProcSQL = @"
                    IF NOT EXISTS (SELECT * FROM sys.procedures WHERE name = 'ReleaseTaskLock')
                    BEGIN
                        EXEC('
                        CREATE PROCEDURE ReleaseTaskLock
                            @TaskId INT,
                            @InstanceId NVARCHAR(255)
                        AS
                        BEGIN
                            SET NOCOUNT ON;
                            
                            DELETE FROM TaskLocks 
                            WHERE TaskId = @TaskId AND LockedBy = @InstanceId;
                            
                            RETURN @@ROWCOUNT;
                        END
                        ')
                    END";

                // ReleaseTaskLock deletes only rows whose LockedBy equals @InstanceId, so one
                // instance cannot drop a row another instance now holds. It returns the deleted
                // row count, which is 0 when the row had already expired and been purged or been
                // taken over.
                using (var cmd = new SqlCommand(releaseLockProcSQL, connection))
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                // Procédure pour nettoyer les tâches zombies
                var cleanZombieProcSQL = @"
                    IF NOT EXISTS (SELECT * FROM sys.procedures WHERE name = 'CleanZombieTasks')
                    BEGIN
                        EXEC('
                        CREATE PROCEDURE CleanZombieTasks
                            @TimeoutMinutes INT = 30
                        AS
                        BEGIN
                            SET NOCOUNT ON;
                            
                            DECLARE @ZombieCount INT;
                            
                            -- Marquer comme échouées les exécutions zombies
                            UPDATE TaskExecutions
                            SET Status = 3, -- Failed
                                EndTime = GETUTCDATE(),
                                ErrorMessage = ''Task marked as zombie after timeout''
                            WHERE Status = 1 -- Running
                                AND DATEDIFF(MINUTE, LastHeartbeat, GETUTCDATE()) > @TimeoutMinutes;
                            
                            SET @ZombieCount = @@ROWCOUNT;
                            
                            -- Nettoyer les verrous des tâches zombies
                            DELETE FROM TaskLocks
                            WHERE ExpiresAt < GETUTCDATE();
                            
                            SELECT @ZombieCount AS ZombiesKilled;
                        END
                        ')
                    END";

                // CleanZombieTasks turns Status 1 executions into Status 3 when LastHeartbeat is
                // more than @TimeoutMinutes old, stamps EndTime and a fixed message, purges
                // expired locks and selects the count it marked. DATEDIFF counts minute boundaries
                // crossed, so with the default 30, a heartbeat just under 31 minutes old can still
                // yield 30 and survive. A NULL LastHeartbeat makes DATEDIFF NULL, so that row is
                // never marked.
                using (var cmd = new SqlCommand(cleanZombieProcSQL, connection))
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Task scheduler stored procedures created/verified");
                AjouteDebugSQL("Task scheduler stored procedures created");
            }
            catch (Exception ex)
            {
                // A failure in any script skips the remaining ones and is only logged; unlike the
                // heartbeat method, _error is not set, and the caller carries on.
                _logger.LogError(ex, "Error creating task scheduler stored procedures");
                AjouteDebugSQL($"Error creating stored procedures: {ex.Message}");
            }
        }

        /// <summary>
        /// Create the UpdateTaskHeartbeat stored procedure
        /// </summary>
        private async Task CreateUpdateTaskHeartbeatProcedureAsync(SqlConnection connection)
        {
            try
            {
                // This script has no existence check, so it fails once the procedure exists; the
                // catch below turns that into a logged error and sets _error. Its WHERE uses
                // Status = 1 for running executions, as CleanZombieTasks does.
                var sql = @"
-- Version: 1.0.1
CREATE PROCEDURE UpdateTaskHeartbeat
    @ExecutionId INT
AS
BEGIN
    SET NOCOUNT ON;
    
    UPDATE TaskExecutions 
    SET LastHeartbeat = GETUTCDATE()
    WHERE Id = @ExecutionId AND Status = 1; -- Running
    
    RETURN @@ROWCOUNT;
END";

                // The leading comment line in the script is allowed, because CREATE PROCEDURE only
                // has to be the first statement of its batch, not its first text.
                using var command = new SqlCommand(sql, connection);
                await command.ExecuteNonQueryAsync();

                _logger.LogInformation("UpdateTaskHeartbeat procedure created successfully");
            }
            catch (Exception ex)
            {
                // _error is replaced, not appended to, so it holds only the text of this latest
                // failure.
                _error = $"CreateUpdateTaskHeartbeatProcedure error={ex.Message}";
                _logger.LogError(ex, "Error creating UpdateTaskHeartbeat procedure");
                AjouteDebugSQL(_error);
            }
        }

        /// <summary>
        /// Create AI usage tracking tables
        /// </summary>
        public async Task CreateAITrackingTablesAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_AI] Création des tables de tracking IA - START");

                // Table AIUsageMetrics
                await CreateTableSQLAsync(connection, "AIUsageMetrics", "Id");
                // Columns are added one call at a time in order. A throw from any of them stops
                // the method before the later columns, the other two tables and the default
                // prices, and the catch below rethrows it.
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "Provider", "NVARCHAR(50)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "Application", "NVARCHAR(100)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "Model", "NVARCHAR(100)", null);
                // RecordSetId and UserId are plain INT columns; no foreign key to any other table
                // is declared here.
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "RecordSetId", "INT", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "UserId", "INT", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "RequestId", "UNIQUEIDENTIFIER", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "InputTokens", "INT", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "OutputTokens", "INT", null);
                // TotalTokens is an ordinary column, not computed from InputTokens and
                // OutputTokens, so writers must fill it themselves; the same holds for
                // TotalCostCents.
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "TotalTokens", "INT", null);
                // DECIMAL(10,4) keeps six digits before the point and four after, so a value such
                // as 0.0150 survives without rounding.
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "InputCostCents", "DECIMAL(10,4)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "OutputCostCents", "DECIMAL(10,4)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "TotalCostCents", "DECIMAL(10,4)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "ResponseTimeMs", "INT", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "IsSuccess", "BIT", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "ErrorMessage", "NVARCHAR(MAX)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "RequestType", "NVARCHAR(50)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "SourceLanguage", "NVARCHAR(10)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "TargetLanguage", "NVARCHAR(10)", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "ContentLength", "INT", null);
                // CreatedDate and CreatedMonth are separate plain columns beside CreatedAt;
                // nothing here derives them, so date filtering through IX_AI_CreatedDate only
                // finds rows whose writers set CreatedDate.
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "CreatedAt", "DATETIME2", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "CreatedDate", "DATE", null);
                await CreateFieldSQLAsync(connection, "AIUsageMetrics", "CreatedMonth", "INT", null);

                // Index pour AIUsageMetrics
                await CreateIndexSQLAsync(connection, "AIUsageMetrics", "IX_AI_CreatedDate", "CreatedDate");
                // Key order matters: this composite index serves filters on Provider alone or on
                // Provider plus Application, but not on Application alone.
                await CreateIndexSQLAsync(connection, "AIUsageMetrics", "IX_AI_Provider_App", "Provider, Application");

                // Table AIModelPricing
                await CreateTableSQLAsync(connection, "AIModelPricing", "Id");
                await CreateFieldSQLAsync(connection, "AIModelPricing", "Provider", "NVARCHAR(50)", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "Model", "NVARCHAR(100)", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "InputPricePerMillion", "DECIMAL(10,2)", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "OutputPricePerMillion", "DECIMAL(10,2)", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "Currency", "NVARCHAR(10)", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "EffectiveDate", "DATE", null);
                await CreateFieldSQLAsync(connection, "AIModelPricing", "ExpiryDate", "DATE", null);
                // No index or uniqueness is created on AIModelPricing here, so nothing stops two
                // active rows for the same Provider and Model, or an ExpiryDate before
                // EffectiveDate.
                await CreateFieldSQLAsync(connection, "AIModelPricing", "IsActive", "BIT", null);

                // Table AIBudgetAlerts
                await CreateTableSQLAsync(connection, "AIBudgetAlerts", "Id");
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "Provider", "NVARCHAR(50)", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "Application", "NVARCHAR(100)", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "Period", "NVARCHAR(20)", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "BudgetEuros", "DECIMAL(10,2)", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "AlertThresholdPercent", "INT", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "EmailRecipients", "NVARCHAR(MAX)", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "IsActive", "BIT", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "CreatedDate", "DATETIME2", null);
                await CreateFieldSQLAsync(connection, "AIBudgetAlerts", "LastAlertDate", "DATETIME2", null);

                // This is logged before the default prices go in, so it appears even when that
                // insert later fails and leaves only a warning.
                _logger.LogInformation("[UpdateDatabaseStructure_AI] Tables de tracking IA créées avec succès");

                // Insérer les prix Claude par défaut
                await InsertDefaultPricingIfEmpty(connection);
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the caller sees any table, column or index failure.
                // Pricing failures never arrive here because InsertDefaultPricingIfEmpty catches
                // its own.
                _logger.LogError(ex, "[UpdateDatabaseStructure_AI] Erreur lors de la création des tables AI");
                throw;
            }
        }

        /// <summary>
        /// Insère les prix Claude par défaut si la table est vide
        /// </summary>
        private async Task InsertDefaultPricingIfEmpty(SqlConnection connection)
        {
            try
            {
                // Seeding runs only when the table is empty, so reruns never duplicate rows.
                // Edited or deleted prices are not restored unless every row is gone.
                var countCommand = new SqlCommand("SELECT COUNT(*) FROM AIModelPricing", connection);
                // COUNT(*) yields a SQL int, which unboxes directly to int here.
                var count = (int)await countCommand.ExecuteScalarAsync();

                if (count == 0)
                {
                    _logger.LogInformation("[UpdateDatabaseStructure_AI] Insertion des prix par défaut Claude");

                    // The three rows go in as one INSERT statement, so they are added together or
                    // not at all. EffectiveDate takes GETDATE(), the server's local time cut to a
                    // DATE, unlike the UTC times used by the scheduler procedures, and ExpiryDate
                    // is left NULL.
                    var insertCommand = new SqlCommand(@"
                        INSERT INTO AIModelPricing
                        (Provider, Model, InputPricePerMillion, OutputPricePerMillion, Currency, EffectiveDate, IsActive)
                        VALUES
                        ('Claude', 'claude-3-5-haiku-20241022', 1.00, 5.00, 'USD', GETDATE(), 1),
                        ('Claude', 'claude-3-5-sonnet-20241022', 3.00, 15.00, 'USD', GETDATE(), 1),
                        ('Claude', 'claude-3-opus-20240229', 15.00, 75.00, 'USD', GETDATE(), 1)
                    ", connection);

                    await insertCommand.ExecuteNonQueryAsync();
                    _logger.LogInformation("[UpdateDatabaseStructure_AI] Prix par défaut insérés");
                }
            }
            catch (Exception ex)
            {
                // A warning only: CreateAITrackingTablesAsync still completes, and the table can
                // stay empty until a later run finds it empty and seeds it.
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_AI] Impossible d'insérer les prix par défaut");
                // Ne pas bloquer si l'insertion échoue
            }
        }

        /// <summary>
        /// Add user authentication structure aligned with DB_OAuthSecurity_Enhancements.sql
        /// </summary>
        public async Task AddUserAuthenticationStructureAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Starting User Authentication structure update");

            try
            {
                // The called method catches its own errors around all of its schema work. This
                // catch and rethrow therefore fire only if its first log call throws, and a failed
                // table build still ends with the completed message below.
                await CreateUserRefreshTokensTableAsync(connection);
                _logger.LogInformation("[DBUpdate] User Authentication structure update completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DBUpdate] Error during User Authentication structure update");
                throw;
            }
        }

        /// <summary>
        /// Create UserRefreshTokens table aligned with DB_OAuthSecurity_Enhancements.sql
        /// </summary>
        private async Task CreateUserRefreshTokensTableAsync(SqlConnection connection)
        {
            _logger.LogInformation("[DBUpdate] Creating UserRefreshTokens table");

            try
            {
                // Table erstellen
                await CreateTableSQLAsync(connection, "UserRefreshTokens", "Id");

                // Alle Spalten aus dem SQL-Skript hinzufügen
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "Token", "NVARCHAR(255) NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "UserId", "INT NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "UserEmail", "NVARCHAR(255) NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "IssuedAt", "DATETIME2 NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "ExpiresAt", "DATETIME2 NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "IsRevoked", "BIT NOT NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "DeviceInfo", "NVARCHAR(1000) NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "IpAddress", "NVARCHAR(50) NULL", null);
                await CreateFieldSQLAsync(connection, "UserRefreshTokens", "JwtId", "NVARCHAR(255) NOT NULL", null);

                // Default-Werte setzen wie im SQL-Skript
                await AddDefaultConstraintSQLAsync(connection, "UserRefreshTokens", "IssuedAt", "GETUTCDATE()");
                // Defaults are added after their columns exist. The value is passed as a SQL
                // expression, so '0' makes new rows unrevoked unless the insert sets IsRevoked.
                await AddDefaultConstraintSQLAsync(connection, "UserRefreshTokens", "IsRevoked", "0");

                // Unique Index wie im SQL-Skript
                await CreateUniqueIndexSQLAsync(connection, "UserRefreshTokens", "UX_UserRefreshTokens_Token", "Token", null);

                _logger.LogInformation("[DBUpdate] UserRefreshTokens table created successfully");
            }
            catch (Exception ex)
            {
                // Any failure ends here, not only an existing table. Later columns, defaults or
                // the unique index are skipped and nothing is rethrown, so the caller cannot tell.
                _logger.LogWarning(ex, "[DBUpdate] UserRefreshTokens table may already exist");
            }
        }

        /// <summary>
        /// Ajoute les 9 colonnes de déploiement OTA à la table Computers
        /// </summary>
        public async Task AddDeploymentColumnsToComputersAsync(SqlConnection connection)
        {
            try
            {
                // Columns are added straight to Computers without CreateTableSQLAsync, so that
                // table must already exist.
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Ajout des colonnes de déploiement OTA - START");

                // Colonnes Famille TV (3)
                await CreateFieldSQLAsync(connection, "Computers", "Brand", "NVARCHAR(100)", null);
                await CreateFieldSQLAsync(connection, "Computers", "Hardware", "NVARCHAR(100)", null);
                await CreateFieldSQLAsync(connection, "Computers", "DisplayFirmware", "NVARCHAR(100)", null);

                // Colonnes TVTools et Affectation (3)
                await CreateFieldSQLAsync(connection, "Computers", "TVToolsVersion", "NVARCHAR(50)", null);
                await CreateFieldSQLAsync(connection, "Computers", "ScheduleLevelFullPath", "NVARCHAR(500)", null);
                // AssignedDeploymentRing here, and ActiveDeploymentConfigId below, are plain INT
                // columns with no foreign key declared.
                await CreateFieldSQLAsync(connection, "Computers", "AssignedDeploymentRing", "INT", null);

                // Colonnes État Déploiement (3)
                await CreateFieldSQLAsync(connection, "Computers", "DeploymentStatus", "NVARCHAR(20)", null);
                await CreateFieldSQLAsync(connection, "Computers", "ActiveDeploymentConfigId", "INT", null);
                await CreateFieldSQLAsync(connection, "Computers", "DeploymentLastUpdate", "DATETIME2", null);

                // The count in this message is fixed text, not measured; it reads 9 even when some
                // columns already existed.
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] 9 colonnes de déploiement créées avec succès");

                // Créer les index pour optimiser les requêtes
                await CreateDeploymentIndexesAsync(connection);

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Colonnes et index de déploiement OTA créés avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateDatabaseStructure_Computers] Erreur lors de la création des colonnes de déploiement");
                // Only column failures reach this rethrow. Index failures are swallowed inside
                // CreateDeploymentIndexesAsync, so the method can succeed with no indexes built.
                throw;
            }
        }

        /// <summary>
        /// Ajoute les 3 colonnes d'éligibilité manuelle déploiement OTA à la table Computers
        /// </summary>
        public async Task AddEligibilityColumnsToComputersAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Ajout des colonnes d'éligibilité - START");

                // Ajouter les 3 colonnes d'éligibilité
                await CreateFieldSQLAsync(connection, "Computers", "IsOtaEligible", "BIT NULL", null);
                // These columns are declared NULL, so existing rows get NULL, which is neither
                // true nor false. Queries must decide whether NULL counts as eligible.
                await CreateFieldSQLAsync(connection, "Computers", "CanIncludeInReports", "BIT NULL", null);
                await CreateFieldSQLAsync(connection, "Computers", "CanSendAlarms", "BIT NULL", null);

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] 3 colonnes d'éligibilité créées avec succès");

                // Créer les index d'éligibilité
                await CreateEligibilityIndexesAsync(connection);

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Colonnes et index d'éligibilité créés avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateDatabaseStructure_Computers] Erreur lors de la création des colonnes d'éligibilité");
                throw;
            }
        }

        /// <summary>
        /// Create indexes for eligibility columns in Computers table
        /// </summary>
        private async Task CreateEligibilityIndexesAsync(SqlConnection connection)
        {
            // The indexes are built in order, and the first failure skips the rest. The warning
            // blames existing indexes, but any error ends here and is not rethrown.
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Création des index d'éligibilité - START");

                // Index pour IsOtaEligible (filtrage rapide appareils éligibles OTA)
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_OtaEligible", "IsOtaEligible");

                // Index pour CanIncludeInReports (filtrage rapide appareils dans rapports)
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_Reports", "CanIncludeInReports");

                // Index pour CanSendAlarms (filtrage rapide appareils pour alarmes)
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_Alarms", "CanSendAlarms");

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] 3 index d'éligibilité créés avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_Computers] Impossible de créer les index d'éligibilité (peuvent déjà exister)");
            }
        }

        /// <summary>
        /// Builds four lookup indexes over the deployment columns. It must run after those columns
        /// exist, because an index on a missing column fails and is only logged as a warning here.
        /// Column order inside each index string decides which leading-column filters the index can
        /// serve.
        /// </summary>
        private async Task CreateDeploymentIndexesAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Création des index de déploiement - START");

                // Index pour affectation par famille TV
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_Family", "Brand, Hardware, DisplayFirmware");

                // Index pour affectation par niveau planification
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_ScheduleLevel", "ScheduleLevelFullPath");

                // Index pour gestion déploiement
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_Deployment", "ActiveDeploymentConfigId, DeploymentStatus");

                // Index pour filtrage par ring
                await CreateIndexSQLAsync(connection, "Computers", "IX_Computers_Ring", "AssignedDeploymentRing, DeploymentStatus");

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] 4 index de déploiement créés avec succès");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateDatabaseStructure_Computers] Impossible de créer les index de déploiement (peuvent déjà exister)");
            }
        }

        /// <summary>
        /// Migre les ScheduleLevelFullPath pour les devices existants
        /// Parse Param1 pour extraire les chemins complets de niveaux planification
        /// </summary>
        public async Task MigrateScheduleLevelFullPathAsync(SqlConnection connection)
        {
            try
            {
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] Migration ScheduleLevelFullPath - START");

                // Récupérer tous les devices ayant Param1 mais pas de ScheduleLevelFullPath
                var selectSql = @"
                    SELECT compteurLANVORIX, Param1
                    FROM Computers
                    WHERE Param1 IS NOT NULL
                      AND ScheduleLevelFullPath IS NULL";

                // Only rows with a non-NULL Param1 and no path yet are selected, so devices
                // already migrated are skipped and the migration can be rerun.
                using var selectCommand = new SqlCommand(selectSql, connection);
                using var reader = await selectCommand.ExecuteReaderAsync();

                var devicesToParse = new List<(int Id, string? Param1)>();

                while (await reader.ReadAsync())
                {
                    // GetInt32 and GetString throw if those columns are not int and string types.
                    // The outer catch then logs an error and ends the whole migration.
                    var id = reader.GetInt32(0);
                    var param1 = reader.IsDBNull(1) ? null : reader.GetString(1);

                    // Whitespace-only Param1 values are dropped here, so they count neither toward
                    // the total nor as failures.
                    if (!string.IsNullOrWhiteSpace(param1))
                    {
                        devicesToParse.Add((id, param1));
                    }
                }

                // The reader must be closed before any update, because an open SqlDataReader keeps
                // the connection busy. Without MARS, a second command on the same connection would
                // throw.
                await reader.CloseAsync();

                _logger.LogInformation("[UpdateDatabaseStructure_Computers] {Count} devices sans ScheduleLevelFullPath trouvés", devicesToParse.Count);

                // Parser chaque device et mettre à jour
                int migratedCount = 0;
                // Each device is parsed and updated separately with no transaction, so a failure
                // leaves earlier updates in place and skips only that device.
                foreach (var (id, param1) in devicesToParse)
                {
                    try
                    {
                        // Parser Param1 pour extraire le chemin complet
                        // Format Param1: segments séparés par ¤
                        string? pathFound = null;

                        if (!string.IsNullOrWhiteSpace(param1))
                        {
                            // Split par ¤ pour obtenir les différents segments
                            var segments = param1.Split('¤');

                            // Chercher le segment avec le préfixe "12,"
                            foreach (var segment in segments)
                            {
                                // Example: Param1 "3,abc¤12,Root/Site¤12,Other" splits into three
                                // segments. The second is the first to start with "12,", so
                                // pathFound becomes "Root/Site" and the later segment is ignored.
                                if (segment.StartsWith("12,"))
                                {
                                    // Substring(3) drops exactly the three prefix characters. A
                                    // segment that is only "12," gives an empty string, which the
                                    // check below treats as not found.
                                    pathFound = segment.Substring(3); // Enlever "12,"
                                    break;
                                }
                            }
                        }

                        // Devices with no usable segment keep a NULL path, so they are selected
                        // and re-parsed again on every run.
                        if (!string.IsNullOrWhiteSpace(pathFound))
                        {
                            var updateSql = @"
                                UPDATE Computers
                                SET ScheduleLevelFullPath = @ScheduleLevelFullPath
                                WHERE compteurLANVORIX = @Id";

                            // Values travel as parameters, with AddWithValue inferring an int type
                            // for @Id and an NVARCHAR type for the path string.
                            using var updateCommand = new SqlCommand(updateSql, connection);
                            updateCommand.Parameters.AddWithValue("@Id", id);
                            updateCommand.Parameters.AddWithValue("@ScheduleLevelFullPath", pathFound);
                            await updateCommand.ExecuteNonQueryAsync();
                            // The counter rises once the update runs, even if no row matched that
                            // compteurLANVORIX.
                            migratedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-device failure only logs a warning and does not count as migrated;
                        // the loop continues with the next device.
                        _logger.LogWarning(ex, "[UpdateDatabaseStructure_Computers] Impossible de parser Param1 pour device {Id}", id);
                    }
                }

                // Example: 40/50 when ten of the fifty listed devices had no usable "12," segment
                // or failed their update.
                _logger.LogInformation("[UpdateDatabaseStructure_Computers] {MigratedCount}/{TotalCount} ScheduleLevelFullPath migrés", migratedCount, devicesToParse.Count);
            }
            catch (Exception ex)
            {
                // Errors outside the per-device loop are logged without a rethrow, so callers
                // cannot tell a failed migration from a completed one.
                _logger.LogError(ex, "[UpdateDatabaseStructure_Computers] Erreur lors de la migration ScheduleLevelFullPath");
            }
        }
    }
}
