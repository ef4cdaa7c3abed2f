/*
 * Runs the post-transformation plugin stage of the RSS pipeline, letting plugins rewrite the items
 * produced by the earlier transform and then merging their changes back into the transformed XML.
 * ExecuteAsync loads the plugin list on first use, builds a UniversalPluginContext from the RSS
 * context, converts each RssItem into a PreviewItem, and runs the matching plugins in priority
 * order over those items. UpdateXmlWithEnrichedItems then pairs enriched items with the XML's Item
 * elements by position and writes their field values into them. The step mutates shared state:
 * TransformResult.TransformedXml, the descriptions in TransformResult.Items, and the step data key
 * "EnrichedXml". A failing plugin is only logged, so the step reports failure only when an
 * exception escapes outside the per-plugin loop.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Models.RSS;
using TVTools.Plugins.Interfaces;
using TVTools.Plugins.Interfaces.Models;
using NorraRia.Datas.Common.Services.Plugins;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline.Steps;

/// <summary>
/// Processing step that executes plugins for the post transformation stage
/// </summary>
public class PluginExecutionStep : IRssProcessingStep
{
    /// <summary>
    /// Logger used for every stage message; each message is tagged with StepName.
    /// </summary>
    private readonly ILogger<PluginExecutionStep> _logger;
    /// <summary>
    /// Source of both plugin sets: DI-registered IRssUniversalPlugin services and the optional
    /// IUnifiedPluginManager.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Cached plugin list, filled lazily by ExecuteAsync and reused on later calls while it is
    /// non-empty.
    /// </summary>
    private List<IRssUniversalPlugin> _plugins;

    public string StepName => "PluginExecution";
    /// <summary>
    /// Position of this step in the pipeline ordering.
    /// </summary>
    public int Order => 4;
    /// <summary>
    /// Marks the step as optional, so the pipeline may carry on without it.
    /// </summary>
    public bool IsOptional => true;

    public PluginExecutionStep(
        ILogger<PluginExecutionStep> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        // Starts empty so the first ExecuteAsync sees no plugins and triggers LoadPlugins.
        _plugins = new List<IRssUniversalPlugin>();
    }

    /// <summary>
    /// Load plugins from the service provider
    /// </summary>
    private List<IRssUniversalPlugin> LoadPlugins()
    {
        // Collects DI plugins first, then adds manager plugins that are not already present.
        var plugins = new List<IRssUniversalPlugin>();

        try
        {
            // Try to get plugins from DI
            var diPlugins = _serviceProvider.GetServices<IRssUniversalPlugin>().ToList();
            plugins.AddRange(diPlugins);

            // Also get internal plugins from UnifiedPluginManager
            var pluginManager = _serviceProvider.GetService<IUnifiedPluginManager>();
            if (pluginManager != null)
            {
                var allInternalPlugins = pluginManager.GetAllInternalPlugins();
                // Add internal plugins that are not already included from DI
                foreach (var plugin in allInternalPlugins)
                {
                    // A manager plugin counts as a duplicate only when both its runtime type and
                    // its Name match a plugin already in the list; the same type with a different
                    // Name is still added.
                    if (!plugins.Any(p => p.GetType() == plugin.GetType() && p.Name == plugin.Name))
                    {
                        plugins.Add(plugin);
                    }
                }

                _logger.LogInformation("[{Step}] Loaded {Internal} internal + {External} external plugins from UnifiedPluginManager",
                    StepName, diPlugins.Count, allInternalPlugins.Count() - diPlugins.Count);
            }

            // Debug each plugin
            foreach (var plugin in plugins)
            {
                _logger.LogInformation("[{Step}] Plugin: {Name} (Type: {Type}, Stages: {Stages}, IsEnabled: {Enabled})",
                    StepName, plugin.Name, plugin.GetType().Name, plugin.SupportedStages, plugin.IsEnabled);
            }

            _logger.LogInformation("[{Step}] Total {Count} universal plugins loaded", StepName, plugins.Count);
        }
        catch (Exception ex)
        {
            // Loading errors are swallowed, and whatever was collected before the exception is
            // returned, possibly an empty list.
            _logger.LogError(ex, "[{Step}] Failed to load plugins", StepName);
        }

        return plugins;
    }

    /// <summary>
    /// The step can be skipped when there is no transform result or it has no item list, the same
    /// condition ExecuteAsync checks before doing any work.
    /// </summary>
    public bool CanSkip(RssProcessingContext context)
    {
        // Can skip if no transformation was done
        return context.TransformResult == null || context.TransformResult.Items == null;
    }

    public async Task<StepResult> ExecuteAsync(RssProcessingContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        context.LogStepStart("PluginExecutionStep", null);

        try
        {
            // Reloads whenever the cache is empty, so if loading finds no plugins the lookup is
            // retried on every call.
            if (_plugins == null || !_plugins.Any())
            {
                _plugins = LoadPlugins();
            }

            // Check if we have transformation results
            if (context.TransformResult == null || context.TransformResult.Items == null)
            {
                // This branch still reports Success = true, so a missing transform result does not
                // fail the pipeline.
                _logger.LogWarning("[{Step}] No transform result available, skipping plugin execution", StepName);
                context.LogStepEnd("PluginExecutionStep", new Dictionary<string, object?> { { "skipped", true }, { "reason", "No transform result" } }, true);
                return new StepResult
                {
                    Success = true,
                    Message = "No transform result to process",
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }

            _logger.LogInformation("[{Step}] Starting plugin execution for {Count} items", 
                StepName, context.TransformResult.Items.Count);

            // Log the TransformResult.TransformedXml to see what we're sending to plugins
            if (!string.IsNullOrEmpty(context.TransformResult.TransformedXml))
            {
                // Caps the logged preview at 500 characters; a 1200-character XML is logged as its
                // first 500 characters followed by "...".
                var xmlPreview = context.TransformResult.TransformedXml.Length > 500 
                    ? context.TransformResult.TransformedXml.Substring(0, 500) + "..." 
                    : context.TransformResult.TransformedXml;
                _logger.LogInformation("[{Step}] TransformResult.TransformedXml preview: {Xml}", StepName, xmlPreview);

                // Verify the XML structure
                try
                {
                    // Parsed only to log the root name and Item count; a parse failure here is
                    // logged and does not stop plugin execution.
                    var doc = XDocument.Parse(context.TransformResult.TransformedXml);
                    _logger.LogInformation("[{Step}] XML root element: {Root}, has {Count} descendants named 'Item'", 
                        StepName, doc.Root?.Name.LocalName, doc.Descendants("Item").Count());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{Step}] Failed to parse TransformResult.TransformedXml", StepName);
                }
            }
            else
            {
                _logger.LogWarning("[{Step}] TransformResult.TransformedXml is empty!", StepName);
            }

            // Create universal plugin context
            var universalContext = CreateUniversalContext(context);

            // Convert RssItems to PreviewItems for plugin processing
            universalContext.Items = ConvertRssItemsToPreviewItems(context.TransformResult.Items);

            // Set current stage to PostTransformation
            universalContext.CurrentStage = ProcessingStage.PostTransformation;

            // Propagate trace mode into plugin metadata
            if (context.IsTracingEnabled())
            {
                // Plugins see the trace flag as the string "true" in Metadata, because they have
                // no access to the RSS context itself.
                universalContext.Metadata["doc-trace"] = "true";
            }

            // Execute PostTransformation plugins
            await ExecutePluginsForStage(universalContext, ProcessingStage.PostTransformation, context);

            // Update the XML with enriched data from plugins
            if (universalContext.Items != null && universalContext.Items.Any())
            {
                // Plugins may have changed or replaced universalContext.Items, so the list read
                // here is the post-plugin state.
                _logger.LogInformation("[{Step}] Calling UpdateXmlWithEnrichedItems with {Count} items", 
                    StepName, universalContext.Items.Count);
                
                // Returns null when the transformed XML is missing, has a root other than
                // TVToolsDatas, or fails to parse or update; in those cases the original XML is
                // left unchanged.
                var enrichedXml = UpdateXmlWithEnrichedItems(context, universalContext.Items);
                if (!string.IsNullOrEmpty(enrichedXml))
                {
                    _logger.LogInformation("[{Step}] UpdateXmlWithEnrichedItems returned XML of length {Length}", 
                        StepName, enrichedXml.Length);
                        
                    // Log a preview of the updated XML
                    try
                    {
                        // Parsed again only for logging; a failure is logged and the enriched XML
                        // is still stored.
                        var doc = XDocument.Parse(enrichedXml);
                        _logger.LogInformation("[{Step}] Updated XML root: {Root}, Items count: {Count}", 
                            StepName, doc.Root?.Name.LocalName, doc.Descendants("Item").Count());
                        
                        var xmlPreview = enrichedXml.Length > 300 
                            ? enrichedXml.Substring(0, 300) + "..." 
                            : enrichedXml;
                        _logger.LogInformation("[{Step}] Updated XML preview: {Xml}", StepName, xmlPreview);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[{Step}] Failed to parse updated XML", StepName);
                    }
                    
                    // Update the TransformResult with enriched XML
                    if (context.TransformResult != null)
                    {
                        // Overwrites the transformed XML so later steps read the plugin-enriched
                        // version.
                        context.TransformResult.TransformedXml = enrichedXml;
                        _logger.LogInformation("[{Step}] TransformResult.TransformedXml updated with enriched content", StepName);
                    }
                    else
                    {
                        _logger.LogError("[{Step}] TransformResult is NULL - cannot update TransformedXml!", StepName);
                    }
                    
                    // Also stores the enriched XML as step data so other steps can read it under
                    // "EnrichedXml".
                    context.SetStepData("EnrichedXml", enrichedXml);
                    _logger.LogInformation("[{Step}] XML updated with {Count} enriched items", 
                        StepName, universalContext.Items.Count);
                }
                else
                {
                    _logger.LogWarning("[{Step}] UpdateXmlWithEnrichedItems returned null or empty", StepName);
                }
            }
            else
            {
                // With an empty item list nothing is written back, and the step still completes
                // successfully.
                _logger.LogWarning("[{Step}] No items to enrich, skipping XML update", StepName);
            }

            stopwatch.Stop();
            _logger.LogInformation("[{Step}] Completed in {Ms}ms", StepName, stopwatch.ElapsedMilliseconds);
            
            // Passing null details and true marks the step as ended successfully in the context's
            // step log.
            context.LogStepEnd("PluginExecutionStep", null, true);
            
            return new StepResult
            {
                Success = true,
                Message = "Plugin execution completed",
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Step}] Failed to execute", StepName);
            // The exception message is recorded in the step log as well as in the returned
            // StepResult.
            context.LogStepEnd("PluginExecutionStep", null, false, ex.Message);
            // Only exceptions raised outside the per-plugin try blocks reach here, for example
            // from the item conversion.
            return new StepResult
            {
                Success = false,
                Message = ex.Message,
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                ErrorCode = "PLUGIN_EXEC_ERROR"
            };
        }
    }

    /// <summary>
    /// Execute all plugins for a specific processing stage
    /// </summary>
    private async Task ExecutePluginsForStage(
        UniversalPluginContext context, 
        ProcessingStage stage, 
        RssProcessingContext? rssContext = null)
    {
        _logger.LogDebug("[{Step}] All plugins: {Count}", StepName, _plugins.Count);
        foreach (var p in _plugins)
        {
            // Logs the bitwise stage test for each plugin so it is visible why a plugin was or was
            // not selected.
            _logger.LogDebug("[{Step}] Plugin {Name}: IsEnabled={Enabled}, SupportedStages={Stages}, Stage check: ({Stages} & {Stage}) = {Result}",
                StepName, p.Name, p.IsEnabled, p.SupportedStages, p.SupportedStages, stage, p.SupportedStages & stage);
        }

        // A plugin qualifies only when it is enabled and its SupportedStages flags contain every
        // flag of the requested stage; lower Priority values run first.
        var plugins = _plugins
            .Where(p => p.IsEnabled && (p.SupportedStages & stage) == stage)
            .OrderBy(p => p.Priority)
            .ToList();

        if (!plugins.Any())
        {
            _logger.LogWarning("[{Step}] No plugins found for stage {Stage}. Total plugins: {Total}", 
                StepName, stage, _plugins.Count);
            // Returning without running anything leaves context.Items exactly as converted, so the
            // later XML update writes the unchanged values.
            return;
        }

        _logger.LogInformation("[{Step}] Executing {Count} plugins for stage {Stage}", 
            StepName, plugins.Count, stage);

        // Plugins run one after another on the same context, so each one sees the items as left by
        // the previous one.
        foreach (var plugin in plugins)
        {
            try
            {
                // A plugin that declines the context is skipped without a trace entry.
                if (!plugin.CanProcess(null!, context))
                {
                    _logger.LogDebug("[{Step}] Plugin {Plugin} cannot process context", StepName, plugin.Name);
                    continue;
                }

                _logger.LogInformation("[{Step}] Executing plugin {Plugin}", StepName, plugin.Name);

                // Capture state before plugin execution (if tracing is enabled)
                Dictionary<string, object?>? beforeState = null;
                // Before and after snapshots are taken only when the RSS context has tracing
                // enabled.
                if (rssContext?.IsTracingEnabled() == true)
                {
                    beforeState = new Dictionary<string, object?>
                    {
                        { "itemCount", context.Items?.Count ?? 0 }
                    };
                    if (context.Items?.Any() == true)
                    {
                        // Records up to the first 200 characters of the first item's description,
                        // or an empty string when the field is absent or null.
                        beforeState["firstItemDescription"] = context.Items.First().Fields.ContainsKey("description")
                            ? (context.Items.First().Fields["description"]?.ToString() ?? "").Substring(0, Math.Min(200, context.Items.First().Fields["description"]?.ToString()?.Length ?? 0))
                            : "";
                    }
                }

                // The plugin works on the shared context in place; a thrown exception is caught
                // below, so later plugins still run.
                var result = await plugin.ProcessAsync(null!, context);
                var success = result.Success;

                // Capture state after plugin execution and record trace
                if (rssContext?.IsTracingEnabled() == true && beforeState != null)
                {
                    // The after snapshot mirrors the before snapshot and adds the plugin's Success
                    // flag, so the trace shows whether the item count or the first description
                    // changed.
                    var afterState = new Dictionary<string, object?>
                    {
                        { "itemCount", context.Items?.Count ?? 0 },
                        { "success", success }
                    };
                    if (context.Items?.Any() == true)
                    {
                        afterState["firstItemDescription"] = context.Items.First().Fields.ContainsKey("description")
                            ? (context.Items.First().Fields["description"]?.ToString() ?? "").Substring(0, Math.Min(200, context.Items.First().Fields["description"]?.ToString()?.Length ?? 0))
                            : "";
                    }

                    // Each trace entry also records the stage name, the plugin's priority and its
                    // runtime type name.
                    rssContext.AddPluginTrace(plugin.Name, beforeState, afterState, new Dictionary<string, object?>
                    {
                        { "stage", "PostTransformation" },
                        { "priority", plugin.Priority },
                        { "type", plugin.GetType().Name }
                    });
                }

                if (success)
                {
                    _logger.LogInformation("[{Step}] Plugin {Plugin} processed successfully", StepName, plugin.Name);
                }
                else
                {
                    // An unsuccessful result is only logged as a warning; the plugin's changes to
                    // the items are kept and later plugins still run.
                    _logger.LogWarning("[{Step}] Plugin {Plugin} returned false", StepName, plugin.Name);
                }
            }
            catch (Exception ex)
            {
                // Catching per plugin isolates failures: one plugin throwing does not stop the
                // others or fail the step.
                _logger.LogError(ex, "[{Step}] Plugin {Plugin} failed", StepName, plugin.Name);
            }
        }
    }

    /// <summary>
    /// Create a universal plugin context from RSS processing context
    /// </summary>
    private UniversalPluginContext CreateUniversalContext(RssProcessingContext rssContext)
    {
        // FeedUrl and RecordSetId come from the request when present, with RecordSetId falling
        // back to the context's own id; MediasDir defaults to "/medias"; RawXml prefers processed
        // content over raw content.
        var context = new UniversalPluginContext
        {
            FeedUrl = rssContext.Request?.Url,
            RecordSetId = rssContext.Request?.ExistingRecordSetId ?? rssContext.RecordSetId,
            MediasDir = rssContext.GetStepData<string>("MediasDir") ?? "/medias",
            RawXml = rssContext.ProcessedContent ?? rssContext.RawContent,
            Metadata = rssContext.GetStepData<Dictionary<string, object>>("Metadata") != null 
                ? new Dictionary<string, object>(rssContext.GetStepData<Dictionary<string, object>>("Metadata")!)
                : new Dictionary<string, object>()
        };

        return context;
    }

    /// <summary>
    /// Convert RSS items to preview items
    /// </summary>
    private List<PreviewItem> ConvertRssItemsToPreviewItems(List<RssItem> rssItems)
    {
        // Produces one PreviewItem per RssItem in the same order, because
        // UpdateXmlWithEnrichedItems later matches items to XML elements by index.
        var previewItems = new List<PreviewItem>();

        foreach (var rssItem in rssItems)
        {
            var previewItem = new PreviewItem
            {
                Title = rssItem.Title,
                Description = rssItem.Description,
                PublishDate = rssItem.PublishDate,
                Fields = new Dictionary<string, object>()
            };

            // Copy all fields
            previewItem.Fields["description"] = rssItem.Description;
            // Standard RSS properties go into Fields under lower-case keys, which the XML update
            // turns into capitalised element names.
            previewItem.Fields["link"] = rssItem.Link;
            previewItem.Fields["author"] = rssItem.Author;
            previewItem.Fields["category"] = rssItem.Category;
            previewItem.Fields["rights"] = rssItem.Rights;

            // Add media if available
            if (rssItem.Media != null && rssItem.Media.Any())
            {
                // Media is added only when the list has entries, so plugins can test for the
                // "media" key to know whether media exists.
                previewItem.Fields["media"] = rssItem.Media;
            }

            // Add custom fields
            if (rssItem.CustomFields != null)
            {
                foreach (var custom in rssItem.CustomFields)
                {
                    // Custom fields are written last, so a custom field whose key matches a
                    // standard one, such as "link", replaces the standard value.
                    previewItem.Fields[custom.Key] = custom.Value;
                }
            }

            previewItems.Add(previewItem);
        }

        return previewItems;
    }

    /// <summary>
    /// Update XML with enriched item data from plugins
    /// </summary>
    private string UpdateXmlWithEnrichedItems(RssProcessingContext rssContext, List<PreviewItem> enrichedItems)
    {
        // Every failure path returns null rather than throwing, which the caller treats as "leave
        // the XML unchanged".
        try
        {
            // Use the transformed XML from TransformResult instead of reconstructing
            if (rssContext.TransformResult?.TransformedXml == null)
            {
                _logger.LogWarning("[{Step}] No TransformedXml available in TransformResult", StepName);
                return null;
            }

            // Starts from the already transformed XML instead of rebuilding it, so elements that
            // plugins did not touch keep their existing content.
            var doc = XDocument.Parse(rssContext.TransformResult.TransformedXml);
            
            // Verify this is already in TVToolsDatas format
            if (doc.Root?.Name.LocalName != "TVToolsDatas")
            {
                _logger.LogError("[{Step}] XML is not in TVToolsDatas format, root element is: {Root}", 
                    StepName, doc.Root?.Name.LocalName);
                return null;
            }

            // Update the existing items with enriched data
            var items = doc.Descendants("Item").ToList();
            // Item elements are taken in document order, from any depth under the root.
            _logger.LogInformation("[{Step}] Found {Count} Item elements in TVToolsDatas XML", 
                StepName, items.Count);

            // Update each item with enriched data
            for (int i = 0; i < Math.Min(items.Count, enrichedItems.Count); i++)
            {
                // Pairs by index up to the shorter list: with 10 Item elements and 8 enriched
                // items, only the first 8 elements are updated.
                var itemElement = items[i];
                var enrichedItem = enrichedItems[i];

                // Update description
                if (enrichedItem.Fields.ContainsKey("description"))
                {
                    var descElement = itemElement.Element("Description");
                    if (descElement != null)
                    {
                        // A null description becomes an empty string rather than removing the
                        // element's text.
                        var newDescription = enrichedItem.Fields["description"]?.ToString() ?? "";
                        
                        // Log if we find \par in the description
                        if (newDescription.Contains("\\par "))
                        {
                            // Counts occurrences by splitting: "a\par b\par c" splits into 3
                            // parts, giving a count of 2.
                            var parCount = newDescription.Split(new[] { "\\par " }, StringSplitOptions.None).Length - 1;
                            _logger.LogInformation("[{Step}] Item {Index} has {Count} \\par in enriched description", 
                                StepName, i, parCount);
                        }
                        
                        descElement.Value = newDescription;
                        // The items too: the translation step rewrites the XML from them.
                        if (i < rssContext.TransformResult.Items.Count)
                            rssContext.TransformResult.Items[i].Description = newDescription;
                    }
                }

                // Update video ID
                if (enrichedItem.Fields.ContainsKey("videoId"))
                {
                    var videoIdElement = itemElement.Element("VideoId");
                    if (videoIdElement != null)
                    {
                        // VideoId and TitleLink are updated only when those elements already exist
                        // in the item.
                        videoIdElement.Value = enrichedItem.Fields["videoId"]?.ToString() ?? "";
                    }
                }

                // Update title link
                if (enrichedItem.Fields.ContainsKey("titleLink"))
                {
                    var linkElement = itemElement.Element("TitleLink");
                    if (linkElement != null)
                    {
                        linkElement.Value = enrichedItem.Fields["titleLink"]?.ToString() ?? "";
                    }
                }
                    
                // Update any other custom fields
                foreach (var field in enrichedItem.Fields)
                {
                    // Every field except description runs through this generic pass, so videoId
                    // and titleLink are written here again under the same element names; fields
                    // with null values are skipped.
                    if (field.Key != "description" && field.Value != null)
                    {
                        // Convert field name to match TVToolsDatas format (capitalize first letter)
                        var elementName = char.ToUpper(field.Key[0]) + field.Key.Substring(1);
                        // The element name is the key with its first letter upper-cased, so
                        // "author" maps to "Author" and "titleLink" to "TitleLink".
                        var element = itemElement.Element(elementName);
                        
                        if (element != null)
                        {
                            // An existing element is overwritten with the value's ToString(), so a
                            // list such as media is written as whatever ToString() returns for it.
                            element.Value = field.Value.ToString() ?? "";
                        }
                        else if (field.Key.Contains("_") || field.Key.StartsWith("plugin"))
                        {
                            // Add new custom field matching TVToolsDatas format
                            itemElement.Add(new XElement(elementName, field.Value.ToString()));
                            // A missing element is created only for keys containing "_" or
                            // starting with "plugin": "my_score" adds "My_score" and "pluginTag"
                            // adds "PluginTag", while an unmatched "author" is dropped.
                            _logger.LogDebug("[{Step}] Added new field {Field} with value {Value} to item {Index}", 
                                StepName, elementName, field.Value, i);
                        }
                    }
                }
            }

            // Serialises the whole modified document, and the caller stores it as the new
            // transformed XML.
            return doc.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Step}] Failed to update XML with enriched items", StepName);
            return null;
        }
    }
}
