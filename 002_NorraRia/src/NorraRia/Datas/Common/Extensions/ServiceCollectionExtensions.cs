using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Common.Services;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Common.Services.Plugins;
using NorraRia.Datas.Common.Services.Shared;
using NorraRia.Datas.Common.Security.Xml;
using NorraRia.Datas.Common.Security.Http;
using NorraRia.Datas.Common.Security.Pipeline;
using NorraRia.Datas.Common.Security.Validation;

namespace NorraRia.Datas.Common.Extensions
{
    /// <summary>
    /// Extensions para registração dos serviços comuns no DI container
    /// </summary>
    public static class ServiceCollectionExtensions
    {
    	/// <summary>
    	/// Adiciona os serviços do pipeline RSS V2 seguro
    	/// </summary>
    	public static IServiceCollection AddRssPipelineV2Core(this IServiceCollection services)
    	{
    		// Security services
    		AddRssSecurityServices(services);
    		
    		// Simple services
    		AddRssSimpleServices(services);

    		// Pipeline steps
    		AddRssPipelineSteps(services);

    		// Orchestrators
    		services.AddScoped<SecureRssOrchestratorV2>();
    		// The orchestrator is registered both as itself and behind IRssOrchestrator. These are
    		// separate registrations, so a scope resolving both gets two instances.
    		services.AddScoped<IRssOrchestrator, SecureRssOrchestratorV2>();

    		return services;
    	}
        
     	/// <summary>
     	/// Adiciona os serviços de segurança RSS
     	/// </summary>
     	public static IServiceCollection AddRssSecurityServices(this IServiceCollection services)
     	{
     		// Core security services
     		services.AddSingleton<ISecureXmlParser, SecureXmlParser>();
     		// These services and the XML parser above are singletons living for the whole
     		// application, so their constructors must not take scoped services such as
     		// ISecurityValidator.
     		services.AddSingleton<IUrlValidator, UrlValidator>();
     		services.AddSingleton<ISecureHttpClient, SecureHttpClient>();
     		services.AddSingleton<ISecureDataPipelineService, SecureDataPipelineService>();
     		services.AddScoped<ISecurityValidator, SecurityValidator>();

     		// Calling these methods twice adds duplicate registrations. A single resolution
     		// returns the last one, and IEnumerable resolution returns all of them.
     		return services;
     	}
        
     	/// <summary>
     	/// Adiciona os serviços simplificados RSS
     	/// </summary>
     	public static IServiceCollection AddRssSimpleServices(this IServiceCollection services)
     	{
     		// Simple services
     		services.AddScoped<IRssValidationService, RssValidationService>();
     		// These are scoped like the steps below, so within one scope they can depend on each
     		// other and on ISecurityValidator.
     		services.AddScoped<IRssMappingService, RssMappingService>();
     		services.AddScoped<IRssTransformService, RssTransformService>();
     		services.AddScoped<IRssPersistenceService, RssPersistenceService>();
     		
     		// Media processing services
     		services.AddScoped<IRssMediaMappingService, RssMediaMappingService>();
     		
     		// Field detection service
     		services.AddScoped<IRssFieldDetectionService, RssFieldDetectionService>();
     		
     		// Configuration service
     		services.AddScoped<IRssConfigurationService, RssConfigurationService>();
     		
     		// Integrated Media Processor Service
     		services.AddScoped<IRssMediaProcessor, RssMediaProcessor>();

     		return services;
     	}
        
     	/// <summary>
     	/// Adiciona os steps do pipeline RSS V2
     	/// </summary>
     	public static IServiceCollection AddRssPipelineSteps(this IServiceCollection services)
     	{
     		// Steps are registered by concrete type only, so they must be resolved by class, not
     		// through an interface.
     		services.AddScoped<SecurityValidationStepV2>();
     		services.AddScoped<MappingDetectionStep>();
     		services.AddScoped<TransformationStep>();
     		services.AddScoped<PluginExecutionStep>();
     		services.AddScoped<HtmlSanitizationStep>();
     		services.AddScoped<MediaProcessingStep>();
     		services.AddScoped<PersistenceStep>();

     		return services;
     	}

