/*
 * Pushes a freshly rendered e-paper image to one electronic shelf label and keeps a per-booking
 * cache so that unchanged content is not sent again. The public entry point hands off to the
 * simple-mode routine. That routine loads the label record and asks the screen processor for the
 * current and next booking state. It then uses the cached content, the minutes left before the
 * next switch and forceUpdate to decide whether to skip. Otherwise it renders HTML to PNG, hashes
 * it, converts it to JPEG and POSTs it as page 1, then writes the cache back into the state file
 * and stores a preview PNG with a thumbnail. Other helpers build a page-schedule request that
 * carries over the currently active schedule, and rewrite the Solum section of two
 * appsettings.json files with new tokens.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;


namespace NorraRia.Datas.Common.Services.Solum
{
    /// <summary>
    /// Service principal pour gérer les labels Solum ESL
    /// </summary>
    public partial class SolumEslService : ISolumEslService
    {
        /// <summary>
        /// Mode SIMPLE: Upload direct sans scheduling
        /// Logique: État change ? Upload / État inchangé ? Skip
        /// </summary>
        private async Task<SolumOperationResult> SendSimpleModeAsync(string labelCode, bool forceUpdate)
        {
            // Every return path, including failures and skips, derives DurationMs from this start
            // time.
            var startTime = DateTime.UtcNow;
            string? errorMessage = null;
            // The mode is later overwritten with SIMPLE_SKIP_TOO_EARLY, SIMPLE_SKIP_HASH_MATCH or
            // SIMPLE_UPLOAD_SUCCESS. On failure it keeps this starting value, so callers can still
            // tell forced from normal runs.
            var result = new SolumOperationResult { Mode = forceUpdate ? "SIMPLE_FORCE" : "SIMPLE_SMART" };

            try
            {
                _logger.LogInformation("[SOLUM] ========== SIMPLE MODE START ==========");
                _logger.LogInformation("[SOLUM] Label: {LabelCode} | ForceUpdate: {ForceUpdate}", labelCode, forceUpdate);
                _logger.LogInformation("[SOLUM] [OK]Mode Simple: Upload direct ~{Minutes}min avant changement (pas de scheduling)",
                    _config.MinutesBeforeSwitch);

                // 1. Charger le label depuis la DB
                var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
                // A missing label is reported as a failed result rather than an exception, so the
                // caller gets Success false with this message.
                if (label == null)
                {
                    errorMessage = "Label not found";
                    _logger.LogError("[SOLUM] Label not found: {LabelCode}", labelCode);
                    result.Success = false;
                    result.ErrorMessage = errorMessage;
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                // Both values are required further down. The booking file id keys the state
                // calculation, the cache file and the preview file names, and the template name
                // drives rendering.
                if (!label.BookingFileId.HasValue || string.IsNullOrEmpty(label.TemplateName))
                {
                    errorMessage = "Label not configured (BookingFileId or TemplateName missing)";
                    _logger.LogError("[SOLUM] {Error}", errorMessage);
                    result.Success = false;
                    result.ErrorMessage = errorMessage;
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                _logger.LogInformation("[SOLUM] BookingFileId={BookingId}, Template={Template}",
                    label.BookingFileId, label.TemplateName);

                // 2. Calculer l'état actuel
                var currentTime = DateTime.UtcNow;
                // This same state object is later filled with the new cache and saved. It is
                // therefore both the input for rendering and the record that gets persisted.
                var state = await _screenProcessor.CalculateStateAsync(label.BookingFileId.Value, currentTime);
                // The text description, not the image, is the first change detector. For example,
                // a room going from "Salle Libre" to "Meeting (09:00-10:00)" counts as a state
                // change.
                var currentContent = BuildContentDescription(state.CurrentState);

                _logger.LogInformation("[SOLUM] Current state: \"{Content}\"", currentContent);

                // 3. Lire la prochaine période et calculer le temps restant
                DateTime nextChangeTime;
                DateTime nextChangeTimeUtc;
                string? nextStateContent = null;

                // Both a next state and a switch time must be present. If either is null, the
                // end-of-day branch runs instead.
                if (state.NextState != null && state.ScheduleSwitchAt != null)
                {
                    nextChangeTime = state.ScheduleSwitchAt.Value;

                    // Si c'est DateTimeKind.Unspecified, c'est heure locale Europe/Paris → convertir en UTC
                    if (nextChangeTime.Kind == DateTimeKind.Unspecified)
                    {
                        // An Unspecified time is read as Paris wall-clock time. For example, 14:00
                        // in summer (UTC+2) becomes 12:00 UTC.
                        var europeParisTzSolum = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
                        nextChangeTimeUtc = TimeZoneInfo.ConvertTimeToUtc(nextChangeTime, europeParisTzSolum);
                    }
                    // Si c'est déjà UTC, utiliser tel quel
                    else if (nextChangeTime.Kind == DateTimeKind.Utc)
                    {
                        nextChangeTimeUtc = nextChangeTime;
                    }
                    else
                    {
                        // DateTimeKind.Local (ne devrait pas arriver, mais on gère quand même)
                        nextChangeTimeUtc = nextChangeTime.ToUniversalTime();
                    }

                    // The next-state description is only logged here. It is rebuilt separately
                    // when the cache is saved after upload.
                    nextStateContent = BuildContentDescription(state.NextState);
                    _logger.LogInformation("[SOLUM] Next state: \"{Content}\" at {LocalTime} (UTC: {UtcTime})",
                        nextStateContent, nextChangeTime.ToString("HH:mm"), nextChangeTimeUtc.ToString("HH:mm"));
                }
                else
                {
                    // Pas de NextState = fin de journée, changement dans 24h par défaut
                    nextChangeTime = DateTime.UtcNow.AddHours(24);
                    // With no next switch the deadline is 24 hours away, so timeUntilSwitch is
                    // about 1440 minutes. A skip then depends only on stateChanged and forceUpdate
                    // unless the threshold is that large.
                    nextChangeTimeUtc = nextChangeTime;
                    _logger.LogInformation("[SOLUM] No next state scheduled (end of day)");
                }

                // 4. Calculer minutes restantes AVANT changement
                var timeUntilSwitch = (nextChangeTimeUtc - DateTime.UtcNow).TotalMinutes;
                // The value goes negative once the switch time has passed, which is always below
                // the threshold, so a late run proceeds to upload. Example: switch at 12:00 UTC,
                // now 11:50, threshold 15 gives 10 minutes, which is inside the window.
                _logger.LogInformation("[SOLUM] [OK]Time until next change: {Minutes:F1} minutes (threshold: {Threshold} min)",
                    timeUntilSwitch, _config.MinutesBeforeSwitch);

                // 5. Comparer avec cache pour détecter changement d'état
                bool stateChanged = false;

                // When forced, stateChanged stays false, but both later skip checks also test
                // forceUpdate, so a forced run never skips.
                if (!forceUpdate)
                {
                    var cachedState = await LoadStateFromFileAsync(label.BookingFileId.Value);
                    // Only the page-1 content string is compared, using exact ordinal comparison,
                    // so a change in case or spacing also counts as a change.
                    if (cachedState?.SolumCache?.Page1 != null)
                    {
                        stateChanged = !string.Equals(currentContent, cachedState.SolumCache.Page1.Content, StringComparison.Ordinal);

                        if (stateChanged)
                        {
                            _logger.LogInformation("[SOLUM] STATE CHANGED: must send immediately!");
                            _logger.LogInformation("[SOLUM]   Old: {Old}", cachedState.SolumCache.Page1.Content);
                            _logger.LogInformation("[SOLUM]   New: {New}", currentContent);
                        }
                    }
                    else
                    {
                        // With no cached page 1 there is nothing to compare against, so the first
                        // run for a booking always uploads.
                        stateChanged = true; // Premier envoi
                        _logger.LogInformation("[SOLUM] No previous cache - treating as state change");
                    }
                }

                // 6. Décider si on skip OU si on upload
                if (!stateChanged && timeUntilSwitch > _config.MinutesBeforeSwitch && !forceUpdate)
                {
                    // Calcul heure locale pour affichage
                    var localSwitchTimeDebug = nextChangeTime.AddMinutes(-_config.MinutesBeforeSwitch);
                    // In the end-of-day branch both times are UTC, so the two logged values match.
                    // When the switch time came in as Unspecified, the first value is Paris time.
                    var utcSwitchTimeDebug = nextChangeTimeUtc.AddMinutes(-_config.MinutesBeforeSwitch);
                    _logger.LogInformation("[SOLUM] [OK] SKIP: Too early to send (wait until {LocalTime} local / {UtcTime} UTC)",
                        localSwitchTimeDebug.ToString("HH:mm"), utcSwitchTimeDebug.ToString("HH:mm"));
                    // A skip counts as success. Example: switch at 14:00 local with a 15-minute
                    // threshold gives the reason "Send at 13:45".
                    result.Success = true;
                    result.Mode = "SIMPLE_SKIP_TOO_EARLY";
                    result.Page1SkipReason = $"Too early - Send at {localSwitchTimeDebug:HH:mm} (local)";
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                _logger.LogInformation("[SOLUM] [OK]In sending window or ForceUpdate [OK]Proceed with upload");

                // 7. Générer l'image COMPLÈTE avec le template
                var htmlContent = await _imageGenerator.RenderTemplateAsync(label.TemplateName, state);
                // When the label has no stored dimensions, the image falls back to 672 by 960
                // pixels.
                var currentPngData = await _imageGenerator.GenerateImageFromHtmlAsync(htmlContent, label.ImageWidth ?? 672, label.ImageHeight ?? 960);

                // 8. Calcul hash SANS timestamp
                var currentHash = ComputeImageHash(currentPngData);
                // The hash is taken over the PNG bytes before JPEG conversion, and this is the
                // value stored in the cache after upload.
                _logger.LogInformation("[SOLUM] Image generated: {Size} bytes, hash={Hash}", currentPngData.Length, currentHash);

                // 9. Comparer hash avec hash en cache
                if (!forceUpdate && !stateChanged)
                {
                    // This check is reached only inside the sending window with unchanged content.
                    // Without it, every run inside the window would re-upload the same image. The
                    // cache file is read again here rather than reusing the earlier read.
                    var cachedState = await LoadStateFromFileAsync(label.BookingFileId.Value);
                    var cachedPage1 = cachedState?.SolumCache?.Page1;

                    if (cachedPage1 != null && cachedPage1.ImageHash == currentHash)
                    {
                        _logger.LogInformation("[SOLUM] [OK] SKIP: Hash identical to cached (already sent)");
                        _logger.LogInformation("[SOLUM]    Cached: {CachedHash} | New: {NewHash}", cachedPage1.ImageHash, currentHash);
                        result.Success = true;
                        result.Mode = "SIMPLE_SKIP_HASH_MATCH";
                        result.Page1SkipReason = "Hash match - already up to date";
                        result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                        return result;
                    }
                    else
                    {
                        _logger.LogInformation("[SOLUM] Hash different or no cache [OK]Upload needed");
                    }
                }
                else if (forceUpdate)
                {
                    // A forced run uploads even when the image is identical to the last one sent.
                    _logger.LogInformation("[SOLUM] Force mode [OK]Skip hash check");
                }
                else
                {
                    // Changed content uploads without a hash check, because the cache still holds
                    // the previous content.
                    _logger.LogInformation("[SOLUM] State changed [OK]Upload regardless of hash");
                }

                // 10. Upload vers Page 1
                _logger.LogInformation("[SOLUM]  UPLOAD: Converting to JPEG and uploading to Page 1 (frontPage)");

                // Conversion PNG → JPEG quality 90
                var currentJpegData = _imageGenerator.ConvertPngToJpeg(currentPngData, 90);
                // JPEG quality 90 is passed to the converter. The JPEG, not the PNG, is what gets
                // uploaded and what sets Page1Size.
                _logger.LogInformation("[SOLUM]  UPLOAD: Image converted - PNG: {PngSize} bytes [OK]JPEG: {JpegSize} bytes",
                    currentPngData.Length, currentJpegData.Length);

                // The JPEG bytes are base64-encoded and placed in pageImage.
                var currentPngBase64 = Convert.ToBase64String(currentJpegData);

                // System.Text.Json serializes an anonymous object using its member names as
                // written, so the JSON keys come out in this lower-camel form.
                var uploadRequest = new
                {
                    labelCode = labelCode,
                    pageId = 1,
                    bwrImages = 1, // 1 = Image principale (frontPage)
                    pageImage = currentPngBase64,
                    withPageId = true
                };

                // Company and store come from configuration, and cbId=no is sent as a fixed query
                // value.
                var imageUploadUrl = $"{_config.BaseUrl}/labels/image?company={_config.CompanyCode}&store={_config.StoreCode}&cbId=no";
                var uploadJson = System.Text.Json.JsonSerializer.Serialize(uploadRequest);
                var uploadContent = new StringContent(uploadJson, System.Text.Encoding.UTF8, "application/json");

                // Clearing replaces every default header on this shared client. From here on,
                // requests through it carry only this bearer token until it is reset again.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_config.AccessToken}");

                var uploadStartTime = DateTime.UtcNow;
                var response = await _httpClient.PostAsync(imageUploadUrl, uploadContent);
                var uploadDuration = (int)(DateTime.UtcNow - uploadStartTime).TotalMilliseconds;
                // The body is read before the status check so that it can be included in the error
                // message.
                var responseBody = await response.Content.ReadAsStringAsync();

                // On a non-success status the cache is not touched. The next run therefore still
                // sees the old or missing cache and tries to upload again.
                if (!response.IsSuccessStatusCode)
                {
                    errorMessage = $"Upload failed: {response.StatusCode} - {responseBody}";
                    _logger.LogError("[SOLUM] {Error}", errorMessage);
                    result.Success = false;
                    result.ErrorMessage = errorMessage;
                    result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    return result;
                }

                _logger.LogInformation("[SOLUM] [OK]Upload SUCCESS: {Duration}ms", uploadDuration);

                // 11. Update result
                result.Page1Uploaded = true;
                // Page1Size records the uploaded JPEG size, not the PNG size.
                result.Page1Size = currentJpegData.Length;
                result.Mode = "SIMPLE_UPLOAD_SUCCESS";

                // 12. Update Cache avec le contenu ACTUEL (celui qui vient d'être envoyé)
                state.SolumCache = state.SolumCache ?? new SolumImageCache();
                // The existing cache from the calculated state is reused when present. Page 1 is
                // replaced wholesale with what was just sent.
                state.SolumCache.Page1 = new SolumPageCache
                {
                    Content = currentContent, //  ContentCurrent envoyé au display
                    ImageHash = currentHash,
                    UploadedAt = DateTime.UtcNow
                };
                state.SolumCache.LastRefreshAt = DateTime.UtcNow;
                // Page 1 is marked as displayed because the upload targets page 1 directly.
                state.SolumCache.CurrentlyDisplayedPage = 1;

                // SAUVEGARDER NextState dans le cache pour éviter d'écraser l'affichage
                if (state.NextState != null)
                {
                    // Before the next state is cleared, a summary of it is copied into the cache
                    // so that its title, content and times survive the save.
                    var nextContent = BuildContentDescription(state.NextState);
                    state.SolumCache.NextState = new SolumNextStateCache
                    {
                        Title = state.NextState.Image?.Title,
                        Subtitle = state.NextState.Image?.Subtitle,
                        Content = nextContent,
                        DisplayUntil = state.NextState.DisplayUntil,
                        EndTime = state.NextState.EndTime
                    };
                    _logger.LogInformation("[SOLUM] NextState saved in cache: {Title}", state.NextState.Image?.Title ?? "N/A");
                }

                // Effacer NextState et ScheduleSwitchAt (pas de scheduling en mode simple)
                state.NextState = null;
                // Both fields are cleared before saving, so the stored state records no pending
                // switch in this mode.
                state.ScheduleSwitchAt = null;

                // The state is saved only after a successful upload. A later failure while writing
                // preview images does not undo this save.
                await SaveStateToFileAsync(label.BookingFileId.Value, state); // state est déjà correct
                _logger.LogInformation("[SOLUM] State saved: CurrentState={Current}, Hash={Hash} (mode SIMPLE)",
                    state.CurrentState?.Image?.Title ?? "N/A", currentHash);

                // 13. Save image to disk for Blazor preview
                try
                {
                    // Création du répertoire images dans medias/ePapers
                    var imagesDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "images");
                    // CreateDirectory does nothing when the folder already exists, so repeated
                    // runs are harmless.
                    Directory.CreateDirectory(imagesDir);

                    // Sauvegarddes fichiers PNG et miniature
                    var currentImagePath = Path.Combine(imagesDir, $"{label.BookingFileId}_current.png");
                    // The file name depends only on the booking file id, so each upload overwrites
                    // the previous preview for that booking.
                    await File.WriteAllBytesAsync(currentImagePath, currentPngData);

                    // Replace changes every ".png" in the whole path. For example,
                    // ".../images/42_current.png" becomes ".../images/42_current_thumb.jpg".
                    var currentThumbnailPath = currentImagePath.Replace(".png", "_thumb.jpg");
                    await GenerateThumbnailAsync(currentPngData, currentThumbnailPath, 300);

                    _logger.LogInformation("[SOLUM] Image saved: {Path} ({Size} bytes) + thumbnail",
                        Path.GetFileName(currentImagePath), currentPngData.Length);
                }
                catch (Exception imgEx)
                {
                    // A failure while writing the preview is only logged as a warning. The result
                    // stays successful because the label was already updated.
                    _logger.LogWarning(imgEx, "[SOLUM] Failed to save image to disk (non-blocking)");
                }

                _logger.LogInformation("[SOLUM] ========== SIMPLE MODE SUCCESS ==========");
                _logger.LogInformation("[SOLUM] Label updated successfully - will display immediately");

                result.Success = true;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the database, rendering, HTTP or state saving ends up here
                // and is returned as a failed result instead of propagating.
                errorMessage = $"Exception in Simple Mode: {ex.Message}";
                _logger.LogError(ex, "[SOLUM] {Error}", errorMessage);
                result.Success = false;
                result.ErrorMessage = errorMessage;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                return result;
            }
        }

        /// <summary>
        /// Envoyer image COMPLETE depuis ePaperBooking - UN SEUL UPLOAD
        /// Hash calculé sur l'image COMPLÈTE (état actuel)
        /// </summary>
        public async Task<SolumOperationResult> SendCurrentAndNextImagesToLabelAsync(string labelCode, SolumLabelExecutionResult? labelResult = null, bool forceUpdate = false)
        {
            var startTime = DateTime.UtcNow;
            string? errorMessage = null;
            var result = new SolumOperationResult();

            try
            {
                _logger.LogInformation("[SOLUM] =========================================");
                _logger.LogInformation("[SOLUM] Sending complete image to label {LabelCode}", labelCode);
                _logger.LogInformation("[SOLUM] ForceUpdate: {ForceUpdate}", forceUpdate);
                _logger.LogInformation("[SOLUM] =========================================");

                // ========== ROUTING : SIMPLE MODE UNIQUEMENT ==========
                _logger.LogInformation("[SOLUM] Using SIMPLE mode (upload direct)");
                // Every call goes through simple mode. That routine catches its own exceptions, so
                // this outer catch mainly covers the logging calls above.
                return await SendSimpleModeAsync(labelCode, forceUpdate);
            }
            catch (Exception ex)
            {
                // The result returned from here has no Mode set, unlike those produced by simple
                // mode.
                errorMessage = $"Exception: {ex.Message}";
                _logger.LogError(ex, "[SOLUM] {Error}", errorMessage);
                result.Success = false;
                result.ErrorMessage = errorMessage;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                return result;
            }
        }

        /// <summary>
        /// Construire une description du contenu à partir d'un état ePaperBooking
        /// Format: "Titre (HH:mm-HH:mm)" ou "Salle Libre" ou "Indisponible"
        /// </summary>
        private string BuildContentDescription(NorraRia.Datas.Common.Services.EpaperBooking.Models.EpaperStateInfo? stateInfo)
        {
            // A null state maps to "Unknown", the same text as a state whose status is null.
            if (stateInfo == null) return "Unknown";

            // Status matching is exact and case-sensitive, so "Free" would fall through to the raw
            // status at the end.
            if (stateInfo.Status == "free")
            {
                return "Salle Libre";
            }
            else if (stateInfo.Status == "occupied")
            {
                // An occupied state with a title gives, for example, "Team sync (09:00-10:30)". A
                // missing start or end time shows as "?", as in "Team sync (?-10:30)".
                if (!string.IsNullOrEmpty(stateInfo.Image?.Title))
                {
                    var startTime = stateInfo.StartTime?.ToString("HH:mm") ?? "?";
                    var endTime = stateInfo.EndTime?.ToString("HH:mm") ?? "?";
                    return $"{stateInfo.Image.Title} ({startTime}-{endTime})";
                }
            }

            // An occupied state without a title, or any other status, returns the raw status text,
            // or "Unknown" when the status is null.
            return stateInfo.Status ?? "Unknown";
        }

        /// <summary>
        /// Créer un schedule pour basculer d'une page à l'autre en envoyant AUSSI les schedules existants
        /// </summary>
        private async Task<bool> CreateScheduleAsync(string labelCode, DateTime switchAt, int displayPage, DateTime? endTime = null, SolumScheduleResponse? existingSchedules = null)
        {
            try
            {
                // Unlike the image upload URL, this one has no cbId parameter.
                var scheduleUrl = $"{_config.BaseUrl}/labels/schedule?company={_config.CompanyCode}&store={_config.StoreCode}";

                // Utiliser endTime s'il est fourni, sinon switchAt + 24h (comportement par défaut)
                var endTimeForSchedule = endTime ?? switchAt.AddHours(24);

                // Les horaires envoyés à l'API Solum sont en heure LOCALE Europe/Paris
                var switchAtForSchedule = switchAt;
                // Both times are formatted as given, without conversion. Example: switchAt 14:00
                // with no endTime gives a schedule from 14:00 to 14:00 the next day.
                var endTimeForScheduleFinal = endTimeForSchedule;
                _logger.LogInformation("[SOLUM]  SCHEDULE: Creating schedule from {Start} to {End} (duration: {Duration})",
                    switchAtForSchedule.ToString("yyyy-MM-dd HH:mm"),
                    endTimeForScheduleFinal.ToString("yyyy-MM-dd HH:mm"),
                    (endTimeForSchedule - switchAt).TotalMinutes + " min");
                _logger.LogDebug("[SOLUM]  SCHEDULE: Sending times in LOCAL timezone (Europe/Paris): {Start} [OK]{End}",
                    switchAtForSchedule.ToString("yyyy-MM-dd HH:mm"),
                    endTimeForScheduleFinal.ToString("yyyy-MM-dd HH:mm"));

                var newScheduleList = new List<object>();

                var currentTime = DateTime.UtcNow;
                // Windows and other systems use different time-zone ids for the same Paris zone,
                // so the id is chosen by platform.
                var europeParisTz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Romance Standard Time" : "Europe/Paris");

                // 1. Conserver uniquement le schedule ACTIF (en cours maintenant)
                if (existingSchedules?.ScheduleList != null)
                {
                    // Existing entries whose start or end fails to parse are dropped without
                    // logging. Only the schedule running right now is carried into the new list.
                    foreach (var existing in existingSchedules.ScheduleList)
                    {
                        if (DateTime.TryParse(existing.StartTime, out var existingStart) &&
                            DateTime.TryParse(existing.EndTime, out var existingEnd))
                        {
                            // An entry is active when start is at or before now and end is after
                            // now. The parsed times are compared with UtcNow and converted as UTC,
                            // so 10:00 becomes 12:00 local in summer.
                            if (existingStart <= currentTime && existingEnd > currentTime)
                            {
                                // Conversion UTC → heure locale France
                                var localStart = TimeZoneInfo.ConvertTimeFromUtc(existingStart, europeParisTz);
                                var localEnd = TimeZoneInfo.ConvertTimeFromUtc(existingEnd, europeParisTz);
                                _logger.LogInformation("[SOLUM]  MERGE: Keeping active schedule - Page {Page} (UTC: {StartUtc} [OK]{EndUtc}, Local: {StartLocal} [OK]{EndLocal})",
                                    existing.DisplayPage, existing.StartTime, existing.EndTime,
                                    localStart.ToString("HH:mm"), localEnd.ToString("HH:mm"));

                                // Kept entries are sent in the same "yyyy-MM-dd HH:mm" local
                                // format as the new entry, matching the Europe/Paris time zone
                                // named in the request.
                                newScheduleList.Add(new
                                {
                                    displayPage = existing.DisplayPage,
                                    startTime = localStart.ToString("yyyy-MM-dd HH:mm"),
                                    endTime = localEnd.ToString("yyyy-MM-dd HH:mm")
                                });
                            }
                            else
                            {
                                _logger.LogInformation("[SOLUM]  MERGE: Skipping inactive schedule - Page {Page} ({Start} [OK]{End} UTC, now={Now} UTC)",
                                    existing.DisplayPage, existing.StartTime, existing.EndTime, currentTime.ToString("HH:mm:ss"));
                            }
                        }
                    }
                }

                // 2. Ajouter le nouveau schedule calculé
                // switchAt est déjà en heure LOCALE (converti en amont), on l'utilise directement
                newScheduleList.Add(new
                {
                    displayPage = displayPage,
                    startTime = switchAtForSchedule.ToString("yyyy-MM-dd HH:mm"),
                    endTime = endTimeForScheduleFinal.ToString("yyyy-MM-dd HH:mm")
                });

                // The list holds any active existing schedules followed by exactly one new entry.
                _logger.LogInformation("[SOLUM]  MERGE: Total schedules to send: {Count}", newScheduleList.Count);

                // 3. Construire la requête avec TOUS les schedules
                var request = new
                {
                    schedule = new
                    {
                        labelCode = new[] { labelCode },
                        timeZone = "Europe/Paris",
                        scheduleList = newScheduleList.ToArray()
                    }
                };

                // The request names a single label in an array, with all times as Paris local
                // strings.
                var jsonContent = System.Text.Json.JsonSerializer.Serialize(request);
                var httpContent = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

                // [OK]Reset headers (Clear removes Authorization OAuth2 already configured)
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_config.AccessToken}");

                _logger.LogInformation("[SOLUM] Creating schedule for {LabelCode}: Switch to page {Page} at {LocalTime} (Europe/Paris)",
                    labelCode, displayPage, switchAtForSchedule.ToString("yyyy-MM-dd HH:mm"));
                _logger.LogInformation("[SOLUM]  SCHEDULE PAYLOAD: {Payload}", jsonContent);
                var response = await _httpClient.PostAsync(scheduleUrl, httpContent);

                var responseContent = await response.Content.ReadAsStringAsync();

                // Both a non-success status and an exception produce false, so the caller cannot
                // tell them apart from the return value.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("[SOLUM] Schedule creation failed: {StatusCode} - {Response}",
                        response.StatusCode, responseContent);
                    return false;
                }

                _logger.LogInformation("[SOLUM] [OK]Schedule created: {Response}", responseContent);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error creating schedule for label {LabelCode}", labelCode);
                return false;
            }
        }

        /// <summary>
        /// Sauvegarder les nouveaux tokens dans le fichier appsettings.json de TVToolsBlazor
        /// </summary>
        private async Task SaveTokensToAppSettingsAsync(string accessToken, string refreshToken, DateTime expiresAt)
        {
            try
            {
                _logger.LogInformation("[SOLUM] Saving tokens to appsettings.json files...");

                // Chemin vers TVTools (racine du projet utilisateur)
                var tvToolsDir = _tvToolsConfig.TVToolsDir;
                // Without a base directory, nothing is written and the method returns without
                // signalling failure to the caller.
                if (string.IsNullOrEmpty(tvToolsDir))
                {
                    _logger.LogError("[SOLUM] Cannot save tokens: TVToolsDir is null");
                    return;
                }

                _logger.LogInformation("[SOLUM] TVTools directory: {TVToolsDir}", tvToolsDir);

                // Chemin vers TVToolsBlazor appsettings.json
                var blazorAppSettings = Path.Combine(tvToolsDir, "webaccessapi", "TVToolsBlazor", "appsettings.json");

                // Chemin vers FenleVia appsettings.json
                var webapiAppSettings = Path.Combine(tvToolsDir, "webaccessapi", "FenleVia", "appsettings.json");

                // The two files are updated one after another. Each update catches its own errors,
                // so a failure on the first file does not stop the second.
                _logger.LogInformation("[SOLUM] Updating file: {File}", blazorAppSettings);
                await UpdateAppSettingsFileAsync(blazorAppSettings, accessToken, refreshToken, expiresAt);

                _logger.LogInformation("[SOLUM] Updating file: {File}", webapiAppSettings);
                await UpdateAppSettingsFileAsync(webapiAppSettings, accessToken, refreshToken, expiresAt);

                _logger.LogInformation("[SOLUM] [OK]Tokens saved successfully to both appsettings.json files");
            }
            catch (Exception ex)
            {
                // This catch mainly covers path building and logging, because the per-file updates
                // handle their own exceptions.
                _logger.LogError(ex, "[SOLUM] [OK]Error saving tokens to appsettings.json files");
            }
        }

        /// <summary>
        /// Mettre à jour un fichier appsettings.json spécifique
        /// </summary>
        private async Task UpdateAppSettingsFileAsync(string filePath, string accessToken, string refreshToken, DateTime expiresAt)
        {
            // A missing file is only warned about and is never created.
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("[SOLUM] File not found: {FilePath}", filePath);
                return;
            }

            try
            {
                // Lire le fichier JSON
                _logger.LogInformation("[SOLUM] Reading file: {FilePath}", filePath);
                var jsonContent = await File.ReadAllTextAsync(filePath);
                _logger.LogInformation("[SOLUM] File read successfully, size: {Size} bytes", jsonContent.Length);
                
                // Parser et modifier avec méthode sûre
                var jsonDoc = JsonDocument.Parse(jsonContent);
                var root = jsonDoc.RootElement;
                
                // Reconstruire le JSON en remplaçant seulement la section Solum
                var options = new JsonWriterOptions { Indented = true };
                // The whole document is rebuilt into memory with indentation rather than edited in
                // place, and is then written back in one go.
                using var stream = new MemoryStream();
                using var writer = new Utf8JsonWriter(stream, options);
                
                writer.WriteStartObject();
                
                // Copier toutes les autres sections
                foreach (var property in root.EnumerateObject())
                {
                    // Every top-level section except Solum is copied unchanged and in its original
                    // order. Solum is then written last, so it moves to the end of the file.
                    if (property.Name != "Solum")
                    {
                        property.WriteTo(writer);
                    }
                }
                
                // Écrire la section Solum mise à jour directement
                writer.WritePropertyName("Solum");
                writer.WriteStartObject();
                // The section's other settings (StoreCode, SchedulingMode...) are kept as they are.
                string[] writtenHere = { "BaseUrl", "CompanyCode", "RefreshToken", "AccessToken", "TokenExpiresAt", "LastTokenRefreshAt", "TokenRefreshIntervalMinutes" };
                // If Solum is missing or not an object, no extra settings are carried over and
                // only the seven keys below are written.
                if (root.TryGetProperty("Solum", out var solum) && solum.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in solum.EnumerateObject())
                    {
                        if (!writtenHere.Contains(property.Name))
                        {
                            property.WriteTo(writer);
                        }
                    }
                }
                // BaseUrl, CompanyCode and the refresh interval come from the running
                // configuration, not from the file, so they overwrite whatever the file held.
                writer.WriteString("BaseUrl", _config.BaseUrl);
                writer.WriteString("CompanyCode", _config.CompanyCode);
                writer.WriteString("RefreshToken", refreshToken);
                writer.WriteString("AccessToken", accessToken);
                // The "O" format is the round-trip ISO 8601 form, which keeps fractional seconds
                // and any UTC marker.
                writer.WriteString("TokenExpiresAt", expiresAt.ToString("O"));
                writer.WriteString("LastTokenRefreshAt", DateTime.UtcNow.ToString("O"));
                writer.WriteNumber("TokenRefreshIntervalMinutes", _config.TokenRefreshIntervalMinutes);
                writer.WriteEndObject();
                
                writer.WriteEndObject();
                // Flush pushes any buffered output into the stream. Without it, ToArray could miss
                // the end of the JSON.
                writer.Flush();
                
                var updatedJson = Encoding.UTF8.GetString(stream.ToArray());
                
                // Écrire le fichier mis à jour
                _logger.LogInformation("[SOLUM] Writing new JSON, size: {Size} bytes", updatedJson.Length);
                // The file is overwritten in full. JsonDocument.Parse rejects comments by default,
                // so a file containing them fails earlier, and it is then left untouched with the
                // error logged.
                await File.WriteAllTextAsync(filePath, updatedJson);
                
                _logger.LogInformation("[SOLUM] [OK]File updated successfully: {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The caller continues and does not learn that this file
                // kept its old tokens.
                _logger.LogError(ex, "[SOLUM] Error updating file: {FilePath}", filePath);
            }
        }
    }
}
