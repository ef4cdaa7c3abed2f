using System;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Datas.Common.Security.Http;
using NorraRia.Datas.Common.Security.Pipeline;
using NorraRia.Datas.Common.Security.Validation;
using NorraRia.Datas.Common.Security.Xml;
using NorraRia.Datas.Common.Services.Implementations.RSS;
using NorraRia.Datas.Common.Services.Interfaces.RSS;

namespace NorraRia.Datas.Common.Security
{
    /// <summary>
    /// Configuration simple du pipeline de sécurité
    /// </summary>
    public static class SimpleSecuritySetup
    {
        /// <summary>
        /// Ajoute le pipeline de sécurité complet
        /// </summary>
        public static IServiceCollection AddSecurityPipeline(this IServiceCollection services)
        {
            // URL Validator pour protéger contre SSRF
            services.AddSingleton<IUrlValidator, UrlValidator>();
            
            // Secure HTTP Client
            services.AddHttpClient<ISecureHttpClient, SecureHttpClient>(client =>
            {
                // SecureDefaults.TIMEOUT_SECONDS is 15 s. A SecurityOverrides timeout registered
                // later does not change this already-configured client.
                client.Timeout = TimeSpan.FromSeconds(SecureDefaults.TIMEOUT_SECONDS);
                client.DefaultRequestHeaders.Add("User-Agent", "TVTools Secure Client 1.0");
            });
            
            // Secure XML Parser
            services.AddSingleton<ISecureXmlParser, SecureXmlParser>();
            
            // Secure Data Pipeline
            services.AddSingleton<ISecureDataPipelineService, SecureDataPipelineService>();
            
            // Configuration globale de XmlSecurityHelper (backward compatibility)
            services.AddSingleton<IXmlSecurityHelper, XmlSecurityHelperService>();
            
            // 🔐 SecureRssOrchestratorV2 pour parsing RSS/XML sécurisé complet (RSS 0.91, 1.0, 2.0, Atom)
            services.AddSingleton<IRssOrchestrator, SecureRssOrchestratorV2>();
            
            return services;
        }

        /// <summary>
        /// Ajoute le pipeline de sécurité avec configuration personnalisée
        /// </summary>
        public static IServiceCollection AddSecurityPipeline(this IServiceCollection services, 
            int? timeoutSeconds = null, 
            int? maxSizeMB = null)
        {
            // Registers everything the base method registers, then optionally adds a
            // SecurityOverrides singleton. Nothing shown here reads that singleton.
            AddSecurityPipeline(services);
            
            // Overrides are registered only when at least one value is given. The missing one
            // falls back to its default. Example with only a timeout: MAX_DOWNLOAD_SIZE 10_485_760
            // / 1024 / 1024 = 10, then 10 * 1024 * 1024 gives back 10_485_760 bytes. The
            // multiplication is done in int before widening to long, so maxSizeMB values of 2048
            // or more overflow.
            if (timeoutSeconds.HasValue || maxSizeMB.HasValue)
            {
                services.AddSingleton(new SecurityOverrides
                {
                    TimeoutSeconds = timeoutSeconds ?? SecureDefaults.TIMEOUT_SECONDS,
                    MaxSizeBytes = (maxSizeMB ?? (SecureDefaults.MAX_DOWNLOAD_SIZE / 1024 / 1024)) * 1024 * 1024
                });
            }
            
            return services;
        }
    }
    
    /// <summary>
    /// Valeurs par défaut sécurisées
    /// </summary>
    public static class SecureDefaults
    {
        public const bool ENABLE_URL_VALIDATION = true;
        public const bool PROHIBIT_DTD = true;
        /// <summary>
        /// 10_000_000 characters is not the same as MAX_DOWNLOAD_SIZE, which is 10_485_760 bytes,
        /// even though both are labelled 10MB.
        /// </summary>
        public const int MAX_XML_SIZE = 10_000_000; // 10MB
        public const int MAX_XML_DEPTH = 100;
        public const int TIMEOUT_SECONDS = 15;
        public const int MAX_DOWNLOAD_SIZE = 10_485_760; // 10MB
        public const int RATE_LIMIT_PER_MINUTE = 10;
        public static readonly string[] BLOCKED_DOMAINS = Array.Empty<string>();
        public static readonly int[] ALLOWED_PORTS = { 80, 443, 8080, 8443 };
        public static readonly string[] ALLOWED_HTML_TAGS = 
        {
            "b", "i", "u", "br", "p", "strong", "em", "span", "div"
        };
    }
    
    /// <summary>
    /// Configuration override pour personnaliser les paramètres
    /// </summary>
    public class SecurityOverrides
    {
        public int TimeoutSeconds { get; set; }
        public long MaxSizeBytes { get; set; }
    }
}