        /// <summary>
        /// Adiciona o sistema unificado de plugins
        /// </summary>
        private static IServiceCollection AddPluginSystem(this IServiceCollection services)
        {
        	services.AddSingleton<IUnifiedPluginManager, UnifiedPluginManager>();

        	return services;
        }

        /// <summary>
        /// Adiciona os serviços comuns básicos
        /// </summary>
        public static IServiceCollection AddCommonServices(this IServiceCollection services)
        {
        	// Adicionar o serviço centralizado de configuração de mídia como Singleton
        	services.AddSingleton<IMediaConfiguration, MediaConfiguration>();

        	// Adicionar o serviço centralizado de mídia
        	services.AddScoped<IMediaPathService, MediaPathService>();
        	
        	// Adicionar o serviço de parsing de dados
        	services.AddScoped<IDataParserService, DataParserService>();
        	
        	// Adicionar o serviço de preview de renderização
        	services.AddScoped<IPreviewRenderService, PreviewRenderService>();
        	
        	// Adicionar o serviço compartilhado de ContainerConfig
        	services.AddScoped<IContainerConfigSharedService, ContainerConfigSharedService>();
        	
        	// Adicionar o serviço de RecordSet shared
        	services.AddScoped<NorraRia.Datas.Common.Services.Shared.RecordSet.IRecordSetPreviewService, NorraRia.Datas.Common.Services.Shared.RecordSet.Implementations.RecordSetPreviewService>();

        	// IMediaConfiguration is a singleton, so MediaConfiguration must not depend on the
        	// scoped services in this method.
        	return services;
        }
        
        /// <summary>
        /// Adiciona os serviços do DataHub
        /// </summary>
        public static IServiceCollection AddDataHubServices(this IServiceCollection services)
        {
        	// DataHub Proxy Service - para leitura de dados via proxy
        	services.AddScoped<NorraRia.Datas.Common.Services.DataHub.Interfaces.IDataHubProxyService, NorraRia.Datas.Common.Services.DataHub.Implementations.DataHubProxyService>();
        	
        	// DataHub Sync Service - interface para serviços de sincronização
        	services.AddScoped<NorraRia.Datas.Common.Services.DataHub.Interfaces.IDataHubSyncService, NorraRia.Datas.Common.Services.DataHub.Implementations.DataHubSyncService>();
        	
        	// DataHub Hosted Service para sincronização automática
        	services.AddHostedService<NorraRia.Datas.Common.Services.DataHub.Implementations.DataHubSyncHostedService>();
        	
        	// The hosted service is started and stopped with the host and is held as a singleton,
        	// so it cannot take the scoped DataHub services through its constructor.
        	return services;
        }
        
        /// <summary>
        /// Configura opções do RSS via IOptions pattern
        /// </summary>
        public static IServiceCollection ConfigureRssOptions(this IServiceCollection services, Action<RssOptions> configure)
        {
        	// The delegate does not run here. It runs when RssOptions is first built through
        	// IOptions, after the property defaults, so it only overrides what it assigns.
        	services.Configure(configure);
        	return services;
        }
    }
    
    /// <summary>
    /// Opções de configuração RSS
    /// </summary>
    public class RssOptions
    {
    	/// <summary>
    	/// Número máximo de itens por feed (padrão: 10)
    	/// </summary>
    	public int DefaultMaxItems { get; set; } = 10;
    	
    	/// <summary>
    	/// Timeout para download de feeds em segundos (padrão: 30)
    	/// </summary>
    	public int DownloadTimeoutSeconds { get; set; } = 30;
    	
    	/// <summary>
    	/// Habilitar sistema de plugins (padrão: true)
    	/// </summary>
    	public bool EnablePlugins { get; set; } = true;
    	
    	/// <summary>
    	/// Diretório para cache de mídias RSS
    	/// </summary>
    	public string MediaCacheDirectory { get; set; } = "misc/cache/rss";
    	
    	/// <summary>
    	/// Preservar arquivos recentes (RSS_RECENT_1_, etc.)
    	/// </summary>
    	public bool PreserveRecentFiles { get; set; } = true;
    }
}
