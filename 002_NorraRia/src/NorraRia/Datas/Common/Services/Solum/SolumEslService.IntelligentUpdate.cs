/*
 * Refreshes one two-page electronic shelf label for its booking. It either hands off to the simple
 * direct upload, or runs a scheduled mode that keeps one page on screen while preparing the other.
 * In scheduled mode, the label row supplies the booking file id and template. The screen processor
 * computes the current and next booking states, and the image generator renders both to PNG. A
 * saved JSON state holds, per page, the content text and hash last sent, and that decides which
 * pages are uploaded. Uploads go as JPEG over HTTP, followed by a timed schedule that flips the
 * label to the prepared page. The method then saves the state, writes preview files and records
 * the operation.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum
{
    public partial class SolumEslService : ISolumEslService
    {
        #region Intelligent Update Method

        /// <summary>
        /// Intelligent update of Solum ESL label with Page 1/Page 2 rotation
        ///
        /// WORKFLOW:
        /// 1. Get label + booking configuration from DATABASE (Table LABEL)
        /// 2. Find the booking XML file using TVTOOLS_MEDIASDIR + LABEL table
        /// 3. Load cached state from .json file
        /// 4. Calculate current state at NOW
        /// 5. Render current image
        /// 6. Add schedule to switch to next state
        /// 7. Render next image and upload directly with schedule
        /// </summary>
        /// <param name="labelCode">Label code</param>
        /// <param name="forceUpdate">Force upload even if cache says "current"</param>
        /// <param name="labelResult">Optional execution result enriched with counters and hashes</param>
        public async Task<SolumOperationResult> PerformIntelligentUpdateAsync(string labelCode, bool forceUpdate,
            SolumLabelExecutionResult? labelResult = null)
        {
            // These locals build up across the run and feed every RecordOperationAsync call.
            // pngPageA, pngPageB and nextSwitchAt stay null until the thumbnail and schedule steps
            // set them. So an early return or an exception records nulls for them, and any values
            // already set are kept.
            var startTime = DateTime.UtcNow;
            string? pngPageA = null;
            string? pngPageB = null;
            DateTime? nextSwitchAt = null;
            string? error = null;
            var uploadedCount = 0;
            var skippedCount = 0;
            string? scheduleTimestamp = null;
            var uploadFailed = false;
            // Mode starts as FORCE_REFRESH or SMART_UPDATE and is only changed by the no-changes
            // early return. The simple path returns its own result object instead of this one.
            var result = new SolumOperationResult
            {
                Mode = forceUpdate ? "FORCE_REFRESH" : "SMART_UPDATE"
            };

            // Every exception from the smart path lands in the catch at the bottom. That catch
            // records a failed operation and returns a failed result instead of throwing to the
            // caller.
            try
            {
                // ========== CHECK SCHEDULING MODE ==========
                var mode = _config.SchedulingMode?.ToLower() ?? "simple";

                // The configured mode is lower-cased, and a missing value counts as simple. Any
                // other string, not just a particular keyword, falls through to the scheduled
                // smart path below.
                if (mode == "simple")
                {
                    _logger.LogInformation("[SOLUM] [OK]Mode SIMPLE activ [OK]Upload direct sans scheduling");
                    // The simple path's own result is returned unchanged. The code below only
                    // copies its outcome into labelResult when the caller supplied one.
                    var simpleResult = await SendSimpleModeAsync(labelCode, forceUpdate);

                    // ✅ NOUVEAU : Compléter LabelExecutionResult avec compteurs
                    if (labelResult != null && simpleResult.Success)
                    {
                        // A successful simple run counts as one upload when page 1 was sent.
                        // Otherwise it counts as one skip when its Mode starts with SIMPLE_SKIP,
                        // and it counts as neither when both checks fail.
                        if (simpleResult.Page1Uploaded)
                        {
                            labelResult.UploadsCount = 1;
                            labelResult.SkipsCount = 0;
                            _logger.LogInformation("[SOLUM] [UPLOAD] Image successfully uploaded to label");
                        }
                        else if (simpleResult.Mode?.StartsWith("SIMPLE_SKIP") == true)
                        {
                            // Mode uses a null-conditional StartsWith compared with true, so a
                            // null Mode skips this branch and lands in the unclear case.
                            labelResult.UploadsCount = 0;
                            labelResult.SkipsCount = 1;
                            _logger.LogInformation("[SOLUM] [SKIP] {Reason}", simpleResult.Page1SkipReason);
                        }
                        else
                        {
                            // Success was reported without an upload flag or a skip mode, so both
                            // counters are zeroed rather than guessed.
                            labelResult.UploadsCount = 0;
                            labelResult.SkipsCount = 0;
                            _logger.LogWarning("[SOLUM] [UNKNOWN] Result state unclear - no upload, no skip counted");
                        }

                        // Simple mode only ever targets page 1, so the displayed page is recorded
                        // as 1 for every successful simple run.
                        labelResult.CurrentlyDisplayedPage = 1;
                        _logger.LogInformation("[SOLUM] labelResult enriched: UploadsCount={Uploads}, SkipsCount={Skips}",
                            labelResult.UploadsCount, labelResult.SkipsCount);
                    }
                    else if (labelResult != null && !simpleResult.Success)
                    {
                        // On failure only the counters are reset. The other labelResult fields
                        // keep whatever the caller put in them.
                        labelResult.UploadsCount = 0;
                        labelResult.SkipsCount = 0;
                        _logger.LogWarning("[SOLUM] SIMPLE mode failed - no metrics counted");
                    }

                    // Returning here means none of the smart-path steps run in simple mode,
                    // including the state file, the schedules, the thumbnails and the statistics.
                    return simpleResult;
                }

                // ========== MODE SMART (Legacy - scheduling complexe) ==========
                _logger.LogInformation("[SOLUM] [OK] Mode SMART activ (Legacy) [OK]Scheduling complexe avec multi-scheduling");
                _logger.LogWarning("[SOLUM] [OK] Smart mode peut causer flash visible pendant processing (problème hardware Solum)");

                _logger.LogInformation("[SOLUM] ========== INTELLIGENT SCHEDULING START ==========");
                _logger.LogInformation("[SOLUM] Label: {LabelCode} | ForceUpdate: {ForceUpdate}", labelCode, forceUpdate);

                // ========== 1. GET LABEL CONFIG FROM DATABASE ==========
                var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
                // An unknown label code fails before any rendering or network call. The failure is
                // recorded with an int duration, and the result gets a separately measured long
                // duration.
                if (label == null)
                {
                    error = "Label not found";
                    _logger.LogError("[SOLUM] Label not found: {LabelCode}", labelCode);

                    var durationMs1 = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    await RecordOperationAsync(labelCode, SolumOperationType.UploadImage, false, error,
                        executionTimeMs: durationMs1);

                    result.Success = false;
                    result.ErrorMessage = error;
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                // Get file_id from database
                if (!label.BookingFileId.HasValue || string.IsNullOrEmpty(label.TemplateName))
                {
                    // Both values are required because later steps read BookingFileId.Value for
                    // state, XML and file names and pass TemplateName to the renderer. A missing
                    // value stops the run here rather than throwing further down.
                    error = "Label not configured (BookingFileId or TemplateName missing)";
                    _logger.LogError("[SOLUM] {Error}", error);

                    var durationMs1 = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    await RecordOperationAsync(labelCode, SolumOperationType.UploadImage, false, error,
                        executionTimeMs: durationMs1);

                    result.Success = false;
                    result.ErrorMessage = error;
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                _logger.LogInformation("[SOLUM] BookingFileId={BookingId}, Template={Template}",
                    label.BookingFileId, label.TemplateName);

                // ========== 2. INFER CURRENTLY DISPLAYED PAGE ==========
                int displayedPage;
                // The displayed page is found in priority order: inferred from existing schedules
                // first, then the activePage reported by the API, then page 1 as a last resort.
                var inferredPage = await InferCurrentlyDisplayedPageAsync(labelCode);

                if (inferredPage.HasValue)
                {
                    displayedPage = inferredPage.Value;
                    _logger.LogInformation("[SOLUM]  Using INFERRED page from schedules: Page {DisplayedPage}",
                        displayedPage);
                }
                else
                {
                    var apiPage = await ReadActivePageFromApiAsync(labelCode);
                    if (apiPage.HasValue)
                    {
                        displayedPage = apiPage.Value;
                        _logger.LogInformation("[SOLUM]  Using activePage from API (fallback): Page {DisplayedPage}",
                            displayedPage);
                    }
                    else
                    {
                        // With neither source available the code assumes page 1. Upload-both mode
                        // and the complex-case valve also force page 1, so this default lines up
                        // with them.
                        displayedPage = 1;
                        _logger.LogWarning(
                            "[SOLUM] [OK] Cannot determine active page, using Page 1 as default");
                    }
                }

                // Déterminer la page où sera le prochain changement
                var nextPageNumber = (displayedPage == 1) ? 2 : 1;

                // nextPageNumber, set just above, is the other page from the displayed one.
                // Displayed 1 gives 2, and any other value, including 2, gives 1.
                _logger.LogInformation(
                    "[SOLUM]  Alternance: Current displayed on Page {DisplayedPage}, Next will be on Page {NextPage}",
                    displayedPage, nextPageNumber);
                _logger.LogInformation(
                    "[SOLUM] [OK] Page {DisplayedPage} should NOT be touched normally (avoid visible refresh)",
                    displayedPage);

                // ========== 3. CALCULATE ULTRAFAST STATE ==========
                var nowUtc = DateTime.UtcNow;
                // The state is computed for the current UTC instant from the booking file id. It
                // carries the current event, an optional next event and the optional switch time
                // between them.
                var currentState = await _screenProcessor.CalculateStateAsync(label.BookingFileId.Value, nowUtc);

                // Generate UltraFast descriptions
                var currentContent = BuildContentDescription(currentState.CurrentState);

                // This content text, not the image hash, is what later decides whether a cached
                // page still matches what should be shown.
                _logger.LogInformation("[SOLUM] Current: \"{Content}\"", currentContent);

                string? nextContent = null;
                // A next state is only used when both the next event and its switch time exist.
                // Otherwise nextContent stays null, no next image is rendered and the next page is
                // counted as a skip.
                if (currentState.NextState != null && currentState.ScheduleSwitchAt.HasValue)
                {
                    nextContent = BuildContentDescription(currentState.NextState);
                    _logger.LogInformation("[SOLUM] Next: \"{Content}\" (switch at {SwitchTime})",
                        nextContent, currentState.ScheduleSwitchAt.Value.ToString("HH:mm"));
                }
                else
                {
                    _logger.LogInformation("[SOLUM] Next: No change scheduled (end of day or no events)");
                }

                // ========== 4. RENDER CURRENT IMAGE ==========
                var currentHtml = await _imageGenerator.RenderTemplateAsync(label.TemplateName, currentState);

                // Labels without stored dimensions are rendered at 672 by 960. The same fallback
                // is used for the next image so both pages match in size.
                var currentPngData =
                    await _imageGenerator.GenerateImageFromHtmlAsync(currentHtml, label.ImageWidth ?? 672,
                        label.ImageHeight ?? 960);
                // The hash is kept for the state file and labelResult. The upload decisions below
                // compare content text first and treat a hash difference alone as harmless.
                var currentHash = ComputeImageHash(currentPngData);

                _logger.LogInformation("[SOLUM] Current image generated: {Size} bytes, hash={Hash}",
                    currentPngData.Length, currentHash);

                // ========== RENDER NEXT IMAGE ==========
                byte[]? nextPngData = null;
                string? nextHash = null;
                // nextContent is only non-null when NextState was also non-null, so this guard is
                // entered exactly when the next description was built.
                if (nextContent != null && currentState.NextState != null)
                {
                    // Create state for NEXT event
                    var nextState = new EpaperState
                    {
                        ScreenId = currentState.ScreenId,
                        ScreenType = currentState.ScreenType,
                        RoomName = currentState.RoomName,
                        CurrentState = currentState.NextState,
                        CalculatedAt = currentState.CalculatedAt,
                        ReferenceTime = currentState.ReferenceTime
                    };


                    // The next event is placed in CurrentState of a copied state that keeps the
                    // screen, room and time fields. The same template therefore draws the upcoming
                    // event as if it were the current one.
                    var nextHtml = await _imageGenerator.RenderTemplateAsync(label.TemplateName, nextState);

                    nextPngData = await _imageGenerator.GenerateImageFromHtmlAsync(nextHtml, label.ImageWidth ?? 672,
                        label.ImageHeight ?? 960);

                    nextHash = ComputeImageHash(nextPngData);

                    _logger.LogInformation("[SOLUM] Next image generated: {Size} bytes, hash={Hash}",
                        nextPngData.Length, nextHash);
                }

                // ========== 5. LOAD CACHE ==========
                var savedState = await LoadStateFromFileAsync(label.BookingFileId.Value);
                // State is read per booking file id. A missing file, or a file without a cache
                // section, leaves solumCache null and a fresh one is built below.
                var solumCache = savedState?.SolumCache;

                if (solumCache == null)
                {
                    // A fresh cache has no page entries, so the first-launch check forces
                    // upload-both mode. Its LastRefreshAt of now also keeps the new-day and
                    // six-hour checks false on that run.
                    solumCache = new SolumImageCache
                    {
                        LastRefreshAt = DateTime.UtcNow,
                        CurrentlyDisplayedPage = displayedPage
                    };
                }

                _logger.LogInformation("[SOLUM] Cache loaded: Page1={Page1Hash}, Page2={Page2Hash}",
                    solumCache.Page1?.ImageHash ?? "empty",
                    solumCache.Page2?.ImageHash ?? "empty");

                // ========== 6. CHECK IF XML FILE MODIFIED SINCE LAST REFRESH ==========
                var fileModified = false;
                // The XML timestamp check is skipped under forceUpdate, since forcing already
                // selects upload-both mode. The booking file is expected at
                // MediasDir/misc/booking/{id}.xml, and a missing file counts as unmodified.
                if (!forceUpdate && label.BookingFileId.HasValue)
                {
                    var xmlFilePath = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking",
                        $"{label.BookingFileId}.xml");
                    if (File.Exists(xmlFilePath))
                    {
                        var xmlModifiedUtc = File.GetLastWriteTimeUtc(xmlFilePath);
                        // Both sides are UTC. For example, an XML write at 09:15 after a last
                        // refresh at 08:00 marks the booking as changed and forces both pages.
                        fileModified = xmlModifiedUtc > solumCache.LastRefreshAt;
                        if (fileModified)
                        {
                            _logger.LogInformation(
                                "[SOLUM]  XML file modified since last refresh: {XmlModified:yyyy-MM-dd HH:mm:ss} > {LastRefresh:yyyy-MM-dd HH:mm:ss}",
                                xmlModifiedUtc, solumCache.LastRefreshAt);
                        }
                    }
                }

                // ========== 8. CHECK IF NEW DAY ==========
                // Detect if it's a new day compared to last refresh
                // Without this check, labels that already have Page 2 scheduled won't be
                // forced to upload Page 1 at the start of a new day
                var isNewDayDetected = false;
                // The day comparison uses UTC dates. A refresh at 23:30 UTC followed by a run at
                // 00:10 UTC counts as a new day even though only forty minutes passed.
                var todayDate = DateTime.UtcNow.Date;
                var lastRefreshDate = solumCache.LastRefreshAt.Date;
                isNewDayDetected = todayDate != lastRefreshDate;
                if (isNewDayDetected)
                {
                    _logger.LogInformation(
                        "[SOLUM]  New day detected: {Today:yyyy-MM-dd} != {LastRefresh:yyyy-MM-dd}",
                        todayDate, lastRefreshDate);
                }

                // ========== 9. DETERMINE IF FORCE REFRESH IS NEEDED ==========
                // Check 1: forceUpdate flag (user requested force refresh)
                // Check 2: Complete cache miss (no entries for both pages = first launch)
                // Check 3: XML file modified since cache refresh (booking changed)
                // Check 4: New day since last refresh
                // Check 5: More than 6 hours since last refresh (long-running schedule)
                var uploadBothMode = forceUpdate ||
                                     (solumCache.Page1 == null && solumCache.Page2 == null) || // First launch
                                     fileModified || isNewDayDetected ||
                                     (DateTime.UtcNow - solumCache.LastRefreshAt).TotalHours > 6;

                // Any one of five reasons selects upload-both mode. For example, a last refresh
                // five hours ago on the same day with an unchanged XML file leaves it off, but
                // seven hours ago turns it on. The chain below logs only the first matching
                // reason.
                if (uploadBothMode)
                {
                    if (forceUpdate)
                    {
                        _logger.LogWarning(
                            "[SOLUM]  FORCE UPDATE: Requested by user - will upload BOTH pages");
                    }
                    else if (solumCache.Page1 == null && solumCache.Page2 == null)
                    {
                        _logger.LogWarning(
                            "[SOLUM] [OK] FIRST LAUNCH DETECTED: Cache is completely empty (Page1=null, Page2=null)");
                    }
                    else if (fileModified)
                    {
                        _logger.LogWarning(
                            "[SOLUM]  FORCE UPDATE: XML file modified since last refresh - will upload BOTH pages");
                    }
                    else if (isNewDayDetected)
                    {
                        _logger.LogWarning(
                            "[SOLUM]  FORCE UPDATE: New day detected - will upload BOTH pages");
                    }
                    else
                    {
                        _logger.LogWarning(
                            "[SOLUM] [OK]FORCE UPDATE: More than 6 hours since last refresh - will upload BOTH pages");
                    }

                    _logger.LogWarning(
                        "[SOLUM]  UPLOAD BOTH PAGES MODE: Will upload both pages");
                    _logger.LogInformation(
                        "[SOLUM]  This ensures label has correct content on both pages");

                    // IMPORTANT: In upload both mode, assign pages definitively to ensure consistency
                    // This overrides any inference that might have changed assignments
                    _logger.LogWarning(
                        "[SOLUM]  UPLOAD BOTH: Overriding page inference");
                    // The inferred page is dropped because upload-both mode deletes every schedule
                    // after uploading. The following logs state that deleting schedules returns
                    // the label to page 1, so page 1 is treated as displayed and page 2 as next.
                    _logger.LogInformation(
                        "[SOLUM]  Previous inference: displayedPage={Old} (based on existing schedules)",
                        displayedPage);
                    _logger.LogInformation(
                        "[SOLUM]  New assignment: displayedPage=1 (starting fresh)");

                    // Force page 1 and 2
                    displayedPage = 1;
                    nextPageNumber = 2;

                    _logger.LogInformation(
                        "[SOLUM]  Assigned: Current [OK]Page 1, Next [OK]Page 2, Schedule will switch to Page 2");
                }

                // ========== 9. INTELLIGENT DECISION PROCESS ==========
                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                _logger.LogInformation(
                    "[SOLUM]  DECISION ENGINE: Starting intelligent decision process");

                if (uploadBothMode)
                {
                    _logger.LogInformation(
                        "[SOLUM]  MODE: UPLOAD BOTH PAGES (force refresh or first launch)");
                }
                else
                {
                    _logger.LogInformation(
                        "[SOLUM]  MODE: NORMAL (intelligent skip/upload based on hash)");
                }

                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                // ========== RULE #1: Check CURRENT displayed page ==========
                var cachedDisplayedPage = displayedPage == 1 ? solumCache.Page1 : solumCache.Page2;
                var currentNeedsUpload = false;

                // This comparison only feeds log output and currentNeedsUpload. Whether the
                // displayed page is re-sent is decided by uploadBothMode alone, which keeps a
                // visible page from being redrawn in normal mode.
                if (cachedDisplayedPage != null)
                {
                    var currentContentMatch = cachedDisplayedPage.Content == currentContent;
                    var currentHashMatch = cachedDisplayedPage.ImageHash == currentHash;

                    _logger.LogDebug("[SOLUM]  Verifying if Current really changed:");
                    _logger.LogDebug("[SOLUM]    Cached content: \"{CachedContent}\"",
                        cachedDisplayedPage.Content);
                    _logger.LogDebug("[SOLUM]    Current content: \"{CurrentContent}\"", currentContent);
                    _logger.LogDebug("[SOLUM]    Content matches: {Match}", currentContentMatch);
                    _logger.LogDebug(
                        "[SOLUM]    Hash matches: {Match} (cached={Cached}, current={Current})", currentHashMatch,
                        cachedDisplayedPage.ImageHash, currentHash);

                    // A text mismatch means the page on screen is out of date. Because normal mode
                    // never touches the displayed page, that content is not corrected until an
                    // upload-both run or the scheduled switch.
                    if (!currentContentMatch)
                    {
                        currentNeedsUpload = true;
                        _logger.LogWarning(
                            "[SOLUM] [OK] ALERT: Current content has CHANGED on displayed Page {Page}!", displayedPage);
                        _logger.LogWarning(
                            "[SOLUM] [OK] This means the label is showing outdated content!");
                        _logger.LogWarning("[SOLUM] [OK] Old: \"{Old}\"", cachedDisplayedPage.Content);
                        _logger.LogWarning("[SOLUM] [OK] New: \"{New}\"", currentContent);
                    }
                    else if (!currentHashMatch)
                    {
                        // Content text is identical but hash differs
                        // This is normal - image rendering is not fully deterministic
                        // Gradients, anti-aliasing, font rendering can have slight variations
                        // We only upload if content text actually changed, not image hash
                        _logger.LogDebug(
                            "[SOLUM]  Content text matches but hash differs [OK]Non-deterministic image generation (expected)");
                    }
                    else
                    {
                        // Content and hash both equal is the only case logged as fully identical.
                        // A text match with a different hash is accepted in the branch above.
                        _logger.LogDebug(
                            "[SOLUM]  Current is identical (content and hash match) [OK]Safe to skip");
                    }
                }

                // Apply rule: NEVER touch currently displayed page (unless UPLOAD BOTH MODE)
                if (uploadBothMode)
                {
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD BOTH: Ignoring normal rules, will upload Page {DisplayedPage} (current)",
                        displayedPage);
                    _logger.LogInformation(
                        "[SOLUM]  Reason: Force refresh or first launch - needs both pages uploaded");
                }
                else
                {
                    // In normal mode the displayed page always costs one skip, and its skip reason
                    // is stored on the result slot of whichever page number is displayed.
                    _logger.LogInformation(
                        "[SOLUM]  RULE #1: Never touch currently displayed page to avoid visible refresh");
                    _logger.LogInformation(
                        "[SOLUM] [OK] SKIP Page {DisplayedPage}: Currently displayed [OK]SKIP (mandatory)",
                        displayedPage);
                    _logger.LogDebug("[SOLUM]  Current hash on Page {DisplayedPage}: {Hash}",
                        displayedPage, currentHash);

                    // This skip is counted before the next-page decision, so a normal run with
                    // nothing to upload ends with skippedCount 2.
                    skippedCount++;
                    if (displayedPage == 1)
                        // ✅ NOUVEAU : Tracker raison skip dans résultat
                        result.Page1SkipReason = "Actuellement affiche";
                    else
                        result.Page2SkipReason = "Actuellement affiche";
                }

                // ========== RULE #2: Check NEXT page ==========
                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                _logger.LogInformation(
                    "[SOLUM]  RULE #2: Prepare NEXT image on Page {NextPage} only if needed", nextPageNumber);
                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                // IMPORTANT: Don't change currentNeedsUpload here!
                // currentNeedsUpload must stay false unless content actually changed
                // We only decide if NEXT page needs upload
                var nextNeedsUpload = true; // Default to upload for safety

                // cachedNextPage is the stored entry for the page being prepared. A null entry
                // means nothing is known to have been uploaded there.
                var cachedNextPage = nextPageNumber == 1 ? solumCache.Page1 : solumCache.Page2;

                _logger.LogDebug("[SOLUM]  Cached Page {NextPage} hash: {CachedHash}", nextPageNumber,
                    cachedNextPage?.ImageHash ?? "null (never uploaded)");
                _logger.LogDebug("[SOLUM]  Generated Next hash: {GeneratedHash}",
                    nextHash ?? "null (no next state)");

                // With a next state, the choice has three outcomes: upload-both mode always
                // uploads, a cached entry is compared by content text, and a missing entry uploads
                // as a first-time send.
                if (nextContent != null && nextHash != null)
                {
                    _logger.LogInformation(
                        "[SOLUM]  Next state exists: \"{Content}\" [OK]Comparing with cache...", nextContent);

                    // UPLOAD BOTH MODE: Always upload next page regardless of comparison
                    if (uploadBothMode)
                    {
                        _logger.LogInformation(
                            "[SOLUM] [OK]UPLOAD Page {NextPage}:  UPLOAD BOTH [OK]Upload required",
                            nextPageNumber);
                        _logger.LogInformation(
                            "[SOLUM]  Forcing upload regardless of comparison");
                        nextNeedsUpload = true;
                    }
                    else if (cachedNextPage != null)
                    {
                        // Only nextContentMatch decides the outcome. The hash comparison is logged
                        // for diagnosis, so a re-render that differs only in pixels is still
                        // skipped.
                        var nextContentMatch = cachedNextPage.Content == nextContent;
                        var nextHashMatch = cachedNextPage.ImageHash == nextHash;

                        _logger.LogDebug(
                            "[SOLUM]  Comparing Next with cached Page {NextPage}:", nextPageNumber);
                        _logger.LogDebug("[SOLUM]    Cached content: \"{CachedContent}\"",
                            cachedNextPage.Content);
                        _logger.LogDebug("[SOLUM]    Next content: \"{NextContent}\"", nextContent);
                        _logger.LogDebug("[SOLUM]    Content matches: {Match}", nextContentMatch);
                        _logger.LogDebug(
                            "[SOLUM]    Hash matches: {Match} (cached={Cached}, next={Next})", nextHashMatch,
                            cachedNextPage.ImageHash, nextHash);

                        if (nextContentMatch)
                        {
                            // Content text is identical
                            _logger.LogInformation(
                                "[SOLUM] [OK] SKIP Page {NextPage}: [OK]Content IDENTICAL [OK]No upload needed",
                                nextPageNumber);
                            _logger.LogInformation(
                                "[SOLUM]  OPTIMIZATION: Next content matches cached content");

                            // Log hash comparison for diagnostics
                            _logger.LogDebug("[SOLUM]  Cached: \"{Content}\", Uploaded at: {Uploaded}",
                                cachedNextPage.Content, cachedNextPage.UploadedAt.ToString("yyyy-MM-dd HH:mm:ss"));

                            if (!nextHashMatch)
                            {
                                // Hash differs but content is same - this is normal for non-deterministic rendering
                                _logger.LogDebug(
                                    "[SOLUM]  Content matches but hash differs [OK]Non-deterministic image (OK to skip)");
                            }

                            // Skipping here leaves the cached entry and its UploadedAt unchanged,
                            // so the next run compares against the same stored content.
                            nextNeedsUpload = false;
                            skippedCount++;
                            if (nextPageNumber == 1)
                                result.Page1SkipReason = "Contenu identique au cache";
                            else
                                result.Page2SkipReason = "Contenu identique au cache";
                        }
                        else
                        {
                            // Content text has changed
                            _logger.LogInformation(
                                "[SOLUM] [OK]UPLOAD Page {NextPage}: [OK] Content CHANGED [OK]Upload required",
                                nextPageNumber);
                            _logger.LogInformation("[SOLUM]  Old: \"{Old}\"", cachedNextPage.Content);
                            _logger.LogInformation("[SOLUM]  New: \"{New}\"", nextContent);
                            nextNeedsUpload = true;
                        }
                    }
                    else
                    {
                        _logger.LogInformation(
                            "[SOLUM] [OK]UPLOAD Page {NextPage}:  No cache [OK]Upload required (first time)",
                            nextPageNumber);
                        _logger.LogInformation("[SOLUM]  Next content: \"{Content}\" (hash: {Hash})", nextContent,
                            nextHash);
                        nextNeedsUpload = true;
                    }
                }
                else
                {
                    // Without a next state there is nothing to place on the hidden page. This
                    // counts as a skip in every mode, including upload-both, where only the
                    // current page will then be sent.
                    _logger.LogInformation(
                        "[SOLUM] [OK] SKIP Page {NextPage}: [OK] No next state to prepare [OK]Nothing to upload",
                        nextPageNumber);
                    _logger.LogDebug("[SOLUM]  Reason: No upcoming event or end of day");
                    _logger.LogDebug("[SOLUM]  nextContent={NextContent}, nextHash={NextHash}",
                        nextContent ?? "null", nextHash ?? "null");
                    nextNeedsUpload = false;
                    skippedCount++;
                    if (nextPageNumber == 1)
                        result.Page1SkipReason = "Pas de prochain tat";
                    else
                        result.Page2SkipReason = "Pas de prochain tat";
                }

                // ========== DECISION SUMMARY ==========
                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                _logger.LogInformation("[SOLUM]  DECISION SUMMARY:");
                _logger.LogInformation("[SOLUM]    Page {DisplayedPage} (current): SKIP (mandatory)",
                    displayedPage);
                _logger.LogInformation("[SOLUM]    Page {NextPage} (next): {Decision}", nextPageNumber,
                    nextNeedsUpload
                        ? "UPLOAD (hash changed or first upload)"
                        : "SKIP (hash identical or no next state)");
                _logger.LogInformation(
                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                // In normal mode with no next upload, the run ends here. The state file is not
                // saved, so LastRefreshAt keeps its old value and the six-hour or new-day checks
                // will eventually force a full refresh.
                if (!uploadBothMode && !nextNeedsUpload)
                {
                    _logger.LogInformation(
                        "[SOLUM] [OK]No changes needed, skipping all operations");

                    var durationMs1 = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    await RecordOperationAsync(labelCode, SolumOperationType.UploadImage, true,
                        "No changes needed", pngPageA, pngPageB, nextSwitchAt, executionTimeMs: durationMs1);

                    result.Success = true;
                    result.Mode = "NO_CHANGES";
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                // ========== 6. GET SCHEDULES ==========
                // Schedules are only analysed in normal mode when the next page needs an upload
                var smartUpdateable = false;
                var decisionCase = string.Empty;

                // Schedule analysis only runs in normal mode once a next upload is needed.
                // Upload-both mode skips it, leaving smartUpdateable false, and the safety valve
                // ignores that case.
                if (!uploadBothMode && nextNeedsUpload)
                {
                    var schedules = await GetSchedulesAsync(labelCode);
                    // The first schedule reported as active at this moment is taken as the one
                    // governing the screen. With no schedules or no active one it is null and the
                    // coherence check is skipped.
                    var activeSchedule = schedules?.ScheduleList?.FirstOrDefault(s => s.IsActiveNow());

                    // ========== 6.1 DECISION LOGIC (Multi-scheduling strategy) ==========
                    _logger.LogInformation("[SOLUM]  CASE ANALYSIS:");
                    _logger.LogInformation("[SOLUM]    Label is on Page {DisplayedPage} (inferred)",
                        displayedPage);
                    _logger.LogInformation("[SOLUM]    Need to upload Page {NextPage}", nextPageNumber);
                    _logger.LogInformation("[SOLUM]    Active schedule: {Schedule}",
                        activeSchedule != null
                            ? $"Page {activeSchedule.DisplayPage} until {activeSchedule.EndTime}"
                            : "None");

                    // ========== 6.2 TEMPORAL DRIFT CHECK ==========
                    // Final consistency check: Compare active schedule end time with next state start time
                    // This detects scenarios where schedules are temporally incoherent (drift accumulation)

                    var temporalIncoherenceDetected = false;
                    // The check needs both an active schedule and a next switch time. When either
                    // is missing, no incoherence is flagged and the smart update is allowed.
                    if (activeSchedule != null && currentState.ScheduleSwitchAt.HasValue)
                    {
                        // Convert the schedule end (UTC) to Europe/Paris time for comparison
                        var scheduleEndTimeUtc = activeSchedule.GetEndTimeUtc();
                        var nextStateStart = currentState.ScheduleSwitchAt.Value; // Already local time

                        if (scheduleEndTimeUtc.HasValue)
                        {
                            // Windows uses its own timezone ID, other systems use the IANA ID
                            var tzId = OperatingSystem.IsWindows() ? "Romance Standard Time" : "Europe/Paris";
                            var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                            var scheduleEnd = TimeZoneInfo.ConvertTimeFromUtc(scheduleEndTimeUtc.Value, tzInfo);

                            // The absolute gap in minutes is used, so early and late ends count
                            // alike. A schedule ending at 10:00 Paris time with the next state at
                            // 10:05 gives 5, which exceeds 2 and is flagged.
                            var timeDiff = Math.Abs((scheduleEnd - nextStateStart).TotalMinutes);

                            _logger.LogInformation("[SOLUM]  TEMPORAL COHERENCE CHECK:");
                            _logger.LogInformation("[SOLUM]    Active schedule ends at: {ScheduleEnd}",
                                scheduleEnd.ToString("yyyy-MM-dd HH:mm:ss"));
                            _logger.LogInformation("[SOLUM]    Next state starts at: {NextStart}",
                                nextStateStart.ToString("yyyy-MM-dd HH:mm:ss"));
                            _logger.LogInformation("[SOLUM]    Time difference: {Diff} minutes", timeDiff);

                            // Check if time difference > 2 minutes
                            if (timeDiff > 2)
                            {
                                temporalIncoherenceDetected = true;
                                _logger.LogWarning("[SOLUM]  TEMPORAL INCOHERENCE DETECTED:");
                                _logger.LogWarning(
                                    "[SOLUM]    Schedule ends at {End} but next state starts at {Start}",
                                    scheduleEnd.ToString("HH:mm"), nextStateStart.ToString("HH:mm"));
                                _logger.LogWarning(
                                    "[SOLUM]    Gap of {Gap} minutes [OK]Force Refresh required",
                                    timeDiff);
                            }
                            else
                            {
                                _logger.LogInformation(
                                    "[SOLUM]  TEMPORAL COHERENCE: OK (diff [OK]2 min)");
                            }
                        }
                    }

                    // Determine if smart update is possible based on temporal coherence
                    if (temporalIncoherenceDetected)
                    {
                        // Force refresh required due to temporal incoherence
                        smartUpdateable = false;
                        // Incoherence only clears smartUpdateable here. The safety valve below
                        // then turns it into a full refresh.
                        _logger.LogWarning(
                            "[SOLUM]  FORCE REFRESH REQUIRED: Temporal incoherence detected");
                    }
                    else
                    {
                        // Smart update possible - multi-scheduling strategy
                        smartUpdateable = true;
                        // The coherent case keeps normal mode. Only the next page will be
                        // uploaded, and a new schedule is stacked on the existing ones.
                        decisionCase = "SMART UPDATE: Multi-scheduling strategy (stack schedules progressively)";

                        _logger.LogInformation("[SOLUM]  {Case}", decisionCase);
                    }
                }

                // ========== 6.3 SAFETY VALVE ==========
                // If still not determined, force safe case
                if (!smartUpdateable && !uploadBothMode)
                {
                    // Reaching the valve in the shown flow requires normal mode with a needed next
                    // upload and a detected time gap. The valve switches the rest of the run to
                    // upload-both: the current page is sent, all schedules are deleted and the
                    // page pair is reset.
                    _logger.LogWarning(
                        "[SOLUM]  COMPLEX CASE DETECTED: Cannot guarantee coherence");
                    _logger.LogWarning("[SOLUM]  Reasons could be:");
                    _logger.LogWarning("[SOLUM]    - Conflicting schedule state");
                    _logger.LogWarning("[SOLUM]    - Label on unexpected page");
                    _logger.LogWarning("[SOLUM]    - Cannot read activePage from API");

                    uploadBothMode = true; // Force complete refresh
                    decisionCase =
                        "FORCE REFRESH: Complex case requires full reset";

                    _logger.LogWarning(
                        "[SOLUM]  [OK]FORCING FULL REFRESH (upload both pages + reset schedules)");
                    _logger.LogWarning(
                        "[SOLUM]  COMPLEX CASE: Forcing page assignment");
                    _logger.LogInformation(
                        "[SOLUM]    Previous: displayedPage={DisplayedPage}, nextPageNumber={NextPage}",
                        displayedPage, nextPageNumber);

                    // Page 1 and page 2 are forced to match the page the label returns to once the
                    // valve's upload-both path deletes all schedules.
                    displayedPage = 1;
                    nextPageNumber = 2;

                    _logger.LogInformation(
                        "[SOLUM]    Corrected: Current [OK]Page 1, Next [OK]Page 2, Schedule will be created for Page 2");
                }

                if (smartUpdateable)
                {
                    _logger.LogInformation(
                        "[SOLUM] [OK]STRATEGY: {Case}",
                        decisionCase);
                }

                // ========== 7. DIAGNOSTIC - CAPTURE STATE BEFORE UPDATE ==========
                if (uploadBothMode || nextNeedsUpload)
                {
                    _logger.LogInformation(
                        "[SOLUM]  DIAGNOSTIC: Will send updates [OK]Capturing label state BEFORE...");
                    // The returned timestamp names the diagnostic archive copies written after the
                    // upload. An empty or null value makes that archive step do nothing.
                    scheduleTimestamp = await CaptureLabelStateBeforeUpdateAsync(labelCode, label.BookingFileId.Value);
                }
                else
                {
                    _logger.LogDebug(
                        "[SOLUM]  DIAGNOSTIC: No updates needed [OK]Skipping state capture");
                }

                // ========== 8. SEND UPDATES TO SOLUM ==========
                var url = $"{_config.BaseUrl}/labels/image?company={_config.CompanyCode}&store={_config.StoreCode}&cbId=no";

                // The default headers of the shared client are cleared and replaced, so every
                // later request through this client carries this bearer token until they are
                // changed again.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_config.AccessToken}");

                _logger.LogDebug("[SOLUM]  UPLOAD: API URL: {Url}", url);
                _logger.LogDebug("[SOLUM]  UPLOAD: Authorization token present: {TokenPresent}",
                    !string.IsNullOrEmpty(_config.AccessToken));

                // A. UPLOAD CURRENT IMAGE (Page displayed)
                // The current page is only uploaded in upload both mode
                // (forced update, first launch, XML modified, new day, stale cache or complex case)
                if (uploadBothMode)
                {
                    _logger.LogInformation(
                        "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD BOTH: Uploading CURRENT image to Page {DisplayedPage}",
                        displayedPage);
                    _logger.LogInformation(
                        "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                    _logger.LogDebug(
                        "[SOLUM]  UPLOAD: Converting current PNG to JPEG (quality: 90)...");
                    // The label receives JPEG at quality 90, while the hash and saved preview
                    // remain those of the PNG. The logged ratio is the percentage saved, for
                    // example 100000 to 40000 bytes gives 60.0.
                    var currentJpegData = _imageGenerator.ConvertPngToJpeg(currentPngData, 90);
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: Current image converted - PNG: {PngSize} bytes [OK]JPEG: {JpegSize} bytes (compression: {Ratio:F1}%)",
                        currentPngData.Length, currentJpegData.Length,
                        (1 - (double)currentJpegData.Length / currentPngData.Length) * 100);

                    var currentBase64 = Convert.ToBase64String(currentJpegData);

                    // In upload-both mode displayedPage is always 1 by this point, so the current
                    // image goes to page 1 with page 1 as the front page.
                    var currentPayload = new
                    {
                        labelCode,
                        page = displayedPage,
                        frontPage = displayedPage,
                        image = currentBase64,
                        dithering = true
                    };

                    _logger.LogInformation("[SOLUM]  UPLOAD: Current payload prepared:");
                    _logger.LogInformation("[SOLUM]      LabelCode: {LabelCode}", labelCode);
                    _logger.LogInformation("[SOLUM]      Page (destination): {Page}", displayedPage);
                    _logger.LogInformation("[SOLUM]      Content: \"{Content}\"", currentContent);
                    _logger.LogInformation("[SOLUM]      Hash: {Hash}", currentHash);

                    var currentContent2 = new StringContent(JsonSerializer.Serialize(currentPayload),
                        Encoding.UTF8, "application/json");
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: Sending CURRENT image to Solum API...");

                    var currentStartTime = DateTime.UtcNow;
                    // The response body is read before the status is checked, so its text can be
                    // logged on failure as well as on success.
                    var currentResponse = await _httpClient.PostAsync(url, currentContent2);
                    var currentDurationMs = (int)(DateTime.UtcNow - currentStartTime).TotalMilliseconds;
                    var currentResponseBody = await currentResponse.Content.ReadAsStringAsync();

                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: API response received in {Duration}ms",
                        currentDurationMs);

                    // A failed status is not thrown. It sets uploadFailed, leaves this page's
                    // cached entry unchanged and lets the run continue to the delay and the
                    // schedule deletion.
                    if (!currentResponse.IsSuccessStatusCode)
                    {
                        uploadFailed = true;
                        _logger.LogError(
                            "[SOLUM]  UPLOAD: [OK]CURRENT upload FAILED for Page {DisplayedPage}", displayedPage);
                        _logger.LogError("[SOLUM]      Status Code: {StatusCode}",
                            currentResponse.StatusCode);
                        _logger.LogError("[SOLUM]      Response Body: {Response}", currentResponseBody);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "[SOLUM]  UPLOAD: [OK]CURRENT upload SUCCESSFUL for Page {DisplayedPage} in {Duration}ms",
                            displayedPage, currentDurationMs);
                        _logger.LogInformation("[SOLUM]  UPLOAD: Response: {Response}",
                            currentResponseBody);
                        uploadedCount++;

                        // ✅ NOUVEAU : Tracker page 1/2 uploadée dans résultat
                        if (displayedPage == 1)
                        {
                            result.Page1Uploaded = true;
                            result.Page1Size = currentJpegData.Length;
                        }
                        else
                        {
                            result.Page2Uploaded = true;
                            result.Page2Size = currentJpegData.Length;
                        }

                        _logger.LogDebug(
                            "[SOLUM]  UPLOAD: Updating cache for current Page {Page}...", displayedPage);
                        // The cache records the content text and PNG hash of what was sent, which
                        // the next normal-mode run compares against.
                        var updatedPageCache = new SolumPageCache
                        {
                            Content = currentContent,
                            ImageHash = currentHash,
                            UploadedAt = DateTime.UtcNow
                        };

                        if (displayedPage == 1)
                        {
                            solumCache.Page1 = updatedPageCache;
                            _logger.LogDebug(
                                "[SOLUM]  UPLOAD: Page1 cache updated (current)");
                        }
                        else
                        {
                            solumCache.Page2 = updatedPageCache;
                            _logger.LogDebug(
                                "[SOLUM]  UPLOAD: Page2 cache updated (current)");
                        }
                    }

                    // WORKAROUND: Small delay to ensure page switch processing completes
                    // Without this delay, rapid consecutive API calls can cause the schedule
                    // to be created for Page 2 BEFORE the Page 1 upload completes,
                    // resulting in the schedule never triggering correctly
                    _logger.LogDebug(
                        "[SOLUM]  FIRST LAUNCH: Waiting 500ms before next operations...");
                    // The pause keeps the schedule deletion and the next-page upload from
                    // following the current upload immediately. The comment above says that
                    // ordering mattered for the schedule taking effect.
                    await Task.Delay(500);

                    // ========== DELETE ALL EXISTING SCHEDULES AFTER FIRST LAUNCH UPLOAD ==========
                    // Delete all schedules so label shows Page 1 (the freshly uploaded default page)
                    _logger.LogInformation(
                        "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                    _logger.LogInformation(
                        "[SOLUM]  FIRST LAUNCH: Deleting all existing schedules after uploading Page {DisplayedPage}...",
                        displayedPage);
                    _logger.LogInformation(
                        "[SOLUM]  Reason: Deleting schedules causes label to switch to Page 1");
                    _logger.LogInformation(
                        "[SOLUM]  By deleting now, label will show the freshly uploaded Page 1");
                    _logger.LogInformation("[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                    // Deleting every schedule clears old page switches so the stacked schedules
                    // start over. A false result is only logged and does not stop the upload of
                    // the next page.
                    var deleteResult = await DeleteAllSchedulesAsync(labelCode);
                    if (deleteResult)
                        _logger.LogInformation(
                            "[SOLUM]  [OK]Existing schedules deleted - label now displays Page {Page}",
                            displayedPage);
                    else
                        _logger.LogWarning(
                            "[SOLUM]  [OK] Failed to delete existing schedules (or none existed)");

                    // Clean up memory for current image
                    currentJpegData = null;
                    // The references are cleared so the JPEG bytes and the response become
                    // collectable before the next image is converted.
                    currentResponse = null;
                }

                // B. UPLOAD NEXT IMAGE (Next Page) - ONLY IF NEW or CHANGED
                if (nextNeedsUpload && nextPngData != null)
                {
                    // The next page is sent only when the decision above requested it and an image
                    // exists. In upload-both mode without a next state, nextNeedsUpload is false,
                    // so only the current page was sent.
                    _logger.LogInformation(
                        "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                    _logger.LogInformation("[SOLUM]  UPLOAD: Preparing upload for Page {NextPage}",
                        nextPageNumber);
                    _logger.LogInformation(
                        "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                    _logger.LogDebug(
                        "[SOLUM]  UPLOAD: Converting PNG to JPEG (quality: 90)...");
                    var jpegData = _imageGenerator.ConvertPngToJpeg(nextPngData, 90);
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: Image converted - PNG: {PngSize} bytes [OK]JPEG: {JpegSize} bytes (compression: {Ratio:F1}%)",
                        nextPngData.Length, jpegData.Length,
                        (1 - (double)jpegData.Length / nextPngData.Length) * 100);

                    _logger.LogDebug("[SOLUM]  UPLOAD: Encoding to Base64...");
                    var imageBase64 = Convert.ToBase64String(jpegData);
                    _logger.LogDebug("[SOLUM]  UPLOAD: Base64 length: {Length} characters",
                        imageBase64.Length);

                    // frontPage doit être la page ACTUELLEMENT AFFICHÉE
                    // page = destination de l'upload, frontPage = page active du label
                    var nextContent2 = new
                    {
                        labelCode,
                        page = nextPageNumber, // Page de DESTINATION (generated content)
                        frontPage = displayedPage, // Page ACTIVE du label (currently displayed)
                        image = imageBase64,
                        dithering = true
                    };

                    // The payload writes to nextPageNumber while reporting displayedPage as the
                    // front page. In upload-both mode that is page 2 with front page 1, and in
                    // normal mode it is the hidden page with the inferred visible one.
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: Payload prepared:");
                    _logger.LogInformation("[SOLUM]      LabelCode: {LabelCode}", labelCode);
                    _logger.LogInformation("[SOLUM]      Page (destination): {Page}", nextPageNumber);
                    _logger.LogInformation("[SOLUM]      FrontPage (currently displayed): {FrontPage}", displayedPage);
                    _logger.LogInformation("[SOLUM]      Image: [base64] ({Size} chars)",
                        imageBase64.Length);
                    _logger.LogInformation("[SOLUM]      Dithering: {Dithering}", true);

                    var content2 = new StringContent(JsonSerializer.Serialize(nextContent2), Encoding.UTF8,
                        "application/json");

                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: Sending POST request to Solum API...");
                    var nextStartTime = DateTime.UtcNow;
                    var nextResponse = await _httpClient.PostAsync(url, content2);
                    var nextDurationMs = (int)(DateTime.UtcNow - nextStartTime).TotalMilliseconds;
                    var nextResponseBody = await nextResponse.Content.ReadAsStringAsync();

                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: API response received in {Duration}ms",
                        nextDurationMs);
                    _logger.LogDebug("[SOLUM]  UPLOAD: Response status: {StatusCode}",
                        nextResponse.StatusCode);
                    _logger.LogDebug("[SOLUM]  UPLOAD: Response body: {Response}", nextResponseBody);

                    // A failed next upload sets uploadFailed and skips both the cache update and
                    // the schedule creation, so the label keeps its current page and no switch is
                    // planned.
                    if (!nextResponse.IsSuccessStatusCode)
                    {
                        uploadFailed = true;
                        _logger.LogError("[SOLUM]  UPLOAD: [OK]Upload FAILED for Page {NextPage}",
                            nextPageNumber);
                        _logger.LogError("[SOLUM]      Status Code: {StatusCode}",
                            nextResponse.StatusCode);
                        _logger.LogError("[SOLUM]      Response Body: {Response}", nextResponseBody);
                        _logger.LogError(
                            "[SOLUM]      Payload was: labelCode={Label}, page={Page}, frontPage={Front}, imageSize={ImageSize}",
                            labelCode, nextPageNumber, displayedPage, imageBase64.Length);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "[SOLUM]  UPLOAD: [OK]Upload SUCCESSFUL for Page {NextPage} in {Duration}ms",
                            nextPageNumber, nextDurationMs);
                        _logger.LogInformation("[SOLUM]  UPLOAD: Response: {Response}", nextResponseBody);
                        uploadedCount++;

                        // ✅ NOUVEAU : Tracker page uploadée dans résultat
                        if (nextPageNumber == 1)
                        {
                            result.Page1Uploaded = true;
                            result.Page1Size = jpegData.Length;
                        }
                        else
                        {
                            result.Page2Uploaded = true;
                            result.Page2Size = jpegData.Length;
                        }

                        _logger.LogDebug(
                            "[SOLUM]  UPLOAD: Updating cache for Page {Page}...", nextPageNumber);
                        // The null fallbacks cannot apply here, because reaching this point
                        // requires nextContent and nextHash to be non-null.
                        var updatedNextPageCache = new SolumPageCache
                        {
                            Content = nextContent ?? "",
                            ImageHash = nextHash ?? "",
                            UploadedAt = DateTime.UtcNow
                        };

                        if (nextPageNumber == 1)
                        {
                            solumCache.Page1 = updatedNextPageCache;
                            _logger.LogDebug(
                                "[SOLUM]  UPLOAD: Page1 cache updated");
                        }
                        else
                        {
                            solumCache.Page2 = updatedNextPageCache;
                            _logger.LogDebug(
                                "[SOLUM]  UPLOAD: Page2 cache updated");
                        }

                        // ========== C. CREATE SCHEDULE TO SWITCH TO NEXT PAGE ==========
                        if (currentState.ScheduleSwitchAt.HasValue)
                        {
                            // A switch is scheduled only when it is more than 10 seconds ahead of
                            // local now. A switch at 14:30:05 seen at 14:30:00 is treated as past
                            // and no schedule is made.
                            var scheduleNowUtc = DateTime.UtcNow;
                            var nowLocal = scheduleNowUtc.ToLocalTime();
                            var switchTimeLocal = currentState.ScheduleSwitchAt.Value;

                            // Check if switch time is in the future (at least 10 seconds)
                            if (switchTimeLocal > nowLocal.AddSeconds(10))
                            {
                                _logger.LogInformation(
                                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                                _logger.LogInformation(
                                    "[SOLUM]  SCHEDULE: Creating schedule to switch to Page {NextPage}",
                                    nextPageNumber);
                                _logger.LogInformation(
                                    "[SOLUM]      Switch time: {SwitchTime} (Europe/Paris)",
                                    switchTimeLocal.ToString("yyyy-MM-dd HH:mm:ss"));
                                _logger.LogInformation(
                                    "[SOLUM]      Current time: {CurrentTime} UTC ({CurrentTimeLocal} Europe/Paris)",
                                    scheduleNowUtc.ToString("yyyy-MM-dd HH:mm:ss"), nowLocal.ToString("yyyy-MM-dd HH:mm:ss"));
                                _logger.LogInformation(
                                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");

                                // ========== DUPLICATE CHECK: Vérifier si schedule existe déjà pour cette page à ce moment ==========
                                bool shouldCreateSchedule = true;
                                SolumScheduleResponse? schedules = null;

                                // uploadBothMode == false : empilage progressif, un schedule par événement,
                                // avec vérification des doublons
                                // uploadBothMode == true : les schedules ont déjà été supprimés, pas de vérification

                                if (uploadBothMode)
                                {
                                    // In upload-both mode every schedule was deleted earlier, so
                                    // the duplicate search is skipped and schedules stays null for
                                    // CreateScheduleAsync.
                                    _logger.LogInformation(
                                        "[SOLUM]  SCHEDULE: Upload both pages mode - schedules already deleted earlier");
                                }
                                else
                                {
                                    // Schedules are fetched again at this point rather than
                                    // reusing the earlier list, so the duplicate check sees the
                                    // label's list after the uploads above.
                                    schedules = await GetSchedulesAsync(labelCode);

                                    if (schedules?.ScheduleList != null)
                                    {
                                        // A schedule counts as a duplicate when it targets the
                                        // same page and its parsed start lies within 2 minutes of
                                        // the switch time, for example 10:01 against 10:00.
                                        // Entries with an unparseable start are ignored, and the
                                        // first match ends the loop.
                                        foreach (var schedule in schedules.ScheduleList)
                                            if (schedule.DisplayPage == nextPageNumber &&
                                                DateTime.TryParse(schedule.StartTime, out var scheduleStart))
                                            {
                                                var timeDiff = Math.Abs(
                                                    (scheduleStart - switchTimeLocal).TotalMinutes);

                                                // Si schedule existe déjà à ±2 min près = skip recréation (idempotence)
                                                if (timeDiff <= 2)
                                                {
                                                    shouldCreateSchedule = false;
                                                    _logger.LogInformation(
                                                        "[SOLUM]  SCHEDULE: [OK] SKIP - Schedule already exists for Page {Page} at {Time} (diff={Diff}min)",
                                                        nextPageNumber, scheduleStart.ToString("HH:mm"), timeDiff);
                                                    result.ScheduleSkipped = true;
                                                    result.ScheduleSkipReason =
                                                        $"Schedule dj existant pour Page {nextPageNumber}  {scheduleStart:HH:mm}";
                                                    break;
                                                }
                                            }
                                    }

                                    if (shouldCreateSchedule)
                                    {
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: [OK]No duplicate found - will create new schedule");
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: Multi-scheduling strategy - stacking schedules progressively");
                                    }
                                }

                                if (!shouldCreateSchedule)
                                {
                                    _logger.LogInformation(
                                        "[SOLUM]  SCHEDULE: Skipping schedule creation (already exists)");
                                }
                                else
                                {
                                    // nextSwitchAt is set as soon as creation is attempted, so it
                                    // is recorded and returned even if CreateScheduleAsync reports
                                    // failure.
                                    nextSwitchAt = switchTimeLocal;

                                    // Calculate duration until next event or end of day
                                    _logger.LogInformation(
                                        "[SOLUM]  SCHEDULE: NextState exists: {Exists}",
                                        currentState.NextState != null);
                                    if (currentState.NextState != null)
                                    {
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: NextState.EndTime.HasValue: {HasValue}",
                                            currentState.NextState.EndTime.HasValue);
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: NextState.DisplayUntil.HasValue: {HasValue}",
                                            currentState.NextState.DisplayUntil.HasValue);
                                        if (currentState.NextState.EndTime.HasValue)
                                            _logger.LogInformation(
                                                "[SOLUM]  SCHEDULE: NextState.EndTime value: {Value}",
                                                currentState.NextState.EndTime.Value);
                                        if (currentState.NextState.DisplayUntil.HasValue)
                                            _logger.LogInformation(
                                                "[SOLUM]  SCHEDULE: NextState.DisplayUntil value: {Value}",
                                                currentState.NextState.DisplayUntil.Value);
                                    }

                                    // The end of the schedule comes from the next event's EndTime,
                                    // then from its DisplayUntil, and otherwise from the following
                                    // midnight.
                                    DateTime nextSwitchEndAt;
                                    if (currentState.NextState?.EndTime != null)
                                    {
                                        nextSwitchEndAt = currentState.NextState.EndTime.Value;
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: EndTime from Next event: {EndTime}",
                                            nextSwitchEndAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                    }
                                    else if (currentState.NextState?.DisplayUntil != null)
                                    {
                                        nextSwitchEndAt = currentState.NextState.DisplayUntil.Value;
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: EndTime from DisplayUntil: {EndTime}",
                                            nextSwitchEndAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                    }
                                    else
                                    {
                                        // The midnight fallback is the day after the switch date.
                                        // A switch at 14:30 ends at 00:00 the next day, a span of
                                        // 570 minutes.
                                        nextSwitchEndAt = switchTimeLocal.Date.AddDays(1);
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: EndTime fallback (midnight): {EndTime}",
                                            nextSwitchEndAt.ToString("yyyy-MM-dd HH:mm:ss"));
                                    }

                                    // The duration is only logged. CreateScheduleAsync receives
                                    // the start and end times directly.
                                    var durationMinutes = (nextSwitchEndAt - switchTimeLocal).TotalMinutes;
                                    _logger.LogInformation(
                                        "[SOLUM]  SCHEDULE: Duration: {Duration} minutes ({Hours:F1} hours)",
                                        durationMinutes, durationMinutes / 60);

                                    // Call API to create schedule
                                    var scheduleResult = await CreateScheduleAsync(labelCode,
                                        switchTimeLocal, nextPageNumber, nextSwitchEndAt, schedules);

                                    // Only a true result fills the schedule fields of the result.
                                    // A false result leaves ScheduleCreated unset, with no extra
                                    // log here.
                                    if (scheduleResult)
                                    {
                                        _logger.LogInformation(
                                            "[SOLUM]  SCHEDULE: [OK]Schedule created successfully");
                                        result.ScheduleCreated = true;
                                        result.SchedulePage = nextPageNumber;
                                        result.ScheduleStartTime = switchTimeLocal;
                                        result.ScheduleEndTime = nextSwitchEndAt;
                                    }
                                }
                            }
                            else
                            {
                                // A switch time at or before ten seconds from now gets no
                                // schedule. The logs expect the label to show the next content
                                // straight away, but this code sends no page switch itself.
                                _logger.LogWarning(
                                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                                _logger.LogWarning(
                                    "[SOLUM]  SCHEDULE: [OK] Switch time {SwitchTime} is in the PAST (now: {Now} Europe/Paris)",
                                    switchTimeLocal.ToString("HH:mm:ss"), nowLocal.ToString("HH:mm:ss"));
                                _logger.LogWarning(
                                    "[SOLUM]  NO SCHEDULE CREATED - Content should already be switched");
                                _logger.LogWarning(
                                    "[SOLUM]  The label should display the NEXT content immediately");
                                _logger.LogWarning(
                                    "[SOLUM] ââââââââââââââââââââââââââââââââââââââââââââââ");
                            }
                        }
                        else
                        {
                            _logger.LogInformation(
                                "[SOLUM]  SCHEDULE: [OK] No schedule needed (no upcoming switch time)");
                        }
                    }

                    // Clean up memory for next image
                    jpegData = null;
                    // Clearing these lets the large JPEG buffer and Base64 text be collected
                    // before the state save and the file writes that follow.
                    imageBase64 = null;
                    nextResponse = null;
                }
                else
                {
                    // This log covers a skipped next page, whether no upload was needed or no next
                    // image was rendered.
                    _logger.LogInformation(
                        "[SOLUM]  UPLOAD: [OK] Skipping upload (nextNeedsUpload={NeedsUpload}, nextPngData={HasData})",
                        nextNeedsUpload, nextPngData != null);
                }

                // ========== 9. UPDATE CACHE ==========
                if (!uploadFailed)
                    solumCache.LastRefreshAt = DateTime.UtcNow;
                // LastRefreshAt advances only when no upload failed, so a failed run keeps the
                // older time and the XML, new-day and six-hour checks still see it. The displayed
                // page is stored on every run that reaches here.
                solumCache.CurrentlyDisplayedPage = displayedPage;

                // The whole current state, with the per-page cache attached, is saved under the
                // booking file id. The next run's LoadStateFromFileAsync reads back its
                // SolumCache.
                currentState.SolumCache = solumCache;
                await SaveStateToFileAsync(label.BookingFileId.Value, currentState);

                _logger.LogInformation(
                    "[SOLUM] Cache updated and saved");

                // ========== 10. GENERATE THUMBNAILS ==========
                try
                {
                    // Path: [MEDIASDIR]/misc/booking/ePaper/images/
                    var storageDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "images");
                    // The preview files are named only by booking file id with _current and _next
                    // suffixes, so each run overwrites the previous previews. A 300-wide JPEG
                    // thumbnail is written beside each PNG.
                    Directory.CreateDirectory(storageDir);

                    // Generate thumbnail for current page
                    var pageAFileName = $"{label.BookingFileId}_current.png";
                    pngPageA = Path.Combine(storageDir, pageAFileName);
                    await File.WriteAllBytesAsync(pngPageA, currentPngData);
                    var pageAThumbnail = pngPageA.Replace(".png", "_thumb.jpg");
                    await GenerateThumbnailAsync(currentPngData, pageAThumbnail, 300);

                    // Generate thumbnail for next page (if exists)
                    if (nextPngData != null)
                    {
                        var pageBFileName = $"{label.BookingFileId}_next.png";
                        pngPageB = Path.Combine(storageDir, pageBFileName);
                        await File.WriteAllBytesAsync(pngPageB, nextPngData);
                        var pageBThumbnail = pngPageB.Replace(".png", "_thumb.jpg");
                        await GenerateThumbnailAsync(nextPngData, pageBThumbnail, 300);
                    }
                }
                catch (Exception ex)
                {
                    // A preview failure is only logged. It does not change the result, and
                    // pngPageA or pngPageB may already hold a path when the exception occurred.
                    _logger.LogWarning(ex, "[SOLUM] Failed to generate thumbnails");
                }

                // ========== 10.5 DIAGNOSTIC - ARCHIVE SCHEDULE AND SENT FILES ==========
                try
                {
                    // Archiving depends on the timestamp returned by the pre-update capture. An
                    // empty timestamp means no archive copies are made.
                    if (!string.IsNullOrEmpty(scheduleTimestamp) && label.BookingFileId.HasValue)
                    {
                        var storageDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper",
                            "images");
                        var resultsDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper",
                            "results");

                        // Archive schedule JSON from results folder with timestamp
                        var sourceScheduleJson =
                            Path.Combine(resultsDir, $"{label.BookingFileId}_res.json");
                        var archivedScheduleJson =
                            Path.Combine(storageDir,
                                $"{label.BookingFileId}_cache_{scheduleTimestamp}.json");
                        if (File.Exists(sourceScheduleJson))
                        {
                            // Copies overwrite existing targets, so two runs sharing a timestamp
                            // keep only the last files. A missing source file is skipped without
                            // error.
                            File.Copy(sourceScheduleJson, archivedScheduleJson, true);
                            var scheduleFile = new FileInfo(archivedScheduleJson);
                            _logger.LogInformation(
                                "[SOLUM]  DIAGNOSTIC: [OK]Cache JSON archived: {File} ({Size} bytes)",
                                Path.GetFileName(archivedScheduleJson), scheduleFile.Length);
                        }

                        // Archive current PNG with timestamp
                        if (!string.IsNullOrEmpty(pngPageA) && File.Exists(pngPageA))
                        {
                            var archivedCurrentPng =
                                Path.Combine(storageDir,
                                    $"{label.BookingFileId}_sent_current_{scheduleTimestamp}.png");
                            File.Copy(pngPageA, archivedCurrentPng, true);
                            var currentFile = new FileInfo(archivedCurrentPng);
                            _logger.LogInformation(
                                "[SOLUM]  DIAGNOSTIC: [OK]Current image archived: {File} ({Size} bytes)",
                                Path.GetFileName(archivedCurrentPng), currentFile.Length);
                        }

                        // Archive next PNG with timestamp
                        if (!string.IsNullOrEmpty(pngPageB) && File.Exists(pngPageB))
                        {
                            var archivedNextPng =
                                Path.Combine(storageDir, $"{label.BookingFileId}_sent_next_{scheduleTimestamp}.png");
                            File.Copy(pngPageB, archivedNextPng, true);
                            var nextFile = new FileInfo(archivedNextPng);
                            _logger.LogInformation(
                                "[SOLUM]  DIAGNOSTIC: [OK]Next image archived: {File} ({Size} bytes)",
                                Path.GetFileName(archivedNextPng), nextFile.Length);
                        }

                        _logger.LogInformation(
                            "[SOLUM]  DIAGNOSTIC: Files archived with timestamp {Timestamp}",
                            scheduleTimestamp);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SOLUM]  DIAGNOSTIC: Failed to archive sent files");
                }

                // ========== 11. RECORD STATISTICS ==========
                var durationMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                // The rate is integer percentage of skips among all counted actions. Examples: 0
                // uploads and 2 skips give 100, 1 and 1 give 50, 2 and 1 give 33, and no actions
                // give 0.
                var optimizationRate =
                    uploadedCount + skippedCount > 0 ? (skippedCount * 100) / (uploadedCount + skippedCount) : 0;

                _logger.LogInformation(
                    "[SOLUM]  RESULT: {Uploads} uploads, {Skips} skips ({Rate}% optimization) in {Ms}ms",
                    uploadedCount, skippedCount, optimizationRate, durationMs);

                _logger.LogInformation("[SOLUM] ========== INTELLIGENT SCHEDULING END ==========");

                // The operation is recorded as successful with no error text, along with the
                // preview paths and the scheduled switch time, if one was attempted.
                await RecordOperationAsync(labelCode, SolumOperationType.UploadImage, true,
                    null, pngPageA, pngPageB, nextSwitchAt, executionTimeMs: durationMs);

                // ✅ NOUVEAU : Stocker métriques de résultat dans labelResult (si fourni)
                if (labelResult != null)
                {
                    labelResult.CurrentImageHash = currentHash;
                    labelResult.NextImageHash = nextHash;
                    // The switch time is converted to UTC with ToUniversalTime, which treats an
                    // unspecified kind as machine local time. A null switch time stays null.
                    labelResult.ScheduledSwitchAtUtc = nextSwitchAt?.ToUniversalTime();

                    // ✅ NOUVEAU : Stocker compteurs dans labelResult pour pages unifiées
                    labelResult.UploadsCount = uploadedCount;
                    labelResult.SkipsCount = skippedCount;
                    labelResult.CurrentlyDisplayedPage = displayedPage;
                    labelResult.CurrentContent = currentContent;
                    labelResult.NextContent = nextContent;
                }

                // Success is set on every path that reaches here, even when uploadFailed is true.
                // Upload failures appear in the logs, the page flags left unset and the
                // LastRefreshAt left unchanged.
                result.Success = true;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept as the error. The operation record still
                // carries any preview paths or switch time set before the failure.
                error = ex.Message;
                _logger.LogError(ex, "[SOLUM] [OK]Error in intelligent scheduling for label {LabelCode}",
                    labelCode);

                var durationMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                await RecordOperationAsync(labelCode, SolumOperationType.UploadImage, false,
                    error, pngPageA, pngPageB, nextSwitchAt, executionTimeMs: durationMs);

                result.Success = false;
                result.ErrorMessage = error;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;

                return result;
            }
        }

        #endregion
    }
}
