/*
 * Maps rows of the SolumLabels table to SolumLabelModel objects and back, using raw ADO.NET
 * commands against SQL Server. Every public method opens its own SqlConnection from the stored
 * connection string, runs one command and disposes everything before returning. Nothing is shared
 * between calls, no transaction spans two methods, and calls can be made in any order. All reads
 * go through MapReaderToModel, which builds a model from the current row by column name. Full
 * inserts and updates both take their parameter values from AddParametersForCreate. Narrower
 * updates touch only the booking, template, assignment or last-sent-image columns, and
 * DeleteLabelsNotInListAsync removes a company's labels that are missing from a supplied list of
 * codes.
 */
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Implementations
{
    /// <summary>
    /// Repository pour les opérations CRUD sur les SolumLabels
    /// Utilise ADO.NET pur pour une compatibilité maximale
    /// </summary>
    public class SolumLabelRepository : ISolumLabelRepository
    {
        /// <summary>
        /// The only state the repository keeps besides the logger. Each method builds a fresh
        /// SqlConnection from it, so connection reuse is left to ADO.NET pooling and an instance
        /// holds no open connection between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<SolumLabelRepository> _logger;

        /// <summary>
        /// Fails fast when the configuration has no connection string or the logger is null. In the
        /// first case the exception's parameter name is "ConnectionString", because nameof keeps
        /// only the last member name.
        /// </summary>
        public SolumLabelRepository(
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<SolumLabelRepository> logger)
        {
            _connectionString = tvToolsConfiguration.ConnectionString 
                ?? throw new ArgumentNullException(nameof(tvToolsConfiguration.ConnectionString));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region Queries

        public async Task<SolumLabelModel?> GetByIdAsync(int compteur)
        {
            // The `using var` declarations dispose the reader, command and connection in reverse
            // order when the method returns. The connection therefore goes back to the pool even
            // when the query throws.
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // SELECT * is read back by column name in MapReaderToModel, so column order does not
            // matter. However, every column that MapReaderToModel reads directly must exist in the
            // table.
            var sql = "SELECT * FROM SolumLabels WHERE compteur = @Compteur";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read. Because compteur is the key used by UpdateAsync and
            // DeleteAsync, at most one row is expected here, and null means no row has that
            // compteur.
            if (await reader.ReadAsync())
            {
                return MapReaderToModel(reader);
            }
            return null;
        }

        /// <summary>
        /// A null labelCode is sent as an empty string, so it matches rows whose labelCode is ''
        /// and never rows where labelCode is NULL. If several rows share a code, only the first one
        /// returned is mapped, and without ORDER BY which row comes first is not defined.
        /// </summary>
        public async Task<SolumLabelModel?> GetByLabelCodeAsync(string labelCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SolumLabels WHERE labelCode = @LabelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 255).Value = labelCode ?? string.Empty;

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MapReaderToModel(reader);
            }
            return null;
        }

        /// <summary>
        /// Returns every row sorted by labelCode. An empty table gives an empty list, not null.
        /// </summary>
        public async Task<List<SolumLabelModel>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SolumLabels ORDER BY labelCode";
            using var command = new SqlCommand(sql, connection);

            var labels = new List<SolumLabelModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                labels.Add(MapReaderToModel(reader));
            }
            return labels;
        }

        public async Task<List<SolumLabelModel>> GetAllActiveAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // isActive = 1 selects the same rows that MapReaderToModel reports with IsActive true.
            // Rows where isActive is NULL are mapped as false and are left out here too.
            var sql = "SELECT * FROM SolumLabels WHERE isActive = 1 ORDER BY labelCode";
            using var command = new SqlCommand(sql, connection);

            var labels = new List<SolumLabelModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                labels.Add(MapReaderToModel(reader));
            }
            return labels;
        }

        /// <summary>
        /// Same shape as GetAllAsync, filtered on companyCompteur. A company with no labels gives
        /// an empty list.
        /// </summary>
        public async Task<List<SolumLabelModel>> GetByCompanyAsync(int companyCompteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SolumLabels WHERE companyCompteur = @CompanyCompteur ORDER BY labelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

            var labels = new List<SolumLabelModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                labels.Add(MapReaderToModel(reader));
            }
            return labels;
        }

        /// <summary>
        /// Filters on gatewayCompteur. Labels whose gatewayCompteur is NULL never match, because
        /// the parameter is a plain int and NULL = value is not true in SQL.
        /// </summary>
        public async Task<List<SolumLabelModel>> GetByGatewayAsync(int gatewayCompteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SolumLabels WHERE gatewayCompteur = @GatewayCompteur ORDER BY labelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@GatewayCompteur", System.Data.SqlDbType.Int).Value = gatewayCompteur;

            var labels = new List<SolumLabelModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                labels.Add(MapReaderToModel(reader));
            }
            return labels;
        }

        /// <summary>
        /// Filters on bookingFileId. As with the gateway filter, labels with a NULL bookingFileId,
        /// for example after UpdateBookingFileIdAsync(x, null), are never returned.
        /// </summary>
        public async Task<List<SolumLabelModel>> GetByBookingFileIdAsync(int bookingFileId)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT * FROM SolumLabels WHERE bookingFileId = @BookingFileId ORDER BY labelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@BookingFileId", System.Data.SqlDbType.Int).Value = bookingFileId;

            var labels = new List<SolumLabelModel>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                labels.Add(MapReaderToModel(reader));
            }
            return labels;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Inserts a label and returns its new compteur. The model's own Compteur is not sent,
        /// because the column is filled by the database. The caller must take the id from the
        /// return value, since the passed model is not changed.
        /// </summary>
        public async Task<int> CreateAsync(SolumLabelModel label)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                INSERT INTO SolumLabels (
                    labelCode, companyCompteur, gatewayCompteur, labelName,
                    modelType, firmwareVersion,
                    imageWidth, imageHeight, isColor, colorDepth, colorType, maxPages, supportsDithering,
                    networkStatus, updateStatus, battery, batteryLevel, signal, dataChannelRssi, temperature, lastResponseTime,
                    floor, shelfId, shelfFloor, displayOrder,
                    articleId, articleName, templateName, bookingFileId,
                    isRailTag, isWifiTag, ssid, additionalBattery, additionalBatteryLevel, errorStatus,
                    isActive, createdAt, lastSyncAt
                ) VALUES (
                    @LabelCode, @CompanyCompteur, @GatewayCompteur, @LabelName,
                    @ModelType, @FirmwareVersion,
                    @ImageWidth, @ImageHeight, @IsColor, @ColorDepth, @ColorType, @MaxPages, @SupportsDithering,
                    @NetworkStatus, @UpdateStatus, @Battery, @BatteryLevel, @Signal, @DataChannelRssi, @Temperature, @LastResponseTime,
                    @Floor, @ShelfId, @ShelfFloor, @DisplayOrder,
                    @ArticleId, @ArticleName, @TemplateName, @BookingFileId,
                    @IsRailTag, @IsWifiTag, @Ssid, @AdditionalBattery, @AdditionalBatteryLevel, @ErrorStatus,
                    @IsActive, @CreatedAt, @LastSyncAt
                );
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var command = new SqlCommand(sql, connection);
            // Every @name in the INSERT must be added here. AddParametersForCreate supplies all of
            // them, including @CreatedAt, which gets a default value when the model's CreatedAt is
            // unset.
            AddParametersForCreate(command, label);

            var result = await command.ExecuteScalarAsync();
            // A null scalar is turned into 0. Callers can treat 0 as "no id returned".
            return result != null ? (int)result : 0;
        }

        public async Task<bool> UpdateAsync(SolumLabelModel label)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                UPDATE SolumLabels SET
                    labelCode = @LabelCode, companyCompteur = @CompanyCompteur, gatewayCompteur = @GatewayCompteur, labelName = @LabelName,
                    modelType = @ModelType, firmwareVersion = @FirmwareVersion,
                    imageWidth = @ImageWidth, imageHeight = @ImageHeight, isColor = @IsColor, colorDepth = @ColorDepth, colorType = @ColorType, maxPages = @MaxPages, supportsDithering = @SupportsDithering,
                    networkStatus = @NetworkStatus, updateStatus = @UpdateStatus, battery = @Battery, batteryLevel = @BatteryLevel, signal = @Signal, dataChannelRssi = @DataChannelRssi, temperature = @Temperature, lastResponseTime = @LastResponseTime,
                    floor = @Floor, shelfId = @ShelfId, shelfFloor = @ShelfFloor, displayOrder = @DisplayOrder,
                    articleId = @ArticleId, articleName = @ArticleName, templateName = @TemplateName, bookingFileId = @BookingFileId,
                    isRailTag = @IsRailTag, isWifiTag = @IsWifiTag, ssid = @Ssid, additionalBattery = @AdditionalBattery, additionalBatteryLevel = @AdditionalBatteryLevel, errorStatus = @ErrorStatus,
                    isActive = @IsActive, lastSyncAt = @LastSyncAt
                WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            // Parameters are matched by name, so adding @Compteur before the shared set from
            // AddParametersForCreate does not affect how they bind.
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = label.Compteur;
            AddParametersForCreate(command, label);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Met à jour uniquement le BookingFileId d'un label
        /// </summary>
        public async Task<bool> UpdateBookingFileIdAsync(int compteur, int? bookingFileId)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "UPDATE SolumLabels SET bookingFileId = @BookingFileId WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;
            command.Parameters.Add("@BookingFileId", System.Data.SqlDbType.Int).Value = bookingFileId.HasValue ? bookingFileId.Value : DBNull.Value;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Met à jour uniquement le templateName et bookingFileId d'un label
        /// </summary>
        public async Task<bool> UpdateLabelConfigAsync(int compteur, string? templateName, int? bookingFileId)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "UPDATE SolumLabels SET templateName = @TemplateName, bookingFileId = @BookingFileId WHERE compteur = @Compteur";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;
            command.Parameters.Add("@TemplateName", System.Data.SqlDbType.NVarChar, 255).Value = templateName ?? (object)DBNull.Value;
            command.Parameters.Add("@BookingFileId", System.Data.SqlDbType.Int).Value = bookingFileId.HasValue ? bookingFileId.Value : DBNull.Value;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            _logger.LogInformation("Updated label config for compteur {Compteur}: TemplateName={TemplateName}, BookingFileId={BookingFileId}", compteur, templateName ?? "null", bookingFileId?.ToString() ?? "null");

            return rowsAffected > 0;
        }

        /// <summary>
        /// Met à jour la dernière image envoyée sur un Label
        /// </summary>
        /// <param name="labelCode">Code du Label</param>
        /// <param name="mediaItemId">ID du MediaItem envoyé</param>
        /// <param name="mediaLastModified">Date de modification du MediaItem</param>
        /// <param name="imageHash">Hash SHA256 de l'image</param>
        /// <returns>True si mis à jour avec succès</returns>
        public async Task<bool> UpdateLastSentInfoAsync(string labelCode, int mediaItemId, DateTime mediaLastModified, string imageHash)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                UPDATE SolumLabels SET
                    lastSentMediaItemId = @MediaItemId,
                    lastSentMediaLastModified = @MediaLastModified,
                    lastSentImageHash = @ImageHash,
                    lastSentAt = @SentAt
                WHERE labelCode = @LabelCode";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 100).Value = labelCode;
            command.Parameters.Add("@MediaItemId", System.Data.SqlDbType.Int).Value = mediaItemId;
            command.Parameters.Add("@MediaLastModified", System.Data.SqlDbType.DateTime2).Value = mediaLastModified;
            command.Parameters.Add("@ImageHash", System.Data.SqlDbType.NVarChar, 64).Value = imageHash ?? (object)DBNull.Value;
            // The sent time comes from the application's UTC clock, not the database server's
            // clock. It is stored as DateTime2, which keeps more precision than the DateTime
            // parameters in AddParametersForCreate.
            command.Parameters.Add("@SentAt", System.Data.SqlDbType.DateTime2).Value = DateTime.UtcNow;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected > 0)
            {
                // Only the first 8 characters of the hash are logged, followed by "...". For
                // example, a 64-character hash starting "a1b2c3d4" logs as "a1b2c3d4...". A null
                // hash makes the ?. expression null, and the concatenation then logs just "...".
                _logger.LogInformation("[SolumLabel] Updated lastSent info for {LabelCode}: MediaItemId={MediaItemId}, Hash={Hash}", labelCode, mediaItemId, imageHash?.Substring(0, 8) + "...");
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Efface les informations de dernière image envoyée (force resync au prochain cycle)
        /// </summary>
        /// <param name="labelCode">Code du Label</param>
        /// <returns>True si mis à jour avec succès</returns>
        public async Task<bool> ClearLastSentInfoAsync(string labelCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                UPDATE SolumLabels SET
                    lastSentMediaItemId = NULL,
                    lastSentMediaLastModified = NULL,
                    lastSentImageHash = NULL,
                    lastSentAt = NULL
                WHERE labelCode = @LabelCode";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 100).Value = labelCode;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected > 0)
            {
                _logger.LogInformation("[SolumLabel] Cleared lastSent info for {LabelCode}", labelCode);
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Met à jour le type et l'ID de l'assignation d'un Label (article ou rayon)
        /// Efface en même temps les infos de dernière image envoyée pour forcer un resend
        /// </summary>
        /// <param name="labelCode">Code du Label</param>
        /// <param name="assignmentType">Type d'assignation (article, shelf, ou null pour retirer)</param>
        /// <param name="assignmentId">ID de l'article ou du rayon (null pour retirer)</param>
        /// <param name="assignmentName">Nom de l'article ou du rayon (null pour retirer)</param>
        /// <returns>True si mis à jour avec succès</returns>
        public async Task<bool> UpdateAssignmentAsync(string labelCode, string? assignmentType, int? assignmentId, string? assignmentName)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = @"
                UPDATE SolumLabels SET
                    assignmentType = @AssignmentType,
                    assignmentId = @AssignmentId,
                    assignmentName = @AssignmentName,
                    lastSentMediaItemId = NULL,
                    lastSentMediaLastModified = NULL,
                    lastSentImageHash = NULL,
                    lastSentAt = NULL
                WHERE labelCode = @LabelCode";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 100).Value = labelCode;
            command.Parameters.Add("@AssignmentType", System.Data.SqlDbType.NVarChar, 20).Value = assignmentType ?? (object)DBNull.Value;
            // A nullable int must be turned into DBNull.Value by hand, because a null object value
            // on a SqlParameter is not sent as SQL NULL. The strings use `?? (object)DBNull.Value`
            // for the same reason.
            command.Parameters.Add("@AssignmentId", System.Data.SqlDbType.Int).Value = assignmentId.HasValue ? assignmentId.Value : DBNull.Value;
            command.Parameters.Add("@AssignmentName", System.Data.SqlDbType.NVarChar, 200).Value = assignmentName ?? (object)DBNull.Value;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            if (rowsAffected > 0)
            {
                _logger.LogInformation("[SolumLabel] Updated assignment for {LabelCode}: Type={Type}, Id={Id}, Name={Name}", labelCode, assignmentType, assignmentId, assignmentName);
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Deletes by primary counter. The result is false when no row had that compteur.
        /// </summary>
        public async Task<bool> DeleteAsync(int compteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "DELETE FROM SolumLabels WHERE compteur = @Compteur";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@Compteur", System.Data.SqlDbType.Int).Value = compteur;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// A null code becomes an empty string, as in GetByLabelCodeAsync. Every row carrying the
        /// code is deleted, not only the first.
        /// </summary>
        public async Task<bool> DeleteByLabelCodeAsync(string labelCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "DELETE FROM SolumLabels WHERE labelCode = @LabelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 255).Value = labelCode ?? string.Empty;

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }

        /// <summary>
        /// Keeps only the given company's labels whose codes appear in labelCodes and returns how
        /// many rows were deleted. Labels of other companies are never touched, because both
        /// deletes filter on companyCompteur.
        /// </summary>
        public async Task<int> DeleteLabelsNotInListAsync(int companyCompteur, List<string> labelCodes)
        {
            if (labelCodes == null || labelCodes.Count == 0)
            {
                // Si la liste est vide, supprimer tous les labels de cette company
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                var sql = "DELETE FROM SolumLabels WHERE companyCompteur = @CompanyCompteur";
                using var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;
                // The empty-list path returns the row count without logging, unlike the list path
                // below.
                var rows = await command.ExecuteNonQueryAsync();
                return rows;
            }

            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Supprimer les labels de la company absents de la liste fournie
            var labelCodesXml = new XElement("codes", labelCodes.ConvertAll(c => new XElement("c", c ?? string.Empty))).ToString(SaveOptions.DisableFormatting);
            // nodes('/codes/c') turns the XML into one row per code and value('.') reads each
            // element's text as nvarchar(255). For example, the list ["A1","B2"] keeps A1 and B2
            // and deletes every other label of the company. Rows whose labelCode is NULL are kept,
            // because NULL NOT IN (...) is never true.
            var deleteSql = "DELETE FROM SolumLabels WHERE companyCompteur = @CompanyCompteur AND labelCode NOT IN (SELECT x.c.value('.', 'nvarchar(255)') FROM @LabelCodes.nodes('/codes/c') AS x(c))";
            
            using var cmd = new SqlCommand(deleteSql, conn);
            cmd.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;
            // Sending the codes as one Xml-typed parameter keeps the SQL text and the parameter
            // count the same however long the list is.
            cmd.Parameters.Add("@LabelCodes", System.Data.SqlDbType.Xml).Value = labelCodesXml;

            var deleted = await cmd.ExecuteNonQueryAsync();
            if (deleted > 0)
            {
                _logger.LogInformation("[SolumLabel] Deleted {Count} labels not found in API for company {CompanyCompteur}", deleted, companyCompteur);
            }

            return deleted;
        }

        #endregion

        #region Statistics

        /// <summary>
        /// COUNT(1) always returns exactly one row, so the scalar is never null and the cast is
        /// valid. Any count of 1 or more, including duplicate codes, gives true.
        /// </summary>
        public async Task<bool> ExistsAsync(string labelCode)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT COUNT(1) FROM SolumLabels WHERE labelCode = @LabelCode";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 255).Value = labelCode ?? string.Empty;

            var count = (int)(await command.ExecuteScalarAsync())!;
            return count > 0;
        }

        /// <summary>
        /// COUNT(*) counts every label of the company whatever its isActive value, and returns 0
        /// when there are none.
        /// </summary>
        public async Task<int> CountByCompanyAsync(int companyCompteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT COUNT(*) FROM SolumLabels WHERE companyCompteur = @CompanyCompteur";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

            var count = await command.ExecuteScalarAsync();
            return (int)count!;
        }

        public async Task<int> CountOnlineAsync(int companyCompteur)
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();

            // networkStatus = 1 matches the bit written from NetworkStatus true in
            // AddParametersForCreate. Rows where networkStatus is NULL are not counted, just as
            // MapReaderToModel maps them to false.
            var sql = "SELECT COUNT(*) FROM SolumLabels WHERE companyCompteur = @CompanyCompteur AND networkStatus = 1";
            using var command = new SqlCommand(sql, connection);
            command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = companyCompteur;

            var count = await command.ExecuteScalarAsync();
            return (int)count!;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a model from the row the reader is currently on, so the caller must have already
        /// called ReadAsync and got true. GetOrdinal throws if a column read directly here is
        /// missing. compteur, companyCompteur and createdAt are read with no NULL check. NULL
        /// defaults differ by field: LabelCode becomes "", booleans become false, MaxPages becomes
        /// 1, and other fields become null. The last seven properties go through GetStringSafe,
        /// GetIntSafe and GetDateTimeSafe, so their columns may be absent from the table.
        /// </summary>
        private SolumLabelModel MapReaderToModel(SqlDataReader reader)
        {
            return new SolumLabelModel
            {
                Compteur = reader.GetInt32(reader.GetOrdinal("compteur")),
                LabelCode = reader.IsDBNull(reader.GetOrdinal("labelCode")) ? string.Empty : reader.GetString(reader.GetOrdinal("labelCode")),
                CompanyCompteur = reader.GetInt32(reader.GetOrdinal("companyCompteur")),
                GatewayCompteur = reader.IsDBNull(reader.GetOrdinal("gatewayCompteur")) ? null : reader.GetInt32(reader.GetOrdinal("gatewayCompteur")),
                LabelName = reader.IsDBNull(reader.GetOrdinal("labelName")) ? null : reader.GetString(reader.GetOrdinal("labelName")),
                ModelType = reader.IsDBNull(reader.GetOrdinal("modelType")) ? null : reader.GetString(reader.GetOrdinal("modelType")),
                FirmwareVersion = reader.IsDBNull(reader.GetOrdinal("firmwareVersion")) ? null : reader.GetString(reader.GetOrdinal("firmwareVersion")),
                ImageWidth = reader.IsDBNull(reader.GetOrdinal("imageWidth")) ? null : reader.GetInt32(reader.GetOrdinal("imageWidth")),
                ImageHeight = reader.IsDBNull(reader.GetOrdinal("imageHeight")) ? null : reader.GetInt32(reader.GetOrdinal("imageHeight")),
                IsColor = !reader.IsDBNull(reader.GetOrdinal("isColor")) && reader.GetBoolean(reader.GetOrdinal("isColor")),
                ColorDepth = reader.IsDBNull(reader.GetOrdinal("colorDepth")) ? null : reader.GetString(reader.GetOrdinal("colorDepth")),
                ColorType = reader.IsDBNull(reader.GetOrdinal("colorType")) ? null : reader.GetString(reader.GetOrdinal("colorType")),
                MaxPages = reader.IsDBNull(reader.GetOrdinal("maxPages")) ? 1 : reader.GetInt32(reader.GetOrdinal("maxPages")),
                SupportsDithering = !reader.IsDBNull(reader.GetOrdinal("supportsDithering")) && reader.GetBoolean(reader.GetOrdinal("supportsDithering")),
                NetworkStatus = !reader.IsDBNull(reader.GetOrdinal("networkStatus")) && reader.GetBoolean(reader.GetOrdinal("networkStatus")),
                UpdateStatus = reader.IsDBNull(reader.GetOrdinal("updateStatus")) ? null : reader.GetString(reader.GetOrdinal("updateStatus")),
                Battery = reader.IsDBNull(reader.GetOrdinal("battery")) ? null : reader.GetString(reader.GetOrdinal("battery")),
                BatteryLevel = reader.IsDBNull(reader.GetOrdinal("batteryLevel")) ? null : reader.GetString(reader.GetOrdinal("batteryLevel")),
                Signal = reader.IsDBNull(reader.GetOrdinal("signal")) ? null : reader.GetString(reader.GetOrdinal("signal")),
                DataChannelRssi = reader.IsDBNull(reader.GetOrdinal("dataChannelRssi")) ? null : reader.GetInt32(reader.GetOrdinal("dataChannelRssi")),
                Temperature = reader.IsDBNull(reader.GetOrdinal("temperature")) ? null : reader.GetInt32(reader.GetOrdinal("temperature")),
                LastResponseTime = reader.IsDBNull(reader.GetOrdinal("lastResponseTime")) ? null : reader.GetDateTime(reader.GetOrdinal("lastResponseTime")),
                Floor = reader.IsDBNull(reader.GetOrdinal("floor")) ? null : reader.GetString(reader.GetOrdinal("floor")),
                ShelfId = reader.IsDBNull(reader.GetOrdinal("shelfId")) ? null : reader.GetString(reader.GetOrdinal("shelfId")),
                ShelfFloor = reader.IsDBNull(reader.GetOrdinal("shelfFloor")) ? null : reader.GetInt32(reader.GetOrdinal("shelfFloor")),
                DisplayOrder = reader.IsDBNull(reader.GetOrdinal("displayOrder")) ? null : reader.GetInt32(reader.GetOrdinal("displayOrder")),
                ArticleId = reader.IsDBNull(reader.GetOrdinal("articleId")) ? null : reader.GetString(reader.GetOrdinal("articleId")),
                ArticleName = reader.IsDBNull(reader.GetOrdinal("articleName")) ? null : reader.GetString(reader.GetOrdinal("articleName")),
                TemplateName = reader.IsDBNull(reader.GetOrdinal("templateName")) ? null : reader.GetString(reader.GetOrdinal("templateName")),
                BookingFileId = reader.IsDBNull(reader.GetOrdinal("bookingFileId")) ? null : reader.GetInt32(reader.GetOrdinal("bookingFileId")),
                IsRailTag = !reader.IsDBNull(reader.GetOrdinal("isRailTag")) && reader.GetBoolean(reader.GetOrdinal("isRailTag")),
                IsWifiTag = !reader.IsDBNull(reader.GetOrdinal("isWifiTag")) && reader.GetBoolean(reader.GetOrdinal("isWifiTag")),
                Ssid = reader.IsDBNull(reader.GetOrdinal("ssid")) ? null : reader.GetString(reader.GetOrdinal("ssid")),
                AdditionalBattery = reader.IsDBNull(reader.GetOrdinal("additionalBattery")) ? null : reader.GetString(reader.GetOrdinal("additionalBattery")),
                AdditionalBatteryLevel = reader.IsDBNull(reader.GetOrdinal("additionalBatteryLevel")) ? null : reader.GetString(reader.GetOrdinal("additionalBatteryLevel")),
                ErrorStatus = reader.IsDBNull(reader.GetOrdinal("errorStatus")) ? null : reader.GetString(reader.GetOrdinal("errorStatus")),
                IsActive = !reader.IsDBNull(reader.GetOrdinal("isActive")) && reader.GetBoolean(reader.GetOrdinal("isActive")),
                CreatedAt = reader.GetDateTime(reader.GetOrdinal("createdAt")),
                LastSyncAt = reader.IsDBNull(reader.GetOrdinal("lastSyncAt")) ? null : reader.GetDateTime(reader.GetOrdinal("lastSyncAt")),

                // Assignment fields (optional - might not exist in DB yet)
                AssignmentType = GetStringSafe(reader, "assignmentType"),
                AssignmentId = GetIntSafe(reader, "assignmentId"),
                AssignmentName = GetStringSafe(reader, "assignmentName"),

                // Last sent image tracking
                LastSentMediaItemId = GetIntSafe(reader, "lastSentMediaItemId"),
                LastSentMediaLastModified = GetDateTimeSafe(reader, "lastSentMediaLastModified"),
                LastSentImageHash = GetStringSafe(reader, "lastSentImageHash"),
                LastSentAt = GetDateTimeSafe(reader, "lastSentAt")
            };
        }

        /// <summary>
        /// Wraps the whole lookup in try/catch, so both a missing column (GetOrdinal throws) and a
        /// value that is not an int (GetInt32 throws) give null instead of an exception. A column
        /// holding a wrong type is therefore indistinguishable from NULL.
        /// </summary>
        private int? GetIntSafe(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern as GetIntSafe for date columns. It returns null when the column is missing,
        /// NULL, or not readable as DateTime.
        /// </summary>
        private DateTime? GetDateTimeSafe(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern for text columns. A non-string value such as an int column returns null
        /// rather than its text form.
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
        /// Supplies every parameter used by both the INSERT in CreateAsync and the UPDATE in
        /// UpdateAsync, so a column added to either statement needs its parameter added here. Types
        /// and sizes are fixed per column. Nullable values become DBNull.Value, while LabelCode
        /// falls back to an empty string so it is never sent as NULL.
        /// </summary>
        private void AddParametersForCreate(SqlCommand command, SolumLabelModel label)
        {
            command.Parameters.Add("@LabelCode", System.Data.SqlDbType.NVarChar, 255).Value = label.LabelCode ?? string.Empty;
            command.Parameters.Add("@CompanyCompteur", System.Data.SqlDbType.Int).Value = label.CompanyCompteur;
            command.Parameters.Add("@GatewayCompteur", System.Data.SqlDbType.Int).Value = label.GatewayCompteur.HasValue ? label.GatewayCompteur.Value : DBNull.Value;
            command.Parameters.Add("@LabelName", System.Data.SqlDbType.NVarChar, 255).Value = label.LabelName ?? (object)DBNull.Value;
            command.Parameters.Add("@ModelType", System.Data.SqlDbType.NVarChar, 100).Value = label.ModelType ?? (object)DBNull.Value;
            command.Parameters.Add("@FirmwareVersion", System.Data.SqlDbType.NVarChar, 100).Value = label.FirmwareVersion ?? (object)DBNull.Value;
            command.Parameters.Add("@ImageWidth", System.Data.SqlDbType.Int).Value = label.ImageWidth.HasValue ? label.ImageWidth.Value : DBNull.Value;
            command.Parameters.Add("@ImageHeight", System.Data.SqlDbType.Int).Value = label.ImageHeight.HasValue ? label.ImageHeight.Value : DBNull.Value;
            command.Parameters.Add("@IsColor", System.Data.SqlDbType.Bit).Value = label.IsColor;
            command.Parameters.Add("@ColorDepth", System.Data.SqlDbType.NVarChar, 50).Value = label.ColorDepth ?? (object)DBNull.Value;
            command.Parameters.Add("@ColorType", System.Data.SqlDbType.NVarChar, 50).Value = label.ColorType ?? (object)DBNull.Value;
            command.Parameters.Add("@MaxPages", System.Data.SqlDbType.Int).Value = label.MaxPages;
            command.Parameters.Add("@SupportsDithering", System.Data.SqlDbType.Bit).Value = label.SupportsDithering;
            command.Parameters.Add("@NetworkStatus", System.Data.SqlDbType.Bit).Value = label.NetworkStatus;
            command.Parameters.Add("@UpdateStatus", System.Data.SqlDbType.NVarChar, 100).Value = label.UpdateStatus ?? (object)DBNull.Value;
            command.Parameters.Add("@Battery", System.Data.SqlDbType.NVarChar, 50).Value = label.Battery ?? (object)DBNull.Value;
            command.Parameters.Add("@BatteryLevel", System.Data.SqlDbType.NVarChar, 50).Value = label.BatteryLevel ?? (object)DBNull.Value;
            command.Parameters.Add("@Signal", System.Data.SqlDbType.NVarChar, 50).Value = label.Signal ?? (object)DBNull.Value;
            command.Parameters.Add("@DataChannelRssi", System.Data.SqlDbType.Int).Value = label.DataChannelRssi.HasValue ? label.DataChannelRssi.Value : DBNull.Value;
            command.Parameters.Add("@Temperature", System.Data.SqlDbType.Int).Value = label.Temperature.HasValue ? label.Temperature.Value : DBNull.Value;
            // SqlDbType.DateTime rounds to about 3 ms and only covers years 1753 to 9999, unlike
            // the DateTime2 used for the last-sent columns.
            command.Parameters.Add("@LastResponseTime", System.Data.SqlDbType.DateTime).Value = label.LastResponseTime.HasValue ? label.LastResponseTime.Value : DBNull.Value;
            command.Parameters.Add("@Floor", System.Data.SqlDbType.NVarChar, 100).Value = label.Floor ?? (object)DBNull.Value;
            command.Parameters.Add("@ShelfId", System.Data.SqlDbType.NVarChar, 100).Value = label.ShelfId ?? (object)DBNull.Value;
            command.Parameters.Add("@ShelfFloor", System.Data.SqlDbType.Int).Value = label.ShelfFloor.HasValue ? label.ShelfFloor.Value : DBNull.Value;
            command.Parameters.Add("@DisplayOrder", System.Data.SqlDbType.Int).Value = label.DisplayOrder.HasValue ? label.DisplayOrder.Value : DBNull.Value;
            command.Parameters.Add("@ArticleId", System.Data.SqlDbType.NVarChar, 255).Value = label.ArticleId ?? (object)DBNull.Value;
            command.Parameters.Add("@ArticleName", System.Data.SqlDbType.NVarChar, 255).Value = label.ArticleName ?? (object)DBNull.Value;
            command.Parameters.Add("@TemplateName", System.Data.SqlDbType.NVarChar, 255).Value = label.TemplateName ?? (object)DBNull.Value;
            command.Parameters.Add("@BookingFileId", System.Data.SqlDbType.Int).Value = label.BookingFileId.HasValue ? label.BookingFileId.Value : DBNull.Value;
            command.Parameters.Add("@IsRailTag", System.Data.SqlDbType.Bit).Value = label.IsRailTag;
            command.Parameters.Add("@IsWifiTag", System.Data.SqlDbType.Bit).Value = label.IsWifiTag;
            command.Parameters.Add("@Ssid", System.Data.SqlDbType.NVarChar, 255).Value = label.Ssid ?? (object)DBNull.Value;
            command.Parameters.Add("@AdditionalBattery", System.Data.SqlDbType.NVarChar, 50).Value = label.AdditionalBattery ?? (object)DBNull.Value;
            command.Parameters.Add("@AdditionalBatteryLevel", System.Data.SqlDbType.NVarChar, 50).Value = label.AdditionalBatteryLevel ?? (object)DBNull.Value;
            command.Parameters.Add("@ErrorStatus", System.Data.SqlDbType.NVarChar, 255).Value = label.ErrorStatus ?? (object)DBNull.Value;
            command.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit).Value = label.IsActive;
            // An unset CreatedAt equals default(DateTime), which is year 1 and outside the SQL
            // datetime range, so it is replaced by the current UTC time. Any other value is
            // written as given; in UpdateAsync this value is not used because createdAt is not in
            // its SET list.
            command.Parameters.Add("@CreatedAt", System.Data.SqlDbType.DateTime).Value = label.CreatedAt == default ? DateTime.UtcNow : label.CreatedAt;
            command.Parameters.Add("@LastSyncAt", System.Data.SqlDbType.DateTime).Value = label.LastSyncAt.HasValue ? label.LastSyncAt.Value : DBNull.Value;
        }

        #endregion
    }
}
