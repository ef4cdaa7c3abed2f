using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TVTools.Plugins.Interfaces;
using NorraRia.Datas.Common.Middleware.Authentication;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias;
using NorraRia.Datas.Common.Middleware.Medias.Implementations;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Middleware.Network;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Security.Content;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Authentication.Implementations;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Datas.Common.Services.DataHub.Implementations;
using NorraRia.Datas.Common.Services.DataHub.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations;
using NorraRia.Datas.Common.Services.EpaperBooking.Implementations.ImageGeneration;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.Implementations;
using NorraRia.Datas.Common.Services.Implementations.RecordSet;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Transforms;
using NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces.RecordSet;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;
using NorraRia.Datas.Common.Services.Plugins;
using NorraRia.Datas.Common.Services.RssApp;
using NorraRia.Datas.Common.Services.Scheduling;
using NorraRia.Datas.Common.Services.Scheduling.Tasks;
using NorraRia.Datas.Common.Services.Shared;
using NorraRia.Datas.Common.Services.Shared.RecordSet;
using NorraRia.Datas.Common.Services.Shared.RecordSet.Implementations;
using NorraRia.Datas.Common.Services.Solum;
using NorraRia.Datas.Common.Services.Translation;
using NorraRia.Datas.Common.Services.AI;
using NorraRia.Datas.Configuration;
using NorraRia.Datas.Configuration.Implementations;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.AI;
using NorraRia.Datas.Databases.Booking.Implementations;
using NorraRia.Datas.Databases.Booking.Interfaces;
using NorraRia.Datas.Databases.Buildings.Implementations;
using NorraRia.Datas.Databases.Buildings.Interfaces;
using NorraRia.Datas.Databases.DataHub.Implementations;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Datas.Databases.Devices.Implementations;
using NorraRia.Datas.Databases.Devices.Interfaces;
using NorraRia.Datas.Databases.Medias.Implementations;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.RSS.Implementations;
using NorraRia.Datas.Databases.RSS.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Datas.DatabasesDevices.Implementations;
using NorraRia.Datas.DatabasesDevices.Authentication.Interfaces;
using NorraRia.Datas.DatabasesDevices.Authentication.Implementations;
using NorraRia.Datas.Databases.Scheduling.Implementations;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using NorraRia.Datas.Databases.Sensors.Implementations;
using NorraRia.Datas.Databases.Sensors.Interfaces;
using NorraRia.Datas.Databases.JournalModif.Implementations;
using NorraRia.Datas.Databases.JournalModif.Interfaces;
using NorraRia.Datas.Databases.Resources.Implementations;
using NorraRia.Datas.Databases.Resources.Interfaces;
using NorraRia.Datas.Databases.Solum.Implementations;
using NorraRia.Datas.Databases.Solum.Interfaces;
using NorraRia.Datas.Databases.Authentication.Implementations;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Implementations;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Datas.Databases.Recordset.Implementations;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Databases.Devices;
using NorraRia.Datas.Databases.Deployments.Implementations;
using NorraRia.Datas.Databases.Deployments.Interfaces;
using NorraRia.Datas.Databases.Medias;
using NorraRia.Datas.Databases.Recordset;
using NorraRia.Datas.Databases.Research.Implementations;
using NorraRia.Datas.Databases.Research.Interfaces;
using NorraRia.Datas.Databases.Scheduling;
using NorraRia.Models;
using NorraRia.Models.Solum;
using FenleVia;
using FenleVia.Authentication;
using FenleVia.Configuration;
using FenleVia.HealthChecks;
using FenleVia.Middleware;
using FenleVia.Services;

/// <summary>
/// Builds the host, registers all services, configures authentication and the middleware order,
/// then runs the API. Configuration or certificate errors throw before the host is built.
/// </summary>
internal class Program
{
    // Compteur d'écritures du journal de démarrage
    private static int logfileFois;

    /// <summary>
    /// Steps that run before builder.Build can only log through WriteLog, because Serilog is
    /// configured in the host callback and is not active yet.
    /// </summary>
    private async static System.Threading.Tasks.Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        
        // Enregistrement des providers d'encodage pour supporter ISO-8859-1 et autres
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        
        // Charger appsettings.RecordSetCache.json en surcharge
        builder.Configuration.AddJsonFile("appsettings.RecordSetCache.json", optional: true, reloadOnChange: true);
        
        // Charger appsettings.plugins.json pour la configuration des plugins
        builder.Configuration.AddJsonFile("appsettings.plugins.json", optional: true, reloadOnChange: true);
        
        // Compteur pour la vérification de taille du journal de démarrage
        logfileFois = 0;
        
