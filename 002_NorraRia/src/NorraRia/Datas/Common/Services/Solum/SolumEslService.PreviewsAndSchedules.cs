/*
 * Turns a label's booking state into e-paper images and JPEG thumbnails, manages a label's
 * schedules through the Solum HTTP API, runs a batch image update over eligible labels, and copies
 * or reloads the in-memory Solum settings. The preview paths look the label up by code, compute
 * its booking state at the current UTC time, render through the image generator, and then
 * thumbnail the PNG output. The schedule calls and the reload share _config: each request builds
 * its URL and bearer header from it, and ReloadConfiguration replaces it under _tokenLock, which
 * GetCurrentConfiguration also takes to copy it. Most public methods log errors and return null,
 * false, zero or empty results instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.EpaperBooking;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;
using NorraRia.Datas.Common.Services.Solum;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum
{
    /// <summary>
    /// Service for interacting with Solum ESL API with automatic token management
    /// </summary>
    public partial class SolumEslService : ISolumEslService
    {
        /// <summary>
        /// Generates a thumbnail from PNG image data
        /// </summary>
        /// <param name="pngData">Original PNG image data</param>
        /// <param name="outputPath">Path where thumbnail will be saved</param>
        /// <param name="maxWidth">Maximum width of thumbnail (default 300px)</param>
        private async Task GenerateThumbnailAsync(byte[] pngData, string outputPath, int maxWidth = 300)
        {
            // Decode, resize, encode and the file write are synchronous SkiaSharp and file calls,
            // so they run on a thread-pool thread via Task.Run; the awaiting caller resumes only
            // after the thumbnail is written or a failure has been logged.
            await Task.Run(() =>
            {
                using var inputStream = new MemoryStream(pngData);
                using var originalImage = SkiaSharp.SKBitmap.Decode(inputStream);

                // Decode returns null for bytes it cannot read as an image; the method then logs
                // and returns without writing any file, and callers such as GeneratePreviewAsync
                // still return the thumbnail path they asked for.
                if (originalImage == null)
                {
                    _logger.LogError("[SOLUM] Failed to decode PNG for thumbnail generation");
                    return;
                }

                // Calculate new dimensions maintaining aspect ratio
                float scale = (float)maxWidth / originalImage.Width;
                // Width is always maxWidth and height scales by the same factor, then truncates: a
                // 672x960 image with maxWidth 300 gives scale 300/672 ≈ 0.4464 and height
                // (int)428.57 = 428, so 300x428. A source narrower than maxWidth is scaled up,
                // e.g. 200 wide becomes 300 wide.
                int newWidth = maxWidth;
                int newHeight = (int)(originalImage.Height * scale);

                // Create resized image
                using var resized = originalImage.Resize(
                    new SkiaSharp.SKImageInfo(newWidth, newHeight),
                    new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear));

                // Resize returns null when it cannot produce the bitmap; as with a decode failure,
                // this logs and leaves no file behind.
                if (resized == null)
                {
                    _logger.LogError("[SOLUM] Failed to resize image for thumbnail");
                    return;
                }

                // Encode to JPEG (smaller file size than PNG)
                using var image = SkiaSharp.SKImage.FromBitmap(resized);
                // JPEG quality is 85 on the 0 to 100 scale; JPEG carries no alpha channel, so any
                // transparency in the source PNG does not survive in the thumbnail.
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);

                // Save to file
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // The folder was created just above so the write works on a fresh media tree;
                // WriteAllBytes overwrites an existing file, so each run replaces the previous
                // thumbnail at this path.
                File.WriteAllBytes(outputPath, data.ToArray());

                _logger.LogInformation("[SOLUM] Thumbnail generated: {Path} ({Width}x{Height}, {Size} bytes)",
                    outputPath, newWidth, newHeight, data.ToArray().Length);
            });
        }

        /// <summary>
        /// Generates preview image for a label and returns thumbnail path
        /// </summary>
        /// <param name="labelCode">Label code to generate preview for</param>
        /// <returns>Thumbnail file path if successful, null otherwise</returns>
        public async Task<string?> GeneratePreviewAsync(string labelCode)
        {
            // Exceptions from the repository, state calculation, rendering or file writes all land
            // in the catch below, so callers only ever receive a thumbnail path or null.
            try
            {
                _logger.LogInformation("[SOLUM] Generating preview for label {LabelCode}", labelCode);

                // Get label configuration
                var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
                // A label is usable only with both a booking file id and a template name; without
                // either there is nothing to compute or render, so this returns null before any
                // image work starts.
                if (label == null || !label.BookingFileId.HasValue || string.IsNullOrEmpty(label.TemplateName))
                {
                    _logger.LogError("[SOLUM] Cannot generate preview: label not found or not configured");
                    return null;
                }

                // Calculate current state
                var now = DateTime.UtcNow;
                // State is computed for the booking file at the current UTC instant, so the
                // preview shows what the label would display now. The HTML is then rendered at the
                // label's own size, or at 672 by 960 pixels for whichever dimension is unset.
                var state = await _screenProcessor.CalculateStateAsync(label.BookingFileId.Value, now);

                // Render HTML template
                var html = await _imageGenerator.RenderTemplateAsync(label.TemplateName, state);

                // Generate full-size image
                var pngData = await _imageGenerator.GenerateImageFromHtmlAsync(
                    html,
                    label.ImageWidth ?? 672,
                    label.ImageHeight ?? 960);

                // Save full-size image as current
                var saveDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "images");
                Directory.CreateDirectory(saveDir);
                // The file name is keyed by booking file id, not label code, so labels sharing a
                // booking file write the same file and the last run wins; id 42 gives
                // 42_current.png.
                var imagePath = Path.Combine(saveDir, $"{label.BookingFileId}_current.png");
                await File.WriteAllBytesAsync(imagePath, pngData);

                _logger.LogInformation("[SOLUM] Image saved: {Path} ({Size} bytes)", imagePath, pngData.Length);

                // Generate thumbnail
                var thumbnailPath = imagePath.Replace(".png", "_thumb.jpg");
                // The thumbnail path swaps ".png" for "_thumb.jpg", so 42_current.png becomes
                // 42_current_thumb.jpg; this path is returned even if GenerateThumbnailAsync
                // logged a decode or resize failure and wrote nothing.
                await GenerateThumbnailAsync(pngData, thumbnailPath, 300);

                return thumbnailPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error generating preview for label {LabelCode}", labelCode);
                return null;
            }
        }

        /// <summary>
        /// Generates both current and next image previews for a label
        /// </summary>
        /// <param name="labelCode">Label code to generate previews for</param>
        /// <returns>Tuple with current and next thumbnail paths (null if there's no next)</returns>
        public async Task<(string? CurrentThumbnailPath, string? NextThumbnailPath)> GenerateDualPreviewAsync(string labelCode)
        {
            // Applies the same label checks as GeneratePreviewAsync, but rendering and saving of
            // both images is left to GenerateCurrentAndNextImagesAsync, and thumbnails are made by
            // reading those PNG files back from disk.
            try
            {
                _logger.LogInformation("[SOLUM] Generating dual preview for label {LabelCode}", labelCode);

                // Get label configuration
                var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
                if (label == null || !label.BookingFileId.HasValue || string.IsNullOrEmpty(label.TemplateName))
                {
                    _logger.LogError("[SOLUM] Cannot generate preview: label not found or not configured");
                    return (null, null);
                }

                // Calculate current state
                var now = DateTime.UtcNow;
                // One state snapshot feeds both images, so current and next are derived from the
                // same instant.
                var state = await _screenProcessor.CalculateStateAsync(label.BookingFileId.Value, now);

                // Generate both images using IEpaperImageGenerator
                var (currentPath, nextPath) = await _imageGenerator.GenerateCurrentAndNextImagesAsync(state, label.BookingFileId.Value);

                // nextPath is null when there is no next image; the log then prints "none".
                _logger.LogInformation("[SOLUM] Images generated: Current={Current}, Next={Next}", currentPath, nextPath ?? "none");

                // Generate thumbnail for current
                var currentThumbPath = currentPath.Replace(".png", "_thumb.jpg");
                // The current image is read without an existence check, so a missing file throws
                // and the catch returns (null, null) instead of a partial result.
                var currentImageData = await File.ReadAllBytesAsync(currentPath);
                await GenerateThumbnailAsync(currentImageData, currentThumbPath, 300);

                // Generate thumbnail for next if exists
                string? nextThumbPath = null;
                // The next thumbnail is made only when a next path is given and the file exists;
                // otherwise the second item stays null while the current thumbnail is still
                // returned.
                if (!string.IsNullOrEmpty(nextPath) && File.Exists(nextPath))
                {
                    nextThumbPath = nextPath.Replace(".png", "_thumb.jpg");
                    var nextImageData = await File.ReadAllBytesAsync(nextPath);
                    await GenerateThumbnailAsync(nextImageData, nextThumbPath, 300);
                }

                return (currentThumbPath, nextThumbPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error generating dual preview for label {LabelCode}", labelCode);
                return (null, null);
            }
        }

        // ============================================================
        // Schedule Management Methods
        // ============================================================

        /// <summary>
        /// Gets active schedules for a label
        /// </summary>
        /// <param name="labelCode">Label code to query</param>
        /// <returns>Schedule response with list of active schedules</returns>
        public async Task<SolumScheduleResponse?> GetSchedulesAsync(string labelCode)
        {
            try
            {
                _logger.LogInformation("[SOLUM] Getting schedules for label {LabelCode}", labelCode);

                // Company and store codes come from the shared _config, so a ReloadConfiguration
                // between calls changes which account and store are queried.
                string url = $"{_config.BaseUrl}/labels/schedule?company={_config.CompanyCode}&store={_config.StoreCode}&label={labelCode}&activePage=true";

                // Set Authorization header
                _httpClient.DefaultRequestHeaders.Clear();
                // Clear removes every default header on the shared client, not only Authorization,
                // before the bearer token is added; the token is whatever _config.AccessToken
                // holds at this moment, and nothing here refreshes it.
                _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _config.AccessToken);

                var response = await _httpClient.GetAsync(url);
                // The body is read before the status check so a failed call's error text can go
                // into the log.
                var responseContent = await response.Content.ReadAsStringAsync();

                // Any non-2xx status returns null, which DeleteAllSchedulesAsync treats as a
                // failed lookup and aborts on.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("[SOLUM] Get schedules failed: {StatusCode} - {Response}",
                        response.StatusCode, responseContent);
                    return null;
                }

                // Log the raw response for debugging
                _logger.LogInformation("[SOLUM] Schedules response: {Response}", responseContent);

                // Check if response is empty or whitespace
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    // An empty 2xx body returns an empty response, so callers can tell
                    // "no schedules" from a failure, which returns null.
                    _logger.LogWarning("[SOLUM] Empty response body for label {LabelCode} - no schedules found", labelCode);
                    return new SolumScheduleResponse();
                }

                // Parse JSON response
                SolumScheduleResponse? scheduleResponse = null;
                try
                {
                    // Names match case-insensitively, so camelCase JSON fields bind to the model's
                    // properties. A body holding the JSON literal null deserializes to null, which
                    // is returned and looks to callers the same as an error.
                    scheduleResponse = JsonSerializer.Deserialize<SolumScheduleResponse>(responseContent,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException jsonEx)
                {
                    // Malformed JSON is logged apart from HTTP failures but yields the same null
                    // result.
                    _logger.LogError(jsonEx, "[SOLUM] Failed to parse schedules JSON for label {LabelCode}", labelCode);
                    return null;
                }

                // ScheduleList can be absent from the parsed JSON, so the logged count falls back
                // to 0.
                _logger.LogInformation("[SOLUM] Found {Count} schedules for label {LabelCode}",
                    scheduleResponse?.ScheduleList?.Count ?? 0, labelCode);

                return scheduleResponse;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error getting schedules for label {LabelCode}", labelCode);
                return null;
            }
        }

        /// <summary>
        /// Deletes all schedules for a label
        /// </summary>
        /// <param name="labelCode">Label code to delete schedules from</param>
        /// <returns>True if all schedules were deleted successfully</returns>
        public async Task<bool> DeleteAllSchedulesAsync(string labelCode)
        {
            try
            {
                // Costs two requests when schedules exist: a GET to check, then one DELETE that
                // clears every schedule of the label at once rather than one request per listed
                // schedule.
                _logger.LogInformation("[SOLUM] Deleting all schedules for label {LabelCode}", labelCode);

                // First, get current schedules
                var currentSchedules = await GetSchedulesAsync(labelCode);

                // GetSchedulesAsync returns null on errors, so a failed lookup is a failure here.
                if (currentSchedules == null)
                {
                    _logger.LogError("[SOLUM] Could not retrieve schedules for label {LabelCode}, delete aborted", labelCode);
                    return false;
                }

                // A missing or empty list, including the empty object GetSchedulesAsync returns
                // for a blank body, counts as success and sends no DELETE.
                if (currentSchedules.ScheduleList == null || currentSchedules.ScheduleList.Count == 0)
                {
                    _logger.LogInformation("[SOLUM] No schedules found for label {LabelCode}, nothing to delete", labelCode);
                    return true; // Consider it successful if there's nothing to delete
                }

                // Delete schedules using endpoint DELETE /labels/schedule
                string url = $"{_config.BaseUrl}/labels/schedule?company={_config.CompanyCode}&labelCode={labelCode}";

                // Set Authorization header
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _config.AccessToken);

                // The DELETE query names the label with a labelCode parameter and passes no store,
                // unlike the GET, which sends store and label.
                _logger.LogInformation("[SOLUM] Sending DELETE request to: {Url}", url);

                var response = await _httpClient.DeleteAsync(url);
                var responseContent = await response.Content.ReadAsStringAsync();

                // Only the HTTP status decides the outcome; the response body is logged, not
                // parsed.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("[SOLUM] Delete schedules failed: {StatusCode} - {Response}",
                        response.StatusCode, responseContent);
                    return false;
                }

                _logger.LogInformation("[SOLUM] [OK]Schedules deleted successfully for label {LabelCode}: {Response}",
                    labelCode, responseContent);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error deleting schedules for label {LabelCode}", labelCode);
                return false;
            }
        }

        /// <summary>
        /// Checks for active bookings and updates Solum label images
        /// Sends both current and next booking images
        /// Only processes labels that are active and configured (BookingFileId and TemplateName set)
        /// </summary>
        public async Task<int> CheckAndUpdateImagesAsync(
            string companyCode,
            string storeCode,
            SolumTaskExecutionMetrics? metricsCollector = null)
        {
            try
            {
                _logger.LogInformation("[SOLUM] Starting image update check for company {Company}, store {Store}",
                    companyCode, storeCode);

                // Get all configured labels
                var allLabels = await _labelRepository.GetAllAsync();
                // All labels are loaded and filtered in memory: each must be active, have a
                // booking file id and a non-empty template name, the same checks
                // GeneratePreviewAsync makes plus IsActive.
                var labelsToUpdate = allLabels.Where(l =>
                    l.IsActive &&
                    l.BookingFileId.HasValue &&
                    !string.IsNullOrEmpty(l.TemplateName)).ToList();

                _logger.LogInformation("[SOLUM] Found {Count} labels eligible for image update", labelsToUpdate.Count);

                // Log metrics collector availability
                if (metricsCollector != null)
                {
                    _logger.LogInformation("[SOLUM_METRICS]  Metrics collection enabled for this execution");
                }

                // successCount is the return value; failureCount only feeds the final log line.
                // Labels dropped by the filter count in neither.
                int successCount = 0;
                int failureCount = 0;

                foreach (var label in labelsToUpdate)
                {
                    var labelStartTime = DateTime.UtcNow;
                    SolumLabelExecutionResult? labelResult = null;

                    // Each label has its own try so one failure does not stop the loop; the outer
                    // catch covers errors outside it, such as loading the labels, and returns 0.
                    try
                    {
                        // Initialize label result if collecting metrics
                        if (metricsCollector != null)
                        {
                            // A result object exists only when a collector was passed; every later
                            // metrics step checks for it, so without a collector no metrics work
                            // happens.
                            labelResult = new SolumLabelExecutionResult
                            {
                                LabelCode = label.LabelCode,
                                BookingFileId = label.BookingFileId,
                                ProcessedAtUtc = labelStartTime,
                                ExecutionMode = SolumExecutionMode.Normal
                            };
                        }

                        _logger.LogInformation("[SOLUM] Updating images for label {LabelCode} (BookingFileId: {BookingFileId})",
                            label.LabelCode, label.BookingFileId);

                        // Send current and next images to the label
                        var result = await SendCurrentAndNextImagesToLabelAsync(label.LabelCode, labelResult, false);

                        // Duration truncates to whole milliseconds and covers the send call, not
                        // the 500 ms delay further down. On success UploadsCount and SkipsCount
                        // are not set here, so whatever the send call left in labelResult is what
                        // gets totalled.
                        var duration = (int)(DateTime.UtcNow - labelStartTime).TotalMilliseconds;

                        if (result.Success)
                        {
                            successCount++;
                            _logger.LogInformation("[SOLUM] [OK]Images updated successfully for label {LabelCode} in {Duration}ms",
                                label.LabelCode, duration);

                            // Update label result
                            if (labelResult != null)
                            {
                                labelResult.Status = SolumLabelExecutionStatus.Success;
                                labelResult.DurationMs = duration;
                            }
                        }
                        else
                        {
                            failureCount++;
                            _logger.LogWarning("[SOLUM] [OK] Failed to update images for label {LabelCode}",
                                label.LabelCode);

                            // Update label result
                            if (labelResult != null)
                            {
                                // On failure the counts are forced to 0, so a partly completed
                                // send adds no uploads or skips to the totals.
                                labelResult.Status = SolumLabelExecutionStatus.Failed;
                                labelResult.DurationMs = duration;
                                labelResult.ErrorMessage = "Image update failed (see logs for details)";
                                labelResult.UploadsCount = 0;
                                labelResult.SkipsCount = 0;
                            }
                        }

                        // Record metrics for this label
                        if (labelResult != null && metricsCollector != null)
                        {
                            // Totals stay in step with LabelResults: each added result raises
                            // TotalLabelsProcessed and exactly one of LabelsSuccess or
                            // LabelsFailed, since Status at this point is always Success or
                            // Failed.
                            metricsCollector.LabelResults.Add(labelResult);
                            metricsCollector.TotalLabelsProcessed++;
                            metricsCollector.TotalUploads += labelResult.UploadsCount;
                            metricsCollector.TotalSkips += labelResult.SkipsCount;

                            if (labelResult.Status == SolumLabelExecutionStatus.Success)
                            {
                                metricsCollector.LabelsSuccess++;
                            }
                            else if (labelResult.Status == SolumLabelExecutionStatus.Failed)
                            {
                                metricsCollector.LabelsFailed++;
                            }

                            _logger.LogDebug("[SOLUM_METRICS]  Label metrics recorded: {LabelCode} - {Status}",
                                label.LabelCode, labelResult.Status);
                        }

                        // Small delay between labels to avoid rate limiting
                        await Task.Delay(500);
                    }
                    catch (Exception ex)
                    {
                        // The 500 ms delay sits inside the try, so a label that throws skips it
                        // and the next label starts at once.
                        failureCount++;
                        _logger.LogError(ex, "[SOLUM] [OK]Exception updating images for label {LabelCode}", label.LabelCode);

                        // Record failed label result
                        if (labelResult != null && metricsCollector != null)
                        {
                            // The exception path leaves TotalUploads and TotalSkips untouched,
                            // which matches the zeroed counts on the result.
                            labelResult.Status = SolumLabelExecutionStatus.Failed;
                            labelResult.DurationMs = (int)(DateTime.UtcNow - labelStartTime).TotalMilliseconds;
                            labelResult.ErrorMessage = $"{ex.GetType().Name}: {ex.Message}";
                            labelResult.UploadsCount = 0;
                            labelResult.SkipsCount = 0;

                            metricsCollector.LabelResults.Add(labelResult);
                            metricsCollector.TotalLabelsProcessed++;
                            metricsCollector.LabelsFailed++;

                            _logger.LogDebug("[SOLUM_METRICS]  Label exception recorded: {LabelCode}", label.LabelCode);
                        }
                    }
                    finally
                    {
                        // Clearing the reference makes each iteration start without a result
                        // object from the previous label.
                        labelResult = null;
                    }
                }

                _logger.LogInformation("[SOLUM] Image update completed: {Success} succeeded, {Failure} failed (total: {Total})",
                    successCount, failureCount, labelsToUpdate.Count);

                if (metricsCollector != null)
                {
                    _logger.LogInformation(
                        "[SOLUM_METRICS]  Metrics summary: {TotalLabels} labels, {Success} success, {Failed} failed, {Uploads} uploads, {Skips} skips",
                        metricsCollector.TotalLabelsProcessed,
                        metricsCollector.LabelsSuccess,
                        metricsCollector.LabelsFailed,
                        metricsCollector.TotalUploads,
                        metricsCollector.TotalSkips);
                }

                // The count covers only labels whose send reported success; when a collector was
                // passed it holds the per-label detail.
                return successCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error in CheckAndUpdateImagesAsync");
                return 0;
            }
        }

        /// <summary>
        /// Gets the history of operations for a specific label
        /// </summary>
        public async Task<List<SolumLabelHistoryModel>> GetLabelHistoryAsync(string labelCode, int limit = 50)
        {
            try
            {
                // The limit goes to the repository unchanged, 50 when callers omit it. Any
                // repository error yields an empty list, so callers cannot tell a failure from a
                // label with no history.
                var history = await _historyRepository.GetByLabelCodeAsync(labelCode, limit);
                return history;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error retrieving history for label {LabelCode}", labelCode);
                return new List<SolumLabelHistoryModel>();
            }
        }

        /// <summary>
        /// Records an operation in the history table
        /// </summary>
        private async Task RecordOperationAsync(
            string labelCode,
            SolumOperationType operationType,
            bool success,
            string? errorMessage = null,
            string? currentImagePath = null,
            string? nextImagePath = null,
            DateTime? scheduleStartTime = null,
            DateTime? scheduleEndTime = null,
            string? customBatchId = null,
            string? detailedLogs = null,
            int? executionTimeMs = null)
        {
            try
            {
                // UserEmail is always null for entries written by this method, and OperationDate
                // is the UTC time of recording, not of the operation's start.
                var historyEntry = new SolumLabelHistoryModel
                {
                    LabelCode = labelCode,
                    OperationDate = DateTime.UtcNow,
                    OperationType = operationType,
                    UserEmail = null,
                    Success = success,
                    ErrorMessage = errorMessage,
                    CurrentImagePath = currentImagePath,
                    NextImagePath = nextImagePath,
                    ScheduleStartTime = scheduleStartTime,
                    ScheduleEndTime = scheduleEndTime,
                    CustomBatchId = customBatchId,
                    DetailedLogs = detailedLogs,
                    ExecutionTimeMs = executionTimeMs
                };

                await _historyRepository.AddAsync(historyEntry);
                _logger.LogDebug("[SOLUM] Operation recorded in history for label {LabelCode}", labelCode);
            }
            catch (Exception ex)
            {
                // Don't fail the main operation if history recording fails
                _logger.LogWarning(ex, "[SOLUM] Failed to record operation in history for label {LabelCode}", labelCode);
            }
        }

        /// <summary>
        /// Gets the current Solum configuration.
        /// </summary>
        /// <returns>A copy of the current configuration.</returns>
        public SolumConfiguration GetCurrentConfiguration()
        {
            // Copying under _tokenLock means callers never see a mix of old and new fields while
            // ReloadConfiguration swaps _config; changing the returned object does not touch the
            // live settings.
            lock (_tokenLock)
            {
                return new SolumConfiguration
                {
                    BaseUrl = _config.BaseUrl,
                    CompanyCode = _config.CompanyCode,
                    StoreCode = _config.StoreCode,
                    RefreshToken = _config.RefreshToken,
                    AccessToken = _config.AccessToken,
                    TokenExpiresAt = _config.TokenExpiresAt,
                    LastTokenRefreshAt = _config.LastTokenRefreshAt,
                    TokenRefreshIntervalMinutes = _config.TokenRefreshIntervalMinutes
                };
            }
        }

        /// <summary>
        /// Reloads the Solum configuration from the configuration source.
        /// Call this after updating tokens to ensure in-memory state is always fresh.
        /// </summary>
        /// <returns>True if configuration was reloaded successfully.</returns>
        public bool ReloadConfiguration()
        {
            try
            {
                _logger.LogWarning("[SOLUM-RELOAD] ========== FORCE CONFIGURATION RELOAD ==========");
                lock (_tokenLock)
                {
                    // The old tokens are kept only to report whether they changed; the
                    // null-conditional lets this run when _config has not been set yet.
                    var oldRefreshToken = _config?.RefreshToken;
                    var oldAccessToken = _config?.AccessToken;

                    // Read fresh values from configuration
                    var newRefreshToken = _configuration["Solum:RefreshToken"];
                    var newAccessToken = _configuration["Solum:AccessToken"];
                    var newBaseUrl = _configuration["Solum:BaseUrl"];
                    var newCompanyCode = _configuration["Solum:CompanyCode"];
                    var newStoreCode = _configuration["Solum:StoreCode"];

                    // Tokens are logged only as their length or as NULL, never by value.
                    _logger.LogWarning("[SOLUM-RELOAD] Old RefreshToken: {Token}",
                        oldRefreshToken != null ? "Set (" + oldRefreshToken.Length + " chars)" : "NULL");
                    _logger.LogWarning("[SOLUM-RELOAD] New RefreshToken: {Token}",
                        newRefreshToken != null ? "Set (" + newRefreshToken.Length + " chars)" : "NULL");

                    // A whole new object is assigned rather than fields changed in place, so
                    // readers holding the previous reference keep a consistent old snapshot. An
                    // empty or unparsable date becomes null, and the refresh interval falls back
                    // to 360 when missing or not an integer: "abc" gives 360, "90" gives 90.
                    _config = new SolumConfiguration
                    {
                        BaseUrl = newBaseUrl,
                        CompanyCode = newCompanyCode,
                        StoreCode = newStoreCode,
                        AccessToken = newAccessToken,
                        RefreshToken = newRefreshToken,
                        TokenExpiresAt = !string.IsNullOrEmpty(_configuration["Solum:TokenExpiresAt"])
                            ? DateTime.TryParse(_configuration["Solum:TokenExpiresAt"], out var exp) ? exp : null
                            : null,
                        LastTokenRefreshAt = !string.IsNullOrEmpty(_configuration["Solum:LastTokenRefreshAt"])
                            ? DateTime.TryParse(_configuration["Solum:LastTokenRefreshAt"], out var last) ? last : null
                            : null,
                        TokenRefreshIntervalMinutes = int.TryParse(_configuration["Solum:TokenRefreshIntervalMinutes"], out var interval)
                            ? interval : 360
                    };

                    // Compares by string value: a token going from null to a value, or changing
                    // its text, counts as a change; an unchanged source reports false.
                    var changed = oldRefreshToken != newRefreshToken || oldAccessToken != newAccessToken;
                    _logger.LogWarning("[SOLUM-RELOAD] Configuration reloaded. Tokens changed: {Changed}", changed);

                    _logger.LogWarning("[SOLUM-RELOAD] New config loaded with:");
                    _logger.LogWarning("[SOLUM-RELOAD]   - BaseUrl: {Url}", _config.BaseUrl);
                    _logger.LogWarning("[SOLUM-RELOAD]   - CompanyCode: {Company}", _config.CompanyCode);
                    _logger.LogWarning("[SOLUM-RELOAD]   - AccessToken: {Token}", _config.AccessToken != null ? "Set (" + _config.AccessToken.Length + " chars)" : "NULL");
                    _logger.LogWarning("[SOLUM-RELOAD]   - RefreshToken: {Token}", _config.RefreshToken != null ? "Set (" + _config.RefreshToken.Length + " chars)" : "NULL");
                    _logger.LogWarning("[SOLUM-RELOAD] ========== RELOAD COMPLETED ==========");

                    // Returns true even when every key is missing; false comes only from an
                    // exception during the reload.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM-RELOAD] Error reloading configuration");
                return false;
            }
        }
    }
}
