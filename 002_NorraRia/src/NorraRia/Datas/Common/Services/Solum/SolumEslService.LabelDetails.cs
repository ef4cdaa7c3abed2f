/*
 * Pushes pictures to Solum electronic shelf labels and reads label state back from the Solum REST
 * API. The three read methods share one pattern: refresh the token, send an authenticated GET
 * built from the configured base URL, company and store codes, then return the body as JSON or
 * null. GetParsedLabelDetailAsync builds on GetLabelDetailAsync, turning its raw element into a
 * LabelDetailInfo with one LabelPageInfo per entry of the currentImage array.
 * SendMediaItemToLabelAsync runs a numbered pipeline: it resolves the label and media file, skips
 * unchanged images, then resizes, hashes, converts to JPEG, uploads, updates tracking and writes a
 * preview.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Models.Solum;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using System.IO;
using SkiaSharp;

namespace NorraRia.Datas.Common.Services.Solum
{
    /// <summary>
    /// Service de communication avec l'API Solum ESL
    /// Gère les opérations d'envoi d'images et de récupération de statuts
    /// </summary>
    public partial class SolumEslService : ISolumEslService
    {
        private static readonly object _tokenLock = new object();

        #region Schedule & Labels Method

        /// <summary>
        /// Get label detail with currentImage parsed from API response
        /// </summary>
        public async Task<LabelDetailInfo?> GetParsedLabelDetailAsync(string labelCode)
        {
            // Any failure while reading the JSON ends here with null, and so does a missing
            // detail. For example, a non-numeric activePage or a non-string state makes a getter
            // throw, and the catch turns that into null. Callers therefore cannot tell a network
            // failure from a malformed response.
            try
            {
                // GetLabelDetailAsync already returns null for HTTP errors, empty bodies and
                // exceptions, so a single null check covers all three.
                var json = await GetLabelDetailAsync(labelCode);
                if (json == null) return null;

                var detail = new LabelDetailInfo();
                var root = json.Value;

                // Store raw JSON for debug purposes
                var rawJson = System.Text.Json.JsonSerializer.Serialize(root);
                // The element is serialized back to text, so RawJson holds the normalized form of
                // the response rather than the exact bytes received.
                detail.RawJson = rawJson;

                // Only the first 1000 characters are logged, followed by "..."; a 2500-character
                // response logs 1000 characters plus the ellipsis, while RawJson keeps the full
                // text.
                _logger.LogInformation("[SOLUM]  Raw API response: {Json}",
                    rawJson.Length > 1000 ? rawJson.Substring(0, 1000) + "..." : rawJson);

                // Parse activePage
                if (root.TryGetProperty("activePage", out var activePageProp) &&
                    activePageProp.ValueKind != System.Text.Json.JsonValueKind.Null)
                {
                    // A JSON null is skipped and leaves ActivePage at its default. A missing
                    // property is skipped too, but a string or a fractional number throws, which
                    // drops the whole result to null.
                    detail.ActivePage = activePageProp.GetInt32();
                }

                // Parse currentImage - API returns directly as array in "currentImage":[...]
                if (root.TryGetProperty("currentImage", out var currentImageProp) &&
                    currentImageProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // This first lookup only logs whether the array exists; the pages are built by
                    // the second lookup below.
                    _logger.LogInformation("[SOLUM]  Found currentImage array with {Count} items", currentImageProp.GetArrayLength());
                }
                else
                {
                    _logger.LogWarning("[SOLUM]  No currentImage array found in API response for {LabelCode}", labelCode);
                }

                // When currentImage is absent or not an array, Pages is left as it was, so a label
                // without images yields a detail with no pages rather than null.
                if (root.TryGetProperty("currentImage", out currentImageProp) &&
                    currentImageProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in currentImageProp.EnumerateArray())
                    {
                        // Pages keep the order of the API array. A missing index becomes 0, so two
                        // pages without an index both report 0. Missing string fields become null.
                        // The API's processUpdateTime is stored as LastUpdateTime. Sequence is
                        // never filled from the response.
                        var page = new LabelPageInfo
                        {
                            Index = item.TryGetProperty("index", out var indexProp) ? indexProp.GetInt32() : 0,
                            State = item.TryGetProperty("state", out var stateProp) ? stateProp.GetString() : null,
                            Content = item.TryGetProperty("content", out var contentProp) ? contentProp.GetString() : null,
                            LastUpdateTime = item.TryGetProperty("processUpdateTime", out var processProp) ? processProp.GetString() : null,
                            BatchId = item.TryGetProperty("batchId", out var batchProp) ? batchProp.GetString() : null,
                            Sequence = null
                        };

                        detail.Pages.Add(page);
                    }
                }

                return detail;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error parsing label detail for {LabelCode}", labelCode);
                return null;
            }
        }

        /// <summary>
        /// Get label detail with currentImage, activePage info
        /// </summary>
        public async Task<JsonElement?> GetLabelDetailAsync(string labelCode)
        {
            // Every outcome other than a successful, non-empty, parseable body gives null. The
            // exception is caught here and logged, never passed on to the caller.
            try
            {
                // The token is checked before the request is built, so the AccessToken read below
                // is the current one.
                await CheckAndRefreshTokenIfNeededAsync();

                // labelCode is inserted into the query string as it is, without URL encoding.
                var url = $"{_config!.BaseUrl}/labels/detail?company={_config.CompanyCode}&store={_config.StoreCode}&label={labelCode}";

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // The bearer header is set on this request only, so the shared HttpClient's
                    // default headers are left untouched.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _config.AccessToken);

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            _logger.LogWarning("[SOLUM] Empty response from label detail for {LabelCode}", labelCode);
                            return null;
                        }
                        // Invalid JSON throws a JsonException, which the outer catch turns into
                        // null.
                        var jsonDoc = JsonSerializer.Deserialize<JsonElement>(content);
                        return jsonDoc;
                    }
                    else
                    {
                        _logger.LogWarning("[SOLUM] Failed to get label detail for {LabelCode}: {Status}",
                            labelCode, response.StatusCode);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error getting label detail for {LabelCode}", labelCode);
                return null;
            }
        }

        /// <summary>
        /// Get label info from API
        /// </summary>
        public async Task<JsonElement?> GetLabelInfoAsync(string labelCode)
        {
            // Same flow as GetLabelDetailAsync, against the labels endpoint instead of
            // labels/detail; null covers HTTP failure, empty body and exceptions.
            try
            {
                await CheckAndRefreshTokenIfNeededAsync();

                var url = $"{_config!.BaseUrl}/labels?company={_config.CompanyCode}&store={_config.StoreCode}&label={labelCode}";

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _config.AccessToken);

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            _logger.LogWarning("[SOLUM] Empty response from label info for {LabelCode}", labelCode);
                            return null;
                        }
                        var jsonDoc = JsonSerializer.Deserialize<JsonElement>(content);
                        return jsonDoc;
                    }
                    else
                    {
                        _logger.LogWarning("[SOLUM] Failed to get label info for {LabelCode}: {Status}",
                            labelCode, response.StatusCode);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error getting label info for {LabelCode}", labelCode);
                return null;
            }
        }

        /// <summary>
        /// Get current schedule for a label from API
        /// </summary>
        public async Task<object?> GetLabelActiveScheduleAsync(string labelCode)
        {
            try
            {
                await CheckAndRefreshTokenIfNeededAsync();

                // activePage=true is sent as a fixed query flag on the schedule endpoint.
                var url = $"{_config!.BaseUrl}/labels/schedule?company={_config.CompanyCode}&store={_config.StoreCode}&label={labelCode}&activePage=true";

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _config.AccessToken);

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        // An empty body is logged at debug level because the message treats it as
                        // "no active schedule" rather than an error. Returning early also avoids
                        // parsing empty text, which would throw.
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            _logger.LogDebug("[SOLUM] Empty response from active schedule for {LabelCode} (no active schedule)", labelCode);
                            return null; // Return null instead of throwing JsonException
                        }
                        // Deserializing to object with System.Text.Json produces a boxed
                        // JsonElement, so callers receive JSON data typed as object.
                        var result = JsonSerializer.Deserialize<object>(content);
                        return result;
                    }
                    else
                    {
                        _logger.LogWarning("[SOLUM] Failed to get active schedule for {LabelCode}: {Status}",
                            labelCode, response.StatusCode);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SOLUM] Error getting active schedule for {LabelCode}", labelCode);
                return null;
            }
        }
        #endregion

        #region MediaItem-based Methods (MediasDir-based)

        /// <summary>
        /// Envoie une image depuis un MediaItem (image unique) vers un label Solum.
        /// L'image est redimensionnée aux dimensions définies sur le label.
        /// </summary>
        /// <param name="labelCode">Code du label ESL</param>
        /// <param name="mediaItemId">ID du MediaItem</param>
        /// <param name="forceUpdate">True = force l'envoi même si l'image n'a pas changé</param>
        /// <returns>Résultat de l'opération</returns>
        public async Task<SolumOperationResult> SendMediaItemToLabelAsync(string labelCode, int mediaItemId, bool forceUpdate = false)
        {
            // startTime is used to compute execution times for the operation history, both on
            // upload failure and in the outer catch.
            var startTime = DateTime.UtcNow;
            // The result starts as a failure, so every early return below reports Success false
            // unless it sets the flag itself.
            var result = new SolumOperationResult { Success = false, Message = "Operation not completed" };

            try
            {
                _logger.LogInformation("[SOLUM] SendMediaItemToLabelAsync: labelCode={LabelCode}, mediaItemId={MediaItemId}, forceUpdate={ForceUpdate}",
                    labelCode, mediaItemId, forceUpdate);

                // 1. Get label to retrieve dimensions
                var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
                // Lookup failures up to the resize step return without calling
                // RecordOperationAsync, so they appear only in the log. Only upload failures,
                // unexpected exceptions and successful sends are recorded.
                if (label == null)
                {
                    result.Message = $"Label not found: {labelCode}";
                    _logger.LogError("[SOLUM] {Message}", result.Message);
                    return result;
                }

                // Both dimensions must be set because they are the exact size of the canvas that
                // LoadAndResizeImageAsync draws into.
                if (!label.ImageWidth.HasValue || !label.ImageHeight.HasValue)
                {
                    result.Message = $"Label {labelCode} has no dimensions configured (ImageWidth/ImageHeight)";
                    _logger.LogError("[SOLUM] {Message}", result.Message);
                    return result;
                }

                var targetWidth = label.ImageWidth.Value;
                var targetHeight = label.ImageHeight.Value;

                // 2. Get media info
                var mediaItem = await _mediaItemRepository.GetByIdAsync(mediaItemId);
                if (mediaItem == null)
                {
                    result.Message = $"MediaItem not found: {mediaItemId}";
                    _logger.LogError("[SOLUM] {Message}", result.Message);
                    return result;
                }

                // 3. Get file path
                var mediaRelativePath = await _mediaService.GetMediaFullPathAsync(mediaItemId);
                if (string.IsNullOrEmpty(mediaRelativePath))
                {
                    result.Message = $"Media path not found for MediaItem {mediaItemId}";
                    _logger.LogError("[SOLUM] {Message}", result.Message);
                    return result;
                }

                // The file is resolved as MediasDir/videos/relative path, with trailing
                // backslashes removed from the relative path first.
                var mediaPath = Path.Combine(_tvToolsConfig.MediasDir, "videos", mediaRelativePath.TrimEnd('\\'));
                if (!File.Exists(mediaPath))
                {
                    result.Message = $"Media file not found for MediaItem {mediaItemId}: {mediaPath}";
                    _logger.LogError("[SOLUM] {Message}", result.Message);
                    return result;
                }

                _logger.LogInformation("[SOLUM] Media found: {Path} (size: {SizeX}x{SizeY})",
                    mediaPath, mediaItem.sizex, mediaItem.sizey);

                // 4. Check if needs update (lazy sync)
                var fileInfo = new FileInfo(mediaPath);
                // This timestamp is passed to NeedsImageResend and later stored by
                // UpdateLastSentInfoAsync. The next call can then compare against the value saved
                // by the last successful send.
                var sourceLastModified = fileInfo.LastWriteTimeUtc;

                // First skip check: when not forced, the label decides from the media id and the
                // file's write time whether a resend is needed. Skipping reports success so
                // callers treat it as up to date.
                if (!forceUpdate && !label.NeedsImageResend(mediaItemId, sourceLastModified))
                {
                    result.Success = true;
                    result.Message = "Image already sent and unchanged, skipping";
                    _logger.LogInformation("[SOLUM] {Message}", result.Message);
                    return result;
                }

                // 5. Load and resize image to label dimensions
                byte[] resizedImageData;
                // A resize failure (unreadable file, undecodable image) is handled here and
                // returns a failure without recording an operation.
                try
                {
                    resizedImageData = await LoadAndResizeImageAsync(mediaPath, targetWidth, targetHeight);
                    _logger.LogInformation("[SOLUM] Image resized to {Width}x{Height}, size: {Size} bytes",
                        targetWidth, targetHeight, resizedImageData.Length);
                }
                catch (Exception ex)
                {
                    result.Message = $"Failed to resize image: {ex.Message}";
                    _logger.LogError(ex, "[SOLUM] {Message}", result.Message);
                    return result;
                }

                // 6. Calculate hash of resized image
                string imageHash;
                // The hash is taken over the resized PNG bytes, not the JPEG that is sent.
                // Identical source pixels and target size therefore give the same Base64 SHA-256
                // even if the file's timestamp changed.
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(resizedImageData);
                    imageHash = Convert.ToBase64String(hashBytes);
                }

                // Check hash to avoid re-sending same image
                if (!forceUpdate && label.LastSentImageHash == imageHash)
                {
                    result.Success = true;
                    result.Message = "Image hash unchanged, skipping";
                    _logger.LogInformation("[SOLUM] {Message}", result.Message);
                    return result;
                }

                // 7. Convert to JPEG (90% quality)
                var jpegData = _imageGenerator.ConvertPngToJpeg(resizedImageData, 90);
                // The ratio is the size saved relative to the PNG. For example, a 50000-byte PNG
                // that becomes a 10000-byte JPEG logs (1 - 0.2) * 100 = 80.0%.
                _logger.LogInformation("[SOLUM] JPEG generated: {Size} bytes (compression: {Ratio:F1}%)",
                    jpegData.Length, (1.0 - (double)jpegData.Length / resizedImageData.Length) * 100);

                // 8. Encode to base64
                var base64Image = Convert.ToBase64String(jpegData);

                // 9. Send to Solum API
                await CheckAndRefreshTokenIfNeededAsync();

                // The token is refreshed right before this URL is built because the resize and
                // encode steps above can take time.
                var apiUrl = $"{_config!.BaseUrl}/labels/image?company={_config.CompanyCode}&store={_config.StoreCode}&cbId=no";

                // The body carries the label code, the Base64 JPEG as sdContent and the label's
                // dithering setting. cpTotal and cpCell are fixed at 1 for this single-image send.
                var sendData = new
                {
                    label = labelCode,
                    cpTotal = 1,
                    cpCell = 1,
                    sdContent = base64Image,
                    doDithering = label.SupportsDithering
                };

                var jsonContent = new StringContent(
                    JsonSerializer.Serialize(sendData),
                    Encoding.UTF8,
                    "application/json"
                );

                // Set authorization header
                _httpClient.DefaultRequestHeaders.Clear();
                // Unlike the read methods, which set the header per request, this upload clears
                // and replaces the shared client's default headers. Any other default header set
                // elsewhere on _httpClient is removed.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_config.AccessToken}");

                _logger.LogInformation("[SOLUM] Uploading image to {Url}", apiUrl);

                var response = await _httpClient.PostAsync(apiUrl, jsonContent);
                // The body is read before the status check so it can go into the failure message,
                // or into the success log.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    result.Message = $"API upload failed: {response.StatusCode} - {responseContent}";
                    _logger.LogError("[SOLUM] {Message}", result.Message);

                    // Record failed operation
                    await RecordOperationAsync(labelCode, SolumOperationType.SendMedia, false, result.Message,
                        executionTimeMs: (int)(DateTime.UtcNow - startTime).TotalMilliseconds);

                    return result;
                }

                _logger.LogInformation("[SOLUM] Image uploaded successfully: {Response}", responseContent);

                // 10. Update label tracking (MediaItem-based)
                await _labelRepository.UpdateLastSentInfoAsync(labelCode, mediaItemId, sourceLastModified, imageHash);

                // 11. Save preview image to disk
                try
                {
                    // The preview is written after tracking, so a failure here cannot undo a send
                    // that already succeeded.
                    var previewDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "esl", "images");
                    Directory.CreateDirectory(previewDir);

                    // The full-size resized PNG is stored as <labelCode>_current.png, overwriting
                    // the previous preview for that label.
                    var imagePath = Path.Combine(previewDir, $"{labelCode}_current.png");
                    await File.WriteAllBytesAsync(imagePath, resizedImageData);

                    // Generate thumbnail
                    var thumbnailPath = imagePath.Replace(".png", "_thumb.jpg");
                    await GenerateThumbnailAsync(resizedImageData, thumbnailPath, 300);

                    _logger.LogInformation("[SOLUM] Preview saved: {Path}", thumbnailPath);
                }
                catch (Exception previewEx)
                {
                    // Preview errors are logged as warnings only; the method still goes on to
                    // record success.
                    _logger.LogWarning(previewEx, "[SOLUM] Failed to generate preview thumbnail, but image was sent successfully");
                }

                // 12. Record successful operation (exclude Content to avoid huge base64 in history)
                var duration = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                await RecordOperationAsync(labelCode, SolumOperationType.SendMedia, true,
                    executionTimeMs: duration);

                result.Success = true;
                result.Message = $"Image sent successfully (MediaItem {mediaItemId}, {targetWidth}x{targetHeight})";
                // The hash is returned so callers can see which image version is now on the label.
                result.CurrentImageHash = imageHash;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions thrown after the resize step, including the JPEG conversion, the HTTP
                // call and tracking updates, land here. They are logged, recorded as a failed
                // SendMedia operation and returned as a failure instead of being rethrown.
                result.Message = $"Error: {ex.Message}";
                _logger.LogError(ex, "[SOLUM] Error in SendMediaItemToLabelAsync for label {LabelCode}", labelCode);

                // Record failed operation
                await RecordOperationAsync(labelCode, SolumOperationType.SendMedia, false, result.Message,
                    executionTimeMs: (int)(DateTime.UtcNow - startTime).TotalMilliseconds);

                return result;
            }
        }

        /// <summary>
        /// Charge une image, la redimensionne aux dimensions cibles, et retourne les bytes PNG
        /// </summary>
        private async Task<byte[]> LoadAndResizeImageAsync(string imagePath, int targetWidth, int targetHeight)
        {
            // Decoding, scaling and encoding run on a thread-pool thread through Task.Run, so the
            // calling async flow is not blocked by this CPU-bound work.
            return await Task.Run(() =>
            {
                using (var inputStream = File.OpenRead(imagePath))
                {
                    using var inputBitmap = SKBitmap.Decode(inputStream);
                    // SKBitmap.Decode returns null for data it cannot decode. That case is turned
                    // into an exception, which the caller's local catch reports as a resize
                    // failure.
                    if (inputBitmap == null)
                    {
                        throw new InvalidOperationException($"Failed to decode image: {imagePath}");
                    }

                    // Create output bitmap with target dimensions
                    var outputBitmap = new SKBitmap(targetWidth, targetHeight);

                    // The output is letterboxed: the whole source is scaled to fit inside the
                    // target and centred, and the unused area stays black.
                    using (var canvas = new SKCanvas(outputBitmap))
                    {
                        // Clear with black background
                        canvas.Clear(SKColors.Black);

                        // Calculate scaling to fit image while maintaining aspect ratio
                        var scaleX = (float)targetWidth / inputBitmap.Width;
                        var scaleY = (float)targetHeight / inputBitmap.Height;
                        // Taking the smaller factor keeps the aspect ratio without cropping. For
                        // example, 800x600 into 296x128 gives scaleX 0.37 and scaleY about 0.2133,
                        // so the scale is 0.2133.
                        var scale = Math.Min(scaleX, scaleY);

                        // Calculate position to center the image
                        var scaledWidth = (int)(inputBitmap.Width * scale);
                        // Continuing the example: the scaled size is 170x128 after truncation to
                        // int, so offsetX = (296 - 170) / 2 = 63 and offsetY = 0. That leaves
                        // black bands of about 63 pixels on each side.
                        var scaledHeight = (int)(inputBitmap.Height * scale);
                        var offsetX = (targetWidth - scaledWidth) / 2;
                        var offsetY = (targetHeight - scaledHeight) / 2;

                        // Draw the scaled image
                        var destRect = new SKRect(offsetX, offsetY, offsetX + scaledWidth, offsetY + scaledHeight);
                        var srcRect = new SKRect(0, 0, inputBitmap.Width, inputBitmap.Height);

                        // High filter quality with antialiasing keeps downscaled edges smooth,
                        // which matters because the result is later dithered or compressed.
                        using var paint = new SKPaint
                        {
                            FilterQuality = SKFilterQuality.High,
                            IsAntialias = true
                        };

                        canvas.DrawBitmap(inputBitmap, srcRect, destRect, paint);

                        // Convert to PNG
                        using var image = SKImage.FromBitmap(outputBitmap);
                        // PNG is lossless, so the quality value has no effect on the pixels. The
                        // caller hashes these bytes, saves them as the preview and converts them
                        // to JPEG.
                        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                        return data.ToArray();
                    }
                }
            });
        }

        #endregion
    }
}
