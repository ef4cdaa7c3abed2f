/*
 * Schema-upgrade steps for the SolumLabels and SolumPlaylistTimelines tables, plus seeding of
 * default scheduled tasks. Each step runs on a SqlConnection supplied by the caller. Each step
 * catches its own exceptions and logs them (as warnings, or as an error for task seeding) rather
 * than propagating, so a failure ends only that step. The booking migration copies bookingFileId
 * into assignmentType and assignmentId, so those columns must already exist when it runs. Table,
 * field and index creation go through CreateTableSQLAsync, CreateFieldSQLAsync and
 * CreateIndexSQLAsync of the same class. Task seeding checks ScheduledTasks by name and type
 * before each insert.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Configuration.Implementations;

public partial class UpdateDatabaseStructure : IUpdateDatabaseStructure
{
    /// <summary>
    /// Migrate existing booking data to new assignment system
    /// </summary>
    private async Task MigrateSolumLabelsBookingDataAsync(SqlConnection connection)
    {
        try
        {
            _logger.LogInformation("[DBUpdate] Migrating existing booking data to assignment system");

            // Only rows with a booking and no assignment yet are touched, so a rerun never
            // overwrites an assignment that is already set. Example: a label with bookingFileId 42
            // and a null assignmentType ends up with assignmentType 'BOOKING' and assignmentId 42.
            string sql = @"
                    UPDATE SolumLabels
                    SET
                        assignmentType = 'BOOKING',
                        assignmentId = bookingFileId
                    WHERE bookingFileId IS NOT NULL
                      AND assignmentType IS NULL";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                // ExecuteNonQueryAsync returns the number of updated rows, so a rerun after a
                // complete migration logs 0.
                int rowsAffected = await command.ExecuteNonQueryAsync();
                _logger.LogInformation("[DBUpdate] Migrated {Count} labels to assignment system", rowsAffected);
            }
        }
        catch (Exception ex)
        {
            // Every exception ends here as a warning and the method returns normally. This
            // includes the case where the assignment columns do not exist yet.
            _logger.LogWarning(ex, "[DBUpdate] Booking data migration may have already been done");
        }
    }

    /// <summary>
    /// Phase 5: Create SolumPlaylistTimelines table for timeline-based playlist diffusion
    /// </summary>
    private async Task CreateSolumPlaylistTimelinesTableAsync(SqlConnection connection)
    {
        _logger.LogInformation("[DBUpdate] Creating SolumPlaylistTimelines table");

        try
        {
            // Order matters. The table must exist before fields are added, and the two indexes
            // come last because they reference playlistCompteur, startDateTime and endDateTime.
            await CreateTableSQLAsync(connection, "SolumPlaylistTimelines", "compteur");
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "playlistCompteur", "INT NOT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "mediaItemCompteur", "INT NOT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "startDateTime", "DATETIME2 NOT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "endDateTime", "DATETIME2 NOT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "displayOrder", "INT NOT NULL DEFAULT 0", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "isActive", "BIT NOT NULL DEFAULT 1", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "mediaType", "INT NOT NULL DEFAULT 1", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "description", "NVARCHAR(500) NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "isValidated", "BIT NOT NULL DEFAULT 0", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "contributors", "NVARCHAR(MAX) NULL", null);
            // createdAt defaults to the server's UTC time, in line with the DateTime.UtcNow used
            // when tasks are seeded below.
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "createdAt", "DATETIME2 NOT NULL DEFAULT GETUTCDATE()", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "createdBy", "INT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "lastModifiedAt", "DATETIME2 NULL", null);
            await CreateFieldSQLAsync(connection, "SolumPlaylistTimelines", "lastModifiedBy", "INT NULL", null);
            // The first index supports filtering by playlist and ordering by start time. The
            // second supports searches over the start and end window.
            await CreateIndexSQLAsync(connection, "SolumPlaylistTimelines", "IX_SolumPlaylistTimelines_Playlist", "playlistCompteur, startDateTime");
            await CreateIndexSQLAsync(connection, "SolumPlaylistTimelines", "IX_SolumPlaylistTimelines_DateTime", "startDateTime, endDateTime");

            _logger.LogInformation("[DBUpdate] SolumPlaylistTimelines table created successfully");
        }
        catch (Exception ex)
        {
            // An exception in any call skips the remaining fields and indexes of this step, and
            // every failure gets this same warning.
            _logger.LogWarning(ex, "[DBUpdate] SolumPlaylistTimelines table may already exist");
        }
    }

    /// <summary>
    /// Add lastSent columns to SolumLabels for change tracking
    /// </summary>
    private async Task AddSolumLabelsLastSentColumnsAsync(SqlConnection connection)
    {
        _logger.LogInformation("[DBUpdate] Adding lastSent columns to SolumLabels");

        try
        {
            // All four columns are nullable, so existing label rows need no value when they are
            // added.
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastSentMediaItemId", "INT NULL", null);
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastSentMediaLastModified", "DATETIME2 NULL", null);
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastSentImageHash", "NVARCHAR(64) NULL", null);
            await CreateFieldSQLAsync(connection, "SolumLabels", "lastSentAt", "DATETIME2 NULL", null);

            _logger.LogInformation("[DBUpdate] lastSent columns added to SolumLabels successfully");
        }
        catch (Exception ex)
        {
            // A failure on one column skips the columns after it, and every failure is reported
            // with this same warning.
            _logger.LogWarning(ex, "[DBUpdate] lastSent columns may already exist in SolumLabels");
        }
    }

    /// <summary>
    /// Check and create default scheduled tasks if they don't exist
    /// </summary>
    private async Task EnsureDefaultScheduledTasksAsync(SqlConnection connection)
    {
        try
        {
            _logger.LogInformation("EnsureDefaultScheduledTasksAsync: Starting task creation check...");
            AjouteDebugSQL("EnsureDefaultScheduledTasksAsync: Starting task creation check");

            // Check if RecordSet Update task exists
            string checkTaskSql = @"
                    SELECT COUNT(*) 
                    FROM ScheduledTasks 
                    WHERE TaskName = 'RecordSet Update' AND TaskType = 0";

            // Existence is keyed on both TaskName and TaskType 0. A task with that name but
            // another type does not count, and a new row would be inserted beside it.
            using (SqlCommand checkCommand = new SqlCommand(checkTaskSql, connection))
            {
                _logger.LogInformation("EnsureDefaultScheduledTasksAsync: Executing count query...");
                object result = await checkCommand.ExecuteScalarAsync();
                _logger.LogInformation($"EnsureDefaultScheduledTasksAsync: Count query returned: {result} (type: {result?.GetType().Name})");

                // COUNT(*) returns one row, so the null check only guards a missing scalar.
                // Convert.ToInt32 unboxes the result into a plain count.
                int count = result != null ? Convert.ToInt32(result) : 0;

                if (count == 0)
                {
                    _logger.LogInformation("Creating default RecordSet Update task...");
                    AjouteDebugSQL("Creating default RecordSet Update task");

                    string insertTaskSql = @"
                        INSERT INTO ScheduledTasks 
                        (TaskName, TaskType, Description, IsEnabled, RecurrenceType, 
                         StartTime, EndTime, IntervalMinutes, CustomParameters, 
                         CreatedDate, ConsecutiveFailures)
                        VALUES 
                        (@TaskName, @TaskType, @Description, @IsEnabled, @RecurrenceType, 
                         @StartTime, @EndTime, @IntervalMinutes, @CustomParameters, 
                         @CreatedDate, @ConsecutiveFailures)";

                    using (SqlCommand insertCommand = new SqlCommand(insertTaskSql, connection))
                    {
                        // The task is seeded as enabled and Daily, with start 08:00, end 21:00,
                        // IntervalMinutes 10, an empty JSON object for CustomParameters and zero
                        // consecutive failures.
                        insertCommand.Parameters.AddWithValue("@TaskName", "RecordSet Update");
                        insertCommand.Parameters.AddWithValue("@TaskType", (int)NorraRia.Models.Scheduling.TaskType.RecordSetUpdate);
                        insertCommand.Parameters.AddWithValue("@Description", "Updates all active RecordSets (RSS, JSON, etc.)");
                        insertCommand.Parameters.AddWithValue("@IsEnabled", true);
                        insertCommand.Parameters.AddWithValue("@RecurrenceType", (int)NorraRia.Models.Scheduling.RecurrenceType.Daily);
                        insertCommand.Parameters.AddWithValue("@StartTime", new TimeSpan(8, 0, 0));
                        insertCommand.Parameters.AddWithValue("@EndTime", new TimeSpan(21, 0, 0));
                        insertCommand.Parameters.AddWithValue("@IntervalMinutes", 10);
                        insertCommand.Parameters.AddWithValue("@CustomParameters", "{}");
                        // CreatedDate is stored in UTC.
                        insertCommand.Parameters.AddWithValue("@CreatedDate", DateTime.UtcNow);
                        insertCommand.Parameters.AddWithValue("@ConsecutiveFailures", 0);

                        await insertCommand.ExecuteNonQueryAsync();
                        _logger.LogInformation("RecordSet Update task created successfully");
                        AjouteDebugSQL("RecordSet Update task created successfully");
                    }
                }
                else
                {
                    _logger.LogDebug("RecordSet Update task already exists");
                }

                // Check if Device Enrichment task exists
                string checkEnrichmentSql = @"
                    SELECT COUNT(*)
                    FROM ScheduledTasks
                    WHERE TaskName = 'Device Enrichment' AND TaskType = 5";

                // This second check is nested inside the first command's using block but runs
                // whether or not the first task was inserted. It matches on the name and TaskType
                // 5.
                _logger.LogInformation("EnsureDefaultScheduledTasksAsync: Checking Device Enrichment task...");

                using (SqlCommand enrichmentCheckCommand = new SqlCommand(checkEnrichmentSql, connection))
                {
                    object enrichmentResult = await enrichmentCheckCommand.ExecuteScalarAsync();
                    _logger.LogInformation($"EnsureDefaultScheduledTasksAsync: Device Enrichment count: {enrichmentResult}");

                    int enrichmentCount = enrichmentResult != null ? Convert.ToInt32(enrichmentResult) : 0;

                    if (enrichmentCount == 0)
                    {
                        _logger.LogInformation("Creating default Device Enrichment task...");
                        AjouteDebugSQL("Creating default Device Enrichment task");

                        string insertEnrichmentSql = @"
                        INSERT INTO ScheduledTasks
                        (TaskName, TaskType, Description, IsEnabled, RecurrenceType,
                         StartTime, EndTime, IntervalMinutes, CustomParameters,
                         CreatedDate, ConsecutiveFailures)
                        VALUES
                        (@TaskName, @TaskType, @Description, @IsEnabled, @RecurrenceType,
                         @StartTime, @EndTime, @IntervalMinutes, @CustomParameters,
                         @CreatedDate, @ConsecutiveFailures)";

                        using (SqlCommand insertEnrichmentCommand = new SqlCommand(insertEnrichmentSql, connection))
                        {
                            // Seeded like the RecordSet task, but from 00:00 to 23:59 with
                            // IntervalMinutes 2.
                            insertEnrichmentCommand.Parameters.AddWithValue("@TaskName", "Device Enrichment");
                            insertEnrichmentCommand.Parameters.AddWithValue("@TaskType", (int)NorraRia.Models.Scheduling.TaskType.DeviceEnrichment);
                            insertEnrichmentCommand.Parameters.AddWithValue("@Description", "Enriches device data with manufacturer information from DataHub");
                            insertEnrichmentCommand.Parameters.AddWithValue("@IsEnabled", true);
                            insertEnrichmentCommand.Parameters.AddWithValue("@RecurrenceType", (int)NorraRia.Models.Scheduling.RecurrenceType.Daily);
                            insertEnrichmentCommand.Parameters.AddWithValue("@StartTime", new TimeSpan(0, 0, 0));
                            insertEnrichmentCommand.Parameters.AddWithValue("@EndTime", new TimeSpan(23, 59, 0));
                            insertEnrichmentCommand.Parameters.AddWithValue("@IntervalMinutes", 2);
                            insertEnrichmentCommand.Parameters.AddWithValue("@CustomParameters", "{}");
                            insertEnrichmentCommand.Parameters.AddWithValue("@CreatedDate", DateTime.UtcNow);
                            insertEnrichmentCommand.Parameters.AddWithValue("@ConsecutiveFailures", 0);

                            await insertEnrichmentCommand.ExecuteNonQueryAsync();
                            _logger.LogInformation("Device Enrichment task created successfully");
                            AjouteDebugSQL("Device Enrichment task created successfully");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Device Enrichment task already exists");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure at any point, including the first count query, skips everything after it,
            // so the Device Enrichment task is not seeded in that run. The error is logged and the
            // method returns normally.
            _logger.LogError(ex, "Error creating default scheduled tasks");
            AjouteDebugSQL($"Error creating default scheduled tasks: {ex.Message}");
        }
    }
}
