using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Common.Services.RssApp.Models;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Container;
using NorraRia.Datas.Configuration.Interfaces;
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal
{
    /// <summary>
    /// Plugin universel pour l'intégration RSS.app
    /// Convertit automatiquement les URLs de réseaux sociaux en flux RSS
    /// </summary>
    public class RssAppIntegrationPlugin : IRssUniversalPlugin
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IHttpClientFactory _httpClientFactory;
        private IRssAppClient _rssAppClient;
        private IRecordSetAdministrationService _adminService;
        private ITVToolsConfiguration _configuration;
        private RssAppSettings _settings;
        private ILogger _logger;
        private volatile bool _initialized = false;
        private readonly object _initLock = new object();

        // Propriétés IRssUniversalPlugin (IPlugin + IRssPlugin héritage)
        // Identité
        public string PluginId => "RssAppIntegration";
        public string Name => "RssAppIntegration";
        public string Description => "Automatically creates RSS feeds for Instagram, LinkedIn, Facebook, Twitter, and TikTok using RSS.app";
        public string Version => "1.0.0";
        public string Author => "TVTools Team";

        // Configuration
        public ProcessingStage SupportedStages => ProcessingStage.PreProcessing;
        public int Priority => 100; // Haute priorité pour s'exécuter tôt
        public bool IsEnabled { get; set; }

        // Métadonnées
        public string[] Tags => new[] { "social-media", "rss.app", "conversion" };
        public string ConfigurationSchema => null;

        public RssAppIntegrationPlugin(
            IServiceProvider serviceProvider,
            IHttpClientFactory httpClientFactory)
        {
            // Both dependencies are required, because every later service lookup goes through the
            // provider and the feed download goes through the factory.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));

            // Charger uniquement la configuration au constructeur (léger)
            var settingsOptions = _serviceProvider.GetService<IOptions<RssAppSettings>>();
            if (settingsOptions != null)
            {
                // Only the settings are resolved here. The client, the administration service and
                // the configuration are resolved later, at the first real use, by LazyInitialize.
                _settings = settingsOptions.Value;
                IsEnabled = _settings.Enabled;

                if (!IsEnabled)
                {
                    // No logger can be assigned yet inside the constructor, so this call and the
                    // one in the else branch never write anything.
                    _logger?.LogInformation("[{Plugin}] Plugin disabled in configuration", Name);
                    return;
                }
            }
            else
            {
                IsEnabled = false;
                _logger?.LogInformation("[{Plugin}] No configuration found, plugin disabled", Name);
            }
        }

        /// <summary>
        /// Charge les dépendances lourdes à la demande
        /// </summary>
        private void LazyInitialize()
        {
            // Double-checked initialisation: this unlocked read returns at once once the flag is
            // set, and the flag is volatile so that a thread seeing true also sees the three
            // services assigned before it. The same test is repeated inside the lock because two
            // threads may both pass this first check.
            if (_initialized) return;

            lock (_initLock)
            {
                if (_initialized) return;

                // Charger les services lourds
                _rssAppClient = _serviceProvider.GetRequiredService<IRssAppClient>();
                _adminService = _serviceProvider.GetRequiredService<IRecordSetAdministrationService>();
                _configuration = _serviceProvider.GetRequiredService<ITVToolsConfiguration>();

                // Logger si pas déjà fait
                if (_logger == null)
                {
                    // A logger passed to Initialize(ILogger) takes precedence. The container is
                    // asked only when none was given, first for a typed logger and then for a
                    // factory, and _logger may still end up null. That is why every log call uses
                    // ?.
                    _logger = _serviceProvider.GetService<ILogger<RssAppIntegrationPlugin>>()
                              ?? _serviceProvider.GetService<ILoggerFactory>()?.CreateLogger<RssAppIntegrationPlugin>();
                }

                // The flag is set only after every service has resolved. If GetRequiredService
                // throws, the flag stays false and the next call tries again instead of leaving
                // null services behind.
                _initialized = true;

                _logger?.LogDebug("[{Plugin}] Dependencies loaded on demand", Name);
            }
        }

        // === IRssUniversalPlugin implementation ===

        public Task InitializeAsync(Dictionary<string, object> configuration = null)
        {
            _logger?.LogDebug("[{Plugin}] InitializeAsync called", Name);

            // Log pour debug
            if (_logger != null && _settings != null)
            {
                _logger.LogInformation("[{Plugin}] InitializeAsync called - Enabled: {Enabled}, BaseUrl: {BaseUrl}",
                    Name, IsEnabled, _settings.BaseUrl);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Méthode Initialize conforme à l'interface IUniversalPlugin
        /// </summary>
        public void Initialize(ILogger logger)
        {
            _logger = logger;

            // Logger les valeurs de configuration pour debug
            if (_settings != null)
            {
                _logger?.LogInformation(
                    "[{Plugin}] Initialize(ILogger) called - Enabled: {Enabled}, BaseUrl: {BaseUrl}, ApiKey: {ApiKey}, ApiSecret: {ApiSecret}",
                    Name,
                    IsEnabled,
                    _settings.BaseUrl,
                    string.IsNullOrEmpty(_settings.ApiKey) ? "NOT SET" : "SET",
                    string.IsNullOrEmpty(_settings.ApiSecret) ? "NOT SET" : "SET");
            }
            else
            {
                _logger?.LogWarning("[{Plugin}] No RSS.app settings found in configuration!", Name);
            }
        }

        public Task DisposeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Obtient les capacites du plugin
        /// </summary>
        public PluginCapabilities GetCapabilities()
        {
            return new PluginCapabilities
            {
                SupportedFormats = new HashSet<string> { "HTML", "SOCIAL" },
                SupportedContentTypes = new HashSet<string> { "text/html" },
                SupportedUrlPatterns = new List<string>
                {
                    @"instagram\.com",
                    @"linkedin\.com",
                    @"facebook\.com",
                    @"twitter\.com",
                    @"x\.com",
                    @"tiktok\.com"
                },
                SupportedFileExtensions = new HashSet<string>(),
                CanProcessRawData = false,
                AlwaysProcess = false,
                ProcessingPriority = 100,
                Description = "Convertit les pages de réseaux sociaux en flux RSS via RSS.app",
                ProvidesOwnContent = true,  // Le plugin retourne du contenu RSS (pas du HTML)
                CanInterceptUrl = true  // Ce plugin peut intercepter et transformer les URLs
            };
        }

        public bool CanProcess(object input, UniversalPluginContext context)
        {
            _logger?.LogDebug("[{Plugin}] CanProcess called - Enabled: {Enabled}, Stage: {Stage}, URL: {Url}",
                Name, IsEnabled, context.CurrentStage, context.FeedUrl);

            // The input object is not used to make the decision; only the context is checked.
            return CanProcess(context);
        }

        public bool CanProcess(UniversalPluginContext context)
        {
            _logger?.LogDebug("[{Plugin}] CanProcess called - Enabled: {Enabled}, Stage: {Stage}, URL: {Url}",
                Name, IsEnabled, context.CurrentStage, context.FeedUrl);

            if (!IsEnabled)
            {
                _logger?.LogDebug("[{Plugin}] Plugin is disabled", Name);
                return false;
            }

            if (context.CurrentStage == ProcessingStage.PreProcessing)
            {
                // IMPORTANT: Ne pas exécuter si RecordSetId = 0 (appels de validation, test RSS.app, etc.)
                if (context.RecordSetId == 0)
                {
                    _logger?.LogDebug("[{Plugin}] Skipping - RecordSetId is 0 (ValidateOnly mode)", Name);
                    return false;
                }

                // Charger les services lourds seulement si nécessaire
                LazyInitialize();

                // Vérifier si l'URL est déjà un flux RSS (ne pas convertir les flux RSS existants)
                if (IsLikelyRssFeed(context.FeedUrl))
                {
                    _logger?.LogDebug("[{Plugin}] URL looks like RSS feed, skipping: {Url}", Name, context.FeedUrl);
                    return false;
                }

                var requiresRssApp = _rssAppClient.RequiresRssApp(context.FeedUrl);
                _logger?.LogInformation("[{Plugin}] URL {Url} requires RSS.app: {Requires}", Name, context.FeedUrl, requiresRssApp);
                return requiresRssApp;
            }

            return false;
        }

        public async Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context)
        {
            _logger?.LogDebug("[{Plugin}] ProcessAsync(object, context) called - Stage: {Stage}, URL: {Url}",
                Name, context.CurrentStage, context.FeedUrl);

            var result = await ProcessAsync(context);

            _logger?.LogDebug("[{Plugin}] ProcessAsync returned: {Success}", Name, result);

            if (result)
            {
                _logger?.LogDebug("[{Plugin}] Returning PluginResult.CreateSuccess", Name);
                // On success the pipeline receives the most processed XML available. The raw XML
                // is used only when no processed XML exists, and the untouched input only when
                // neither exists.
                return PluginResult.CreateSuccess(context.ProcessedXml ?? context.RawXml ?? input);
            }
            else
            {
                _logger?.LogDebug("[{Plugin}] Returning PluginResult.CreateFailure", Name);
                return PluginResult.CreateFailure("RSS.app processing failed");
            }
        }

        /// <summary>
        /// Méthode processAsync legacy pour compatibilité
        /// </summary>
        public async Task<bool> ProcessAsync(UniversalPluginContext context)
        {
            try
            {
                // Only the pre-processing stage does any work. Every other stage returns false,
                // the same value used for failure.
                if (context.CurrentStage == ProcessingStage.PreProcessing)
                {
                    return await ProcessPreProcessingAsync(context);
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Error in ProcessAsync", Name);
                return false;
            }
        }

        /// <summary>
        /// Traitement en pre-processing : convertit les URLs de réseaux sociaux en flux RSS.app
        /// </summary>
        private async Task<bool> ProcessPreProcessingAsync(UniversalPluginContext context)
        {
            try
            {
                // Log critique pour debug
                _logger?.LogDebug("[{Plugin}] ProcessPreProcessingAsync CALLED for {Url}", Name, context.FeedUrl);

                LazyInitialize();

                _logger?.LogDebug("[{Plugin}] LazyInitialize OK, _rssAppClient null: {IsNull}", Name, _rssAppClient == null);

                // Metadata may arrive null. It is created here because every step below writes
                // status messages and error codes into it.
                if (context.Metadata == null)
                {
                    context.Metadata = new Dictionary<string, object>();
                }

                _logger?.LogInformation("[{Plugin}] ProcessPreProcessingAsync STARTED for URL: {Url}", Name, context.FeedUrl);
                context.Metadata["StatusMessage"] = "🔍 Détection de la plateforme...";

                // Sauvegarder l'URL originale AVANT le nettoyage pour RSS.app
                // IMPORTANT: RSS.app a besoin de l'URL avec /posts/ pour LinkedIn et /#!posts pour Telegram
                var originalUrl = context.FeedUrl;
                var beforeClean = originalUrl;
                originalUrl = CleanSocialMediaUrl(originalUrl);
                _logger?.LogInformation("[{Plugin}] CleanSocialMediaUrl: Before: {Before}, After: {After}",
                    Name, beforeClean, originalUrl);

                // IMPORTANT: Mettre à jour le contexte avec l'URL restaurée pour RSS.app
                if (originalUrl != context.FeedUrl)
                {
                    _logger?.LogInformation("[{Plugin}] Updating context.FeedUrl: {Old} → {New}",
                        Name, context.FeedUrl, originalUrl);
                    context.FeedUrl = originalUrl;
                }

                // Détecter la plateforme pour afficher un message approprié
                var platform = DetectPlatform(originalUrl);
                context.Metadata["Platform"] = platform;
                context.Metadata["StatusMessage"] = $"📱 {platform} détecté - Préparation de la conversion...";

                // STRATÉGIE : Check metadata.json d'abord, puis API RSS.app si nécessaire
                RssAppFeed rssFeed = null;

                // 1) PRIORITÉ : Check metadata.json du RecordSet existant
                if (context.RecordSetId > 0)
                {
                    var existingFeedId = LoadFeedIdFromMetadata(context.RecordSetId);
                    if (!string.IsNullOrEmpty(existingFeedId))
                    {
                        _logger?.LogInformation("[{Plugin}] Found existing FeedId in metadata.json: {FeedId} for RecordSet {RecordSetId}",
                            Name, existingFeedId, context.RecordSetId);
                        // A feed rebuilt from the cache carries only an id, a URL and a source.
                        // Its Platform, Title and Description stay at their defaults, and
                        // UpdateMetadataAsync keeps the values already stored in metadata.json.
                        rssFeed = new RssAppFeed
                        {
                            Id = existingFeedId,
                            RssFeedUrl = $"https://rss.app/feeds/{existingFeedId}.xml",
                            SourceUrl = originalUrl
                        };
                        context.Metadata["StatusMessage"] = "✅ Flux RSS.app existant trouvé dans le cache";
                    }
                }

                // 2) Si pas trouvé dans metadata, vérifier si le flux existe déjà chez RSS.app
                if (rssFeed == null)
                {
                    // Log si RecordSet > 0 mais pas de metadata (cas Agence < Radio)
                    if (context.RecordSetId > 0)
                    {
                        _logger?.LogWarning("[{Plugin}] RecordSet {RecordSetId} existe mais metadata.json manque - régénération du cache",
                            Name, context.RecordSetId);
                    }

                    context.Metadata["StatusMessage"] = $"🔎 Recherche d'un flux existant pour {platform}...";

                    // A failed lookup is not fatal, because creating a new feed is still possible.
                    // The lookup also returns null on its own errors, so this catch sees only what
                    // escapes it.
                    try
                    {
                        var existingFeed = await CheckExistingFeedAsync(originalUrl);
                        if (existingFeed != null)
                        {
                            _logger?.LogInformation("[{Plugin}] Using existing RSS.app feed from API: {Id}", Name, existingFeed.Id);
                            rssFeed = existingFeed;

                            // Sauvegarder dans le cache pour les prochaines fois
                            if (context.RecordSetId > 0)
                            {
                                // Writing the id straight away means the next run for this record
                                // set finds it in step 1 and skips the full feed listing.
                                await SaveFeedIdToMetadata(context.RecordSetId, existingFeed.Id, originalUrl, platform);
                            }
                        }
                    }
                    catch (Exception checkEx)
                    {
                        _logger?.LogWarning(checkEx, "[{Plugin}] Impossible de vérifier les feeds existants, on continue avec création", Name);
                    }
                }

                if (rssFeed == null)
                {
                    // 3) Pas de flux existant trouvé, en créer un nouveau
                    context.Metadata["StatusMessage"] = $"🚀 Création du flux RSS pour {platform}...";
                    _logger?.LogInformation("[{Plugin}] Creating RSS.app feed for {Platform} URL: {Url}", Name, platform, originalUrl);

                    // LOG CRITIQUE POUR DEBUG - URL exacte envoyée à RSS.app
                    _logger?.LogWarning("[{Plugin}] EXACT URL being sent to RSS.app CreateFeedAsync: {ExactUrl}, RecordSetId: {RecordSetId}",
                        Name, originalUrl, context.RecordSetId);

                    // Documentation : Tracer la transformation d'URL
                    if (context.Metadata.ContainsKey("doc-trace") &&
                        context.Metadata["doc-trace"]?.ToString() == "true")
                    {
                        context.Metadata["trace.transformation"] = $"{platform} → RSS.app";
                        context.Metadata["trace.originalUrl"] = originalUrl;
                        context.Metadata["trace.platform"] = platform;
                    }

                    // Utiliser l'URL originale (avec /posts/ pour LinkedIn) pour RSS.app
                    // Passer aussi le RecordSetId pour la génération du titre optimisé
                    var createResponse = context.RecordSetId > 0
                        ? await _rssAppClient.CreateFeedAsync(originalUrl, context.RecordSetId)
                        : await _rssAppClient.CreateFeedAsync(originalUrl);

                    _logger?.LogInformation("[{Plugin}] CreateFeedAsync returned - Success: {Success}, Error: {Error}, Message: {Message}, Feed null: {FeedNull}",
                        Name, createResponse?.Success, createResponse?.Error, createResponse?.Message, createResponse?.Feed == null);

                    // Log rate limit info if available
                    if (context.Metadata.ContainsKey("RateLimitWaitMs"))
                    {
                        _logger?.LogDebug("[{Plugin}] Rate limit wait time: {WaitMs}ms",
                            Name, context.Metadata["RateLimitWaitMs"]);
                    }

                    // createResponse is dereferenced here without a null check, although the log
                    // line above uses ?.; a null response ends in the outer catch.
                    if (!createResponse.Success)
                    {
                        _logger?.LogError("[{Plugin}] Failed to create RSS.app feed: {Error}", Name, createResponse.Error);
                        context.Metadata["StatusMessage"] = $"❌ Échec de la création du flux : {createResponse.Error}";

                        // Pour les plateformes restrictives, RSS.app est OBLIGATOIRE
                        // Le flux direct retourne du HTML, pas du RSS
                        context.Metadata["RssAppRequired"] = true;
                        context.Metadata["RssAppFailed"] = true;

                        _logger?.LogError("[{Plugin}] Cannot process {Platform} URL without RSS.app - direct URL returns HTML, not RSS",
                            Name, platform);

                        // Marquer qu'on ne peut pas traiter cette URL
                        context.Metadata["ErrorCode"] = "RSS_APP_CREATE_FAILED";
                        context.Metadata["ErrorMessage"] = $"Impossible de créer le flux RSS.app pour {platform}: {createResponse.Error}";

                        return false; // L'historique sera enregistré avec l'erreur
                    }
                    rssFeed = createResponse.Feed;
                    _logger?.LogInformation("[{Plugin}] Created new RSS.app feed - ID: {Id}, RSS URL: {RssUrl}",
                        Name, rssFeed.Id, rssFeed.RssFeedUrl);
                    context.Metadata["StatusMessage"] = $"✅ Flux créé avec succès pour {platform}";

                    // Sauvegarder le FeedId dans metadata.json pour les futures requêtes
                    if (context.RecordSetId > 0 && rssFeed != null)
                    {
                        await SaveFeedIdToMetadata(context.RecordSetId, rssFeed.Id, originalUrl, platform);
                    }

                    // Documentation : Tracer le résultat RSS.app
                    if (context.Metadata.ContainsKey("doc-trace") &&
                        context.Metadata["doc-trace"]?.ToString() == "true")
                    {
                        context.Metadata["trace.rssAppFeedId"] = rssFeed.Id;
                        context.Metadata["trace.rssAppUrl"] = rssFeed.RssFeedUrl;
                        context.Metadata["trace.success"] = true;
                    }
                }

                // 2. Utiliser l'URL RSS.app pour télécharger le contenu
                // En mode DataHub, le cache est déjà synchronisé
                // On utilise directement les fichiers locaux pour éviter un téléchargement inutile
                var isDataHubMode = _rssAppClient?.IsDataHubMode ?? false;
                _logger?.LogDebug("[{Plugin}] Checking DataHub mode - _rssAppClient null: {IsNull}, IsDataHubMode: {Mode}",
                    Name, _rssAppClient == null, isDataHubMode);

                string cachePath;
                if (isDataHubMode)
                {
                    _logger?.LogInformation("[{Plugin}] DataHub mode - cache already available locally, loading final data from recordset.json", Name);
                    context.Metadata["StatusMessage"] = $"✅ Flux récupéré depuis DataHub pour {platform}";

                    // Utiliser les fichiers déjà synchronisés dans le cache local
                    var mediasDir = _configuration.MediasDir;
                    _logger?.LogDebug("[{Plugin}] MediasDir from config: {MediasDir}", Name, mediasDir);
                    cachePath = Path.Combine(mediasDir, "misc", "cache", "rss", context.RecordSetId.ToString());
                    var recordSetJsonPath = Path.Combine(cachePath, "recordset.json");
                    var sourceXmlPath = Path.Combine(cachePath, "source.xml");
                    _logger?.LogDebug("[{Plugin}] Looking for recordset.json at: {Path}, File exists: {Exists}",
                        Name, recordSetJsonPath, File.Exists(recordSetJsonPath));

                    // CHARGER LE RECORDSET.JSON EN PRIORITÉ
                    bool jsonLoadedSuccessfully = false;

                    if (File.Exists(recordSetJsonPath))
                    {
                        _logger?.LogInformation("[{Plugin}] Loading recordset.json from cache: {Path}", Name, recordSetJsonPath);

                        try
                        {
                            var jsonContent = await File.ReadAllTextAsync(recordSetJsonPath, Encoding.UTF8);
                            // Nettoyer le BOM UTF-8 si présent
                            jsonContent = jsonContent.TrimStart('\uFEFF');

                            using var jsonDoc = JsonDocument.Parse(jsonContent);
                            var jsonItems = jsonDoc.RootElement;

                            // Anything other than a non-empty array, including [] or an object,
                            // counts as a failed load, and the code falls through to source.xml.
                            if (jsonItems.ValueKind == JsonValueKind.Array && jsonItems.GetArrayLength() > 0)
                            {
                                var itemCount = jsonItems.GetArrayLength();
                                _logger?.LogInformation("[{Plugin}] Loaded {Count} items from recordset.json, converting to RSS XML", Name, itemCount);

                                // Charger le titre depuis metadata.json si disponible
                                string channelTitle = null;
                                string channelDescription = null;
                                var metadataPath = Path.Combine(cachePath, "metadata.json");
                                if (File.Exists(metadataPath))
                                {
                                    try
                                    {
                                        var reader = new StreamReader(metadataPath, Encoding.UTF8, true);
                                        string metadataContent;
                                        try
                                        {
                                            metadataContent = await reader.ReadToEndAsync();
                                        }
                                        finally
                                        {
                                            reader?.Dispose();
                                        }
                                        using var metadataDoc = JsonDocument.Parse(metadataContent);
                                        var root = metadataDoc.RootElement;

                                        // A title is taken from metadata.json only when it is a
                                        // non-empty string other than the two generic service
                                        // titles. Otherwise channelTitle stays null and
                                        // ConvertJsonItemsToRssXml builds one from the first item.
                                        if (root.TryGetProperty("RssApp", out var rssAppElement) &&
                                            rssAppElement.TryGetProperty("Title", out var titleElement) &&
                                            titleElement.ValueKind == JsonValueKind.String)
                                        {
                                            var title = titleElement.GetString();

                                            // Important: Ne pas utiliser les titres génériques de RSS.app un titre valide de la source
                                            if (!string.IsNullOrEmpty(title) &&
                                                title != "Social Media Feed" &&
                                                title != "RSS Feed")
                                            {
                                                channelTitle = title;
                                                _logger?.LogDebug("[{Plugin}] Using RSS.app title from metadata: {Title}", Name, channelTitle);
                                            }
                                        }

                                        if (root.TryGetProperty("RssApp", out var rssAppElement2) &&
                                            rssAppElement2.TryGetProperty("Description", out var descElement) &&
                                            descElement.ValueKind == JsonValueKind.String)
                                        {
                                            channelDescription = descElement.GetString();
                                        }
                                    }
                                    catch (Exception metaEx)
                                    {
                                        _logger?.LogWarning(metaEx, "[{Plugin}] Failed to read metadata.json, will extract title from items", Name);
                                    }
                                }

                                // Convertir les items JSON en XML RSS
                                var rssXml = ConvertJsonItemsToRssXml(jsonItems, channelTitle, channelDescription, originalUrl);

                                // Définir le contenu XML pour le pipeline
                                context.RawXml = rssXml;
                                context.ProcessedXml = rssXml;

                                _logger?.LogInformation("[{Plugin}] Converted {Count} items to RSS XML ({Length} bytes)",
                                    Name, itemCount, rssXml.Length);

                                // Marquer le succès du chargement JSON pour éviter le fallback
                                jsonLoadedSuccessfully = true;
                            }
                            else
                            {
                                _logger?.LogWarning("[{Plugin}] recordset.json is empty or invalid, trying source.xml fallback", Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "[{Plugin}] Failed to parse recordset.json, trying source.xml fallback", Name);
                        }
                    }

                    // Si le chargement JSON a échoué, essayer source.xml
                    if (!jsonLoadedSuccessfully)
                    {
                        if (File.Exists(sourceXmlPath))
                        {
                            _logger?.LogInformation("[{Plugin}] Loading source.xml as fallback: {Path}", Name, sourceXmlPath);
                            var fileContent = await File.ReadAllTextAsync(sourceXmlPath, Encoding.UTF8);

                            // Définir le contenu XML pour le pipeline
                            context.RawXml = fileContent;
                            context.ProcessedXml = fileContent;

                            _logger?.LogInformation("[{Plugin}] Loaded source.xml successfully ({Length} bytes)", Name, fileContent.Length);
                        }
                        else
                        {
                            _logger?.LogError("[{Plugin}] Neither recordset.json nor source.xml found in cache", Name);
                            context.Metadata["ErrorCode"] = "DATAHUB_CACHE_MISSING";
                            context.Metadata["ErrorMessage"] = "Cache bundle incomplet (recordset.json et source.xml manquants)";
                            // Returning here skips the metadata and record set updates, so a
                            // missing cache leaves the record set unchanged.
                            return false;
                        }
                    }

                    // IMPORTANT : TOUJOURS sauvegarder et mettre à jour les infos, même en mode DataHub
                    await UpdateMetadataAsync(context, rssFeed);

                    await UpdateRecordSetWithRssAppInfoAsync(context, rssFeed);

                    // IMPORTANT: Mettre à jour le titre du RecordSet avec le titre du flux RSS
                    await UpdateRecordSetTitleFromRssAsync(context);

                    _logger?.LogInformation("[{Plugin}] DataHub mode processing complete - returning true", Name);
                    return true; // Succès : les infos sont sauvegardées
                }

                _logger?.LogDebug("[{Plugin}] NOT in DataHub mode, continuing with normal RSS.app download", Name);

                // On continue le hybride : métadonnées + contenu RSS.app
                await UpdateMetadataAsync(context, rssFeed);

                await UpdateRecordSetWithRssAppInfoAsync(context, rssFeed);

                // 3. Important: Utiliser directement l'URL RSS.app pour pointer sur le flux
                context.FeedUrl = rssFeed.RssFeedUrl;
                context.PluginData["RssApp.FeedId"] = rssFeed.Id;
                context.PluginData["RssApp.OriginalUrl"] = originalUrl;
                context.PluginData["RssApp.Platform"] = rssFeed.Platform;
                context.PluginData["RssApp.RssUrl"] = rssFeed.RssFeedUrl;
                context.PluginData["RssApp.Processed"] = true;
                context.PluginData["RssApp.IsRssAppFeed"] = true; // Marquer comme flux RSS.app
                context.PluginData["RssApp.RequiresHtmlToText"] = true; // Les flux RSS.app nécessitent htmltext

                _logger?.LogInformation("[{Plugin}] Successfully processed - Original URL: {Original}, RSS URL: {RssUrl}",
                    Name, originalUrl, rssFeed.RssFeedUrl);

                // 4. CRITIQUE: Télécharger et restaurer le contenu RSS.app pour forcer l'utilisation
                _logger?.LogDebug("[{Plugin}] Force downloading RSS.app content from: {RssUrl}", Name, rssFeed.RssFeedUrl);

                // Disposing a client obtained from IHttpClientFactory is supported; the factory
                // owns and reuses the underlying handler.
                using var httpClient = _httpClientFactory.CreateClient("RssApp");
                // Any HTTP failure throws into the outer catch and the run returns false, after
                // metadata was already written above.
                var rssContent = await httpClient.GetStringAsync(rssFeed.RssFeedUrl);

                _logger?.LogDebug("[{Plugin}] Downloaded RSS.app content ({Length} bytes), applying corrections...",
                    Name, rssContent.Length);

                // SAVE 1: Raw RSS.app content before any corrections
                if (_settings?.SaveDebugFiles == true)
                {
                    try
                    {
                        // Timestamps have one-second precision, so two saves for the same id
                        // within a second overwrite each other. Records with no id share the "new"
                        // prefix.
                        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        var feedId = context.RecordSetId > 0 ? context.RecordSetId.ToString() : "new";
                        var debugDir = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", "debug");
                        if (!Directory.Exists(debugDir))
                        {
                            Directory.CreateDirectory(debugDir);
                        }
                        // cachePath is reused here only to hold the debug file name; the DataHub
                        // branch that used it for the cache folder has already returned.
                        cachePath = Path.Combine(debugDir, $"rssapp_{feedId}_{timestamp}_raw.xml");
                        await File.WriteAllTextAsync(cachePath, rssContent);
                        _logger?.LogInformation("[{Plugin}] Saved raw RSS.app content to: {Path}", Name, cachePath);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "[{Plugin}] Failed to save debug RSS.app content", Name);
                    }
                }

                // Nettoyer les entités malformées et caractères invalides avant toute correction
                // Cela évite les erreurs "invalid XML name starting with '1'" et autres problèmes
                var cleanedContent = CleanInvalidXmlCharacters(rssContent);
                if (cleanedContent.Length != rssContent.Length)
                {
                    _logger?.LogDebug("[{Plugin}] Cleaned invalid XML characters - Original: {Original} bytes, Cleaned: {Cleaned} bytes",
                        Name, rssContent.Length, cleanedContent.Length);
                }

                // Appliquer les corrections nécessaires au contenu RSS
                var correctedContent = await ApplyRssAppCorrections(cleanedContent);

                // SAVE 2: Corrected content (what pipeline gets)
                if (_settings?.SaveDebugFiles == true)
                {
                    try
                    {
                        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        var feedId = context.RecordSetId > 0 ? context.RecordSetId.ToString() : "new";
                        var debugDir = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss", "debug");
                        // Unlike the raw save, this does not create the folder. If the first save
                        // was skipped or failed before creating it, this write fails and is only
                        // logged.
                        cachePath = Path.Combine(debugDir, $"rssapp_{feedId}_{timestamp}_corrected.xml");
                        await File.WriteAllTextAsync(cachePath, correctedContent);
                        _logger?.LogInformation("[{Plugin}] Saved corrected RSS.app content to: {Path}", Name, cachePath);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "[{Plugin}] Failed to save corrected RSS.app content", Name);
                    }
                }

                // Créer et sauvegarder le mapping basé sur le contenu corrigé (avec les enclosures)
                await CreateAndSaveRssAppMapping(context, correctedContent);
                context.Metadata["MappingModified"] = true; // Signal au DataHub

                // Fournir le contenu RSS corrigé au pipeline
                context.ProcessedXml = correctedContent;

                _logger?.LogDebug("[{Plugin}] Provided corrected RSS.app content to pipeline ({Length} bytes)",
                    Name, correctedContent.Length);

                // IMPORTANT : Mettre à jour le titre du RecordSet avec le titre du flux RSS
                await UpdateRecordSetTitleFromRssAsync(context);

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to process URL: {Url}", Name, context.FeedUrl);
                return false;
            }
        }

        /// <summary>
        /// Convertit les items du recordset.json en XML RSS pour le pipeline
        /// </summary>
        private string ConvertJsonItemsToRssXml(JsonElement jsonItems, string channelTitle = null, string channelDescription = null, string channelLink = null)
        {
            try
            {
                // Créer un XML RSS simple avec les items du JSON
                var dcNamespace = System.Xml.Linq.XNamespace.Get("http://purl.org/dc/elements/1.1/");

                // Extraire un titre depuis les items si pas fourni dans metadata
                if (string.IsNullOrEmpty(channelTitle))
                {
                    // Essayer d'extraire le nom de la source depuis les propriétés des items
                    var firstItem = jsonItems.EnumerateArray().FirstOrDefault();
                    // FirstOrDefault on an empty array gives a default JsonElement of kind
                    // Undefined, which fails this check. The caller has already rejected empty
                    // arrays anyway.
                    if (firstItem.ValueKind == JsonValueKind.Object)
                    {
                        // Essayer "rights" ou "author" qui contiennent souvent le nom de la source
                        if (firstItem.TryGetProperty("rights", out var rightsElement) &&
                            rightsElement.ValueKind == JsonValueKind.String)
                        {
                            channelTitle = rightsElement.GetString();
                        }
                        else if (firstItem.TryGetProperty("author", out var authorElement) &&
                                 authorElement.ValueKind == JsonValueKind.String)
                        {
                            channelTitle = authorElement.GetString();
                        }
                    }
                }

                // Fallback final si toujours pas de titre
                if (string.IsNullOrEmpty(channelTitle))
                {
                    channelTitle = "DataHub Cache";
                }

                if (string.IsNullOrEmpty(channelDescription))
                {
                    channelDescription = "RSS feed from DataHub cache";
                }

                var channel = new System.Xml.Linq.XElement("channel",
                    new System.Xml.Linq.XElement("title", channelTitle),
                    new System.Xml.Linq.XElement("description", channelDescription),
                    new System.Xml.Linq.XElement("link", channelLink)
                );

                // Convertir chaque item JSON en XML RSS
                foreach (var item in jsonItems.EnumerateArray())
                {
                    var itemElement = new List<System.Xml.Linq.XElement>();

                    // Titre
                    if (item.TryGetProperty("Title", out var titleProp) &&
                        titleProp.ValueKind == JsonValueKind.String)
                    {
                        itemElement.Add(new System.Xml.Linq.XElement("title", titleProp.GetString()));
                    }

                    // Description
                    if (item.TryGetProperty("Description", out var descProp) &&
                        descProp.ValueKind == JsonValueKind.String)
                    {
                        itemElement.Add(new System.Xml.Linq.XElement("description", descProp.GetString()));
                    }

                    // Link
                    if (item.TryGetProperty("Link", out var linkProp) &&
                        linkProp.ValueKind == JsonValueKind.String)
                    {
                        itemElement.Add(new System.Xml.Linq.XElement("link", linkProp.GetString()));
                    }

                    // Date de publication
                    if (item.TryGetProperty("PubDate", out var dateProp) &&
                        dateProp.ValueKind == JsonValueKind.String)
                    {
                        var dateStr = dateProp.GetString();
                        // Dates that do not parse are dropped, and the item has no pubDate.
                        if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out var date))
                        {
                            // Format RFC 822 requis pour RSS
                            var pubDate = date.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
                            itemElement.Add(new System.Xml.Linq.XElement("pubDate", pubDate));
                        }
                    }

                    // Catégorie
                    if (item.TryGetProperty("Category", out var categoryProp) &&
                        categoryProp.ValueKind == JsonValueKind.String)
                    {
                        itemElement.Add(new System.Xml.Linq.XElement("category", categoryProp.GetString()));
                    }

                    // Rights (dc:rights)
                    if (item.TryGetProperty("Rights", out var rightsProp) &&
                        rightsProp.ValueKind == JsonValueKind.String)
                    {
                        // "Rights" becomes dc:creator, with "author" as fallback. This matches the
                        // Rights = "dc:creator" entry in the saved mapping.
                        itemElement.Add(new System.Xml.Linq.XElement(dcNamespace + "creator", rightsProp.GetString()));
                    }
                    else if (item.TryGetProperty("author", out var authorProp) &&
                             authorProp.ValueKind == JsonValueKind.String)
                    {
                        itemElement.Add(new System.Xml.Linq.XElement(dcNamespace + "creator", authorProp.GetString()));
                    }

                    // Media : l'adresse du champ Enclosure, sans attribut length, de type image/jpeg
                    if (item.TryGetProperty("Enclosure", out var urlProp) &&
                        urlProp.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(urlProp.GetString()))
                    {
                        itemElement.Add(new System.Xml.Linq.XElement("enclosure",
                            new System.Xml.Linq.XAttribute("url", urlProp.GetString()),
                            new System.Xml.Linq.XAttribute("type", "image/jpeg")
                        ));
                    }

                    // An item with no string fields still produces an empty <item/>.
                    channel.Add(new System.Xml.Linq.XElement("item", itemElement));
                }

                // Créer le document RSS complet
                var rssDoc = new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XDeclaration("1.0", "utf-8", null),
                    new System.Xml.Linq.XElement("rss",
                        new System.Xml.Linq.XAttribute("version", "2.0"),
                        new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "dc", dcNamespace),
                        channel
                    )
                );

                _logger?.LogDebug("[{Plugin}] Created RSS XML from JSON with {Count} items", Name, jsonItems.GetArrayLength());

                // XDocument.ToString() leaves out the XML declaration, so the returned string
                // starts at <rss>.
                return rssDoc.ToString();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to convert JSON items to RSS XML", Name);
                // The exception is rethrown after logging. The caller's catch treats this as a
                // failed JSON load and falls back to source.xml.
                throw;
            }
        }

        /// <summary>
        /// Applique les corrections nécessaires au contenu RSS de RSS.app
        /// RSS.app est souvent trop verbeux et a ses propres patterns
        /// </summary>
        private async Task<string> ApplyRssAppCorrections(string xmlContent)
        {
            // Any parse or processing error returns the input unchanged, so the pipeline always
            // receives some content.
            try
            {
                // Parser le XML pour appliquer des corrections spécifiques
                var doc = System.Xml.Linq.XDocument.Parse(xmlContent);
                var hasChanges = false;

                // Parcourir tous les items
                var items = doc.Descendants("item").ToList();
                _logger?.LogInformation("[{Plugin}] Applying RSS.app corrections to {Count} items", Name, items.Count);

                int fixedTitles = 0;
                int fixedDescriptions = 0;
                int fixedMedia = 0;

                foreach (var item in items)
                {
                    // RSS.app a souvent des problèmes de formatage
                    // 1. Vérifier et corriger le titre et la description
                    var titleEl = item.Element("title");
                    var descEl = item.Element("description");

                    // Title and description fixes apply only when the item has both elements. The
                    // media mapping below runs for every item.
                    if (titleEl != null && descEl != null)
                    {
                        var title = titleEl.Value;
                        var desc = descEl.Value;

                        // 0. CRITIQUE : Si titre et description sont identiques, NE PAS dupliquer
                        if (title == desc && !string.IsNullOrWhiteSpace(title))
                        {
                            _logger?.LogDebug("[{Plugin}] Title and description identical - clearing description duplicate", Name);
                            descEl.Value = string.Empty; // Vider la description pour éviter la duplication
                            fixedDescriptions++;
                            hasChanges = true;
                        }
                        // Si la description est du HTML, la convertir en texte
                        else if (!string.IsNullOrWhiteSpace(desc) && desc.Contains("<div>"))
                        {
                            _logger?.LogDebug("[{Plugin}] HTML description detected - converting to text (keeping full content for AI)", Name);
                            // Extraire le texte du HTML pour que les plugins AI puissent travailler avec
                            var textContent = ExtractTextFromHtml(desc);
                            // Ne PAS nettoyer inutilement si c'est identique
                            if (textContent?.Trim() == title?.Trim())
                            {
                                descEl.Value = string.Empty;
                                fixedDescriptions++;
                                hasChanges = true;
                                _logger?.LogInformation("[{Plugin}] Cleared exact duplicate HTML description", Name);
                            }
                            else if (!string.IsNullOrWhiteSpace(textContent))
                            {
                                descEl.Value = textContent;
                                fixedDescriptions++;
                                hasChanges = true;
                            }
                        }

                        desc = descEl.Value;

                        // RSS.app coupe souvent les titres longs avec "..." et duplique en description
                        // Si le titre est tronqué avec "..." (NE PLUS utiliser le marqueur [TRUNCATED])
                        // Les plugins AI seront responsables de créer de bons titres pour les titres trop longs
                        if (title.Length > 500) // Titre vraiment trop long
                        {
                            _logger?.LogInformation("[{Plugin}] Long title detected ({Length} chars) - marked for AI processing", Name, title.Length);
                            // Ajouter un commentaire pour les plugins AI
                            item.Add(new System.Xml.Linq.XComment("AI_PROCESSING_NEEDED: Long title needs extraction"));
                        }
                        else if (title.EndsWith("...") && !string.IsNullOrEmpty(desc))
                        {
                            // Essayer d'extraire un titre plus propre
                            // IMPORTANT: Enlever TOUT le HTML avant d'analyser !
                            var cleanDesc = System.Net.WebUtility.HtmlDecode(desc);
                            cleanDesc = System.Text.RegularExpressions.Regex.Replace(cleanDesc, @"<[^>]+>", ""); // Enlever TOUTES les balises HTML

                            // Pattern typique: Le titre se termine souvent par ! ou . suivi d'un saut de ligne
                            // Format RSS.app typique:
                            // Ligne 1: "Titre principal en majuscules!"
                            // Ligne 2: ""
                            // Ligne 3+: Description détaillée

                            var lines = cleanDesc.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            if (lines.Length > 0)
                            {
                                // Garder toute la première ligne comme titre (jusqu'au premier saut de ligne)
                                var firstLine = lines[0].Trim();

                                // NE PAS enlever le point final ! Il fait partie du titre formaté par RSS.app

                                _logger?.LogDebug("[{Plugin}] Fixing truncated title: '{Old}' -> '{New}'",
                                    Name,
                                    title.Length > 50 ? title.Substring(0, 50) + "..." : title,
                                    firstLine.Length > 50 ? firstLine.Substring(0, 50) + "..." : firstLine);

                                titleEl.Value = firstLine;
                                fixedTitles++;

                                // Pour la description, utiliser le reste du texte
                                if (lines.Length > 1)
                                {
                                    // Prendre tout ce qui reste APRÈS la première ligne
                                    // C'est du texte BRUT, pas du HTML !
                                    var remainingText = lines.Skip(1)
                                        .Where(l => !string.IsNullOrWhiteSpace(l))
                                        .ToList();

                                    // Joindre avec \par pour préserver les sauts de ligne pour les plugins AI
                                    // Le système utilisera ReplaceParTags pour convertir \par en nœuds XML appropriés
                                    var newDescription = string.Join(@"\par ", remainingText);

                                    _logger?.LogDebug("[{Plugin}] Fixed description - removed title and added \\par separators ({Count} lines)",
                                        Name, remainingText.Count());
                                    descEl.Value = newDescription;
                                    fixedDescriptions++;
                                }
                                else
                                {
                                    // Sinon vider la description pour éviter la duplication
                                    descEl.Value = "";
                                }
                                hasChanges = true;
                            }
                        }
                    }

                    // 2. Mapper media:content vers enclosure (RSS.app tronque media pour LinkedIn)
                    var mediaNs = System.Xml.Linq.XNamespace.Get("http://search.yahoo.com/mrss/");
                    // Only the first media:content of each item is moved. It is removed after the
                    // enclosure is added, so one URL never appears under both forms.
                    var mediaContent = item.Element(mediaNs + "content");

                    if (mediaContent != null)
                    {
                        var urlAttr = mediaContent.Attribute("url")?.Value;

                        if (!string.IsNullOrEmpty(urlAttr))
                        {
                            // Créer une enclosure (SANS NO-MAPPING - on veut qu'elle soit utilisée)
                            _logger?.LogDebug("[{Plugin}] Mapping media:content to enclosure: {Url}",
                                Name, urlAttr.Length > 100 ? urlAttr.Substring(0, 100) + "..." : urlAttr);

                            var enclosure = new System.Xml.Linq.XElement("enclosure",
                                new System.Xml.Linq.XAttribute("url", urlAttr),
                                new System.Xml.Linq.XAttribute("type", mediaContent.Attribute("type")?.Value ?? "image/jpeg"));

                            item.Add(enclosure);
                            mediaContent.Remove();
                            fixedMedia++;
                            hasChanges = true;
                        }
                    }
                }

                _logger?.LogInformation("[{Plugin}] RSS.app corrections applied - Fixed: {Titles} titles, {Descriptions} descriptions, {Media} media elements",
                    Name, fixedTitles, fixedDescriptions, fixedMedia);

                // The original string is returned when nothing changed, which avoids reformatting
                // that comes from re-serialising.
                return hasChanges ? doc.ToString() : xmlContent;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to apply RSS.app corrections, returning original content", Name);
                return xmlContent;
            }
        }

        #region Private Methods

        private async Task<RssAppFeed> CheckExistingFeedAsync(string originalUrl)
        {
            try
            {
                _logger?.LogInformation("[{Plugin}] CheckExistingFeedAsync called with URL: {Url}", Name, originalUrl);

                // feeds is checked for null when logging but not in the search below. A null list
                // ends in this method's catch and comes back as null.
                var feeds = await _rssAppClient.GetAllFeedsAsync();
                _logger?.LogInformation("[{Plugin}] Retrieved {Count} feeds from RSS.app", Name, feeds?.Count ?? 0);

                // Nettoyer l'URL pour LinkedIn aussi
                var cleanedUrl = CleanSocialMediaUrl(originalUrl);
                var normalizedUrl = NormalizeUrl(cleanedUrl);

                _logger?.LogInformation("[{Plugin}] URL transformations - Original: {Original}, Cleaned: {Cleaned}, Normalized: {Normalized}",
                    Name, originalUrl, cleanedUrl, normalizedUrl);

                // Log ALL feeds to see what RSS.app has
                if (feeds != null && feeds.Any())
                {
                    foreach (var feed in feeds.Take(5)) // Log first 5 only
                    {
                        var feedCleaned = CleanSocialMediaUrl(feed.SourceUrl);
                        var feedNormalized = NormalizeUrl(feedCleaned);
                        _logger?.LogDebug("[{Plugin}] Existing feed - ID: {Id}, Original: {Original}, Cleaned: {Cleaned}, Normalized: {Normalized}",
                            Name, feed.Id, feed.SourceUrl, feedCleaned, feedNormalized);
                    }
                }

                // Chercher si un flux existe déjà avec cette URL
                var existingFeed = feeds.FirstOrDefault(f => {
                    var feedCleaned = CleanSocialMediaUrl(f.SourceUrl);
                    var feedNormalized = NormalizeUrl(feedCleaned);
                    var match = feedNormalized.Equals(normalizedUrl, StringComparison.OrdinalIgnoreCase);

                    // This extra log is written only for addresses containing those two words.
                    if (normalizedUrl.Contains("tesla") || normalizedUrl.Contains("linkedin"))
                        _logger?.LogInformation("[{Plugin}] Comparing - Looking for: {Looking}, Feed: {Feed}, Match: {Match}",
                            Name, normalizedUrl, feedNormalized, match);

                    return match;
                });

                if (existingFeed != null)
                {
                    _logger?.LogInformation("[{Plugin}] Found existing feed for URL: {Url} -> Feed ID: {Id}",
                        Name, originalUrl, existingFeed.Id);
                }
                else
                {
                    _logger?.LogWarning("[{Plugin}] No existing feed found for URL: {Url}", Name, originalUrl);
                }

                return existingFeed;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Error checking for existing feed", Name);
                return null;
            }
        }

        /// <summary>
        /// Sauvegarde le FeedId dans metadata.json pour éviter les requêtes API futures
        /// SOLUTION ROBUSTE : Toujours sauvegarder, même si le répertoire n'existe pas
        /// </summary>
        private async Task SaveFeedIdToMetadata(int recordSetId, string feedId, string originalUrl, string platform)
        {
            try
            {
                var mediasDir = _configuration.MediasDir;
                var cacheDir = Path.Combine(mediasDir, "misc", "cache", "rss", recordSetId.ToString());
                var metadataPath = Path.Combine(cacheDir, "metadata.json");

                // S'assurer que le répertoire existe (crée si nécessaire)
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                    _logger?.LogInformation("[{Plugin}] Created cache directory: {Dir}", Name, cacheDir);
                }

                // Charger le metadata.json existant ou créer un nouveau
                Dictionary<string, object> metadata;
                // The existing file is read and only the RssApp key is replaced. Other keys
                // survive. A fresh file gets a basic RecordSetId, SourceUrl and SourceType.
                if (File.Exists(metadataPath))
                {
                    var existingJson = await File.ReadAllTextAsync(metadataPath);
                    metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(existingJson) ?? new Dictionary<string, object>();
                }
                else
                {
                    // Créer metadata.json avec les infos de base
                    metadata = new Dictionary<string, object>
                    {
                        ["RecordSetId"] = recordSetId,
                        ["SourceUrl"] = originalUrl,
                        ["SourceType"] = "rss"
                    };
                }

                // Ajouter ou remplacer la section rssApp
                metadata["RssApp"] = new
                {
                    FeedId = feedId,
                    OriginalUrl = originalUrl,
                    Platform = platform,
                    CreatedAt = DateTime.UtcNow
                };

                // Sauvegarder (écrase si déjà présent)
                var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(metadataPath, json);

                _logger?.LogInformation("[{Plugin}] Saved FeedId {FeedId} to metadata.json for RecordSet {RecordSetId}",
                    Name, feedId, recordSetId);
            }
            catch (Exception ex)
            {
                // Failure is only logged. Processing goes on, and the next run will look the id up
                // again.
                _logger?.LogError(ex, "[{Plugin}] Failed to save FeedId to metadata.json", Name);
                // Ne pas bloquer le processus si ça échoue
            }
        }

        /// <summary>
        /// Charge le FeedId depuis metadata.json si disponible
        /// </summary>
        private string LoadFeedIdFromMetadata(int recordSetId)
        {
            try
            {
                var mediasDir = _configuration.MediasDir;
                var metadataPath = Path.Combine(mediasDir, "misc", "cache", "rss", recordSetId.ToString(), "metadata.json");

                if (!File.Exists(metadataPath))
                {
                    _logger?.LogDebug("[{Plugin}] metadata.json not found for RecordSet {RecordSetId}", Name, recordSetId);
                    return null;
                }

                var json = File.ReadAllText(metadataPath);
                var metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(json);

                if (metadata == null || !metadata.ContainsKey("RssApp"))
                {
                    _logger?.LogDebug("[{Plugin}] No RssApp section in metadata.json for RecordSet {RecordSetId}", Name, recordSetId);
                    return null;
                }

                // Le JsonElement doit être converti
                var rssAppElement = (JsonElement)metadata["RssApp"];
                var rssAppDict = JsonSerializer.Deserialize<Dictionary<string, object>>(rssAppElement.GetRawText());

                if (rssAppDict != null && rssAppDict.ContainsKey("FeedId"))
                {
                    var feedId = rssAppDict["FeedId"]?.ToString();
                    if (!string.IsNullOrEmpty(feedId))
                    {
                        _logger?.LogInformation("[{Plugin}] Loaded FeedId from metadata.json: {FeedId} for RecordSet {RecordSetId}",
                            Name, feedId, recordSetId);
                        return feedId;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "[{Plugin}] Error loading FeedId from metadata.json for RecordSet {RecordSetId}", Name, recordSetId);
                return null;
            }
        }

        private string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            try
            {
                var uri = new Uri(url.ToLower());

                // Construire l'URL normalisée sans protocole : hostname + paths
                var normalized = uri.Host.Replace("www.", "") + uri.PathAndQuery;

                // Enlever les slashes de fin pour standardiser
                normalized = normalized.TrimEnd('/');

                // Enlever les paramètres de tracking communs
                var queryIndex = normalized.IndexOf('?');
                if (queryIndex > 0)
                {
                    normalized = normalized.Substring(0, queryIndex);
                }

                return normalized;
            }
            catch
            {
                // Si l'URL n'est pas valide, on la normalise manuellement
                return url.ToLower().Replace("www.", "").TrimEnd('/');
            }
        }

        private async Task UpdateMetadataAsync(UniversalPluginContext context, RssAppFeed rssFeed)
        {
            try
            {
                if (context.RecordSetId <= 0)
                {
                    _logger?.LogWarning("[{Plugin}] No RecordSetId available, cannot update metadata", Name);
                    return;
                }

                // Écrire le fichier metadata.json dans le cache RSS
                var mediasDir = _configuration.MediasDir;
                var cacheDir = Path.Combine(mediasDir, "misc", "cache", "rss", context.RecordSetId.ToString());

                // Créer le répertoire s'il n'existe pas
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                    _logger?.LogInformation("[{Plugin}] Created cache directory: {Dir}", Name, cacheDir);
                }

                var metadataPath = Path.Combine(cacheDir, "metadata.json");

                // Lire les métadonnées existantes s'il y en a
                Dictionary<string, object> metadata;
                if (File.Exists(metadataPath))
                {
                    var existingJson = await File.ReadAllTextAsync(metadataPath);
                    metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(existingJson) ?? new Dictionary<string, object>();
                }
                else
                {
                    metadata = new Dictionary<string, object>();
                }

                // Mettre à jour les informations RSS.app
                metadata["SourceUrl"] = rssFeed.RssFeedUrl;
                metadata["SourceType"] = "RSSAPP";

                // Ajouter les informations RSS.app dans une section dédiée
                var rssAppInfo = new Dictionary<string, object>
                {
                    ["FeedId"] = rssFeed.Id,
                    ["OriginalUrl"] = context.FeedUrl,
                    ["Platform"] = rssFeed.Platform,
                    ["CreatedAt"] = rssFeed.CreatedAt.ToString("O"),
                    ["Title"] = rssFeed.Title,
                    ["Description"] = rssFeed.Description
                };

                if (metadata.TryGetValue("RssApp", out var previousRssApp) &&
                    previousRssApp is JsonElement previous &&
                    previous.ValueKind == JsonValueKind.Object)
                {
                    KeepStoredIfUnset(rssAppInfo, previous, "Platform", rssFeed.Platform);
                    KeepStoredIfUnset(rssAppInfo, previous, "CreatedAt", rssFeed.CreatedAt);
                    KeepStoredIfUnset(rssAppInfo, previous, "Title", rssFeed.Title);
                    KeepStoredIfUnset(rssAppInfo, previous, "Description", rssFeed.Description);
                }

                metadata["RssApp"] = rssAppInfo;

                // Sauvegarder
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(metadata, jsonOptions);
                await File.WriteAllTextAsync(metadataPath, json);

                _logger?.LogInformation("[{Plugin}] Updated metadata with RSS.app information", Name);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to update metadata", Name);
            }
        }

        private static void KeepStoredIfUnset<T>(Dictionary<string, object> info, JsonElement previous, string key, T value)
        {
            if (EqualityComparer<T>.Default.Equals(value, default) &&
                previous.TryGetProperty(key, out var stored) &&
                stored.ValueKind != JsonValueKind.Null)
            {
                info[key] = stored.Clone();
            }
        }

        /// <summary>
        /// Crée le mapping RSS.app avec le contenu XML corrigé (avec enclosures)
        /// </summary>
        private async Task CreateAndSaveRssAppMapping(UniversalPluginContext context, string correctedXmlContent)
        {
            try
            {
                if (context.RecordSetId <= 0)
                {
                    _logger?.LogWarning("[{Plugin}] No RecordSetId available, cannot save RSS.app mapping", Name);
                    return;
                }

                _logger?.LogDebug("[{Plugin}] Creating RSS.app mapping for RecordSet {RecordSetId}", Name, context.RecordSetId);

                // Mapping fixe pour RSS.app
                var mapping = new RssMappingModel
                {
                    Title = "title",
                    Description = "description",
                    Link = "link",
                    PubDate = "pubDate",
                    Category = "category",
                    Rights = "dc:creator",           // RSS.app utilise dc:creator
                    Enclosure = "enclosure/@url",    // RSS.app a des enclosures mais PAS sur tous les items
                    FeedType = "rss"
                };

                // Essayer de sauvegarder via IRssMappingService
                var mappingService = _serviceProvider.GetService(typeof(IRssMappingService)) as IRssMappingService;
                if (mappingService != null)
                {
                    await mappingService.SaveMappingAsync(context.RecordSetId, mapping);
                    _logger?.LogInformation("[{Plugin}] RSS.app mapping saved successfully for RecordSet {RecordSetId} with Enclosure='{Enclosure}'",
                        Name, context.RecordSetId, mapping.Enclosure);
                }
                else
                {
                    _logger?.LogError("[{Plugin}] Could not get RssMappingService to save mapping", Name);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to create/save RSS.app mapping", Name);
            }
        }

        /// <summary>
        /// Met à jour RecordSet avec les informations RSS.app
        /// IMPORTANT: Met à jour le SourceType en RSSAPP, le titre d'origine est conservé
        /// </summary>
        private async Task UpdateRecordSetWithRssAppInfoAsync(UniversalPluginContext context, RssAppFeed rssFeed)
        {
            try
            {
                if (context.RecordSetId <= 0)
                {
                    _logger?.LogWarning("[{Plugin}] No RecordSetId available, cannot update RecordSet with RSS.app info", Name);
                    return;
                }

                // S'assurer que les services sont chargés
                LazyInitialize();

                // NE PAS utiliser le titre générique du flux RSS.app
                // Le titre sera déterminé par l'analyse des contenus après traitement RSS
                // RSS.app a généré l'URL, mais c'est la source (LinkedIn, Instagram, etc.) qui compte pour le titre
                _logger?.LogInformation("[{Plugin}] Keeping original URL as title, updating SourceType to RSSAPP (RSS.app ID: {RssAppId})",
                    Name, rssFeed.Id);

                // Utiliser IRecordSetCacheService pour mettre à jour le RecordSet
                var cacheService = _serviceProvider.GetService<IRecordSetCacheService>();

                if (cacheService != null)
                {
                    // Sauvegarder l'ID RSS.app dans metadata (pas en notes)
                    _logger?.LogInformation("[{Plugin}] RecordSet {RecordSetId} will keep its original title, RSS.app ID {RssAppId} is in metadata",
                        Name, context.RecordSetId, rssFeed.Id);

                    // Mettre à jour SourceType pour indiquer le type réel de la source
                    var result2 = await cacheService.UpdateRecordSetSourceTypeAsync(context.RecordSetId, "RSSAPP");
                    if (result2)
                    {
                        _logger?.LogInformation("[{Plugin}] Successfully updated RecordSet {RecordSetId} SourceType to: RSSAPP",
                            Name, context.RecordSetId);
                    }
                    else
                    {
                        _logger?.LogWarning("[{Plugin}] Failed to update RecordSet {RecordSetId} SourceType", Name, context.RecordSetId);
                    }
                }
                else
                {
                    _logger?.LogError("[{Plugin}] Could not get IRecordSetCacheService to update RecordSet", Name);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to update RecordSet with RSS.app info", Name);
            }
        }

        /// <summary>
        /// Met à jour le titre du RecordSet avec le titre du flux RSS.app
        /// </summary>
        private async Task UpdateRecordSetTitleFromRssAsync(UniversalPluginContext context)
        {
            try
            {
                if (context.RecordSetId <= 0)
                {
                    _logger?.LogDebug("[{Plugin}] No RecordSetId available, cannot update title", Name);
                    return;
                }

                // Charger les services lourds
                LazyInitialize();

                var cacheService = _serviceProvider?.GetService<IRecordSetCacheService>();
                if (cacheService == null)
                {
                    _logger?.LogWarning("[{Plugin}] IRecordSetCacheService not available, cannot update title", Name);
                    return;
                }

                // Récupérer le titre depuis le flux RSS
                var xmlContent = context.ProcessedXml ?? context.RawXml;
                if (string.IsNullOrEmpty(xmlContent))
                {
                    _logger?.LogWarning("[{Plugin}] No RSS XML available to extract title", Name);
                    return;
                }

                // Parser le XML pour extraire le titre du channel
                try
                {
                    var doc = System.Xml.Linq.XDocument.Parse(xmlContent);
                    var channelTitle = doc.Descendants("channel")
                        .Select(c => c.Element("title")?.Value)
                        .FirstOrDefault();

                    if (!string.IsNullOrEmpty(channelTitle))
                    {
                        // Nettoyer le titre (enlever les caractères de contrôle et espaces multiples)
                        channelTitle = System.Text.RegularExpressions.Regex.Replace(channelTitle.Trim(), @"\s+", " ");

                        _logger?.LogInformation("[{Plugin}] Updating RecordSet {RecordSetId} title to '{Title}'",
                            Name, context.RecordSetId, channelTitle);

                        // Utiliser le cache service directement (évite problème d'authentification avec API)
                        var updateResult = await cacheService.UpdateRecordSetTitleAsync(context.RecordSetId, channelTitle);
                        if (updateResult)
                        {
                            _logger?.LogInformation("[{Plugin}] Successfully updated RecordSet title", Name);
                        }
                        else
                        {
                            _logger?.LogWarning("[{Plugin}] Failed to update RecordSet title in database", Name);
                        }
                    }
                    else
                    {
                        _logger?.LogWarning("[{Plugin}] No channel title found in RSS XML", Name);
                    }
                }
                catch (Exception parseEx)
                {
                    _logger?.LogWarning(parseEx, "[{Plugin}] Failed to parse RSS XML to extract title", Name);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Error updating RecordSet title from RSS", Name);
            }
        }

        /// <summary>
        /// Nettoie les caractères invalides pour XML (entités HTML malformées et caractères de contrôle)
        /// </summary>
        private string CleanInvalidXmlCharacters(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return xml;

            // Supprimer les caractères de contrôle invalides en XML 1.0
            // Valides en XML: TAB (0x09), LF (0x0A), CR (0x0D)
            // Invalides: NULL (0x00) à 0x08, 0x0B-0x0C, 0x0E-0x1F
            var cleaned = System.Text.RegularExpressions.Regex.Replace(xml, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", string.Empty);

            // Supprimer les non-caractères U+FFFE et U+FFFF
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"[\uFFFE\uFFFF]", string.Empty);

            // Corriger les entités HTML mal formées (manque de point-virgule)
            // &linkId=123 → &amp;linkId=123
            // &param= → &amp;param=
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"&([a-zA-Z0-9_]+)=", "&amp;$1=");

            // Remplacer également les & seuls qui ne sont pas des entités valides
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");

            _logger?.LogDebug("[{Plugin}] Cleaned XML - Fixed malformed entities", Name);

            return cleaned;
        }

        private string DetectPlatform(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "Inconnu";

            try
            {
                var uri = new Uri(url.ToLower());
                var host = uri.Host.Replace("www.", "");

                // Contains matches subdomains as well, and it also matches any host that merely
                // contains the text, for example "x.com" inside another host name. Order matters:
                // earlier tests win.
                if (host.Contains("instagram.com"))
                    return "Instagram";

                if (host.Contains("linkedin.com"))
                    return "LinkedIn";

                if (host.Contains("facebook.com"))
                    return "Facebook";

                if (host.Contains("twitter.com") || host.Contains("x.com"))
                    return "X (Twitter)";

                if (host.Contains("tiktok.com"))
                    return "TikTok";

                if (host.Contains("reddit.com"))
                    return "Reddit";

                if (host.Contains("youtube.com"))
                    return "YouTube";

                if (host.Contains("pinterest.com"))
                    return "Pinterest";

                if (host.Contains("telegram.me") || host.Contains("t.me"))
                    return "Telegram";

                return "Réseau social";
            }
            catch
            {
                return "Inconnu";
            }
        }

        /// <summary>
        /// Extrait le texte brut du HTML et convertit les <br> en sauts de ligne
        /// </summary>
        private string ExtractTextFromHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            try
            {
                // Supprimer les balises style et script avec leur contenu
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<style[^>]*>.*?</style>", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<script[^>]*>.*?</script>", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Gérer les images - extraire alt text ou supprimer
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<img[^>]*alt=[""']([^""']*)[""'][^>]*>", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<img[^>]*>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Convertir les <br> et <br/> en sauts de ligne
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Convertir les fins de div en sauts de ligne
                html = System.Text.RegularExpressions.Regex.Replace(html, @"</div>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Supprimer les balises HTML restantes
                html = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", "");

                // Décoder les entités HTML
                html = System.Net.WebUtility.HtmlDecode(html);

                // Nettoyer les espaces multiples mais PRÉSERVER les retours à la ligne
                html = System.Text.RegularExpressions.Regex.Replace(html, @"[ \t]+", " "); // Seulement espaces et tabs
                // Blank-line runs are collapsed to a single break. Since \s also matches \n,
                // several empty lines become one newline.
                html = System.Text.RegularExpressions.Regex.Replace(html, @"\n\s*\n", "\n"); // Max 1 ligne vide entre paragraphes

                // Nettoyer le premier retour à la ligne (RSS.app en ajoute souvent un)
                html = html.Trim();

                return html;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[{Plugin}] Error extracting text from HTML: {Error}", Name, ex.Message);
                // En cas d'erreur, retourner le texte sans balises
                return System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", "").Trim();
            }
        }

        /// <summary>
        /// Extrait un titre depuis le contenu Facebook
        /// Facebook met [titre] au début puis du contenu continu sans ponctuation
        /// </summary>
        private string ExtractTitleFromFacebookContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return content;

            try
            {
                // Pattern 1: Text between square brackets at the beginning
                var bracketMatch = System.Text.RegularExpressions.Regex.Match(content, @"\[([^\]]+)\]");
                if (bracketMatch.Success)
                {
                    var bracketTitle = bracketMatch.Groups[1].Value;
                    _logger?.LogDebug("[{Plugin}] Extracted title from brackets: '{Title}'", Name, bracketTitle);
                    return bracketTitle.Trim();
                }

                // Pattern 2: Find first sentence boundary (. ! ?) within reasonable length
                var firstSentence = System.Text.RegularExpressions.Regex.Match(content, @"^.{1,80}(?:[.!?]|\s|$)");
                if (firstSentence.Success && firstSentence.Value.Length > 10)
                {
                    return firstSentence.Value.Trim();
                }

                // Pattern 3: Find natural break point (space near end of 80 chars)
                var maxLength = Math.Min(80, content.Length);
                var titlePortion = content.Substring(0, maxLength);

                // Find last space within the title portion to avoid cutting words
                var lastSpaceIndex = titlePortion.LastIndexOf(' ');
                // The text is cut at the last space only when that space falls after position 40,
                // so a very short title is never produced.
                if (lastSpaceIndex > 40) // Only if we have a reasonable amount of text
                {
                    titlePortion = titlePortion.Substring(0, lastSpaceIndex);
                }

                return titlePortion.Trim();
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[{Plugin}] Error extracting title from Facebook content: {Error}", Name, ex.Message);
                return content.Length > 80 ? content.Substring(0, 80) : content;
            }
        }

        /// <summary>
        /// Extrait une description depuis le contenu Facebook
        /// Retourne le contenu restant après le titre
        /// </summary>
        private string ExtractDescriptionFromFacebookContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;

            try
            {
                // Pattern 1: If bracketed title exists, return content after it
                var bracketMatch = System.Text.RegularExpressions.Regex.Match(content, @"\[([^\]]+)\]");
                if (bracketMatch.Success)
                {
                    // Text after the brackets is kept, after skipping any run of non-word,
                    // non-space characters that follows them.
                    var remainingContent = content.Substring(bracketMatch.Index + bracketMatch.Length);
                    // Remove any leading emoji patterns and whitespace
                    var cleanedDescription = System.Text.RegularExpressions.Regex.Match(remainingContent, @"^[^\w\s]*");
                    var cleanStart = bracketMatch.Index + bracketMatch.Length + cleanedDescription.Length;

                    if (cleanStart < content.Length)
                    {
                        var resultDesc = content.Substring(cleanStart).Trim();
                        _logger?.LogDebug("[{Plugin}] Extracted description after brackets: '{Desc}'",
                            Name, resultDesc.Length > 50 ? resultDesc.Substring(0, 50) + "..." : resultDesc);
                        // Ajouter \par après chaque fin de phrase pour que les plugins AI puissent traiter correctement
                        resultDesc = System.Text.RegularExpressions.Regex.Replace(resultDesc, @"([.!?])\s+", @"$1\par ");
                        return resultDesc;
                    }
                }

                // Pattern 2: Content after first 80 chars or first sentence
                var maxTitleLength = Math.Min(80, content.Length);

                // Check if there's a sentence ending within the first 100 characters
                var firstPunctuation = content.IndexOfAny(new[] { '.', '!', '?' });
                // A sentence end within the first 100 characters overrides the 80-character cut.
                // For example, a "." at index 90 means the description starts at index 91.
                if (firstPunctuation > 0 && firstPunctuation < 100)
                {
                    maxTitleLength = firstPunctuation + 1;
                }

                if (content.Length > maxTitleLength)
                {
                    var resultDesc = content.Substring(maxTitleLength).Trim();
                    // Ajouter \par après chaque fin de phrase pour que les plugins AI puissent traiter correctement
                    resultDesc = System.Text.RegularExpressions.Regex.Replace(resultDesc, @"([.!?])\s+", @"$1\par ");
                    return resultDesc;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[{Plugin}] Error extracting description from Facebook content: {Error}", Name, ex.Message);
                return content;
            }
        }

        /// <summary>
        /// Nettoie les URLs des réseaux sociaux et Telegram pour RSS.app
        /// Facebook: Supprime les paramètres de tracking après ?
        /// LinkedIn: Supprime les codes langue du début (xx.linkedin.com)
        /// Telegram: PAS DE SUPPRESSION des paramètres (souvent fonctionnels)
        /// </summary>
        private string CleanSocialMediaUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            try
            {
                var uri = new Uri(url);
                var hostLower = uri.Host.ToLower();

                // Facebook - garder seulement l'URL de base sans paramètres
                if (hostLower.Contains("facebook.com"))
                {
                    // Reconstruire l'URL sans query string ni fragment
                    return $"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}".TrimEnd('/');
                }

                // LinkedIn - supprimer les codes langue et normaliser
                if (hostLower.Contains("linkedin.com"))
                {
                    // Only two-letter subdomains are rewritten. The bare host linkedin.com is
                    // handled below, and any other subdomain is kept.
                    var cleanHost = System.Text.RegularExpressions.Regex.Replace(hostLower, @"^[a-z]{2}\.linkedin\.com$", "www.linkedin.com");
                    if (cleanHost == "linkedin.com")
                    {
                        cleanHost = "www.linkedin.com";
                    }
                    // The query string and fragment are dropped, while the path, including any
                    // /posts part, is kept.
                    var cleanUrl = $"{uri.Scheme}://{cleanHost}{uri.AbsolutePath}";
                    return cleanUrl.TrimEnd('/');
                }

                // Telegram - PAS DE MODIFICATION (garder l'URL originale)
                // Les URLs Telegram avec paramètres sont souvent fonctionnelles

                return url;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[{Plugin}] Error cleaning URL: {Error}", Name, ex.Message);
                return url;
            }
        }

        /// <summary>
        /// Vérifie si l'URL pointe vers un flux RSS existant (pas besoin de conversion)
        /// </summary>
        private bool IsLikelyRssFeed(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            try
            {
                var uri = new Uri(url.ToLower());

                // Patterns de flux RSS/Atom existants
                var path = uri.AbsolutePath;

                // Extensions de fichiers RSS
                if (path.EndsWith(".xml") || path.EndsWith(".rss") || path.EndsWith(".atom"))
                    return true;

                // Sous-domaines/chemins courants de flux RSS
                if (path.Contains("/feed") || path.Contains("/rss") || path.Contains("/atom") ||
                    path.Contains("feeds.") || uri.Host.Contains("feedburner.com") ||
                    uri.Host.Contains("feeds."))
                    return true;

                // Paramètres de requête typiques des flux RSS
                if (uri.Query.Contains("format=rss") || uri.Query.Contains("format=xml") ||
                    uri.Query.Contains("type=rss"))
                    return true;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[{Plugin}] Error checking if URL is RSS feed: {Error}", Name, ex.Message);
            }

            return false;
        }

        #endregion
    }
}
