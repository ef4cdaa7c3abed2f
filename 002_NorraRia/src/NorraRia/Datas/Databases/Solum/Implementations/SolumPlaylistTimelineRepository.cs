/*
 * Stores and reads playlist time slots in a SQL Server table, where each slot ties a playlist to a
 * media item over a start/end window. Every public method opens its own SqlConnection from the
 * configured connection string, runs parameterized commands and disposes everything before
 * returning, so calls share no open connection. Reads LEFT JOIN the media items table, so a slot
 * row still comes back when no matching item exists, and every row passes through
 * MapReaderToModel. Create and update first run the overlap check on the same open connection and
 * throw if the new window clashes with another slot of the same playlist. The active-slot and
 * next-slot lookups log errors and return null, while the other methods let exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Implementations
{
    public class SolumPlaylistTimelineRepository : ISolumPlaylistTimelineRepository
    {
        /// <summary>
        /// Read once at construction; each method builds a fresh connection from it.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<SolumPlaylistTimelineRepository> _logger;

        public SolumPlaylistTimelineRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<SolumPlaylistTimelineRepository> logger)
        {
            // The exception's parameter name comes out as "ConnectionString", the property name,
            // not the constructor argument.
            _connectionString = tvToolsConfiguration.ConnectionString ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns the mapped row whose compteur matches, or null when none does; connection or SQL
        /// errors are not caught here.
        /// </summary>
        public async Task<SolumPlaylistTimelineModel?> GetByIdAsync(int compteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // The aliases MediaItemName and MediaItemTitle must match the names MapReaderToModel
            // looks up; with the LEFT JOIN they are NULL when the slot has no matching media item.
            const string query = @"
                SELECT spt.*, mi.name AS MediaItemName, mi.title AS MediaItemTitle
                FROM SolumPlaylistTimelines spt
                LEFT JOIN MediaItems mi ON mi.compteur = spt.mediaItemCompteur
                WHERE spt.compteur = @Compteur";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MapReaderToModel(reader);
            }

            return null;
        }

        /// <summary>
        /// Returns every slot of the playlist, validated or not, sorted by start time ascending; an
        /// unknown playlist gives an empty list, never null.
        /// </summary>
        public async Task<List<SolumPlaylistTimelineModel>> GetByPlaylistAsync(int playlistCompteur)
        {
            var slots = new List<SolumPlaylistTimelineModel>();

            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = @"
                SELECT spt.*, mi.name AS MediaItemName, mi.title AS MediaItemTitle
                FROM SolumPlaylistTimelines spt
                LEFT JOIN MediaItems mi ON mi.compteur = spt.mediaItemCompteur
                WHERE spt.playlistCompteur = @PlaylistCompteur
                ORDER BY spt.startDateTime ASC";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = playlistCompteur;

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                slots.Add(MapReaderToModel(reader));
            }

            return slots;
        }

        /// <summary>
        /// A slot is active when it is validated and currentTime falls in the half-open window
        /// [start, end). Example: for a slot from 10:00 to 11:00, a call at 10:59 returns it, and a
        /// call at 11:00 does not. If several validated windows contain the time, the one with the
        /// latest start wins. Failures are logged and yield null, the same result as "no active
        /// slot".
        /// </summary>
        public async Task<SolumPlaylistTimelineModel?> GetActiveSlotAsync(int playlistCompteur, DateTime currentTime)
        {
            // Created outside the try so the using disposes it on both the success and the error
            // path; OpenAsync sits inside the try so connection failures are logged too.
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                const string query = @"
                    SELECT TOP 1 spt.*, mi.name AS MediaItemName, mi.title AS MediaItemTitle
                    FROM SolumPlaylistTimelines spt
                    LEFT JOIN MediaItems mi ON mi.compteur = spt.mediaItemCompteur
                    WHERE spt.playlistCompteur = @PlaylistCompteur
                      AND spt.isValidated = 1
                      AND spt.startDateTime <= @CurrentTime
                      AND spt.endDateTime > @CurrentTime
                    ORDER BY spt.startDateTime DESC";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = playlistCompteur;
                command.Parameters.Add("@CurrentTime", System.Data.SqlDbType.DateTime2).Value = currentTime;

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return MapReaderToModel(reader);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SolumPlaylistTimelineRepository] Error getting active slot for playlist {PlaylistId}", playlistCompteur);
            }

            return null;
        }

        /// <summary>
        /// Picks the validated slot with the earliest start strictly after afterTime. Example: with
        /// afterTime 11:00, a slot starting exactly at 11:00 is skipped, because GetActiveSlotAsync
        /// already reports it at that instant. Errors are logged and return null.
        /// </summary>
        public async Task<SolumPlaylistTimelineModel?> GetNextSlotAsync(int playlistCompteur, DateTime afterTime)
        {
            using var connection = new SqlConnection(_connectionString);

            try
            {
                await connection.OpenAsync();

                const string query = @"
                    SELECT TOP 1 spt.*, mi.name AS MediaItemName, mi.title AS MediaItemTitle
                    FROM SolumPlaylistTimelines spt
                    LEFT JOIN MediaItems mi ON mi.compteur = spt.mediaItemCompteur
                    WHERE spt.playlistCompteur = @PlaylistCompteur
                      AND spt.isValidated = 1
                      AND spt.startDateTime > @AfterTime
                    ORDER BY spt.startDateTime ASC";

                using var command = new SqlCommand(query, connection);
                command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = playlistCompteur;
                command.Parameters.Add("@AfterTime", System.Data.SqlDbType.DateTime2).Value = afterTime;

                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    return MapReaderToModel(reader);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SolumPlaylistTimelineRepository] Error getting next slot for playlist {PlaylistId}", playlistCompteur);
            }

            return null;
        }

        /// <summary>
        /// Inserts a slot after checking it overlaps no other slot of its playlist, and returns the
        /// new identity. A clash throws InvalidOperationException before anything is written.
        /// </summary>
        public async Task<int> CreateAsync(SolumPlaylistTimelineModel slot)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Passing null as the excluded id compares the new window against every existing slot
            // of the playlist, validated or not.
            if (await HasOverlappingSlotInternalAsync(connection, slot.PlaylistCompteur, slot.StartDateTime, slot.EndDateTime, null))
            {
                throw new InvalidOperationException($"Un slot existe déjà sur cette plage horaire pour la playlist {slot.PlaylistCompteur}");
            }

            // SCOPE_IDENTITY returns a decimal, so the CAST to INT lets the result be unboxed with
            // (int) below; it reads the identity produced by this INSERT within this batch.
            const string query = @"
                INSERT INTO SolumPlaylistTimelines (
                    playlistCompteur, mediaItemCompteur, startDateTime, endDateTime,
                    displayOrder, mediaType, description, isValidated, contributors,
                    createdAt, createdBy
                ) VALUES (
                    @PlaylistCompteur, @MediaItemCompteur, @StartDateTime, @EndDateTime,
                    @DisplayOrder, @MediaType, @Description, @IsValidated, @Contributors,
                    @CreatedAt, @CreatedBy
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = slot.PlaylistCompteur;
            command.Parameters.Add("@MediaItemCompteur", System.Data.SqlDbType.Int).Value = slot.MediaItemCompteur;
            command.Parameters.Add("@StartDateTime", System.Data.SqlDbType.DateTime2).Value = slot.StartDateTime;
            command.Parameters.Add("@EndDateTime", System.Data.SqlDbType.DateTime2).Value = slot.EndDateTime;
            command.Parameters.Add("@DisplayOrder", System.Data.SqlDbType.Int).Value = slot.DisplayOrder;
            command.Parameters.Add("@MediaType", System.Data.SqlDbType.Int).Value = slot.MediaType;
            // Null strings are sent as DBNull so the column stores NULL; the declared lengths
            // match 500 and 4000 characters.
            command.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 500).Value = slot.Description ?? (object)DBNull.Value;
            command.Parameters.Add("@IsValidated", System.Data.SqlDbType.Bit).Value = slot.IsValidated;
            command.Parameters.Add("@Contributors", System.Data.SqlDbType.NVarChar, 4000).Value = slot.Contributors ?? (object)DBNull.Value;
            // The creation time is taken from the application clock in UTC at insert time, not
            // from the model.
            command.Parameters.Add("@CreatedAt", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;
            command.Parameters.Add("@CreatedBy", System.Data.SqlDbType.Int).Value = slot.CreatedBy.HasValue ? slot.CreatedBy.Value : (object)DBNull.Value;

            var result = await command.ExecuteScalarAsync();
            // A null scalar result maps to 0, which the caller cannot tell apart from a real id
            // only if the table allows 0.
            var newId = result != null ? (int)result : 0;

            _logger.LogInformation("[SolumPlaylistTimelineRepository] Created slot {SlotId} for playlist {PlaylistId}", newId, slot.PlaylistCompteur);
            return newId;
        }

        /// <summary>
        /// Rewrites the editable columns of the slot whose compteur matches, after an overlap check
        /// that leaves the slot itself out. Playlist, creation time and creator are not in the SET
        /// list, so they keep their stored values. Throws InvalidOperationException on overlap;
        /// returns false when no row has that compteur.
        /// </summary>
        public async Task<bool> UpdateAsync(SolumPlaylistTimelineModel slot)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // Excluding slot.Compteur stops the slot's own stored window from counting as a clash,
            // so an unchanged or shortened slot passes.
            if (await HasOverlappingSlotInternalAsync(connection, slot.PlaylistCompteur, slot.StartDateTime, slot.EndDateTime, slot.Compteur))
            {
                throw new InvalidOperationException($"Un slot existe déjà sur cette plage horaire pour la playlist {slot.PlaylistCompteur}");
            }

            const string query = @"
                UPDATE SolumPlaylistTimelines SET
                    mediaItemCompteur = @MediaItemCompteur,
                    startDateTime = @StartDateTime,
                    endDateTime = @EndDateTime,
                    displayOrder = @DisplayOrder,
                    mediaType = @MediaType,
                    description = @Description,
                    isValidated = @IsValidated,
                    contributors = @Contributors,
                    lastModifiedAt = @LastModifiedAt,
                    lastModifiedBy = @LastModifiedBy
                WHERE compteur = @Compteur";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = slot.Compteur;
            command.Parameters.Add("@MediaItemCompteur", System.Data.SqlDbType.Int).Value = slot.MediaItemCompteur;
            command.Parameters.Add("@StartDateTime", System.Data.SqlDbType.DateTime2).Value = slot.StartDateTime;
            command.Parameters.Add("@EndDateTime", System.Data.SqlDbType.DateTime2).Value = slot.EndDateTime;
            command.Parameters.Add("@DisplayOrder", System.Data.SqlDbType.Int).Value = slot.DisplayOrder;
            command.Parameters.Add("@MediaType", System.Data.SqlDbType.Int).Value = slot.MediaType;
            command.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 500).Value = slot.Description ?? (object)DBNull.Value;
            command.Parameters.Add("@IsValidated", System.Data.SqlDbType.Bit).Value = slot.IsValidated;
            command.Parameters.Add("@Contributors", System.Data.SqlDbType.NVarChar, 4000).Value = slot.Contributors ?? (object)DBNull.Value;
            // Stamped in UTC from the application clock, like CreatedAt on insert.
            command.Parameters.Add("@LastModifiedAt", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;
            command.Parameters.Add("@LastModifiedBy", System.Data.SqlDbType.Int).Value = slot.LastModifiedBy.HasValue ? slot.LastModifiedBy.Value : (object)DBNull.Value;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected > 0)
            {
                _logger.LogInformation("[SolumPlaylistTimelineRepository] Updated slot {SlotId}", slot.Compteur);
            }

            // The update is logged only when a row changed; the same test decides the return
            // value.
            return rowsAffected > 0;
        }

        /// <summary>
        /// Returns true when a row was removed and false when no slot had that compteur; no overlap
        /// or playlist checks apply.
        /// </summary>
        public async Task<bool> DeleteAsync(int compteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = "DELETE FROM SolumPlaylistTimelines WHERE compteur = @Compteur";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected > 0)
            {
                _logger.LogInformation("[SolumPlaylistTimelineRepository] Deleted slot {SlotId}", compteur);
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Opens its own connection for callers outside this class and reuses the shared query, so
        /// the check matches what CreateAsync and UpdateAsync enforce.
        /// </summary>
        public async Task<bool> HasOverlappingSlotAsync(int playlistCompteur, DateTime startDateTime, DateTime endDateTime, int? excludeCompteur = null)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            return await HasOverlappingSlotInternalAsync(connection, playlistCompteur, startDateTime, endDateTime, excludeCompteur);
        }

        /// <summary>
        /// Two half-open windows overlap when the existing start is before the new end and the
        /// existing end is after the new start. Example: existing 10:00–11:00 and new 11:00–12:00
        /// give 11:00 &gt; 11:00 false, so back-to-back slots are allowed; new 10:30–11:30 gives
        /// 10:00 &lt; 11:30 and 11:00 &gt; 10:30, an overlap. Validation state is ignored.
        /// </summary>
        private async Task<bool> HasOverlappingSlotInternalAsync(SqlConnection connection, int playlistCompteur, DateTime startDateTime, DateTime endDateTime, int? excludeCompteur)
        {
            const string query = @"
                SELECT COUNT(1)
                FROM SolumPlaylistTimelines
                WHERE playlistCompteur = @PlaylistCompteur
                  AND (@ExcludeCompteur IS NULL OR compteur <> @ExcludeCompteur)
                  AND startDateTime < @EndDateTime
                  AND endDateTime > @StartDateTime";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = playlistCompteur;
            command.Parameters.Add("@StartDateTime", System.Data.SqlDbType.DateTime2).Value = startDateTime;
            command.Parameters.Add("@EndDateTime", System.Data.SqlDbType.DateTime2).Value = endDateTime;
            // DBNull makes "@ExcludeCompteur IS NULL" true in SQL, so no row is left out of the
            // count.
            command.Parameters.Add("@ExcludeCompteur", System.Data.SqlDbType.Int).Value = excludeCompteur.HasValue ? excludeCompteur.Value : (object)DBNull.Value;

            var result = await command.ExecuteScalarAsync();
            // COUNT returns an INT, so the unboxing cast matches; a null result counts as zero.
            var count = (int)(result ?? 0);
            return count > 0;
        }

        /// <summary>
        /// Counts all slots of the playlist, validated or not; an unknown playlist gives 0.
        /// </summary>
        public async Task<int> CountByPlaylistAsync(int playlistCompteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            const string query = "SELECT COUNT(*) FROM SolumPlaylistTimelines WHERE playlistCompteur = @PlaylistCompteur";

            using var command = new SqlCommand(query, connection);
            command.Parameters.Add("@PlaylistCompteur", System.Data.SqlDbType.Int).Value = playlistCompteur;

            var result = await command.ExecuteScalarAsync();
            return (int)(result ?? 0);
        }

        /// <summary>
        /// Columns read straight from the reader must exist and, except the nullable audit ones, be
        /// non-NULL or the read throws. The optional ones go through the Safe helpers: mediaType
        /// falls back to 1 and isValidated to false when missing or NULL. Column lookups are by
        /// name, so every query feeding this must select spt.* plus the two media aliases.
        /// </summary>
        private SolumPlaylistTimelineModel MapReaderToModel(SqlDataReader reader)
        {
            return new SolumPlaylistTimelineModel
            {
                Compteur = reader.GetInt32(reader.GetOrdinal("compteur")),
                PlaylistCompteur = reader.GetInt32(reader.GetOrdinal("playlistCompteur")),
                MediaItemCompteur = reader.GetInt32(reader.GetOrdinal("mediaItemCompteur")),
                StartDateTime = reader.GetDateTime(reader.GetOrdinal("startDateTime")),
                EndDateTime = reader.GetDateTime(reader.GetOrdinal("endDateTime")),
                DisplayOrder = reader.GetInt32(reader.GetOrdinal("displayOrder")),
                MediaType = GetIntSafe(reader, "mediaType", 1),
                Description = GetStringSafe(reader, "description"),
                IsValidated = GetBoolSafe(reader, "isValidated", false),
                Contributors = GetStringSafe(reader, "contributors"),
                CreatedAt = reader.GetDateTime(reader.GetOrdinal("createdAt")),
                CreatedBy = !reader.IsDBNull(reader.GetOrdinal("createdBy")) ? reader.GetInt32(reader.GetOrdinal("createdBy")) : (int?)null,
                LastModifiedAt = !reader.IsDBNull(reader.GetOrdinal("lastModifiedAt")) ? reader.GetDateTime(reader.GetOrdinal("lastModifiedAt")) : (DateTime?)null,
                LastModifiedBy = !reader.IsDBNull(reader.GetOrdinal("lastModifiedBy")) ? reader.GetInt32(reader.GetOrdinal("lastModifiedBy")) : (int?)null,
                MediaItemName = GetStringSafe(reader, "MediaItemName"),
                MediaItemTitle = GetStringSafe(reader, "MediaItemTitle")
            };
        }

        /// <summary>
        /// Returns null for a NULL value, for a column the result set lacks (GetOrdinal throws), or
        /// for a value that is not a string, since the catch takes every exception.
        /// </summary>
        private string? GetStringSafe(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to defaultValue when the column is absent, NULL, or not an INT.
        /// </summary>
        private int GetIntSafe(SqlDataReader reader, string columnName, int defaultValue)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? defaultValue : reader.GetInt32(ordinal);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Falls back to defaultValue when the column is absent, NULL, or not a value GetBoolean
        /// can read, as with a bit column.
        /// </summary>
        private bool GetBoolSafe(SqlDataReader reader, string columnName, bool defaultValue)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? defaultValue : reader.GetBoolean(ordinal);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
