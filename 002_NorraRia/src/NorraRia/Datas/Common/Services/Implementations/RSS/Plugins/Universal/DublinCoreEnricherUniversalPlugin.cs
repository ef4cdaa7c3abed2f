/*
 * Copies Dublin Core metadata from a feed's raw XML onto the pipeline context during the
 * pre-processing stage. CanProcess parses RawXml and accepts it only when a root attribute value
 * equals one of the Dublin Core namespace URIs. ProcessAsync parses the XML again and picks that
 * namespace. It reads the namespace's elements from the channel, or the Atom feed root, into
 * context metadata. It also reads them from each item or entry, renames them through a fixed
 * mapping, and writes them into the preview item at the same position. ExtractDublinCoreElements
 * does the per-element reading for both levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using TVTools.Plugins.Interfaces;
using TVTools.Plugins.Interfaces.Models;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal
{
    public class DublinCoreEnricherUniversalPlugin : IRssUniversalPlugin
    {
        /// <summary>
        /// Every logging call goes through a null-conditional, so the plugin runs without logging
        /// when no logger is set.
        /// </summary>
        private ILogger? _logger;
        /// <summary>
        /// Namespace URIs that count as Dublin Core. Detection compares them with root attribute
        /// values, so the namespace has to be declared on the root element, typically as an
        /// xmlns:dc declaration.
        /// </summary>
        private readonly HashSet<string> _dublinCoreNamespaces;
        /// <summary>
        /// Keys are lowercased Dublin Core local names. Names that are not listed are stored with a
        /// "dc_" prefix, so dc:date becomes "dc_date".
        /// </summary>
        private readonly Dictionary<string, string> _fieldMappings;
        public string PluginId => "DublinCoreEnricher";
        public string Name => "DublinCoreEnricher";
        public string Description => "Extrait et mappe les métadonnées Dublin Core depuis le XML RSS";
        public string Version => "1.0.0";
        public string Author => "TVTools Team";
        public ProcessingStage SupportedStages => ProcessingStage.PreProcessing;
        public int Priority => 70;
        public string[] Tags => new[] { "metadata", "dublin-core" };
        public string? ConfigurationSchema => null;
        public bool IsEnabled { get; set; } = true;

        public DublinCoreEnricherUniversalPlugin()
        {
            _dublinCoreNamespaces = new HashSet<string>
            {
                "http://purl.org/dc/elements/1.1/",
                "http://purl.org/dc/terms/"
            };

            _fieldMappings = new Dictionary<string, string>
            {
                // Dublin Core Elements 1.1 - Standard mappings
                { "creator", "author" },           // creator → author
                { "subject", "category" },         // subject → category (tags/keywords)
                { "publisher", "source" },         // publisher → source
                { "contributor", "contributors" }, // contributor → contributors (multiple allowed)
                { "rights", "copyright" },         // rights → copyright
                { "format", "media_type" },        // format → media_type (MIME type)
                { "identifier", "guid" },          // identifier → guid (unique ID)
                { "language", "lang" },            // language → lang (language code)
                { "coverage", "geo_coverage" },    // coverage → geo coverage
                { "relation", "related_links" }    // relation → related links
            };
        }

        public async Task InitializeAsync(Dictionary<string, object>? configuration = null)
        {
            await Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await Task.CompletedTask;
        }

        public PluginCapabilities GetCapabilities()
        {
            return new PluginCapabilities
            {
                SupportedFormats = new HashSet<string> { "RSS", "ATOM" },
                SupportedContentTypes = new HashSet<string>
                {
                    "application/rss+xml",
                    "application/atom+xml",
                    "text/xml"
                },
                SupportedUrlPatterns = new List<string>(),
                SupportedFileExtensions = new HashSet<string> { ".rss", ".xml" },
                CanProcessRawData = false,
                AlwaysProcess = false,
                ProcessingPriority = Priority,
                Description = Description
            };
        }

        public bool CanProcess(object? input, UniversalPluginContext context)
        {
            // Besides the enabled flag, the context must be in the pre-processing stage, matching
            // SupportedStages.
            if (!IsEnabled || context.CurrentStage != ProcessingStage.PreProcessing)
                return false;

            if (string.IsNullOrEmpty(context.RawXml))
                return false;

            try
            {
                // Parsing here only decides whether the plugin applies. Malformed XML lands in the
                // catch and returns false instead of throwing into the pipeline.
                var doc = XDocument.Parse(context.RawXml);
                // Any root attribute whose value equals the URI qualifies, not only xmlns
                // declarations.
                return _dublinCoreNamespaces.Any(ns =>
                    doc.Root?.Attributes().Any(a => a.Value == ns) == true);
            }
            catch
            {
                return false;
            }
        }
        public async Task<PluginResult> ProcessAsync(object? input, UniversalPluginContext context)
        {
            try
            {
                _logger?.LogInformation("[{Plugin}] Starting Dublin Core extraction", Name);

                // CanProcess keeps no parsed document, so the XML is parsed again. A parse failure
                // goes to the outer catch.
                var doc = XDocument.Parse(context.RawXml);

                // Find the Dublin Core namespace used
                var dcNamespace = _dublinCoreNamespaces.FirstOrDefault(ns =>
                    doc.Root?.Attributes().Any(a => a.Value == ns) == true);

                // Uses the same test as CanProcess, so this branch is reached only when
                // ProcessAsync runs without that check passing. If both namespaces are declared,
                // only the one the set yields first is read.
                if (dcNamespace == null)
                {
                    _logger?.LogWarning("[{Plugin}] No Dublin Core namespace found", Name);
                    return new PluginResult
                    {
                        Success = false,
                        Message = "No Dublin Core namespace found"
                    };
                }

                // The string converts implicitly to XNamespace, which lets
                // ExtractDublinCoreElements compare it with each child's namespace.
                XNamespace dc = dcNamespace;
                var enrichedCount = 0;

                // Extract from channel level
                var channel = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "channel")
                    ?? (doc.Root?.Name.LocalName == "feed" ? doc.Root : null);
                // The channel is the RSS channel element under the root or, for Atom, the feed
                // root itself. Other layouts give null and skip the channel step.
                if (channel != null)
                {
                    var channelMetadata = ExtractDublinCoreElements(channel, dc);
                    if (channelMetadata.Any())
                    {
                        // Keeps the unmapped lowercased names, unlike the item fields below.
                        context.SetPluginData("DublinCore.ChannelMetadata", channelMetadata);

                        // Store in context metadata for all items
                        foreach (var field in channelMetadata)
                        {
                            // Channel values are not copied onto items. They go into context
                            // metadata with a "dc:" prefix, so creator becomes "dc:creator", and
                            // they overwrite any earlier value under that key.
                            context.Metadata[$"dc:{field.Key}"] = field.Value;
                        }

                        _logger?.LogDebug("[{Plugin}] Extracted {Count} channel metadata fields",
                            Name, channelMetadata.Count);
                    }
                }

                // Extract from items
                if (context.Items != null)
                {
                    // Descendants come in document order and include item and entry elements at
                    // any depth.
                    var items = doc.Descendants()
                        .Where(e => e.Name.LocalName == "item" || e.Name.LocalName == "entry")
                        .ToList();
                    var itemIndex = 0;

                    foreach (var item in items)
                    {
                        // XML items are paired with context.Items by index, which assumes both
                        // lists keep the same order. XML items beyond the list's count are
                        // dropped, and preview items past the XML count are left unchanged.
                        if (itemIndex >= context.Items.Count)
                            break;

                        var previewItem = context.Items[itemIndex];
                        var dcFields = ExtractDublinCoreElements(item, dc);

                        if (dcFields.Any())
                        {
                            // Map fields to standard names
                            foreach (var field in dcFields)
                            {
                                // dc:creator with value "A" is stored under "author". dc:date,
                                // which is not in the mapping, is stored under "dc_date".
                                var mappedKey = _fieldMappings.ContainsKey(field.Key)
                                    ? _fieldMappings[field.Key]
                                    : $"dc_{field.Key}";

                                // Only add if not already present or if the existing value is empty
                                if (!previewItem.Fields.ContainsKey(mappedKey) ||
                                    string.IsNullOrWhiteSpace(previewItem.Fields[mappedKey]?.ToString()))
                                {
                                    // A whitespace-only existing value is treated as empty and
                                    // replaced. Any other existing value wins.
                                    previewItem.Fields[mappedKey] = field.Value;
                                }
                            }

                            // The count goes up for every item that had any Dublin Core field,
                            // even when all of its mapped keys were already filled.
                            enrichedCount++;
                        }

                        itemIndex++;
                    }
                }

                _logger?.LogInformation(
                    "[{Plugin}] Enriched {Count}/{Total} items with Dublin Core metadata",
                    Name, enrichedCount, context.Items?.Count ?? 0);

                context.SetPluginData("DublinCore.EnrichedCount", enrichedCount);

                // A "dc:" metadata key counts toward success even if it was placed in the context
                // before this plugin ran.
                var success = enrichedCount > 0 || context.Metadata.Keys.Any(k => k.StartsWith("dc:"));

                // ProcessedData is the same list that was modified in place.
                return new PluginResult
                {
                    Success = success,
                    Message = success ? $"Enriched {enrichedCount} items with Dublin Core metadata" : "No Dublin Core metadata found",
                    ProcessedData = context.Items
                };
            }
            catch (Exception ex)
            {
                // Items enriched before the exception keep their changes, but the result reports
                // failure.
                _logger?.LogError(ex, "[{Plugin}] Failed to process", Name);
                return new PluginResult
                {
                    Success = false,
                    Message = $"Failed to process: {ex.Message}",
                    Error = ex.ToString()
                };
            }
        }

        private Dictionary<string, string> ExtractDublinCoreElements(XElement element, XNamespace dc)
        {
            var result = new Dictionary<string, string>();

            try
            {
                foreach (var child in element.Elements())
                {
                    if (child.Name.Namespace == dc)
                    {
                        // Lowercasing makes "Creator" and "creator" merge and match the mapping
                        // keys.
                        var fieldName = child.Name.LocalName.ToLower();
                        var fieldValue = child.Value?.Trim();

                        if (!string.IsNullOrWhiteSpace(fieldValue))
                        {
                            // Handle multiple values for same field (append with semicolon)
                            if (result.ContainsKey(fieldName))
                            {
                                // Repeated elements are joined, so two dc:subject values "a" and
                                // "b" give "a; b".
                                result[fieldName] = $"{result[fieldName]}; {fieldValue}";
                            }
                            else
                            {
                                result[fieldName] = fieldValue;
                            }

                            _logger?.LogTrace("[{Plugin}] Found dc:{Field} = {Value}",
                                Name, fieldName, fieldValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the dictionary is returned holding only what was read
                // before the failure.
                _logger?.LogError(ex, "[{Plugin}] Failed to extract Dublin Core elements", Name);
            }

            return result;
        }
    }
}
