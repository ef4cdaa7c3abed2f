/*
 * Tracks which page an e-paper label is showing and keeps a per-booking-file state cache between
 * refreshes. InferCurrentlyDisplayedPageAsync guesses the page on screen from the label's
 * schedules, and ComputeImageHash gives a short fingerprint of image bytes. LoadStateFromFileAsync
 * and SaveStateToFileAsync read and write that state as JSON in "{bookingFileId}_res.json" under
 * MediasDir/misc/booking/ePaper/results, each building the same path on its own. Loading returns
 * null for a missing, unreadable or inconsistent file, which the log text links to a first-launch
 * rebuild. CaptureLabelStateBeforeUpdateAsync passes each page image URL to
 * DownloadAndSaveLabelImageAsync, which stores copies under the images folder for diagnostics;
 * both methods log their own errors and never throw them.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;
using NorraRia.Datas.Configuration;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum;

public partial class SolumEslService : ISolumEslService
{
    /// <summary>
    /// Infers which page the label is currently displaying based on active schedules.
    /// The label typically alternates between Page 1 and Page 2 based on the time schedules.
    /// </summary>
    /// <param name="labelCode">Label code to check</param>
    /// <returns>1 or 2 if inference successful, null if cannot determine</returns>
    private async Task<int?> InferCurrentlyDisplayedPageAsync(string labelCode)
    {
        // Any failure in the schedule request or the schedule helpers ends in null, meaning "page
        // unknown", instead of an exception reaching the caller.
        try
        {
            _logger.LogInformation("[SOLUM]  INFER PAGE: Starting inference for label {LabelCode}", labelCode);

            // Get all schedules for the label
            var schedulesResponse = await GetSchedulesAsync(labelCode);

            // A null response, a null list and an empty list are all treated the same way: there
            // is nothing to infer from.
            if (schedulesResponse?.ScheduleList == null || schedulesResponse.ScheduleList.Count == 0)
            {
                _logger.LogInformation(
                    "[SOLUM]  INFER PAGE: No schedules found for {LabelCode} [OK]Cannot infer, return null",
                    labelCode);
                return null;
            }

            _logger.LogInformation(
                "[SOLUM]  INFER PAGE: Found {Count} schedules for {LabelCode}",
                schedulesResponse.ScheduleList.Count, labelCode);

            // Get current UTC time for comparison
            var now = DateTime.UtcNow;
            _logger.LogDebug("[SOLUM]  INFER PAGE: Current UTC time: {Now}", now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Find currently active schedule
            var activeSchedule = schedulesResponse.ScheduleList
                .FirstOrDefault(s => s.IsActiveNow());

            // When several schedules are active at once, the first in list order wins, and its
            // DisplayPage is returned as it is, without a check that it is 1 or 2.
            if (activeSchedule != null)
            {
                _logger.LogInformation(
                    "[SOLUM]  INFER PAGE: [OK]Active schedule found for {LabelCode}: Page {Page} ({Start} - {End})",
                    labelCode, activeSchedule.DisplayPage, 
                    activeSchedule.StartTime, activeSchedule.EndTime);

                _logger.LogDebug("[SOLUM]  INFER PAGE: Label is currently displaying Page {Page}", 
                    activeSchedule.DisplayPage);
                return activeSchedule.DisplayPage;
            }

            // No active schedule right now
            _logger.LogInformation(
                "[SOLUM]  INFER PAGE: No active schedule right now, looking for upcoming schedules...");

            // Find upcoming schedules (start time > now)
            var upcomingSchedules = schedulesResponse.ScheduleList
                .Where(s =>
                {
                    // Schedules whose start time cannot be turned into UTC are dropped. Only those
                    // starting strictly after "now" count, so one starting this exact instant is
                    // not upcoming.
                    var startTimeUtc = s.GetStartTimeUtc();
                    return startTimeUtc.HasValue && startTimeUtc.Value > now;
                })
                .OrderBy(s => s.GetStartTimeUtc())
                .ToList();

            _logger.LogDebug(
                "[SOLUM]  INFER PAGE: Found {Count} upcoming schedules", 
                upcomingSchedules.Count);

            // The earliest upcoming schedule is taken as the page about to be shown, and the label
            // is assumed to alternate between two pages. Example: the next schedule shows page 2,
            // so 1 is returned. Next is page 1, so 2 is returned. Any DisplayPage other than 1,
            // such as 0, also maps to 1.
            if (upcomingSchedules.Count > 0)
            {
                // Next schedule tells us which page WILL BE displayed
                var nextSchedule = upcomingSchedules[0];
                
                // Current state is opposite of what's next
                var previousPage = nextSchedule.DisplayPage == 1 ? 2 : 1;

                _logger.LogInformation(
                    "[SOLUM]  INFER PAGE: [OK]Next schedule found: Page {NextPage} starts at {Start} [OK]Label currently on Page {CurrentPage}",
                    nextSchedule.DisplayPage, nextSchedule.StartTime, previousPage);
                
                _logger.LogDebug(
                    "[SOLUM]  INFER PAGE: Inference logic: nextSchedule.DisplayPage={Next} [OK]previousPage={Previous}",
                    nextSchedule.DisplayPage, previousPage);
                
                return previousPage;
            }

            // No active or upcoming schedules
            _logger.LogInformation(
                "[SOLUM]  INFER PAGE: No active or upcoming schedule for {LabelCode} [OK]Cannot infer, return null",
                labelCode);
            // At this point every schedule has either started already without being active, or has
            // no usable start time.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "[SOLUM]  INFER PAGE: [OK]Exception while inferring displayed page for {LabelCode}", 
                labelCode);
            return null;
        }
    }

    /// <summary>
    /// Computes a short hash for image content (first 8 characters of SHA-256)
    /// </summary>
    private string ComputeImageHash(byte[] imageData)
    {
        // The SHA-256 hash is 32 bytes, which becomes 64 lowercase hex characters once the dashes
        // are removed. Only the first 8 characters, that is the first 4 bytes or 32 bits, are
        // kept. Equal images always give equal hashes, but different images can share a short
        // hash. A null array makes ComputeHash throw.
        using (var sha256 = SHA256.Create())
        {
            var hashBytes = sha256.ComputeHash(imageData);
            var fullHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            return fullHash.Substring(0, 8); // First 8 chars
        }
    }
    
    /// <summary>
    /// Loads the current state from the JSON file, or returns null if file doesn't exist or is corrupted
    /// </summary>
    private async Task<EpaperState?> LoadStateFromFileAsync(int bookingFileId)
    {
        // This path must match the one built in SaveStateToFileAsync, or saved state is never
        // found again. It is built before the try, so an exception from Path.Combine, for example
        // a null MediasDir, reaches the caller instead of returning null.
        var ePaperDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "results");
        var stateFile = Path.Combine(ePaperDir, $"{bookingFileId}_res.json");
        
        try
        {
            _logger.LogDebug("[SOLUM]  LOAD CACHE: Loading state for BookingFileId {Id} from {File}", 
                bookingFileId, stateFile);
            
            // A missing file is the normal case on a first refresh, so it is logged as a warning
            // and not as an error.
            if (!File.Exists(stateFile))
            {
                _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK] State file not found: {File} [OK]Will create new cache", 
                    stateFile);
                _logger.LogDebug("[SOLUM]  LOAD CACHE: This might be first refresh for this booking file");
                return null;
            }

            // Log file info
            var fileInfo = new FileInfo(stateFile);
            _logger.LogDebug("[SOLUM]  LOAD CACHE: File exists, size: {Size} bytes, last modified: {Modified}", 
                fileInfo.Length, fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"));

            var json = await File.ReadAllTextAsync(stateFile);
            _logger.LogDebug("[SOLUM]  LOAD CACHE: JSON content length: {Length} characters", json.Length);

            // Case-insensitive matching accepts property names whose case differs from the model.
            // Malformed JSON throws JsonException, which is handled below. A document that is just
            // the literal "null" returns null here.
            var state = JsonSerializer.Deserialize<EpaperState>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (state == null)
            {
                _logger.LogError("[SOLUM]  LOAD CACHE: [OK]Deserialization returned null for {File}", stateFile);
                _logger.LogError("[SOLUM]  LOAD CACHE: File might be corrupted or contain invalid JSON");
                _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK]Returning null, will trigger FIRST LAUNCH mode");
                return null;
            }

            // Without the cache section there is nothing to validate or reuse, so the state is
            // discarded.
            if (state.SolumCache == null)
            {
                _logger.LogError("[SOLUM]  LOAD CACHE: [OK]State deserialized but SolumCache is null for {File}", 
                    stateFile);
                _logger.LogWarning("[SOLUM]  LOAD CACHE: State structure is invalid or cache was never initialized");
                _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK]Returning null, will trigger FIRST LAUNCH mode");
                return null;
            }

            // Validate cache content
            var validationPassed = true;
            // Every rule is checked and every error collected before deciding, so the log lists
            // all problems rather than only the first one.
            var validationErrors = new List<string>();

            // Check CurrentlyDisplayedPage is valid (1 or 2)
            if (state.SolumCache.CurrentlyDisplayedPage != 1 && state.SolumCache.CurrentlyDisplayedPage != 2)
            {
                validationErrors.Add($"CurrentlyDisplayedPage has invalid value: {state.SolumCache.CurrentlyDisplayedPage} (expected 1 or 2)");
                validationPassed = false;
            }

            // Check LastRefreshAt is not in the future (with 1 minute tolerance)
            var maxAllowedTime = DateTime.UtcNow.AddMinutes(1);
            if (state.SolumCache.LastRefreshAt > maxAllowedTime)
            {
                validationErrors.Add($"LastRefreshAt is in the future: {state.SolumCache.LastRefreshAt:yyyy-MM-dd HH:mm:ss} UTC (now: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                validationPassed = false;
            }

            // Check Page1 content if it exists
            if (state.SolumCache.Page1 != null)
            {
                if (string.IsNullOrWhiteSpace(state.SolumCache.Page1.ImageHash))
                {
                    validationErrors.Add("Page1 exists but ImageHash is null or empty");
                    validationPassed = false;
                }
                if (string.IsNullOrWhiteSpace(state.SolumCache.Page1.Content))
                {
                    validationErrors.Add("Page1 exists but Content is null or empty");
                    validationPassed = false;
                }
            }

            // Check Page2 content if it exists
            if (state.SolumCache.Page2 != null)
            {
                if (string.IsNullOrWhiteSpace(state.SolumCache.Page2.ImageHash))
                {
                    validationErrors.Add("Page2 exists but ImageHash is null or empty");
                    validationPassed = false;
                }
                if (string.IsNullOrWhiteSpace(state.SolumCache.Page2.Content))
                {
                    validationErrors.Add("Page2 exists but Content is null or empty");
                    validationPassed = false;
                }
            }

            // If validation failed, treat as corrupted
            if (!validationPassed)
            {
                _logger.LogError("[SOLUM]  LOAD CACHE: [OK]Cache validation FAILED for {File}", stateFile);
                foreach (var error in validationErrors)
                {
                    _logger.LogError("[SOLUM]  LOAD CACHE:    - {Error}", error);
                }
                _logger.LogWarning("[SOLUM]  LOAD CACHE: Cache is corrupted or inconsistent");
                _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK]Returning null, will trigger FIRST LAUNCH mode to rebuild cache");
                return null;
            }

            _logger.LogInformation("[SOLUM]  LOAD CACHE: [OK]Cache validation PASSED");
            _logger.LogInformation("[SOLUM]  LOAD CACHE: [OK]Cache loaded - Page1={P1Hash}, Page2={P2Hash}, DisplayedPage={DisplayedPage}, LastRefresh={LastRefresh}",
                state.SolumCache.Page1?.ImageHash ?? "null", 
                state.SolumCache.Page2?.ImageHash ?? "null", 
                state.SolumCache.CurrentlyDisplayedPage,
                state.SolumCache.LastRefreshAt.ToString("yyyy-MM-dd HH:mm:ss"));

            // These debug lines write the stored page content itself into the log.
            if (state.SolumCache.Page1 != null)
            {
                _logger.LogDebug("[SOLUM]  LOAD CACHE: Page1 details - Content=\"{Content}\", Uploaded={Uploaded}",
                    state.SolumCache.Page1.Content,
                    state.SolumCache.Page1.UploadedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            if (state.SolumCache.Page2 != null)
            {
                _logger.LogDebug("[SOLUM]  LOAD CACHE: Page2 details - Content=\"{Content}\", Uploaded={Uploaded}",
                    state.SolumCache.Page2.Content,
                    state.SolumCache.Page2.UploadedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            // The state is returned only after it has passed every check above.
            return state;
        }
        catch (JsonException jsonEx)
        {
            // Unparseable JSON also ends in null. In addition, the file is renamed so that the
            // next load sees no file and does not fail on the same content again.
            _logger.LogError(jsonEx, "[SOLUM]  LOAD CACHE: [OK]JSON Deserialization error for BookingFileId {Id}", 
                bookingFileId);
            _logger.LogError("[SOLUM]  LOAD CACHE: File contains invalid or corrupted JSON: {File}", stateFile);
            _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK]Returning null, will trigger FIRST LAUNCH mode to rebuild cache");
            
            // Rename corrupted file for investigation
            try
            {
                // The suffix is UTC in the "yyyyMMddHHmmss" format. For booking file 42 the new
                // name is "42_res.json.corrupted." followed by that stamp. If the move fails, this
                // is only logged and null is still returned.
                var corruptedFile = stateFile + ".corrupted." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Move(stateFile, corruptedFile);
                _logger.LogWarning("[SOLUM]  LOAD CACHE: Corrupted file moved to: {CorruptedFile}", corruptedFile);
            }
            catch (Exception moveEx)
            {
                _logger.LogWarning(moveEx, "[SOLUM]  LOAD CACHE: Failed to move corrupted file");
            }
            
            return null;
        }
        catch (Exception ex)
        {
            // Other failures, such as I/O or permission errors, return null but leave the file
            // untouched.
            _logger.LogError(ex, "[SOLUM]  LOAD CACHE: [OK]Unexpected exception loading state from file for BookingFileId {Id}", 
                bookingFileId);
            _logger.LogError("[SOLUM]  LOAD CACHE: Exception type: {ExceptionType}", ex.GetType().Name);
            _logger.LogWarning("[SOLUM]  LOAD CACHE: [OK]Returning null, will trigger FIRST LAUNCH mode");
            return null;
        }
    }
    
    /// <summary>
    /// Saves the current state to the JSON file
    /// </summary>
    private async Task SaveStateToFileAsync(int bookingFileId, EpaperState state)
    {
        // Every failure here is logged and swallowed, so the caller cannot tell whether the state
        // was written.
        try
        {
            var ePaperDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "results");
            // CreateDirectory does nothing if the folder already exists, and it is needed before
            // the first write for any booking file.
            Directory.CreateDirectory(ePaperDir);

            // This name must stay identical to the one LoadStateFromFileAsync reads.
            var stateFile = Path.Combine(ePaperDir, $"{bookingFileId}_res.json");
            
            _logger.LogDebug("[SOLUM]  SAVE CACHE: Saving state for BookingFileId {Id} to {File}", 
                bookingFileId, stateFile);

            // Log cache details before saving
            if (state.SolumCache != null)
            {
                _logger.LogInformation("[SOLUM]  SAVE CACHE: Cache to save - Page1={P1Hash}, Page2={P2Hash}, DisplayedPage={DisplayedPage}, LastRefresh={LastRefresh}",
                    state.SolumCache.Page1?.ImageHash ?? "null",
                    state.SolumCache.Page2?.ImageHash ?? "null",
                    state.SolumCache.CurrentlyDisplayedPage,
                    state.SolumCache.LastRefreshAt.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                _logger.LogWarning("[SOLUM]  SAVE CACHE: [OK] Saving state but SolumCache is null");
            }

            // Null properties, such as a missing Page2, are left out of the file. On load, absent
            // properties keep whatever default the model assigns.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            var json = JsonSerializer.Serialize(state, options);
            _logger.LogDebug("[SOLUM]  SAVE CACHE: Serialized JSON length: {Length} characters", json.Length);
            
            // This replaces any previous contents of the file.
            await File.WriteAllTextAsync(stateFile, json);
            
            // Verify file was saved
            var fileInfo = new FileInfo(stateFile);
            _logger.LogInformation("[SOLUM]  SAVE CACHE: [OK]State saved to {File} ({Size} bytes)", 
                stateFile, fileInfo.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SOLUM]  SAVE CACHE: [OK]Exception saving state to file for BookingFileId {Id}", 
                bookingFileId);
        }
    }
    /// <summary>
    /// Captures label display state before update for diagnostics
    /// Downloads current label images and saves them with diagnostic filenames
    /// This is NON-CRITICAL - failures here should not stop the update process
    /// </summary>
    /// <param name="labelCode">Label code to inspect</param>
    /// <param name="bookingFileId">BookingFileId for diagnostic file naming</param>
    /// <returns>Formatted timestamp for filename consistency</returns>
    private async Task<string?> CaptureLabelStateBeforeUpdateAsync(string labelCode, int bookingFileId)
    {
        // Returns null when the label detail cannot be fetched or an exception occurs. Otherwise
        // it returns the timestamp shared by the saved image names, or null if the label has no
        // pages.
        try
        {
            // Step 1: Get current label state
            var currentState = await GetParsedLabelDetailAsync(labelCode);
            if (currentState == null)
            {
                _logger.LogWarning("[SOLUM]  DIAGNOSTIC: Failed to get label detail");
                return null;
            }

            _logger.LogInformation("[SOLUM]  DIAGNOSTIC: Label state:");
            // A missing ActivePage is logged as 0.
            _logger.LogInformation("[SOLUM]    Active Page: {ActivePage}", currentState.ActivePage ?? 0);
            _logger.LogInformation("[SOLUM]    Last Update: {UpdateTime}", 
                currentState.CurrentUpdateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "unknown");
            _logger.LogInformation("[SOLUM]    Pages count: {Count}", currentState.Pages.Count);

            // Step 2: Download images and save with diagnostic filenames
            string? timestamp = null;
            
            // The timestamp is set only when there are pages, so a label with no pages returns
            // null even though the capture succeeded.
            if (currentState.Pages.Count > 0)
            {
                // Generate timestamp for filename consistency
                timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // Build output directory
                var imagesDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "images");
                Directory.CreateDirectory(imagesDir);

                foreach (var page in currentState.Pages)
                {
                    // Only content that is an https URL is downloaded. Other content is skipped
                    // without a log entry.
                    if (!string.IsNullOrEmpty(page.Content) && page.Content.StartsWith("https://"))
                    {
                        // Pages are fetched one after another. The page's Index becomes the page
                        // number in the file name. The timestamp is still returned even if every
                        // download fails, because failures are swallowed inside.
                        await DownloadAndSaveLabelImageAsync(page.Content, bookingFileId, page.Index, timestamp, imagesDir);
                    }
                }
            }

            _logger.LogInformation("[SOLUM]  DIAGNOSTIC: Label state capture completed");

            return timestamp;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "[SOLUM]  DIAGNOSTIC: Error capturing label state for {LabelCode}", 
                labelCode);
            // No need to throw - this is just diagnostic
            return null;
        }
    }

    /// <summary>
    /// Downloads an image from Azure URL and saves it locally with diagnostic metadata
    /// NON-CRITICAL: Failures are logged but don't stop the workflow
    /// </summary>
    /// <param name="azureUrl">Full Azure URL of the image</param>
    /// <param name="bookingFileId">BookingFileId for filename</param>
    /// <param name="pageNumber">Page number (1 or 2)</param>
    /// <param name="timestamp">Timestamp string for filename consistency</param>
    /// <param name="outputDir">Directory to save the downloaded image</param>
    private async Task DownloadAndSaveLabelImageAsync(
        string azureUrl, 
        int bookingFileId, 
        int pageNumber,
        string timestamp,
        string outputDir)
    {
        // All failures, including timeouts, HTTP errors and disk errors, are logged and swallowed,
        // so one bad page never stops the capture.
        try
        {
            _logger.LogDebug("[SOLUM]  DIAGNOSTIC: Downloading Page {Page} from Azure...", pageNumber);
            
            // Download image from Azure with timeout
            using var request = new HttpRequestMessage(HttpMethod.Get, azureUrl);
            // SendAsync buffers the response body by default, so this 10-second limit covers the
            // whole download. Hitting the limit raises a cancellation exception that the catch
            // below handles.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            
            var response = await _httpClient.SendAsync(request, cts.Token);
            // A non-success status throws here and is logged by the catch block.
            response.EnsureSuccessStatusCode();

            var imageBytes = await response.Content.ReadAsByteArrayAsync();

            // Build filename with metadata: {bookingFileId}_label_page{n}_{timestamp}.jpg
            var filename = $"{bookingFileId}_label_page{pageNumber}_{timestamp}.jpg";
            var fullPath = Path.Combine(outputDir, filename);

            // Save to disk with timestamp in filename
            await File.WriteAllBytesAsync(fullPath, imageBytes);

            _logger.LogInformation(
                "[SOLUM]  DIAGNOSTIC: [OK]Page {Page} saved: {File} ({Size} bytes)",
                pageNumber, filename, imageBytes.Length);
        }
        catch (Exception ex)
        {
            // NON-CRITICAL: Log but don't throw
            _logger.LogError(ex, 
                "[SOLUM]  DIAGNOSTIC: Failed to download Page {Page}. Error: {Error}. URL: {Url}", 
                pageNumber, ex.Message, azureUrl);
        }
    }
}