        // Configuration du logging APRÈS que les services soient enregistrés
        // Cela permet d'injecter ExecutionContextService dans les enrichisseurs
        builder.Host.UseSerilog((context, services, configuration) =>
        {
            // The "logs" path is relative, so it resolves against the process working directory.
            // It is not tied to the directory created below.
            var basePath = "logs";
            var systemLogPath = Path.Combine(basePath, "system-.log");
            var interactiveLogPath = Path.Combine(basePath, "interactive-.log");
            var scheduledLogPath = Path.Combine(basePath, "scheduled-.log");
            
            // The service provider used here is the application container, so this normally
            // resolves the registered singleton. The new instance is used only when resolution
            // returns null. Context set on the registered service would not reach an enricher
            // holding that separate instance.
            var executionContextService = services.GetService<NorraRia.Datas.Common.Services.Interfaces.IExecutionContextService>() 
                ?? new NorraRia.Datas.Common.Services.Implementations.ExecutionContextService();
            
            // The code overrides are applied after ReadFrom.Configuration, so they take precedence
            // over any level that appsettings sets for the Microsoft and Microsoft.AspNetCore
            // namespaces.
            configuration
                .ReadFrom.Configuration(context.Configuration)
                .ReadFrom.Services(services)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
                .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .Enrich.With(new ExecutionContextEnricher(executionContextService))
                // Logs système (tout ce qui n'est pas Interactive/Scheduled)
                .WriteTo.Logger(lc => lc
                    .Filter.ByExcluding(le => le.Properties.ContainsKey("ExecutionSource") && 
                        (le.Properties["ExecutionSource"].ToString().Contains("Interactive") || 
                         le.Properties["ExecutionSource"].ToString().Contains("Scheduled")))
                    .WriteTo.File(systemLogPath,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760, // 10MB
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 10,   // Keep 10 log files
                        rollingInterval: RollingInterval.Day)) // Roll daily
                // Logs interactifs (humains via /rest/recordset/...)
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(le => le.Properties.ContainsKey("ExecutionSource") && 
                        le.Properties["ExecutionSource"].ToString().Contains("Interactive"))
                    .WriteTo.File(interactiveLogPath,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] [{ExecutionContext}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760, // 10MB
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 10,   // Keep 10 log files
                        rollingInterval: RollingInterval.Day)) // Roll daily
                // Logs planifiés (Background Services)
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(le => le.Properties.ContainsKey("ExecutionSource") &&
                        le.Properties["ExecutionSource"].ToString().Contains("Scheduled"))
                    .WriteTo.File(scheduledLogPath,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] [{ExecutionContext}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760, // 10MB
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 10,   // Keep 10 log files
                        rollingInterval: RollingInterval.Day)); // Roll daily
        });
        
        WriteLog("init FenleVia P1");

        // Création du dossier de logs s'il n'existe pas
        if (!Directory.Exists(@"C:/tvtools/webaccessApi/FenleVia/logs"))
        {
            Directory.CreateDirectory(@"C:/tvtools/webaccessApi/FenleVia/logs");
        }

        // Chargement de la configuration TVT
        string configPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory)), "config.xml");
        QuaviZo.sources.configuration config = new QuaviZo.sources.configuration();
        AppConfig.Configuration = config.load(configPath);
        // load reports failure through config.error rather than by throwing. This check is what
        // stops startup when the configuration is missing or invalid.
        if (!string.IsNullOrEmpty(config.error))
        {
            throw new InvalidOperationException("cannot load config error=" + config.error);
        }

        // Configuration dynamique de AllowedHosts à partir de CORS
        if (!string.IsNullOrEmpty(AppConfig.Configuration.corsOrigin))
        {
            // Extraire les hostnames des URLs CORS (ex: "http://signage-host.example:8888" -> "signage-host.example")
            var allowedHosts = AppConfig.Configuration.corsOrigin
                .Split(',')
                .Select(origin => new Uri(origin.Trim()).Host)
                .Distinct()
                .ToList();
            
            // Ajouter toujours localhost et les IPs locales pour le développement
            if (builder.Environment.IsDevelopment())
            {
                // These loopback entries are added only in Development. They can duplicate a host
                // already taken from corsOrigin, because Distinct ran before these additions.
                allowedHosts.Add("localhost");
                allowedHosts.Add("127.0.0.1");
                allowedHosts.Add("::1");
            }
            
            // Injecter dynamiquement AllowedHosts dans la configuration
            builder.Configuration["AllowedHosts"] = string.Join(";", allowedHosts);
            
            WriteLog($"AllowedHosts configuré dynamiquement: {string.Join(";", allowedHosts)}");
        }

        WriteLog("init FenleVia P2");

        // Définition des variables globales
        var localDir = AppConfig.Configuration.applicationDir;
        // GetDirectoryName returns null when applicationDir is a root such as "C:\". The check
        // below turns that case into a clear startup failure.
        var TVToolsDir = Path.GetDirectoryName(localDir);
        
        // Validate TVToolsDir is not null
        if (TVToolsDir == null)
        {
            throw new InvalidOperationException("Impossible de déterminer le répertoire TVTools");
        }
        
        WriteLog($"init FenleVia P3 localDir={localDir} TVToolsDir={TVToolsDir}");

        // Configuration de la sécurité avec X509 Certificate
        var key_value = AppConfig.Configuration.secretKey;
        var pfx = AppConfig.Configuration.pfxName;
        string pathCertificate = Path.Combine(AppConfig.Configuration.applicationDir, pfx);

        // Chargement du certificat X509 depuis le fichier .pfx
        var storageFlags = X509KeyStorageFlags.Exportable;
        // The .pfx password comes from secretKey. A wrong password or a missing file throws here
        // and stops startup before any service is built. The Exportable flag allows the private
        // key to be exported from the loaded certificate.
        var certificate = new X509Certificate2(pathCertificate, key_value, storageFlags);

        // Enregistrer le certificat comme service singleton
        builder.Services.AddSingleton(certificate);

        // Génération de la clé de chiffrement (16 bytes)
        var b64_key_value = ExtractEncryptionKeyFromCertificate(certificate);

        // Extraction de la clé publique pour JWT
        using (var certificatePublicKey = certificate.GetRSAPublicKey())
        {
            // Passing false exports only the public modulus and exponent; the private parameters
            // are never included in this XML.
            AppConfig.Configuration.publicKeyXml = certificatePublicKey.ToXmlString(false);
        }
        
        // Enregistrement du service de chiffrement/déchiffrement simple
        builder.Services.AddSingleton<ICryptoService>(provider =>
            new DefaultCryptoService(provider.GetRequiredService<ILogger<DefaultCryptoService>>(), b64_key_value));
        
        // Enregistrement du cache en mémoire optimisé pour les fichiers RecordSet volumineux
        builder.Services.AddSingleton<ICacheService, CacheService>();
        
        // Services pour le Media Management
        builder.Services.AddTransient<IThumbnailService, ThumbnailService>();
        builder.Services.AddTransient<NorraRia.Datas.Common.Medias.Interfaces.IMediaInfoService, NorraRia.Datas.Common.Medias.Implementations.MediaInfoService>();
        
        // ExecutionContextService - Singleton for MCP log separation
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Interfaces.IExecutionContextService,
            NorraRia.Datas.Common.Services.Implementations.ExecutionContextService>();
        WriteLog("Registered ExecutionContextService for API log separation");

        // Main database repositories
        builder.Services.AddScoped<IUserSessionCacheRepository, UserSessionCacheRepository>();
        builder.Services.AddScoped<ITVTUserRepository, TVTUserRepository>();
        builder.Services.AddScoped<ILogsRepository, LogsRepository>();
        builder.Services.AddScoped<ITVTUserProfilePersonaliseRepository, TVTUserProfilePersonaliseRepository>();

        // Scheduling database repositories
        builder.Services.AddScoped<IScheduleLevelRepository, ScheduleLevelRepository>();
        builder.Services.AddScoped<IScheduleLevelsService, ScheduleLevelsService>();
        builder.Services.AddScoped<ISchedulingServices, SchedulingServices>();
        builder.Services.AddScoped<IScheduledTaskRepository, ScheduledTaskRepository>();

        // Runner of the ScheduledTasks rows: it polls them, takes their TaskLocks and runs each task
        builder.Services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
        builder.Services.AddSingleton<IDistributedTaskLock, DistributedTaskLock>();
        builder.Services.AddSingleton<ITaskHeartbeatFactory, TaskHeartbeatFactory>();
        builder.Services.AddSingleton<TaskSchedulerService>();
        builder.Services.AddSingleton<ITaskSchedulerService>(provider => provider.GetRequiredService<TaskSchedulerService>());
        builder.Services.AddHostedService(provider => provider.GetRequiredService<TaskSchedulerService>());

        // Média database repositories
        builder.Services.AddScoped<IMediaItemRepository, MediaItemRepository>();
        builder.Services.AddScoped<IMediaItemDatabaseRepository, MediaItemDatabaseRepository>();

        // Journal de modification repositories
        builder.Services.AddScoped<IJournalModifRepository, JournalModifRepository>();

        // RecordSet database repositories
        builder.Services.AddScoped<IRecordsetCacheRepository, RecordsetCacheRepository>();

        // Métier database repositories
        builder.Services.AddScoped<IComputerRepository, ComputerRepository>();

        // Deployments database repositories
        builder.Services.AddScoped<IDeploymentRepository, DeploymentRepository>();

        // Scheduling database repositories  
        builder.Services.AddScoped<IScheduleElementRepository, ScheduleElementRepository>();

        // Database structure services
        builder.Services.AddScoped<IUpdateDatabaseStructure, UpdateDatabaseStructure>();
        builder.Services.AddScoped<IUpdateDatabaseDevicesStructure, UpdateDatabaseDevicesStructure>();
        builder.Services.AddScoped<IViewBagService, ViewBagService>();

        // Research repositories for diagnostic query auditing
        builder.Services.AddScoped<IResearchAuditRepository, ResearchAuditRepository>();
        // The diagnostic explorer counts each IP's queries per hour in the memory cache
        builder.Services.AddMemoryCache();
        WriteLog("Registered ResearchAuditRepository for diagnostic query auditing");

        // User authentication repositories
        builder.Services.AddScoped<IUserRefreshTokenRepository, UserRefreshTokenRepository>();
        WriteLog("Registered UserRefreshTokenRepository for user authentication");

        // JWT Login Service
        builder.Services.AddScoped<NorraRia.Datas.Common.Security.Login.ILoginService, NorraRia.Datas.Common.Security.Login.LoginService>();
        WriteLog("Registered LoginService for user JWT authentication (legacy Login0 migrated)");

        // OAuth services for Canva integration
        builder.Services.AddScoped<IOAuthRepository, OAuthRepository>();
        builder.Services.AddScoped<IOAuthService, OAuthService>();
        WriteLog("Registered OAuth services for Canva/third-party integration");

        // OAuth Router services for workspace-based federation
        builder.Services.AddScoped<IOAuthFederatedServerRepository, OAuthFederatedServerRepository>();
        builder.Services.AddScoped<IOAuthRouterService, OAuthRouterService>();
        WriteLog("Registered OAuth Router services for federated workspace lookup");

        // Media services - HttpContextAccessor required for media CRUD API
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<IMediaService, MediaService>(); // Facade service
        builder.Services.AddScoped<IMediaUploadService, MediaUploadService>();
        builder.Services.AddScoped<IMediaLibraryService, MediaLibraryService>();
        builder.Services.AddScoped<IMediaThumbnailService, MediaThumbnailService>();


        // ePaper Booking services
        builder.Services.AddScoped<IBookingScreenProcessor, BookingScreenProcessorV2>();
        WriteLog("Registered BookingScreenProcessorV2 for ePaper booking display processing with currentState/nextState support");

        // ePaper Image Generation services (PuppeteerSharp-based HTML-to-image)
        builder.Services.AddScoped<IEpaperImageGenerator, EpaperImageGenerator>();
        WriteLog("Registered EpaperImageGenerator from NorraRia for ePaper image generation from HTML templates using PuppeteerSharp");

        // Solum ESL (Electronic Shelf Label) services
        builder.Services.Configure<NorraRia.Models.Solum.SolumConfiguration>(builder.Configuration.GetSection("Solum"));
        builder.Services.AddHttpClient("SolumClient");
        // This is a factory rather than a type registration, so SolumEslService receives exactly
        // these arguments. Dependencies registered further down, such as the Solum repositories,
        // are still available because they are resolved per scope at request time, not here.
        builder.Services.AddScoped<ISolumEslService>(provider =>
        {
            var httpClientFactory = provider.GetRequiredService<IHttpClientFactory>();
            // The named client "SolumClient" comes from the factory, so handler lifetime is
            // managed by IHttpClientFactory rather than by this service.
            var httpClient = httpClientFactory.CreateClient("SolumClient");
            var configOptions = provider.GetRequiredService<IOptions<SolumConfiguration>>();
            var config = provider.GetRequiredService<IConfiguration>();
            var tvtConfig = provider.GetRequiredService<ITVToolsConfiguration>();
            var labelRepo = provider.GetRequiredService<ISolumLabelRepository>();
            var labelHistoryRepo = provider.GetRequiredService<ISolumLabelHistoryRepository>();
            var screenProcessor = provider.GetRequiredService<IBookingScreenProcessor>();
            var imageGenerator = provider.GetRequiredService<IEpaperImageGenerator>();
            var mediaService = provider.GetRequiredService<IMediaService>();
            var mediaRepository = provider.GetRequiredService<IMediaItemRepository>();
            var logger = provider.GetRequiredService<ILogger<SolumEslService>>();

            return new SolumEslService(
                httpClient,
                configOptions,
                config,
                tvtConfig,
                labelRepo,
                labelHistoryRepo,
                screenProcessor,
                imageGenerator,
                mediaService,
                mediaRepository,
                logger);
        });
        builder.Services.AddScoped<SolumManagementTask>();

        // Solum ESL sync, metrics and repositories
        builder.Services.AddHttpClient<ISolumSyncService, SolumSyncService>();
        builder.Services.AddScoped<ISolumMetricsService, SolumMetricsService>();
        builder.Services.AddScoped<ISolumCompanyRepository, SolumCompanyRepository>();
        builder.Services.AddScoped<ISolumGatewayRepository, SolumGatewayRepository>();
        builder.Services.AddScoped<ISolumLabelRepository, SolumLabelRepository>();
        builder.Services.AddScoped<ISolumLabelHistoryRepository, SolumLabelHistoryRepository>();
        builder.Services.AddScoped<ISolumPlaylistTimelineRepository, SolumPlaylistTimelineRepository>();
        WriteLog("Registered Solum services: EslService, SyncService, Repositories (Company, Gateway, Label, LabelHistory, PlaylistTimeline)");

        // Devices database repositories
        builder.Services.AddScoped<IDeviceStateRepository, DeviceStateRepository>();
        builder.Services.AddScoped<IDeviceCryptographicService, DeviceCryptographicService>();
        builder.Services.AddScoped<IMediaInfoRepository, MediaInfoRepository>();
        builder.Services.AddScoped<IMediaIRepository, MediaIRepository>();
        builder.Services.AddScoped<IDeviceRepository, DeviceRepository>();
        builder.Services.AddScoped<IMapBoxRepository, MapBoxRepository>();
        builder.Services.AddScoped<IStatsMdbRepository, StatsMdbRepository>();
        
        // Device authentication JWT repositories
        builder.Services.AddScoped<IRefreshTokenRepository, RefreshTokenRepository>();
        builder.Services.AddScoped<IDeviceSessionCacheRepository, DeviceSessionCacheRepository>();

        // Device enrichment service - added after all dependencies are registered
        builder.Services.AddScoped<IDeviceEnrichmentService, DeviceEnrichmentService>();
        WriteLog("Registered DeviceEnrichmentService for device monitoring");

        // OTA Eligibility service for device eligibility checks
        builder.Services.AddScoped<IOtaEligibilityService, OtaEligibilityService>();
        WriteLog("Registered OtaEligibilityService for device eligibility checks");

        // PPC Command repository for command persistence and batch processing
        builder.Services.AddScoped<IPPCCommandRepository, PPCCommandRepository>();
        WriteLog("Registered PPCCommandRepository for PPC command persistence");

        // Session service for device session management and timeout handling
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Interfaces.ISessionService, NorraRia.Datas.Common.Services.Implementations.SessionService>();
        WriteLog("Registered SessionService for device session management");

        // TVT State Manager for comprehensive application state tracking
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Interfaces.ITVTStateManager, NorraRia.Datas.Common.Services.Implementations.TVTStateManager>();
        WriteLog("Registered TVTStateManager for TVT application state management");

        // PPC Command service for sending commands (including OTA)
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Interfaces.IPPCCommandService, NorraRia.Datas.Common.Services.Implementations.PPCCommandService>();
        WriteLog("Registered PPCCommandService for OTA command sending");

        // Device Info services
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.DeviceInfo.Interfaces.IDeviceInfoParser,
            NorraRia.Datas.Common.Services.DeviceInfo.Implementations.DeviceInfoParser>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.DeviceInfo.Interfaces.IDeviceConfigStorageService,
            NorraRia.Datas.Common.Services.DeviceInfo.Implementations.DeviceConfigStorageService>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.DeviceInfo.Interfaces.IDeviceInfoUpdateService,
            NorraRia.Datas.Common.Services.DeviceInfo.Implementations.DeviceInfoUpdateService>();

        // Device Info update task for periodic updates
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Scheduling.Tasks.DeviceInfoUpdateTask>();
        WriteLog("Registered DeviceInfo update services and task for automatic device information updates");

        // Sensors database repositories
        builder.Services.AddScoped<ICapteurRepository, CapteurRepository>();
        builder.Services.AddScoped<IIPX800Repository, IPX800Repository>();

        // Resources database repositories
        builder.Services.AddScoped<IRessourceRepository, RessourceRepository>();

        // Buildings database repositories
        builder.Services.AddScoped<IFloorRepository, FloorRepository>();
        builder.Services.AddScoped<IRoomRepository, RoomRepository>();
        builder.Services.AddScoped<IBatimentRepository, BatimentRepository>();
        
        // Booking database repositories
        builder.Services.AddScoped<ITVTBookingEltRepository, TVTBookingEltRepository>();

        // Application services
        builder.Services.AddScoped<ISynchronizationService, SynchronizationService>();
        builder.Services.AddScoped<IXmlDataService, XmlDataService>();
        builder.Services.AddScoped<ITvtDatabaseService, TvtDatabaseService>();
        WriteLog("Registered TvtDatabaseService for TVTDatabase schema and data operations");
        builder.Services.AddScoped<IFileService, FileService>();
        builder.Services.AddScoped<INotificationService, NotificationService>();
        builder.Services.AddScoped<IDeviceRegistrationService, DeviceRegistrationService>();
        builder.Services.AddScoped<IStatisticsService, StatisticsService>();
        builder.Services.AddScoped<ILicenseService, LicenseService>();
        builder.Services.AddScoped<IMapBoxService, MapBoxService>();

        // Device Registration services
        builder.Services.AddScoped<IDeviceRegistrationCodeService, DeviceRegistrationCodeService>();
        builder.Services.AddScoped<IDeviceAuthenticationService, DeviceAuthenticationService>();

        // RecordSet Cache Service
        builder.Services.AddScoped<IRecordSetCacheService, RecordSetCacheService>();
        builder.Services.AddScoped<ISecureDownloadService, SecureDownloadService>();
        builder.Services.AddScoped<IRssImageExtractor, RssImageExtractor>();
        builder.Services.AddScoped<IEncodingAwareDownloadService, EncodingAwareDownloadService>();  // ENHANCED: Encoding-aware downloads
        builder.Services.AddScoped<IVivaEngageService, VivaEngageService>(); // Viva Engage community messages integration
        builder.Services.AddScoped<IXmlOrchestrator, XmlOrchestrator>(); // XML processing orchestration
        builder.Services.AddScoped<IJsonOrchestrator, JsonOrchestrator>(); // JSON processing orchestration - REQUIRED for JSON DataSource support
        builder.Services.AddScoped<IRecordSetProcessorService, RecordSetProcessorServiceV2>(); // RecordSet processing V2 orchestration
        builder.Services.AddHttpClient<IGraphApiService, GraphApiService>(); // Microsoft Graph API integration (Yammer & Teams)
        
        // RecordSet Security Configuration
        builder.Services.Configure<SecurityConfiguration>(
            builder.Configuration.GetSection("RecordSetCache:Security"));
        builder.Services.Configure<NorraRia.Datas.Common.Security.Validation.SecurityConfiguration>(
            builder.Configuration.GetSection("RecordSetCache:Security"));
        builder.Services.AddScoped<ISecurityValidator, SecurityValidator>();
        
        // HTTP Client for secure downloads with automatic decompression
        builder.Services.AddHttpClient("SecureDownload", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | 
                                   System.Net.DecompressionMethods.Deflate | 
                                   System.Net.DecompressionMethods.Brotli,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10
        });
        
        // Prismaflex HTTP Client - D2K Station Service
        builder.Services.AddHttpClient("PrismaflexClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("FenleVia/1.0");
        });

        // TVToolsDataTransformer pour les transformations universelles
        builder.Services.AddScoped<ISecureDownloadService, SecureDownloadService>();
        builder.Services.AddScoped<ITVToolsDataTransformer, TVToolsDataTransformer>();
        
        // RecordSet Processing Configuration
        builder.Services.Configure<RecordSetProcessingConfiguration>(
            builder.Configuration.GetSection("RecordSetCache:Processing"));
        
        // RecordSet Performance Configuration - Batch loading settings
        builder.Services.Configure<RecordSetPerformanceConfiguration>(
            builder.Configuration.GetSection("RecordSetCache:Performance"));
        
        // Services partagés pour DRY et SOLID
        builder.Services.AddSingleton<IMediaConfiguration, MediaConfiguration>();
        builder.Services.AddScoped<IMediaPathService, MediaPathService>();
        builder.Services.AddScoped<IDataParserService, DataParserService>();
        builder.Services.AddScoped<IPreviewRenderService, PreviewRenderService>();
        
        // Container configuration service
        builder.Services.AddScoped<IContainerConfigSharedService, ContainerConfigSharedService>();
        builder.Services.AddScoped<IDataSourceTransformer, DataSourceTransformer>();
        // Shared RecordSet Preview Service for 100% identical XML/JSON preview behavior
        builder.Services.AddScoped<IRecordSetPreviewService, RecordSetPreviewService>();
        WriteLog("Added IRecordSetPreviewService for shared preview generation");
        
        // RSS Specialized Services for Clean Architecture
        builder.Services.AddScoped<IRssImageExtractor, RssImageExtractor>();
        
        // ========================================
        // RSS Pipeline CLEAN ARCHITECTURE SERVICES
        // ========================================
        builder.Services.AddScoped<IRssValidationService, RssValidationService>();
        builder.Services.AddScoped<IRssMappingService, RssMappingService>();
        builder.Services.AddScoped<IRssTransformService, RssTransformService>();
        builder.Services.AddScoped<IRssPersistenceService, RssPersistenceService>();
        builder.Services.AddScoped<IRssMediaMappingService, RssMediaMappingService>();
        builder.Services.AddScoped<IRssFieldDetectionService, RssFieldDetectionService>();
        builder.Services.AddScoped<IRssConfigurationService, RssConfigurationService>();
        builder.Services.AddScoped<IRssMediaProcessor, RssMediaProcessor>();

        // Plugin Manager as singleton (needs to hold registered plugins)
        builder.Services.AddSingleton<IRssPluginManager>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<RssPluginManager>>();
            var pluginManager = new RssPluginManager(logger);

            // Register built-in plugins in correct order
            
            // 1. Basic transformations first
            pluginManager.RegisterPlugin(new MalformedRssFixerPlugin());
            pluginManager.RegisterPlugin(new ITunesRssPlugin());
            
            // 2. WebContentEnricher with HTTP client and logger dependencies
            var httpClientFactory = provider.GetRequiredService<System.Net.Http.IHttpClientFactory>();
            var webEnricherLogger = provider.GetRequiredService<ILogger<WebContentEnricherPlugin>>();
            // IHttpClientFactory is passed in rather than a client instance, so the singleton does
            // not pin one HttpClient and its handler for the process lifetime.
            pluginManager.RegisterPlugin(new WebContentEnricherPlugin(httpClientFactory, webEnricherLogger));
            
            return pluginManager;
        });
        
        // Configuration des options AI providers pour l'API
        builder.Services.Configure<AIProvidersConfiguration>(
            builder.Configuration.GetSection("AIProviders"));

        // Service de déchiffrement des API keys pour l'API
        builder.Services.AddOptions<AIProvidersConfiguration>()
            .Configure<ApiKeyDecryptionService>((options, decryptionService) =>
            {
                // Déchiffrer les clés API au cas où elles seraient encryptées
                if (!string.IsNullOrWhiteSpace(options.Claude?.ApiKey))
                {
                    options.Claude.ApiKey = decryptionService.DecryptApiKeyIfNeeded(options.Claude.ApiKey);
                }
                if (!string.IsNullOrWhiteSpace(options.OpenAI?.ApiKey))
                {
                    options.OpenAI.ApiKey = decryptionService.DecryptApiKeyIfNeeded(options.OpenAI.ApiKey);
                }
            });
        
        // Configuration des options TranslationConfiguration pour l'API
        builder.Services.Configure<TranslationConfiguration>(
            builder.Configuration.GetSection("Translation"));
        
        // HttpClient pour ClaudeTranslationProvider
        builder.Services.AddHttpClient<ClaudeTranslationProvider>();

        // Services de traduction CENTRALISÉS
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Translation.ITranslationCacheService,
            NorraRia.Datas.Common.Services.Translation.TranslationCacheService>();
        builder.Services.AddScoped<ClaudeTranslationProvider>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Translation.ITranslationService,
            NorraRia.Datas.Common.Services.Translation.TranslationService>();
        WriteLog("Translation services registered");

        // Services de tracking AI/Tokens
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.AI.IAIUsageTrackingService,
            NorraRia.Datas.Common.Services.AI.AIUsageTrackingService>();
        builder.Services.AddScoped<NorraRia.Datas.Databases.AI.IAIUsageRepository,
            NorraRia.Datas.Databases.AI.AIUsageRepository>();
        WriteLog("AI Tracking services registered");

        // AI Configuration Encryption Service (with BackgroundService to process queue)
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.AI.AIConfigurationEncryptionService>();
        builder.Services.AddHostedService<NorraRia.Datas.Common.Services.AI.AIConfigurationEncryptionHostedService>();
        WriteLog("AI Configuration Encryption service registered");

        // Register the V2 RSS orchestrator as the primary implementation
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.SecureRssOrchestratorV2>();
        builder.Services.AddScoped<IRssOrchestrator, NorraRia.Datas.Common.Services.Implementations.RSS.SecureRssOrchestratorV2>();
        
        // Register RSS pipeline steps for V2 orchestrator
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.SecurityValidationStepV2>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.MappingDetectionStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.TransformationStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.PluginExecutionStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.HtmlSanitizationStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.TranslationStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.MediaProcessingStep>();
        builder.Services.AddScoped<NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps.PersistenceStep>();
        
        WriteLog("Registered RSS V2 orchestrator and all pipeline steps");

        // ============================================================
        // INTEGRATED PLUGIN SYSTEM - CRITICAL FOR EXTERNAL PLUGINS
        // ============================================================

        // Fichiers des plugins, que UnifiedPluginManager leur passe
        builder.Services.AddSingleton<IPluginFileService, NorraRia.Datas.Common.Services.Plugins.PluginFileService>();

        // Register PluginFileExchangeService first (required dependency)
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService>>();
            var exchangePath = Path.Combine(AppConfig.Configuration.applicationDir, "FenleVia");
            logger.LogInformation("Initializing PluginFileExchangeService with path: {Path}", exchangePath);
            return new NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService(logger, exchangePath, null);
        });
        
        // Register the core dynamic plugin loader for external plugins (REQUIRED for external plugins)
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.IPluginLoader, 
            NorraRia.Datas.Common.Services.Plugins.DynamicPluginLoader>();

        // Register the unified plugin manager with file exchange support
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.IUnifiedPluginManager>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<NorraRia.Datas.Common.Services.Plugins.UnifiedPluginManager>>();
            var config = provider.GetRequiredService<IConfiguration>();
            var pluginLoader = provider.GetRequiredService<NorraRia.Datas.Common.Services.Plugins.IPluginLoader>();
            var fileExchangeService = provider.GetService<NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService>();
            
            // Use full constructor with all dependencies for UnifiedPluginManager
            var manager = new NorraRia.Datas.Common.Services.Plugins.UnifiedPluginManager(
                provider, config, logger, pluginLoader);
            
            if (fileExchangeService != null)
            {
                manager.SetFileExchangeService(fileExchangeService);
                logger.LogInformation("File exchange service configured in UnifiedPluginManager");
            }
            
            return manager;
        });
        
        // WebContentEnricherUniversalPlugin (remplace le legacy WebContentEnricherPlugin)
        builder.Services.AddScoped<IRssUniversalPlugin, WebContentEnricherUniversalPlugin>();
        
        // RSS.app API client
        builder.Services.AddScoped<IRssAppRateLimiterRepository, RssAppRateLimiterRepository>();
        builder.Services.AddScoped<DistributedRssAppRateLimiter>();
        builder.Services.AddHttpClient("RssAppClient", client =>
        {
            client.BaseAddress = new Uri("https://rss.app/api/v1/");
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        builder.Services.AddScoped<IRssAppClient, RssAppClient>();
        WriteLog("RSS.app client registered");
        builder.Services.AddScoped<IRssUniversalPlugin, RssAppIntegrationPlugin>();
        WriteLog("RSS.app integration plugin registered");

        WriteLog("Registered shared services for DRY/SOLID compliance");
        
        // Container configuration service for recordset container management
        builder.Services.AddScoped<IContainerConfigurationService, ContainerConfigurationService>();
        builder.Services.AddScoped<IRecordSetAdministrationService, NorraRia.Datas.Common.Services.Implementations.RecordSet.ImprovedRecordSetAdministrationService>();
        builder.Services.AddScoped<IRecordSetPathService, RecordSetPathService>();
        builder.Services.AddScoped<IRecordSetLifecycleService, RecordSetLifecycleService>();
        WriteLog("Using ImprovedRecordSetAdministrationService with proper cache reading");
        
        // RecordSet Cache Cleanup Service - for cache cleaning and reset operations
        builder.Services.AddScoped<IRecordSetCleanupService, NorraRia.Datas.Common.Services.RecordSetCleanupService>();
        WriteLog("Added IRecordSetCleanupService for cache cleaning and reset");
        
        // RecordSet Metadata Service - refactored metadata management
        builder.Services.AddScoped<IRecordSetMetadataService, RecordSetMetadataService>();
        WriteLog("Added IRecordSetMetadataService for refactored metadata management");
        
        WriteLog("RecordSetCleanupService disabled - cleanup now handled by RecordSetUpdateTask");
        
        WriteLog("Configuring DataHub services");
        
        // Determine if this is the DataHub server or client
        var isDataHubServer = builder.Configuration.GetValue<bool>("DataHub:IsDataHubServer", false);
        var centralServerUrl = builder.Configuration.GetValue<string>("DataHub:CentralServerUrl", "");
        // Activation RssApp depuis appsettings
        bool rssAppEnabled = builder.Configuration.GetValue<bool>("RssApp:Enabled", false);
        
        // Register DataHub repository has to be done carefully to avoid circular dependencies
        // Use a factory method to create the instance when needed
        builder.Services.AddScoped<IDataHubRepository>(provider =>
        {
            var config = provider.GetRequiredService<ITVToolsConfiguration>();
            var logger = provider.GetRequiredService<ILogger<DataHubRepository>>();
            return new DataHubRepository(config, logger);
        });
        
        // Register RSS Pipeline V2 services (pure logic, no network dependencies)
        NorraRia.Datas.Common.Extensions.ServiceCollectionExtensions.AddRssPipelineV2Core(builder.Services);
        
        // Enregistrement des services avancés DataHub
        builder.Services.AddScoped<IDataHubSyncService, DataHubSyncService>();
        builder.Services.AddScoped<IDataHubTestService, DataHubTestService>();
        
        // Register DataHub client proxy service - this is always useful as it allows a server to act as a client too
        builder.Services.AddScoped<IDataHubProxyService, DataHubProxyService>();
        
        // Register PPC Command Direct SQL service
        builder.Services.AddScoped<IPPCCommandDirectSQLService, PPCCommandDirectSQLService>();
        WriteLog("PPCCommandDirectSQLService registered for SQL-based PPC command persistence (new mode)");
        
        // Register Admin Session service for SQL-based admin session management
        builder.Services.AddScoped<IAdminSessionService, AdminSessionService>();
        WriteLog("AdminSessionService registered for SQL-based admin session management");
        
        // Register Legacy Web Service Client for OTA commands
        builder.Services.AddScoped<ILegacyWebServiceClient, LegacyWebServiceClient>();
        WriteLog("LegacyWebServiceClient registered for OTA command sending with NTLM/cert support");
        
        WriteLog($"DataHub base services registered. Mode: {(isDataHubServer ? "Server" : "Client")}");
        
        // API Keys repository for DataHub client-server authentication
        // CRITIQUE: Charger sur TOUS les serveurs car on doit toujours pouvoir déchiffrer nos propres clés
        builder.Services.AddScoped<IDataHubApiKeyRepository, DataHubApiKeyRepository>();
        builder.Services.AddScoped<ApiKeyDecryptionService>();
        WriteLog("DataHub API Keys repository and decryption service registered (needed for key management on all servers)");
        
        // DataHub server-side specific services
        if (isDataHubServer)
        {
            builder.Services.AddHostedService<NorraRia.Datas.Common.Services.DataHub.Implementations.DataHubSyncHostedService>();
            
            WriteLog("DataHub server-specific services registered (sync hosted service)");
        }
        
        // Client-side DataHub services registration (only if client mode)
        if (!isDataHubServer && !string.IsNullOrEmpty(centralServerUrl))
        {
            WriteLog($"Registering DataHub client mode. Central server: {centralServerUrl}");
            
            try
            {
                // Enregistrer le HttpClient pour la communication avec le serveur central
                builder.Services.AddHttpClient("DataHubClient", client =>
                {
                    // The URL must be absolute. It is parsed only when the named client is first
                    // created, not at startup, so a bad value surfaces on first DataHub use.
                    client.BaseAddress = new Uri(centralServerUrl);
                    client.Timeout = TimeSpan.FromSeconds(30);
                });
                
                WriteLog("DataHub HttpClient registered");
                
                // Enregistrer le service client DataHub
                builder.Services.AddScoped<IDataHubClientService, DataHubClientService>();
                WriteLog("DataHub client service registered");

                // Le seul client de ce service : le plugin qui passe par le serveur central avant le téléchargement (PreDownload)
                builder.Services.AddScoped<IRssUniversalPlugin, DataHubIntegrationPlugin>();
                WriteLog("DataHub integration plugin registered");
                
                // Fonctionnalités serveur RSS non disponibles sur les spokes
                WriteLog("DataHub client mode - RSS.app features not available");
                
                WriteLog($"DataHub client services registered successfully. Central server: {centralServerUrl}");
            }
            catch (Exception ex)
            {
                // This writes to the console as well as logging, because startup logging may not
                // be usable if registration fails. The rethrow then stops startup.
                Console.WriteLine($"[CRITICAL] Error registering DataHub client services: {ex}");
                throw;
            }
        }
        
        WriteLog("DataHub configuration completed successfully");

        // Health checks (le check DataHub sert aussi à la readiness)
        builder.Services.AddHealthChecks()
            .AddCheck<DataHubHealthCheck>("datahub", tags: new[] { "datahub", "ready" });
        WriteLog("Health checks registered");

        // Nettoyage du contenu
        builder.Services.AddScoped<IContentSanitizer, SimpleContentSanitizer>();

        // ================================================================================
        // PLUGIN SYSTEM (PLUGIN-FIRST v2.0 – compatible i/o desktop)
        // ================================================================================

        // Dynamic plugin loader — required for external plugins
        try
        {
            builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.IPluginLoader,
                NorraRia.Datas.Common.Services.Plugins.DynamicPluginLoader>();
            WriteLog("DynamicPluginLoader registered");
        }
        catch (Exception ex)
        {
            WriteLog("DynamicPluginLoader not available: " + ex.Message);
        }

        // Unified plugin manager with external plugin support
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.IUnifiedPluginManager>(provider =>
        {
            var config = provider.GetRequiredService<IConfiguration>();
            var logger = provider.GetRequiredService<ILogger<NorraRia.Datas.Common.Services.Plugins.UnifiedPluginManager>>();
            // Get service provider directly to avoid recursion
            var serviceProviderLocal = provider;
            // GetService may return null here, in which case the manager is built without a
            // loader.
            var pluginLoader = provider.GetService<NorraRia.Datas.Common.Services.Plugins.IPluginLoader>();
            var manager = new NorraRia.Datas.Common.Services.Plugins.UnifiedPluginManager(serviceProviderLocal, config, logger, pluginLoader);

            // The flag is only logged here. Whether external plugins actually load depends on what
            // UnifiedPluginManager does with the configuration it receives.
            bool enableExternal = config.GetValue<bool>("Plugins:EnableExternalPlugins", false);
            if (enableExternal)
                logger.LogInformation("External plugins are enabled");
            else
                logger.LogInformation("External plugins are disabled by configuration");

            return manager;
        });

        // ================================================================================
        // PluginFileExchangeService : chemin TVToolsBlazor (plugins uploadés là)
        // ================================================================================
        builder.Services.AddSingleton<NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService>>();
            var serviceProviderLocal = provider;
            // TVToolsBlazor est à côté de FenleVia dans rootdata
            var baseDir = Path.GetDirectoryName(AppConfig.Configuration.applicationDir)!;
            var exchangePath = Path.Combine(baseDir, "TVToolsBlazor");
            logger.LogInformation("PluginFileExchangeService using path: {Path}", exchangePath);
            return new NorraRia.Datas.Common.Services.Plugins.PluginFileExchangeService(logger, exchangePath, serviceProviderLocal);
        });

        // ================================================================================
        // RSS.APP — Rendu social (Instagram/YouTube/LinkedIn/Facebook/barres latérales)
        // Activation : appsettings → RssApp:Enabled = true
        // ================================================================================
        builder.Services.Configure<NorraRia.Datas.Common.Services.RssApp.Models.RssAppSettings>
            (builder.Configuration.GetSection("RssApp"));
        builder.Services.AddScoped<IRssAppRateLimiterRepository, RssAppRateLimiterRepository>();
        builder.Services.AddScoped<DistributedRssAppRateLimiter>();

        // Each IRssUniversalPlugin registration adds an entry for enumeration. When this flag is
        // true, the client is re-registered as a typed client; RssAppIntegrationPlugin keeps its
        // earlier unconditional registration.
        if (rssAppEnabled)
        {
            builder.Services.AddHttpClient<IRssAppClient, RssAppClient>();
            WriteLog("RSS.app integration enabled");
        }
        else
        {
            WriteLog("RSS.app integration disabled (Enabled=false)");
        }

        WriteLog("init FenleVia P4");

        // Le service LocalizationService
        builder.Services.AddSingleton<ILocalizationService>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<NorraRia.Datas.Common.Services.Implementations.LocalizationService>>();
            var localizationDirectory = Path.Combine(AppConfig.Configuration.applicationDir, "Resources", "Localization");

            return new NorraRia.Datas.Common.Services.Implementations.LocalizationService(logger, localizationDirectory);
        });

        // Enregistrement du service unifié TVToolsConfiguration
        builder.Services.AddSingleton<ITVToolsConfiguration>(serviceProvider =>
        {
            var logger = serviceProvider.GetRequiredService<ILogger<Program>>();
            var cryptoService = serviceProvider.GetRequiredService<ICryptoService>();
            var tvtConfiguration = new TVToolsConfiguration(cryptoService, logger);
            // Initialization runs when the singleton is first resolved, not while building the
            // host. A failure therefore surfaces as an exception on that first request, or at the
            // startup database update in server mode.
            if (!tvtConfiguration.Initialize(localDir, TVToolsDir, "log"))
            {
                logger.LogError("Failed to initialize TVTools config: {Error}", tvtConfiguration.Error);
                throw new InvalidOperationException("Failed to initialize TVTools config: " + tvtConfiguration.Error);
            }
            return tvtConfiguration;
        });

        WriteLog("init FenleVia P5");

        // Ajout des contrôleurs API MVC avec configuration JSON serialization
        builder.Services.AddControllersWithViews().AddJsonOptions(options =>
        {
            // Configuration complète de JsonSerializerOptions
            options.JsonSerializerOptions.PropertyNamingPolicy = null; // Préserve la casse des propriétés
            options.JsonSerializerOptions.WriteIndented = true; // Pour le debug lisible
        });

        // Utiliser le certificat X509 comme clé de signature
        var publicKey = certificate.GetRSAPublicKey();
        // A certificate without an RSA key returns null here. This explicit throw gives a readable
        // startup error.
        if (publicKey == null)
            throw new InvalidOperationException("Le certificat ne contient pas de clé RSA publique");
            
        var key = new RsaSecurityKey(publicKey);

        // Authentification avec clé X509 et support API Key+JWT
        builder.Services.AddAuthentication(options =>
        {
            // The default scheme is the policy scheme below. Each request is forwarded to Bearer,
            // ApiKey or DataHub according to its headers.
            options.DefaultScheme = "ApplicationScheme";
        })
        .AddJwtBearer("Bearer", options =>
        {
            // Configuration JWT Bearer
            options.RequireHttpsMetadata = !builder.Environment.IsDevelopment();
            // With SaveToken set, the validated raw token stays available on the authentication
            // properties for later use in the request.
            options.SaveToken = true;

            // Paramètres de validation JWT avec le certificat X509
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidAudience = AppConfig.Configuration.audience,
                ValidIssuer = AppConfig.Configuration.issuer,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                LifetimeValidator = ValidateTokenLifetime,
                IssuerSigningKey = key
            };
            
            // Normalisation du token reçu
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // This handler only rewrites tokens. It changes context.Token only when a
                    // three-segment token contains '+' or '/'. In every other case context.Token
                    // keeps its incoming value, and the JWT handler then reads the Authorization
                    // header itself.
                    var token = context.Token;
                    
                    // Si pas de token fourni, essayer de l'extraire du header Authorization
                    if (string.IsNullOrEmpty(token))
                    {
                        var authorizationHeader = context.Request.Headers["Authorization"].FirstOrDefault();
                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        {
                            // The 7 is the length of "Bearer ", including the trailing space. The
                            // StartsWith check above ignores case, so "bearer x" is accepted the
                            // same way.
                            token = authorizationHeader.Substring(7).Trim(); // Enlever "Bearer " et nettoyer
                        }
                    }
                    
                    // Convertir les caractères Base64 standard en URL-safe si c'est un token JWT
                    if (!string.IsNullOrEmpty(token) && token.Contains('.'))
                    {
                        // A worked example: the segment "ab+c/d==" becomes "ab-c_d". A token that
                        // is already URL-safe never enters this branch, so it is passed on exactly
                        // as received.
                        if (token.Contains('+') || token.Contains('/'))
                        {
                            // Reconstituer le JWT segment par segment
                            var parts = token.Split('.');
                            // Only three-part tokens (header.payload.signature) are rebuilt. A
                            // token with any other number of dots is left untouched and fails
                            // validation on its own terms.
                            if (parts.Length == 3)
                            {
                                var fixedParts = new string[3];
                                for (int i = 0; i < 3; i++)
                                {
                                    fixedParts[i] = parts[i]
                                        .Replace('+', '-')    // + → - (URL-safe)
                                        .Replace('/', '_')    // / → _ (URL-safe)
                                        .TrimEnd('=');        // Supprimer padding
                                }
                                context.Token = string.Join(".", fixedParts);
                            }
                        }
                    }
                    
                    return Task.CompletedTask;
                }
            };
        })
        .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(
            "ApiKey", 
            null)
        .AddPolicyScheme("ApplicationScheme", "JWT or ApiKey", options =>
        {
            // Selects the scheme per request. X-API-Key takes priority: if both X-API-Key and
            // X-DataHub-API-Key are sent, the request goes to "ApiKey" and the DataHub handler
            // never sees it. Any request with neither header falls through to "Bearer", including
            // requests that carry no credentials at all.
            options.ForwardDefaultSelector = context =>
            {
                // Si le header X-API-Key ou X-DataHub-API-Key est présent, utiliser le schéma ApiKey ou DataHub
                if (context.Request.Headers.ContainsKey("X-API-Key") || 
                    context.Request.Headers.ContainsKey("X-DataHub-API-Key"))
                {
                    // The "DataHub" name must match the scheme registered further down through the
                    // second AddAuthentication call. Renaming either one makes the forward target
                    // unknown, and authentication then fails at request time instead of at
                    // startup.
                    return context.Request.Headers.ContainsKey("X-API-Key") ? "ApiKey" : "DataHub";
                }

                // Sinon utiliser JWT
                return "Bearer";
            };
        });
        
        // Ajouter DataHub authentication scheme
        builder.Services.AddAuthentication()
        .AddScheme<DataHubAuthenticationOptions, DataHubAuthenticationHandler>(
            "DataHub", 
            options =>
            {
                options.EnableDebugLogging = builder.Environment.IsDevelopment();
                // Validation results are cached for 60 seconds, so a revoked DataHub key can keep
                // working for up to a minute.
                options.CacheValidationSeconds = 60; // Cache validation for 1 minute
            });
        
        WriteLog("DataHub authentication configured");

        // Configuration CORS à partir des origines configurées
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("_allowedOrigins", builder =>
            {
                // Utiliser les origines CORS depuis la configuration
                var allowedOrigins = AppConfig.Configuration.corsOrigin.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(o => o.Trim())
                    .Where(o => !string.IsNullOrWhiteSpace(o))
                    .ToArray();
                
                // AllowCredentials requires explicit origins, because a wildcard cannot be
                // combined with credentials. Every origin that sends credentials must appear in
                // corsOrigin. SetPreflightMaxAge lets browsers reuse a preflight answer for an
                // hour.
                builder
                    .WithOrigins(allowedOrigins)
                    .WithHeaders("Content-Type", "Authorization", "X-Requested-With", "Accept", "Origin", "X-API-Key", "X-API-Format", "X-DataHub-API-Key")
                    .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS")
                    .AllowCredentials()
                    .SetPreflightMaxAge(TimeSpan.FromHours(1));
            });
        });

        // Endpoints API explorer
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            // Swagger documentation for TVTools API with authentication support
            c.SwaggerDoc("v1", new OpenApiInfo
            {
                Title = "TVTools Digital Signage API",
                Version = "v1",
                Description = @"### Authentication
The API uses JWT Bearer tokens for authentication. 

To authorize:
1. Obtain your JWT token through the authentication service
2. Click on the 'Authorize' button at the top right
3. Enter your token with format: 'Bearer your_token_here'
4. All subsequent requests will include your token

### Response Formats
This API supports different response formats via the X-API-Format header:
- mcp: Format for AI/automation interfaces
- tvtang: Raw format for compatibility
- normal: Structured format separating directories and files
- legacy: Legacy format"
            });
            
            // Résoudre les conflits d'actions (modèles en double)
            c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
            
            // Ajouter la configuration d'authentification JWT pour Swagger
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey,
                Scheme = "Bearer",
                BearerFormat = "JWT",
                In = ParameterLocation.Header,
                Description = @"JWT Authorization header using the Bearer scheme.
                    Enter 'Bearer' [space] and then your token in the text input below.
                    Example: 'Bearer 12345abcdef'"
            });

            // Ajouter l'exigence de sécurité pour tous les endpoints
            c.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        // The Id must match the "Bearer" definition name above, or Swagger UI will
                        // not attach the token to requests.
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        }
                    },
                    new string[] { }
                }
            });

            // Documentation inclusion predicate
            c.DocInclusionPredicate((docName, apiDesc) => true);

            // Exclure les pages Razor du Swagger (UI auto-générée, pas pour API)
            c.DocumentFilter<ExcludeRazorPagesFilter>();
            
            // Cacher le schéma pour simplifier la documentation
            c.DocumentFilter<HideSchemaDocumentFilter>();
            
            // Inclure les commentaires XML pour documentation
            try
            {
                var xmlFilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFilename);
                // The XML file exists only when documentation output is enabled for the build.
                // Without it, Swagger still works, just without summaries.
                if (File.Exists(xmlPath))
                {
                    c.IncludeXmlComments(xmlPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Swagger XML comments error: {ex.Message}");
            }
            
            // Documentation des endpoints Media avec uploads multipart
            c.DocumentFilter<MediaEndpointFilter>();
            
            // Mapper ProblemDetails correctement sans avertissements
            c.MapType<ProblemDetails>(() => new OpenApiSchema
            {
                Type = "object",
                Properties = new Dictionary<string, OpenApiSchema>
                {
                    ["type"] = new OpenApiSchema { Type = "string" },
                    ["title"] = new OpenApiSchema { Type = "string" },
                    ["status"] = new OpenApiSchema { Type = "integer", Format = "int32" },
                    ["detail"] = new OpenApiSchema { Type = "string" },
                    ["instance"] = new OpenApiSchema { Type = "string" },
                    ["extensions"] = new OpenApiSchema
                    {
                        Type = "object",
                        AdditionalProperties = new OpenApiSchema { Type = "object" }
                    }
                }
            });
        });

        var app = builder.Build();
        WriteLog("init FenleVia P6");
        
        // Update database structure and initialize plugin manager on startup if DataHub server
        if (isDataHubServer)
        {
            using (var scope = app.Services.CreateScope())
            {
                var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();
                
                // A failure here is logged and startup continues, so the API can run against an
                // older schema.
                try
                {
                    WriteLog("Updating DataHub database structure...");
                    var databaseUpdater = scope.ServiceProvider.GetRequiredService<IUpdateDatabaseStructure>();
                    // A non-empty result is treated as a warning, not a failure. Only an exception
                    // counts as an error.
                    var updateResult = await databaseUpdater.UpdateDatabaseDefinitionSQLAsync();
                    
                    if (!string.IsNullOrEmpty(updateResult))
                    {
                        logger.LogWarning("Database structure update warning: {Result}", updateResult);
                        WriteLog($"Database update warning: {updateResult}");
                    }
                    else
                    {
                        logger.LogInformation("Database structure updated successfully");
                        WriteLog("Database structure updated successfully");
                    }

                    // The devices database has no migration of its own: its tables are created here too.
                    var devicesUpdated = await scope.ServiceProvider.GetRequiredService<IUpdateDatabaseDevicesStructure>().UpdateDatabaseDefinitionSQLAsync();
                    WriteLog($"Devices database structure updated: {devicesUpdated}");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Database structure update error");
                    WriteLog($"Database update error: {ex.Message}");
                }
                
                // Initialize unified plugin manager with external plugin support
                try
                {
                    WriteLog("Initializing plugin manager...");
                    var pluginManager = scope.ServiceProvider.GetRequiredService<NorraRia.Datas.Common.Services.Plugins.IUnifiedPluginManager>();
                    // The manager resolved here is the last registered factory, and it is a
                    // singleton. Initialization therefore applies to the instance every later
                    // request receives.
                    await pluginManager.InitializeAsync();
                    WriteLog("Plugin manager initialized successfully");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Plugin manager initialization error");
                    WriteLog($"Plugin manager initialization error: {ex.Message}");
                }
            }
        }

        WriteLog("init FenleVia P7");

        // The order of this middleware chain matters. CORS comes before static files so that those
        // responses carry CORS headers. Authentication must precede authorization, and both
        // precede the context and IP whitelist middleware, which read the authenticated user.
        app.UseHttpsRedirection();

        // PathBase optionnel depuis la configuration
        var applicationBasePath = app.Configuration["ApplicationBasePath"];
        if (!string.IsNullOrEmpty(applicationBasePath))
        {
            // UsePathBase only strips a matching prefix. Requests without the prefix still reach
            // routing with their full path.
            app.UsePathBase("/" + applicationBasePath);
            WriteLog("PathBase configured: /" + applicationBasePath);
        }
        
        app.UseCors("_allowedOrigins");

        // Enable static files with proper configuration
        var provider = new FileExtensionContentTypeProvider();
        // These entries override or add MIME types on top of the built-in table. ".mjs" is needed
        // so that browsers accept ES modules, which are refused when served with the wrong type.
        provider.Mappings[".js"] = "application/javascript";
        provider.Mappings[".mjs"] = "application/javascript";  // ES modules
        provider.Mappings[".json"] = "application/json";
        provider.Mappings[".css"] = "text/css";
        provider.Mappings[".woff"] = "font/woff";
        provider.Mappings[".woff2"] = "font/woff2";
        
        app.UseStaticFiles(new StaticFileOptions
        {
            ContentTypeProvider = provider,
            OnPrepareResponse = ctx =>
            {
                // Cache long pour les bibliothèques partagées
                if (ctx.Context.Request.Path.StartsWithSegments("/_content"))
                {
                    // 31536000 seconds is 365 × 86400, i.e. one year. This is applied only under
                    // /_content.
                    ctx.Context.Response.Headers.Append("Cache-Control", "public,max-age=31536000");
                }
            }
        });

        app.UseRouting();

        // Localization Middleware
        app.UseMiddleware<LocalizationMiddleware>();

        // UseRouting runs first so that authorization can read endpoint metadata such as
        // [Authorize].
        app.UseAuthentication();

        app.UseAuthorization();

        // API Execution Context Middleware (must be after authentication/authorization to capture user info)
        app.UseMiddleware<ApiExecutionContextMiddleware>();

        // IP Whitelist Middleware must run AFTER Authentication/Authorization
        app.UseMiddleware<IpWhitelistMiddleware>();

        // Swagger
        var enableSwagger = builder.Configuration.GetValue<bool>("Swagger:Enabled", true);
        
        try
        {
            if (enableSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(c =>
                {
                    // The JSON path is absolute and includes "/FenleVia". It matches only
                    // when the app is served under that base path.
                    c.SwaggerEndpoint("/FenleVia/swagger/v1/swagger.json", "TVTools API");
                    c.RoutePrefix = "swagger";
                });
                
                // Log status
                var requireIpWhitelist = builder.Configuration.GetValue<bool>("Swagger:RequireIpWhitelist", false);
                var allowedIps = builder.Configuration.GetValue<string>("Swagger:AllowedIPs", "");
                WriteLog($"[Swagger] Enabled - IP whitelist: {(requireIpWhitelist ? "YES" : "NO")}, Allowed IPs: {allowedIps}");
            }
            else
            {
                WriteLog("[Swagger] Disabled via configuration");
            }
        }
        catch (Exception exc)
        {
            WriteLog($"Swagger configuration error: {exc.Message}");
        }

        app.MapControllers();
        app.MapControllerRoute("default", "{controller}/{action=Index}");

        // Endpoints Health Check pour vérification de liveness (/health)
        app.MapHealthChecks("/health");

        // Endpoint Readiness check - vérifie que le DataHub est prêt (base de données connectée)
        app.MapHealthChecks("/health/ready", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
        {
            Predicate = (check) => check.Tags.Contains("ready")
        });

        WriteLog("Health check endpoints mapped: /health, /health/ready");

        WriteLog("init FenleVia Fin OK - VERSION 2.1.0 - SOLUM SYNC LOGGING ENHANCED");
        app.Run();
    }

    // Valide la durée de vie d'un token JWT : valide tant que la date d'expiration n'est pas atteinte
    internal static bool ValidateTokenLifetime(DateTime? notBefore, DateTime? expires, SecurityToken securityToken, TokenValidationParameters validationParameters)
    {
        // Setting a custom LifetimeValidator replaces the library's built-in lifetime check, so
        // the clock-skew allowance does not apply here. notBefore is ignored. A token with no
        // expiry is rejected, and a token is refused from the exact instant it expires.
        if (expires.HasValue && DateTime.UtcNow < expires.Value)
        {
            return true;
        }
        return false;
    }


    //
    // Logging optimisé : utilise un compteur pour éviter la vérification répétée de la taille
    // et pour limiter l'accès disque à chaque log
    //
    static void WriteLog(string mes)
    {
        // Every logging failure is swallowed, so a missing c:\tvtools\webaccessAPI folder silently
        // disables this startup log without stopping the application.
        try
        {
            const string logFile = @"c:\tvtools\webaccessAPI\LogUpload.txt";

            // Vérifie la taille du fichier seulement tous les X log (ici 10000 pour limiter l'accès)
            if (File.Exists(logFile))
            {
                // The size check runs on roughly one call in ten thousand, and only while the file
                // exists. Between checks the file can grow past the limit. The counter is static
                // and not synchronised; it only decides when the check runs.
                if (++logfileFois > 10000)
                {
                    logfileFois = 0;
                    long size = 0;
                    var fi = new FileInfo(logFile);
                    size = fi.Length;
                    // The limit is 5 * 1024 * 1024 = 5242880 bytes. Past it, the file is deleted
                    // outright rather than trimmed, and the AppendText call right after recreates
                    // it with this one line.
                    if (size > 5 * 1024 * 1024) // 5 Mo max
                    {
                        File.Delete(logFile);
                    }
                }

                using (StreamWriter sw = File.AppendText(logFile))
                {
                    sw.WriteLine(DateTime.Now + ": " + mes);
                }
            }
            else
            {
                using (StreamWriter sw = File.CreateText(logFile))
                {
                    sw.WriteLine(DateTime.Now + ": " + mes);
                }
            }
        }
        catch
        {
            // Ignore all logging errors
        }
    }

    /// <summary>
    /// Génère une clé de chiffrement déterministe basée sur l'empreinte du certificat (16 bytes)
    /// </summary>
    /// <param name="certificate">Certificat X509 parent</param>
    /// <returns>Clé encodée en Base64 (24 caractères pour 16 bytes)</returns>
    internal static string ExtractEncryptionKeyFromCertificate(X509Certificate2 certificate)
    {
        // A null certificate does not throw. It returns a fixed string instead, and that string is
        // not derived from any certificate.
        if (certificate == null)
            return "FALLBACK_KEY_PLACEHOLDER"; // Fallback constant
            
        // The key depends only on the certificate hash, so the same .pfx always produces the same
        // key. Replacing the certificate changes the key, and so changes anything derived from it.
        var certHash = certificate.GetCertHash();
        
        // Utiliser SHA-256 sur le hash du certificat
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            var hash = sha256.ComputeHash(certHash);
            var keyBytes = new byte[16];
            // A worked example: SHA-256 yields 32 bytes, of which the first 16 are kept. Base64 of
            // 16 bytes is 24 characters, ending in "==".
            Array.Copy(hash, keyBytes, 16); // Prendre les 16 premiers bytes
            return Convert.ToBase64String(keyBytes);
        }
    }
}
