/*
 * Universal plugin for the enrichment post-processing stage, aimed at feeds whose URL matches a
 * domain in a fixed table of XPath selectors. CanProcess checks the enabled flag, the stage, a
 * non-empty item list and a substring match of the feed URL. ProcessAsync then resolves the exact
 * host through GetDomain, looks up its selector, and passes each item with a short or missing
 * description to EnrichItemAsync. It counts the items reported as enriched and stores that count
 * in the context's plugin data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using HtmlAgilityPack;
using TVTools.Plugins.Interfaces;
using TVTools.Plugins.Interfaces.Models;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal
{
    /// <summary>
    /// Plugin universel pour enrichir le contenu des flux RSS en récupérant le contenu depuis les pages web
    /// </summary>
    public class WebContentEnricherUniversalPlugin : IRssUniversalPlugin
    {
        public string PluginId => "WebContentEnricher";
        public string Name => "WebContentEnricher";
        public string Description => "Enrichit les flux RSS en récupérant le contenu depuis les pages web liées";
        public string Version => "1.0.0";
        public string Author => "TVTools Team";
        
        /// <summary>
        /// CanProcess also rejects any other stage, so this is the only stage in which the plugin
        /// acts.
        /// </summary>
        public ProcessingStage SupportedStages => ProcessingStage.EnrichmentPostProcessing;
        
        public int Priority => 80;
        public string[] Tags => new[] { "content-enrichment", "web-scraping" };
        
        public string ConfigurationSchema => null;
        
        public bool IsEnabled { get; set; } = true;
        
        private readonly Dictionary<string, string> _xpathSelectors;
        private ILogger _logger;

        public WebContentEnricherUniversalPlugin()
        {
            _xpathSelectors = new Dictionary<string, string>
            {
                { "votrexpert.com", "//p[@class='texte']" },
                { "infos.votrexpert.com", "//p[@class='texte']" }
            };
        }

        public async Task InitializeAsync(Dictionary<string, object> configuration = null)
        {
            await Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await Task.CompletedTask;
        }

        public PluginCapabilities GetCapabilities()
        {
            // The URL patterns come from the selector keys, so adding a domain to the table also
            // advertises it here.
            return new PluginCapabilities
            {
                SupportedFormats = new HashSet<string> { "RSS", "ATOM" },
                SupportedContentTypes = new HashSet<string> { "application/rss+xml", "application/atom+xml", "text/xml" },
                SupportedUrlPatterns = new List<string>(_xpathSelectors.Keys),
                SupportedFileExtensions = new HashSet<string> { ".rss", ".xml" },
                CanProcessRawData = false,
                AlwaysProcess = false,
                ProcessingPriority = Priority,
                Description = Description
            };
        }

        public bool CanProcess(object input, UniversalPluginContext context)
        {
            if (!IsEnabled || context.CurrentStage != ProcessingStage.EnrichmentPostProcessing)
                return false;

            if (context.Items == null || !context.Items.Any())
                return false;

            // The URL is lower-cased and searched for each key, so a key found anywhere in the
            // URL, including its path or query, is enough.
            var url = context.FeedUrl?.ToLower() ?? "";
            return _xpathSelectors.Keys.Any(domain => url.Contains(domain));
        }

        public async Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context)
        {
            try
            {
                // Items is read without a null check, so this relies on CanProcess having run
                // first; if Items is null, the exception is caught below as a failure.
                _logger?.LogInformation("[{Plugin}] Starting enrichment for {Count} items", Name, context.Items.Count);

                var domain = GetDomain(context.FeedUrl);
                // The lookup is exact, so a URL that passed CanProcess through a host that is not
                // itself a key (for example a subdomain that is not listed) gets a failure result
                // here.
                if (!_xpathSelectors.TryGetValue(domain, out string xpath))
                {
                    _logger?.LogWarning("[{Plugin}] No XPath selector found for domain {Domain}", Name, domain);
                    return new PluginResult { Success = false, Message = $"No XPath selector found for domain {domain}" };
                }

                var enrichedCount = 0;
                // Items are filtered lazily, and they are enriched one after another, never
                // concurrently.
                foreach (var item in context.Items.Where(NeedsEnrichment))
                {
                    var enriched = await EnrichItemAsync(item, xpath);
                    if (enriched) enrichedCount++;
                }

                _logger?.LogInformation("[{Plugin}] Enriched {Count}/{Total} items", Name, enrichedCount, context.Items.Count);
                
                context.SetPluginData($"{Name}.EnrichedCount", enrichedCount);
                
                return new PluginResult
                {
                    Success = enrichedCount > 0,
                    Message = $"Enriched {enrichedCount} items",
                    ProcessedData = context.Items
                };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[{Plugin}] Failed to process", Name);
                return new PluginResult { Success = false, Message = $"Failed to process: {ex.Message}", Error = ex.ToString() };
            }
        }

        private bool NeedsEnrichment(PreviewItem item)
        {
            // Vérifier si l'item a besoin d'enrichissement
            var content = item.Fields.ContainsKey("description") ? item.Fields["description"]?.ToString() : null;
            // A missing or null description needs enrichment, and so does one under 50 characters:
            // 49 characters qualifies, 50 does not.
            return string.IsNullOrWhiteSpace(content) || content.Length < 50;
        }

        private async Task<bool> EnrichItemAsync(PreviewItem item, string xpath)
        {
            // NOTE: Plugin temporairement désactivé car nécessite les PluginServicesV2
            
            _logger?.LogWarning("[{Plugin}] Web content enrichment temporarily disabled - needs PluginServicesV2 implementation", Name);
            
            await Task.CompletedTask;
            return false;
        }

        private string GetDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";

            try
            {
                var uri = new Uri(url);
                var host = uri.Host.ToLower();
                if (host.StartsWith("www."))
                    host = host.Substring(4);
                return host;
            }
            catch
            {
                // Fallback: chercher un domaine connu dans l'URL
                foreach (var domain in _xpathSelectors.Keys)
                {
                    if (url.Contains(domain))
                        return domain;
                }
                // An empty string never matches a key, so ProcessAsync ends with its no-selector
                // failure.
                return "";
            }
        }
    }
}
