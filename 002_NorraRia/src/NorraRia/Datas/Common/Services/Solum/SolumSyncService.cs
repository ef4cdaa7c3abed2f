/*
 * Mirrors the label list of one company and store from the Solum HTTP API into local repositories.
 * SyncLabelsAsync drives each run: it makes sure a company row exists, fetches and deserializes
 * the labelList JSON, and upserts a gateway and a label row for each entry. It then deletes that
 * company's labels the API did not return and stamps the company's LastSyncAt. New and existing
 * labels get API fields through MapApiLabelToModel and UpdateLabelFromApi, both using
 * ParseModelType to derive pixel size and colour depth from the model type string. The instance
 * remembers when a run last got a label list back, and ShouldSync compares that against a fixed
 * 15-minute interval.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Models.Solum;
using NorraRia.Datas.Databases.Solum.Interfaces;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraRia.Datas.Common.Services.Solum;

public class SolumSyncService : ISolumSyncService
{
    /// <summary>
    /// HttpClient used for every API call; the constructor sets its timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<SolumSyncService> _logger;
    private readonly SolumConfiguration _config;
    private readonly ISolumLabelRepository _labelRepository;
    private readonly ISolumCompanyRepository _companyRepository;
    private readonly ISolumGatewayRepository _gatewayRepository;
    /// <summary>
    /// Minimum gap, in minutes, that ShouldSync requires between runs.
    /// </summary>
    private const int SYNC_INTERVAL_MINUTES = 15;
    /// <summary>
    /// Per-instance time of the last run that received a label list, stored in UTC. Starting at
    /// DateTime.MinValue makes the first ShouldSync call return true.
    /// </summary>
    private DateTime _lastSyncTime = DateTime.MinValue;

    public SolumSyncService(
        HttpClient httpClient,
        IOptions<SolumConfiguration> config,
        ISolumLabelRepository labelRepository,
        ISolumCompanyRepository companyRepository,
        ISolumGatewayRepository gatewayRepository,
        ILogger<SolumSyncService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _config = config.Value;
        _labelRepository = labelRepository;
        _companyRepository = companyRepository;
        _gatewayRepository = gatewayRepository;

        // HttpClient accepts a Timeout change only before it sends its first request, so this runs
        // in the constructor. A request slower than 30 seconds fails in FetchLabelsFromApiAsync,
        // which logs it and returns null.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Compares UTC now with the last sync time. If the last sync was at 10:00, a call at 10:14
    /// gives 14 minutes and returns false; a call at 10:15 returns true. Nothing in this class
    /// calls it, so callers choose whether to check it before SyncLabelsAsync.
    /// </summary>
    public bool ShouldSync()
    {
        var timeSinceLastSync = DateTime.UtcNow - _lastSyncTime;
        return timeSinceLastSync.TotalMinutes >= SYNC_INTERVAL_MINUTES;
    }

    /// <summary>
    /// Runs the same sync as SyncLabelsAsync without consulting ShouldSync. It only adds log lines
    /// around the call and passes the result through.
    /// </summary>
    public async Task<int> ForceSyncAsync(string companyCode, string storeCode)
    {
        _logger.LogWarning("[SolumSync] ========== FORCE SYNC TRIGGERED ==========");
        _logger.LogWarning("[SolumSync] Force sync requested for {Company}/{Store}", companyCode, storeCode);
        var result = await SyncLabelsAsync(companyCode, storeCode);
        _logger.LogWarning("[SolumSync] Force sync finished. Result: {Result}", result);
        return result;
    }

    /// <summary>
    /// Returns the number of labels the API reported, or 0 both when the API list is empty and on
    /// any failure. The InvalidOperationExceptions thrown below are caught by this method's own
    /// catch, so callers never see them and only get 0 plus an error log.
    /// </summary>
    public async Task<int> SyncLabelsAsync(string companyCode, string storeCode)
    {
        try
        {
            _logger.LogWarning("[SolumSync] ========== Starting Label Sync ==========");
            _logger.LogWarning("[SolumSync] Company: {Company}, Store: {Store}", companyCode, storeCode);

            // The company row must exist first, because its Compteur scopes the gateways, the new
            // labels and the final delete.
            var company = await EnsureCompanyExistsAsync(companyCode, storeCode);
            if (company == null)
            {
                var error = "Failed to create/retrieve company record";
                _logger.LogError("[SolumSync] {Error}", error);
                throw new InvalidOperationException($"[SolumSync] {error}");
            }

            var apiLabels = await FetchLabelsFromApiAsync(companyCode, storeCode);
            if (apiLabels == null)
            {
                var error = "Failed to fetch labels from Solum API - check logs for details";
                _logger.LogError("[SolumSync] {Error}", error);
                throw new InvalidOperationException($"[SolumSync] {error}");
            }

            // An empty list returns early, before DeleteLabelsNotInListAsync, so an empty response
            // never wipes the company's stored labels. It still updates _lastSyncTime, so
            // ShouldSync waits another full interval.
            if (apiLabels.Count == 0)
            {
                _logger.LogWarning("[SolumSync] No labels returned from API - skipping cleanup for safety (could be temporary API issue)");
                _lastSyncTime = DateTime.UtcNow;
                return 0;
            }

            _logger.LogWarning("[SolumSync] Received {Count} labels from API", apiLabels.Count);

            int created = 0, updated = 0;
            // Collects every code the API returned, so the delete step after the loop can keep
            // exactly these labels for the company.
            var labelCodes = new List<string>();

            foreach (var apiLabel in apiLabels)
            {
                _logger.LogWarning("[SolumSync] Processing label: {LabelCode}", apiLabel.LabelCode);
                labelCodes.Add(apiLabel.LabelCode);

                int? gatewayCompteur = null;
                // Only labels whose gateway has a non-empty name get a gateway link. For the
                // others gatewayCompteur stays null, and an update clears any earlier link.
                if (!string.IsNullOrEmpty(apiLabel.Gateway?.Name))
                {
                    gatewayCompteur = await EnsureGatewayExistsAsync(company.Compteur, apiLabel.Gateway);
                }

                // Labels are looked up by code alone. A match is updated in place; otherwise a new
                // row is built with this company's Compteur.
                var existingLabel = await _labelRepository.GetByLabelCodeAsync(apiLabel.LabelCode);

                if (existingLabel == null)
                {
                    _logger.LogWarning("[SolumSync] Creating NEW label: {LabelCode}", apiLabel.LabelCode);
                    var newLabel = MapApiLabelToModel(apiLabel, company.Compteur, gatewayCompteur);
                    await _labelRepository.CreateAsync(newLabel);
                    created++;
                    _logger.LogWarning("[SolumSync] Label created successfully: {LabelCode}", apiLabel.LabelCode);
                }
                else
                {
                    _logger.LogWarning("[SolumSync] UPDATING existing label: {LabelCode} (Compteur={Compteur})", apiLabel.LabelCode, existingLabel.Compteur);
                    existingLabel = UpdateLabelFromApi(existingLabel, apiLabel, gatewayCompteur);
                    await _labelRepository.UpdateAsync(existingLabel);
                    updated++;
                }
            }

            // Runs only after every label has been created or updated. An exception inside the
            // loop skips both this delete and the company timestamp, leaving any rows already
            // written in place.
            var deleted = await _labelRepository.DeleteLabelsNotInListAsync(company.Compteur, labelCodes);
            _logger.LogInformation("[SolumSync] Sync completed: {Created} created, {Updated} updated, {Deleted} deleted",
                created, updated, deleted);

            _lastSyncTime = DateTime.UtcNow;

            // Writing LastSyncAt back requires the company model to carry its Compteur, which
            // EnsureCompanyExistsAsync sets on newly created rows.
            company.LastSyncAt = DateTime.UtcNow;
            await _companyRepository.UpdateAsync(company);

            return apiLabels.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SolumSync] Error during label synchronization");
            return 0;
        }
    }

    /// <summary>
    /// Returns the parsed labels, or null for a non-success status, a missing labelList property,
    /// unparsable JSON or any other exception. Each of these is logged rather than thrown.
    /// </summary>
    private async Task<List<ApiLabelResponse>?> FetchLabelsFromApiAsync(string companyCode, string storeCode)
    {
        try
        {
            // Trailing slashes are trimmed from BaseUrl so joining it with "/labels" never gives a
            // double slash. The company and store codes are inserted into the query string as
            // given.
            var url = $"{_config.BaseUrl.TrimEnd('/')}/labels?company={companyCode}&store={storeCode}";
            _logger.LogWarning("[SolumSync] Fetching labels from: {Url}", url);

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", $"Bearer {_config.AccessToken}");

            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that error responses can be logged with
            // their content.
            var responseContent = await response.Content.ReadAsStringAsync();

            _logger.LogWarning("[SolumSync] API Response Status: {StatusCode}", response.StatusCode);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("[SolumSync] API error: {StatusCode} - {Response}", response.StatusCode, responseContent);
                return null;
            }

            // Only the first 500 characters are logged, to keep large responses from flooding the
            // log.
            _logger.LogWarning("[SolumSync] Raw API response (first 500 chars): {Response}", 
                responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);

            using var jsonDocument = JsonDocument.Parse(responseContent);
            var root = jsonDocument.RootElement;
            // The labels sit under a top-level "labelList" property. TryGetProperty throws if the
            // root is not a JSON object; the general catch below turns that into null.
            if (!root.TryGetProperty("labelList", out var labelListElement))
            {
                _logger.LogError("[SolumSync] No labelList in API response. Response keys: {Keys}", 
                    string.Join(", ", root.EnumerateObject().Select(p => p.Name)));
                return null;
            }
            // GetArrayLength throws if labelList is not an array; that case also ends in the
            // general catch.
            _logger.LogWarning("[SolumSync] Starting JSON deserialization of {Count} labels", labelListElement.GetArrayLength());
            // Case-insensitive matching lets JSON names such as "labelCode" bind to the PascalCase
            // properties of ApiLabelResponse.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // The converter handles every DateTime? property here, which are LastResponseTime and
            // the gateway's LastConnectionDate.
            options.Converters.Add(new FlexibleDateTimeConverter());
            // Only the labelList array is deserialized, from its raw text; the other top-level
            // properties are ignored.
            var labels = JsonSerializer.Deserialize<List<ApiLabelResponse>>(labelListElement.GetRawText(), options);
            if (labels != null)
            {
                _logger.LogWarning("[SolumSync] Successfully deserialized {Count} labels", labels.Count);
            }
            
            return labels;
        }
        catch (System.Text.Json.JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "[SolumSync] JSON parsing error at Path: {Path}, LineNumber: {Line}, Position: {Position}", 
                jsonEx.Path, jsonEx.LineNumber, jsonEx.BytePositionInLine);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SolumSync] Unexpected error fetching labels from API");
            return null;
        }
    }
    /// <summary>
    /// Get-or-create by company and store code. A new row uses the company code as its name and
    /// "Store {storeCode}" as the store name.
    /// </summary>
    private async Task<SolumCompanyModel?> EnsureCompanyExistsAsync(string companyCode, string storeCode)
    {
        var existingCompany = await _companyRepository.GetByCodesAsync(companyCode, storeCode);
        if (existingCompany != null)
        {
            return existingCompany;
        }

        var newCompany = new SolumCompanyModel
        {
            CompanyCode = companyCode,
            StoreCode = storeCode,
            CompanyName = companyCode,
            StoreName = $"Store {storeCode}",
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        // CreateAsync's return value is copied into the model, because SyncLabelsAsync later uses
        // it as the company key and passes the model back to UpdateAsync.
        var compteur = await _companyRepository.CreateAsync(newCompany);
        newCompany.Compteur = compteur;

        _logger.LogInformation("[SolumSync] Created new company: {Company}/{Store} (Compteur={Compteur})",
            companyCode, storeCode, compteur);

        return newCompany;
    }

    /// <summary>
    /// Gateways are looked up by name only, not by company. An existing gateway is marked online,
    /// its last-seen and connection times are refreshed, and its company is left unchanged.
    /// Otherwise a new gateway is created under the given company. Either way its Compteur is
    /// returned for the label link.
    /// </summary>
    private async Task<int?> EnsureGatewayExistsAsync(int companyCompteur, GatewayInfo gatewayInfo)
    {
        var gateway = await _gatewayRepository.GetByGatewayCodeAsync(gatewayInfo.Name);
        if (gateway != null)
        {
            gateway.LastConnectionDate = gatewayInfo.LastConnectionDate;
            gateway.IsOnline = true;
            gateway.LastSeenAt = DateTime.UtcNow;
            await _gatewayRepository.UpdateAsync(gateway);
            return gateway.Compteur;
        }

        var newGateway = new SolumGatewayModel
        {
            GatewayCode = gatewayInfo.Name,
            CompanyCompteur = companyCompteur,
            GatewayName = gatewayInfo.Name,
            IsOnline = true,
            LastSeenAt = DateTime.UtcNow,
            LastConnectionDate = gatewayInfo.LastConnectionDate,
            CreatedAt = DateTime.UtcNow
        };

        var compteur = await _gatewayRepository.CreateAsync(newGateway);
        _logger.LogDebug("[SolumSync] Created new gateway: {Gateway} (Compteur={Compteur})",
            gatewayInfo.Name, compteur);

        return compteur;
    }

    /// <summary>
    /// Builds a new row from one API entry. Only the first article, template name and position of
    /// each list are kept; a null or empty list leaves those fields null. MaxPages and
    /// SupportsDithering are fixed values, not taken from the API.
    /// </summary>
    private SolumLabelModel MapApiLabelToModel(ApiLabelResponse apiLabel, int companyCompteur, int? gatewayCompteur)
    {
        var (width, height, isColor, colorDepth) = ParseModelType(apiLabel.Type);

        return new SolumLabelModel
        {
            LabelCode = apiLabel.LabelCode,
            CompanyCompteur = companyCompteur,
            GatewayCompteur = gatewayCompteur,
            LabelName = apiLabel.LabelCode,
            ModelType = apiLabel.Type,
            FirmwareVersion = apiLabel.FirmwareVersion,

            ImageWidth = width,
            ImageHeight = height,
            IsColor = isColor,
            ColorDepth = colorDepth,

            MaxPages = 7,
            SupportsDithering = true,

            NetworkStatus = apiLabel.NetworkStatus,
            UpdateStatus = apiLabel.UpdateStatus,
            Battery = apiLabel.Battery,
            BatteryLevel = apiLabel.BatteryLevel,
            Signal = apiLabel.Signal,
            DataChannelRssi = apiLabel.DataChannelRssi,
            Temperature = apiLabel.Temperature,
            LastResponseTime = apiLabel.LastResponseTime,

            ArticleId = apiLabel.ArticleList?.FirstOrDefault()?.ArticleId,
            ArticleName = apiLabel.ArticleList?.FirstOrDefault()?.ArticleName,

            TemplateName = apiLabel.TemplateName?.FirstOrDefault(),

            Floor = apiLabel.Position?.FirstOrDefault()?.Floor,
            ShelfId = apiLabel.Position?.FirstOrDefault()?.ShelfId,
            ShelfFloor = apiLabel.Position?.FirstOrDefault()?.ShelfFloor,
            DisplayOrder = apiLabel.Position?.FirstOrDefault()?.Order,

            IsRailTag = apiLabel.IsRailTag,
            IsWifiTag = apiLabel.IsWifiTag,
            Ssid = apiLabel.Ssid,
            AdditionalBattery = apiLabel.AdditionalBattery,
            AdditionalBatteryLevel = apiLabel.AdditionalBatteryLevel,
            ErrorStatus = apiLabel.ErrorStatus,
            
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            LastSyncAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Overwrites status, article, position and tag fields with the API values, so an omitted list
    /// clears the stored article and position. Name, template, MaxPages and CreatedAt are not
    /// touched here.
    /// </summary>
    private SolumLabelModel UpdateLabelFromApi(SolumLabelModel existingLabel, ApiLabelResponse apiLabel, int? gatewayCompteur)
    {
        existingLabel.GatewayCompteur = gatewayCompteur;
        existingLabel.ModelType = apiLabel.Type;
        existingLabel.FirmwareVersion = apiLabel.FirmwareVersion;

        // Dimensions are filled in only when either one is missing and the parser found both.
        // Stored values are never replaced, so configured or manual sizes survive later syncs.
        if (existingLabel.ImageWidth == null || existingLabel.ImageHeight == null)
        {
            var (width, height, isColor, colorDepth) = ParseModelType(apiLabel.Type);
            if (width != null && height != null)
            {
                existingLabel.ImageWidth = width;
                existingLabel.ImageHeight = height;
                existingLabel.IsColor = isColor;
                existingLabel.ColorDepth = colorDepth;
                _logger.LogInformation("[SolumSync] Updated missing dimensions for label {LabelCode}: {Width}x{Height}", 
                    existingLabel.LabelCode, width, height);
            }
        }

        existingLabel.NetworkStatus = apiLabel.NetworkStatus;
        existingLabel.UpdateStatus = apiLabel.UpdateStatus;
        existingLabel.Battery = apiLabel.Battery;
        existingLabel.BatteryLevel = apiLabel.BatteryLevel;
        existingLabel.Signal = apiLabel.Signal;
        existingLabel.DataChannelRssi = apiLabel.DataChannelRssi;
        existingLabel.Temperature = apiLabel.Temperature;
        existingLabel.LastResponseTime = apiLabel.LastResponseTime;

        existingLabel.ArticleId = apiLabel.ArticleList?.FirstOrDefault()?.ArticleId;
        existingLabel.ArticleName = apiLabel.ArticleList?.FirstOrDefault()?.ArticleName;

        existingLabel.Floor = apiLabel.Position?.FirstOrDefault()?.Floor;
        existingLabel.ShelfId = apiLabel.Position?.FirstOrDefault()?.ShelfId;
        existingLabel.ShelfFloor = apiLabel.Position?.FirstOrDefault()?.ShelfFloor;
        existingLabel.DisplayOrder = apiLabel.Position?.FirstOrDefault()?.Order;

        existingLabel.IsRailTag = apiLabel.IsRailTag;
        existingLabel.IsWifiTag = apiLabel.IsWifiTag;
        existingLabel.Ssid = apiLabel.Ssid;
        existingLabel.AdditionalBattery = apiLabel.AdditionalBattery;
        existingLabel.AdditionalBatteryLevel = apiLabel.AdditionalBatteryLevel;
        existingLabel.ErrorStatus = apiLabel.ErrorStatus;

        existingLabel.LastSyncAt = DateTime.UtcNow;

        return existingLabel;
    }

    /// <summary>
    /// Returns nulls and false for a null or empty type, and also if anything throws.
    /// </summary>
    private (int? width, int? height, bool isColor, string? colorDepth) ParseModelType(string? modelType)
    {
        if (string.IsNullOrEmpty(modelType))
            return (null, null, false, null);

        try
        {
            int? width = null, height = null;

            // A configured resolution entry whose model type matches exactly, ignoring case, takes
            // priority over the substring table below.
            var resolution = _config.ModelResolutions?.FirstOrDefault(m =>
                m.ModelType?.Equals(modelType, StringComparison.OrdinalIgnoreCase) == true);

            if (resolution != null)
            {
                width = resolution.Width;
                height = resolution.Height;
            }
            else
            {
                var knownResolutions = new Dictionary<string, (int w, int h)>
                {
                    { "9_7", (672, 960) },
                    { "12_2", (768, 960) },
                    { "13_3", (960, 1280) },
                    { "2_9", (296, 128) },
                    { "4_2", (400, 300) }
                };

                // Uses case-sensitive substring matching, and the first key found while
                // enumerating the dictionary wins. For example, "ABC_4_2_BW" matches no earlier
                // key, hits "4_2" and gets 400x300. A type with no match keeps null width and
                // height.
                foreach (var kvp in knownResolutions)
                {
                    if (modelType.Contains(kvp.Key))
                    {
                        width = kvp.Value.w;
                        height = kvp.Value.h;
                        break;
                    }
                }
            }

            bool isColor = false;
            string? colorDepth = null;

            // Colour depth is taken from the first suffix found, checked in the order _BW, _6C,
            // _4C, _3C. "ABC_4_2_BW" therefore gives isColor false and "BW". A type with none of
            // these gives false and null.
            if (modelType.Contains("_BW"))
            {
                isColor = false;
                colorDepth = "BW";
            }
            else if (modelType.Contains("_6C"))
            {
                isColor = true;
                colorDepth = "6C";
            }
            else if (modelType.Contains("_4C"))
            {
                isColor = true;
                colorDepth = "4C";
            }
            else if (modelType.Contains("_3C"))
            {
                isColor = true;
                colorDepth = "3C";
            }

            return (width, height, isColor, colorDepth);
        }
        catch
        {
            return (null, null, false, null);
        }
    }

    /// <summary>
    /// Shape of one labelList entry. Property names bind to the API's JSON names
    /// case-insensitively.
    /// </summary>
    private class ApiLabelResponse
    {
        public string LabelCode { get; set; } = string.Empty;
        public bool NetworkStatus { get; set; }
        public string? UpdateStatus { get; set; }
        public string? Battery { get; set; }
        public string? BatteryLevel { get; set; }
        public string? Signal { get; set; }
        public int? DataChannelRssi { get; set; }
        public List<ArticleInfo>? ArticleList { get; set; }
        public DateTime? LastResponseTime { get; set; }
        public GatewayInfo? Gateway { get; set; }
        public string? Type { get; set; }
        public string? FirmwareVersion { get; set; }
        public List<PositionInfo>? Position { get; set; }
        public List<string>? TemplateName { get; set; }
        public int? Temperature { get; set; }
        public bool IsRailTag { get; set; }
        public bool IsWifiTag { get; set; }
        public string? Ssid { get; set; }
        public string? AdditionalBattery { get; set; }
        public string? AdditionalBatteryLevel { get; set; }
        public string? ErrorStatus { get; set; }
    }

    private class ArticleInfo
    {
        public string? ArticleId { get; set; }
        public string? ArticleName { get; set; }
    }

    /// <summary>
    /// Name is the key used to find or create the local gateway row.
    /// </summary>
    private class GatewayInfo
    {
        public string Name { get; set; } = string.Empty;
        public DateTime? LastConnectionDate { get; set; }
    }

    private class PositionInfo
    {
        public string? Floor { get; set; }
        public string? ShelfId { get; set; }
        public int? ShelfFloor { get; set; }
        public int? Order { get; set; }
    }

    /// <summary>
    /// Reads API timestamps in space-separated formats that the default DateTime parsing in
    /// System.Text.Json does not accept.
    /// </summary>
    private class FlexibleDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            var dateString = reader.GetString();
            if (string.IsNullOrEmpty(dateString))
                return null;
            // Exact matches are tried first in the invariant culture: first with six fractional
            // digits, then with whole seconds. With DateTimeStyles.None the result has Kind
            // Unspecified.
            if (DateTime.TryParseExact(dateString, new[] { "yyyy-MM-dd HH:mm:ss.ffffff", "yyyy-MM-dd HH:mm:ss" }, 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out var date))
            {
                return date;
            }
            // Any other text falls back to culture-dependent parsing. Text that still fails
            // becomes null instead of throwing, so one bad timestamp does not abort
            // deserialization.
            if (DateTime.TryParse(dateString, out var parsedDate))
            {
                return parsedDate;
            }

            return null;
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
            {
                // Writes the six-fraction format, so values this converter writes can be read back
                // by the first exact pattern in Read.
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
