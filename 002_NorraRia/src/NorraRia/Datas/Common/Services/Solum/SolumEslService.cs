/*
 * Pushes a rendered ePaper image for one label to the Solum server over HTTP, and reports on and
 * renews the API token that those calls carry. The constructor settles the configuration first. It
 * takes the options snapshot but rebuilds it from direct configuration keys when the two refresh
 * tokens disagree. CheckAndRefreshTokenIfNeededAsync reads GetTokenStatusAsync and then decides
 * whether to call RefreshTokenAsync. SendCurrentImageToLabelAsync chains label lookup, booking
 * state, HTML rendering, PNG, JPEG, Base64, POST, a local PNG preview and thumbnail, and a history
 * record. Every method works on the mutable _config and on the injected HttpClient, whose default
 * headers each upload replaces.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using NorraRia.Models.Solum;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;

namespace NorraRia.Datas.Common.Services.Solum;

/// <summary>
/// Service Solum ESL
/// </summary>
public partial class SolumEslService : ISolumEslService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SolumEslService> _logger;
    /// <summary>
    /// Not readonly because the constructor may swap the options snapshot for a configuration
    /// rebuilt from IConfiguration. Every later method reads tokens and URLs from whichever object
    /// ends up here.
    /// </summary>
    private SolumConfiguration _config;
    private readonly IConfiguration _configuration;
    private readonly ITVToolsConfiguration _tvToolsConfig;
    private readonly ISolumLabelRepository _labelRepository;
    private readonly ISolumLabelHistoryRepository _historyRepository;
    private readonly IBookingScreenProcessor _screenProcessor;
    private readonly IEpaperImageGenerator _imageGenerator;
    private readonly IMediaService _mediaService;
    private readonly IMediaItemRepository _mediaItemRepository;

    /// <summary>
    /// Besides storing dependencies, logs both configuration sources with masked tokens: only the
    /// access token length and the last 10 characters of the refresh token. The refresh token
    /// prints "NULL" when it is null and also when it has 10 characters or fewer, because the
    /// lifted comparison with a null length is false.
    /// </summary>
    public SolumEslService(
        HttpClient httpClient,
        IOptions<SolumConfiguration> config,
        IConfiguration configuration,
        ITVToolsConfiguration tvToolsConfig,
        ISolumLabelRepository labelRepository,
        ISolumLabelHistoryRepository historyRepository,
        IBookingScreenProcessor screenProcessor,
        IEpaperImageGenerator imageGenerator,
        IMediaService mediaService,
        IMediaItemRepository mediaItemRepository,
        ILogger<SolumEslService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        _tvToolsConfig = tvToolsConfig;
        _labelRepository = labelRepository;
        _historyRepository = historyRepository;
        _screenProcessor = screenProcessor;
        _imageGenerator = imageGenerator;
        _mediaService = mediaService;
        _mediaItemRepository = mediaItemRepository;

        _logger.LogWarning("[SOLUM-INIT] ========== CONSTRUCTOR CALLED ==========");
        _logger.LogWarning("[SOLUM-INIT] Loading configuration from IOptions<SolumConfiguration>");

        _config = config.Value;

        _logger.LogWarning("[SOLUM-INIT] IOptions values:");
        _logger.LogWarning("[SOLUM-INIT]   - BaseUrl: {BaseUrl}", _config?.BaseUrl ?? "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - CompanyCode: {Company}", _config?.CompanyCode ?? "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - AccessToken: {Token}", _config?.AccessToken != null ? $"Set ({_config.AccessToken.Length} chars)" : "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - RefreshToken ends with: {End}", _config?.RefreshToken?.Length > 10 ? "..." + _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : "NULL");

        // Vrifier directement depuis IConfiguration
        var directBaseUrl = configuration["Solum:BaseUrl"];
        // These raw reads are compared with the options snapshot just below. Only the refresh
        // token decides the override: if both sides are null, or both hold the same string, the
        // options snapshot is kept as is.
        var directCompanyCode = configuration["Solum:CompanyCode"];
        var directAccessToken = configuration["Solum:AccessToken"];
        var directRefreshToken = configuration["Solum:RefreshToken"];

        _logger.LogWarning("[SOLUM-INIT] Direct IConfiguration values:");
        _logger.LogWarning("[SOLUM-INIT]   - BaseUrl: {BaseUrl}", directBaseUrl ?? "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - CompanyCode: {Company}", directCompanyCode ?? "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - AccessToken: {Token}", directAccessToken != null ? $"Set ({directAccessToken.Length} chars)" : "NULL");
        _logger.LogWarning("[SOLUM-INIT]   - RefreshToken ends with: {End}", directRefreshToken?.Length > 10 ? "..." + directRefreshToken.Substring(directRefreshToken.Length - 10) : "NULL");

        // Si le RefreshToken d'IOptions n'est pas le mme que celui lu directement via IConfiguration,
        // utiliser les valeurs directes
        if (_config?.RefreshToken != directRefreshToken)
        {
            _logger.LogError("[SOLUM-INIT] [OK] WARNING: IOptions RefreshToken DIFFERS from IConfiguration!");
            _logger.LogError("[SOLUM-INIT] Using direct IConfiguration values instead!");

            // Each field prefers the direct key and falls back to the options value, except the
            // two tokens, which come from the direct keys even when those are null. Each date is
            // taken from the direct key when that string is non-empty, and a non-empty string that
            // fails DateTime.TryParse yields null rather than the fallback. The interval falls
            // back to the options value, or 360 when the options object is null; for example "abc"
            // with options 240 gives 240.
            _config = new SolumConfiguration
            {
                BaseUrl = directBaseUrl ?? _config?.BaseUrl,
                CompanyCode = directCompanyCode ?? _config?.CompanyCode,
                StoreCode = configuration["Solum:StoreCode"] ?? _config?.StoreCode,
                AccessToken = directAccessToken,  //  TOUJOURS utiliser IConfiguration, pas IOptions
                RefreshToken = directRefreshToken,  //  IMPORTANT: Utiliser directRefreshToken au lieu de _config.RefreshToken
                TokenExpiresAt = !string.IsNullOrEmpty(configuration["Solum:TokenExpiresAt"])
                    ? (DateTime.TryParse(configuration["Solum:TokenExpiresAt"], out var expiresAt) ? expiresAt : null)
                    : _config?.TokenExpiresAt,
                LastTokenRefreshAt = !string.IsNullOrEmpty(configuration["Solum:LastTokenRefreshAt"])
                    ? (DateTime.TryParse(configuration["Solum:LastTokenRefreshAt"], out var lastRefresh) ? lastRefresh : null)
                    : _config?.LastTokenRefreshAt,
                TokenRefreshIntervalMinutes = int.TryParse(configuration["Solum:TokenRefreshIntervalMinutes"], out var interval) ? interval : _config?.TokenRefreshIntervalMinutes ?? 360
            };

            _logger.LogWarning("[SOLUM-INIT] New config after override:");
            _logger.LogWarning("[SOLUM-INIT]   - RefreshToken ends with: {End}", _config?.RefreshToken?.Length > 10 ? "..." + _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : "NULL");
        }

        // The 30-second limit applies to every request sent through this client instance, the
        // image upload included. When it elapses, HttpClient throws, and the upload method's catch
        // block records that as a failure.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);

        _logger.LogWarning("[SOLUM-INIT] ========== CONSTRUCTOR COMPLETED ==========");
    }

    #region Token Management

    /// <summary>
    /// Obtient le status du token
    /// </summary>
    public Task<SolumTokenStatus> GetTokenStatusAsync()
    {
        // Does no I/O: it classifies the stored token and wraps the result in a completed task.
        // The order matters: a missing access token gives ERROR even if an expiry is set, a
        // missing expiry gives EXPIRED, and only then is the date compared.
        _logger.LogInformation("[SOLUM-STATUS] Checking token status...");
        _logger.LogInformation("[SOLUM-STATUS] Using RefreshToken ending with: {End}", _config?.RefreshToken?.Length > 10 ? "..." + _config.RefreshToken.Substring(_config.RefreshToken.Length - 10) : "NULL");
        _logger.LogInformation("[SOLUM-STATUS] AccessToken: {Token}", _config?.AccessToken != null ? $"Set ({_config.AccessToken.Length} chars)" : "NULL");

        // LastRefreshAt is always null in this result even when _config.LastTokenRefreshAt is set.
        // ExpiresAt is the raw configured value, not converted to UTC.
        var status = new SolumTokenStatus
        {
            ExpiresAt = _config.TokenExpiresAt,
            LastRefreshAt = null,
            ErrorMessage = null
        };

        // Vrifier si le token existe
        if (string.IsNullOrEmpty(_config.AccessToken))
        {
            status.Status = "ERROR";
            status.ErrorMessage = "No access token configured";
        }
        // Vrifier si le token a une date d'expiration
        else if (!_config.TokenExpiresAt.HasValue)
        {
            // Treating an unknown expiry as EXPIRED means CheckAndRefreshTokenIfNeededAsync will
            // reach its final refresh call unless the periodic interval check has already
            // refreshed.
            status.Status = "EXPIRED";
            status.ErrorMessage = "Token expiration date is not set";
        }
        else
        {
            // Vrifier si le token est expir
            var expiresAtUtc = _config.TokenExpiresAt.Value.ToUniversalTime();
            var nowUtc = DateTime.UtcNow;

            if (expiresAtUtc <= nowUtc)
            {
                status.Status = "EXPIRED";
                status.ErrorMessage = $"Token expired at {expiresAtUtc:yyyy-MM-dd HH:mm:ss} UTC (now: {nowUtc:yyyy-MM-dd HH:mm:ss} UTC)";
            }
            else
            {
                status.Status = "OK";
            }
        }

        //  Suffixe pour affichage UI (masquer le dbut du token)
        if (!string.IsNullOrEmpty(_config.RefreshToken))
        {
            // Afficher seulement les 10 derniers caractres
            status.RefreshTokenSuffix = _config.RefreshToken.Length > 10
                ? "..." + _config.RefreshToken.Substring(_config.RefreshToken.Length - 10)
                : "..." + _config.RefreshToken;  // Si token trs court, afficher quand mme avec "..."

            // Hash pour dtecter les changements
            using (var sha256 = SHA256.Create())
            {
                // The SHA-256 of the UTF-8 bytes, in Base64 (44 characters), changes whenever the
                // refresh token changes. The UI can therefore tell tokens apart without seeing
                // them.
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(_config.RefreshToken));
                status.RefreshTokenHash = Convert.ToBase64String(hashBytes);
            }
        }

        _logger.LogInformation("[SOLUM] Token status: {Status}, Expires: {Expires} UTC, Minutes until expiration: {Minutes}",
            status.Status,
            _config.TokenExpiresAt?.ToUniversalTime(),
            status.MinutesUntilExpiration);

        return Task.FromResult(status);
    }

    /// <summary>
    /// Vrifie si le token doit tre rafrachi et le rafrachit si ncessaire
    /// </summary>
    public async Task CheckAndRefreshTokenIfNeededAsync(bool forceRefresh = false)
    {
        // The decisions run in this order: a forced refresh, then the periodic interval measured
        // from the last refresh, then the time left before expiry. Only one RefreshTokenAsync call
        // happens per invocation.
        _logger.LogDebug("[SOLUM] Checking if token needs refresh (forceRefresh: {Force})...", forceRefresh);

        // Computed before the force check, so the status logging runs on every path. Its result is
        // only used by the expiry test further down.
        var status = await GetTokenStatusAsync();

        // Si force=true, toujours rafrachir
        if (forceRefresh)
        {
            _logger.LogInformation("[SOLUM] Force refresh requested - refreshing token regardless of expiration");
            await RefreshTokenAsync();
            return;
        }

        //  Vrifier d'abord l'intervalle de refresh
        var refreshIntervalHours = _config.TokenRefreshIntervalMinutes / 60.0;
        // The MaxValue default only feeds the debug log below. The interval comparison happens
        // solely inside the branch where a last refresh time exists.
        var hoursSinceLastRefresh = double.MaxValue; // Valeur par dfaut si jamais refreshed

        // Si le token a dj t rafrachi, calculer le temps coul depuis ce refresh
        if (_config.LastTokenRefreshAt.HasValue)
        {
            var lastRefreshUtc = _config.LastTokenRefreshAt.Value.ToUniversalTime();
            // Example: the default 360 minutes makes 6.0 hours. A refresh 7.2 hours ago gives 7.2
            // >= 6.0, so the token is refreshed and the method returns.
            hoursSinceLastRefresh = (DateTime.UtcNow - lastRefreshUtc).TotalHours;

            _logger.LogInformation("[SOLUM] Last token refresh: {LastRefresh} UTC ({Hours:F1} hours ago)",
                lastRefreshUtc, hoursSinceLastRefresh);

            if (hoursSinceLastRefresh >= refreshIntervalHours)
            {
                _logger.LogInformation("[SOLUM] Token needs periodic refresh (last refresh was {Hours:F1}h ago, interval is {Interval}h)",
                    hoursSinceLastRefresh, refreshIntervalHours);
                await RefreshTokenAsync();
                return;
            }
        }
        else
        {
            // Without a last refresh time, the interval rule is skipped entirely and only the
            // status and expiry test below can trigger a refresh.
            _logger.LogWarning("[SOLUM] LastTokenRefreshAt is not set - will use expiration-based logic");
        }

        // Si le token est encore valide au-dela de l'intervalle, ne rien faire
        if (status.Status == "OK" && status.MinutesUntilExpiration > _config.TokenRefreshIntervalMinutes)
        {
            _logger.LogDebug("[SOLUM] Token is still valid ({Minutes} minutes until expiration, {Hours:F1}h since last refresh)",
                status.MinutesUntilExpiration, hoursSinceLastRefresh);
            return;
        }

        // Reaching here means the status is not OK, or the expiry lies no further ahead than the
        // interval. With a 360-minute interval, 300 minutes left triggers a refresh while 400
        // would have returned above.
        _logger.LogInformation("[SOLUM] Token needs refresh (Status: {Status}, Minutes until expiration: {Minutes})",
            status.Status, status.MinutesUntilExpiration);

        await RefreshTokenAsync();
    }

    #endregion

    #region Image Management

    /// <summary>
    /// Envoie l'image courante d'un label ePaper  Solum
    /// </summary>
    public async Task<bool> SendCurrentImageToLabelAsync(string labelCode)
    {
        // startTime, imagePath and errorMessage are declared outside the try so the catch block
        // can still report the duration, message and any preview path already chosen.
        var startTime = DateTime.UtcNow;
        string imagePath = null;
        string errorMessage = null;

        try
        {
            _logger.LogInformation("[SOLUM] Starting SendCurrentImageToLabelAsync for label {LabelCode}", labelCode);

            // 1. Rcuprer le label (par Code, pas ID)
            var label = await _labelRepository.GetByLabelCodeAsync(labelCode);
            if (label == null)
            {
                // This exit and the two below return false without writing history. Only the
                // success path and the exception handler call RecordOperationAsync.
                errorMessage = "Label not found";
                _logger.LogError("[SOLUM] Label not found: {LabelCode}", labelCode);
                return false;
            }

            if (!label.BookingFileId.HasValue)
            {
                errorMessage = "No BookingFileId configured";
                _logger.LogError("[SOLUM] Label {LabelCode} has no BookingFileId configured", labelCode);
                return false;
            }

            if (string.IsNullOrEmpty(label.TemplateName))
            {
                errorMessage = "No TemplateName configured";
                _logger.LogError("[SOLUM] Label {LabelCode} has no TemplateName configured", labelCode);
                return false;
            }

            _logger.LogInformation("[SOLUM] Label {LabelCode}: BookingFileId={BookingId}, Template={Template}",
                labelCode, label.BookingFileId, label.TemplateName);

            // A single timestamp is captured so the booking state reflects the moment of sending.
            var nowUtc = DateTime.UtcNow;

            // 2. Calculer l'tat  l'horodatage courant via la route directe BookingFile
            var state = await _screenProcessor.CalculateStateAsync(label.BookingFileId.Value, nowUtc);
            _logger.LogInformation("[SOLUM] State calculated for booking {BookingId}: ScreenType={ScreenType}",
                label.BookingFileId, state.ScreenType);

            // 3. Gnrer l'image depuis le template avec le state
            var html = await _imageGenerator.RenderTemplateAsync(label.TemplateName, state);

            // Dimensions de la DB, 672x960 par dfaut
            var pngData = await _imageGenerator.GenerateImageFromHtmlAsync(
                html,
                label.ImageWidth ?? 672,
                label.ImageHeight ?? 960);

            _logger.LogInformation("[SOLUM] PNG generated: {Size} bytes", pngData.Length);

            // 4. Convertir PNG  JPEG pour rduire la taille (le serveur Solum limite les images)
            var imageData = _imageGenerator.ConvertPngToJpeg(pngData, quality: 90);
            // Example: a 200000-byte PNG turning into a 50000-byte JPEG logs (1 - 0.25) * 100 =
            // 75.0%.
            _logger.LogInformation("[SOLUM] JPEG generated: {Size} bytes (compression: {Ratio:F1}%)",
                imageData.Length,
                (1 - (double)imageData.Length / pngData.Length) * 100);

            // 5. Convertir en Base64 (le serveur Solum attend du base64, pas du JPEG brut)
            var base64Image = Convert.ToBase64String(imageData);

            // 6. Prparer la requte
            var uploadType = 1; // 1 = BASE64
            // Sent literally as the cbId query value. Company and store come from _config,
            // possibly from the values rebuilt in the constructor.
            var cbId = "no";
            var url = $"{_config.BaseUrl}/labels/image?company={_config.CompanyCode}&store={_config.StoreCode}&cbId={cbId}";

            // Serialized with default System.Text.Json settings, so the JSON property names match
            // these lowercase member names exactly. The image travels as a Base64 string in the
            // body.
            var requestData = new
            {
                labelCode = labelCode,
                type = uploadType,
                autoPaging = 1,
                image = base64Image,
                dither = true
            };

            // Clearing first keeps repeated uploads on the shared client from stacking several
            // Authorization headers. The token is used as stored in _config; this method does not
            // call CheckAndRefreshTokenIfNeededAsync.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {_config.AccessToken}");

            var content = new StringContent(
                JsonSerializer.Serialize(requestData),
                Encoding.UTF8,
                "application/json");

            // 7. Envoyer l'image
            _logger.LogInformation("[SOLUM] Uploading image to {Url}", url);
            var response = await _httpClient.PostAsync(url, content);
            // The body is read before the status check so the server's own error text reaches the
            // failure log.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("[SOLUM] Upload failed: {StatusCode} - {Response}",
                    response.StatusCode, responseContent);
                // An HTTP failure returns false without throwing, so it reaches neither the catch
                // block nor the history.
                return false;
            }

            _logger.LogInformation("[SOLUM] [OK]Image uploaded successfully to label {LabelCode}: {Response}",
                labelCode, responseContent);

            // 8. Sauvegarder l'image pour la preview
            try
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so it is
                // safe to call on every upload.
                var ePaperImagesDir = Path.Combine(_tvToolsConfig.MediasDir, "misc", "booking", "ePaper", "images");
                Directory.CreateDirectory(ePaperImagesDir);

                // Utiliser un nom de fichier stable pour pouvoir le retrouver facilement
                imagePath = Path.Combine(ePaperImagesDir, $"{label.BookingFileId}_current.png");

                // The file name depends only on BookingFileId, so labels that share a booking file
                // overwrite the same preview. The saved file is the full PNG, not the JPEG that
                // was sent.
                await File.WriteAllBytesAsync(imagePath, pngData); // PNG pour preview, pas JPEG compress

                _logger.LogInformation("[SOLUM] Image saved for preview: {Path} ({Size} bytes)",
                    imagePath, pngData.Length);

                //  Gnrer une miniature pour la preview
                var thumbnailPath = imagePath.Replace(".png", "_thumb.jpg");
                // Example: ".../42_current.png" becomes ".../42_current_thumb.jpg", a JPEG 300
                // pixels wide.
                await GenerateThumbnailAsync(pngData, thumbnailPath, 300); // 300px de large pour preview

                _logger.LogInformation("[SOLUM] [OK]Thumbnail generated: {Path}", thumbnailPath);
            }
            catch (Exception ex)
            {
                // Preview errors only produce a warning because the label has already been
                // updated. imagePath may still hold the chosen path if the write itself failed,
                // and the history below records it.
                _logger.LogWarning(ex, "[SOLUM] Failed to generate thumbnail, but image was sent successfully");
                // Ne pas faire chouer l'envoi si la gnration de miniature choue
            }

            // Enregistrer l'opration dans l'historique
            var executionTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            // The measured time includes rendering, upload and preview saving. It is recorded only
            // after the server accepted the image.
            await RecordOperationAsync(
                labelCode,
                SolumOperationType.ImageUpload,
                success: true,
                executionTimeMs: executionTimeMs,
                currentImagePath: imagePath);

            return true;
        }
        catch (Exception ex)
        {
            // Catches failures from every step: lookup, state calculation, rendering, conversion
            // and HTTP, including the client timeout. The exception message replaces any earlier
            // errorMessage.
            errorMessage = ex.Message;
            _logger.LogError(ex, "[SOLUM] Error sending image to label {LabelCode}", labelCode);

            // Enregistrer l'chec dans l'historique
            var executionTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
            await RecordOperationAsync(
                labelCode,
                SolumOperationType.ImageUpload,
                success: false,
                errorMessage: errorMessage,
                currentImagePath: imagePath,
                executionTimeMs: executionTimeMs);

            return false;
        }
    }

    /// <summary>
    /// Lit la page active d'un label directement depuis l'API Solum
    /// </summary>
    private async Task<int?> ReadActivePageFromApiAsync(string labelCode)
    {
        // Any failure maps to null, so callers cannot tell a missing label detail, a missing
        // property and an API error apart except through the logs.
        try
        {
            _logger.LogInformation("[SOLUM]  REAL PAGE: Reading activePage from API for {LabelCode}", labelCode);

            // The result is a nullable JsonElement, with no value when the detail could not be
            // read.
            var labelDetail = await GetLabelDetailAsync(labelCode);
            if (!labelDetail.HasValue)
            {
                _logger.LogWarning("[SOLUM]  REAL PAGE: [OK] Cannot read label detail from API");
                return null;
            }

            if (labelDetail.Value.TryGetProperty("activePage", out var activePageElement))
            {
                // GetInt32 throws when activePage is not a JSON number or does not fit in an int.
                // The catch below turns that into null as well.
                var activePage = activePageElement.GetInt32();
                _logger.LogInformation("[SOLUM]  REAL PAGE: [OK]Label {LabelCode} is displaying Page {Page} (from API)",
                    labelCode, activePage);
                return activePage;
            }

            _logger.LogWarning("[SOLUM]  REAL PAGE: [OK] activePage property not found in API response");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SOLUM]  REAL PAGE: [OK]Error reading activePage from API for {LabelCode}", labelCode);
            return null;
        }
    }

    #endregion
}
