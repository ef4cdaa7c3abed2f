/*
 * Keeps a registry of RSS transform plugins keyed by plugin id, with enabled flags and per-plugin
 * run statistics held in three concurrent dictionaries that registration and unregistration keep
 * in step. A transform run first asks each enabled plugin, highest priority first, whether it can
 * handle the document. It then chains the accepting plugins so that each one receives the document
 * produced by the last successful one. Every plugin run is timed and recorded both in a per-call
 * report and in the cumulative statistics, which can be read as a copy or reset.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins;

/// <summary>
/// RSS 转换插件管理器
/// 负责插件的注册、启用状态、按优先级应用转换以及统计信息
/// </summary>
public class RssPluginManager : IRssPluginManager
{
    private readonly ILogger<RssPluginManager> _logger;
    /// <summary>
    /// Registered plugins by PluginId; the same id is the key in _statistics and _pluginStates.
    /// </summary>
    private readonly ConcurrentDictionary<string, IRssTransformPlugin> _plugins = new();
    private readonly ConcurrentDictionary<string, PluginStatistics> _statistics = new();
    /// <summary>
    /// Enabled flags owned by the manager; they start from the plugin's IsEnabled at registration
    /// and change only through SetPluginEnabled, so later changes to the plugin's own property are
    /// not seen here.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _pluginStates = new();

    public RssPluginManager(ILogger<RssPluginManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds a fresh snapshot on each read: plugins whose flag is true, highest Priority first. An
    /// id with no flag is treated as enabled and GetOrAdd stores true for it, so reading this
    /// property can add entries.
    /// </summary>
    public IReadOnlyList<IRssTransformPlugin> LoadedPlugins =>
        _plugins.Values
            .Where(p => _pluginStates.GetOrAdd(p.PluginId, true))
            .OrderByDescending(p => p.Priority)
            .ToList()
            .AsReadOnly();

    /// <summary>
    /// Counts with the same rule as LoadedPlugins, including the default of true for ids without a
    /// flag.
    /// </summary>
    public int ActivePluginCount => _plugins.Count(p => _pluginStates.GetOrAdd(p.Key, true));

    public void RegisterPlugin(IRssTransformPlugin plugin)
    {
        if (plugin == null)
            throw new ArgumentNullException(nameof(plugin));

        if (string.IsNullOrWhiteSpace(plugin.PluginId))
            throw new ArgumentException("Plugin ID cannot be null or empty", nameof(plugin));

        // TryAdd keeps the first plugin for an id; a second registration with the same id leaves
        // the existing plugin, flag and statistics untouched and only logs a warning.
        if (_plugins.TryAdd(plugin.PluginId, plugin))
        {
            _pluginStates[plugin.PluginId] = plugin.IsEnabled;
            // Each successful registration starts statistics from zero, so a plugin that is
            // unregistered and registered again loses its earlier counts.
            _statistics[plugin.PluginId] = new PluginStatistics();
            _logger.LogInformation("Plugin RSS enregistré: {PluginId} - {PluginName} v{Version} (Priorité: {Priority})",
                plugin.PluginId, plugin.Name, plugin.Version, plugin.Priority);
            return;
        }

        _logger.LogWarning("Tentative d'enregistrer un plugin déjà existant: {PluginId}", plugin.PluginId);
    }

    public bool UnregisterPlugin(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
            return false;

        // Removing from all three maps keeps them in step; a blank id returns false before any map
        // is touched.
        var removed = _plugins.TryRemove(pluginId, out var plugin);
        if (removed)
        {
            _pluginStates.TryRemove(pluginId, out _);
            _statistics.TryRemove(pluginId, out _);
            _logger.LogInformation("Plugin RSS désenregistré: {PluginId} - {PluginName}", pluginId, plugin?.Name);
        }

        return removed;
    }

    public bool SetPluginEnabled(string pluginId, bool enabled)
    {
        // Only registered ids can be toggled; an unknown id returns false and no flag is stored
        // for it.
        if (!_plugins.ContainsKey(pluginId))
            return false;

        _pluginStates[pluginId] = enabled;
        _logger.LogInformation("Plugin RSS {PluginId} {State}", pluginId, enabled ? "activé" : "désactivé");
        return true;
    }

    public IList<IRssTransformPlugin> FindApplicablePlugins(XDocument document, string sourceUrl)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        var applicable = new List<IRssTransformPlugin>();

        // Iterates the enabled, priority-ordered snapshot; a plugin whose CanTransform throws is
        // logged and left out rather than ending the search.
        foreach (var plugin in LoadedPlugins)
        {
            try
            {
                if (plugin.CanTransform(document, sourceUrl))
                {
                    applicable.Add(plugin);
                    _logger.LogDebug("Plugin {PluginId} applicable pour {SourceUrl}", plugin.PluginId, sourceUrl);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de CanTransform pour le plugin {PluginId}", plugin.PluginId);
            }
        }

        // OrderByDescending is stable, so plugins of equal priority keep their snapshot order.
        return applicable.OrderByDescending(p => p.Priority).ToList();
    }

    public async Task<XDocument> ApplyTransformsAsync(XDocument document, RssTransformContext context)
    {
        // Discards the per-plugin details and returns only the final document of the chain.
        var report = await ApplyTransformsWithReportAsync(document, context);
        return report.FinalDocument;
    }

    public async Task<RssTransformReport> ApplyTransformsWithReportAsync(XDocument document, RssTransformContext context)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        if (context == null)
            throw new ArgumentNullException(nameof(context));

        // Transforms work on a copy, so the caller's document is only passed to CanTransform; when
        // no plugin succeeds, FinalDocument still holds the original content.
        var report = new RssTransformReport
        {
            FinalDocument = new XDocument(document)
        };
        var stopwatch = Stopwatch.StartNew();

        // Applicability is judged once against the input document, not re-checked against the
        // output of earlier plugins.
        var applicablePlugins = FindApplicablePlugins(document, context.SourceUrl);
        if (!applicablePlugins.Any())
        {
            _logger.LogDebug("Aucun plugin applicable pour {SourceUrl}", context.SourceUrl);
            report.TotalDurationMs = stopwatch.ElapsedMilliseconds;
            return report;
        }

        _logger.LogInformation("{Count} plugin(s) RSS à appliquer pour {SourceUrl}",
            applicablePlugins.Count, context.SourceUrl);

        foreach (var plugin in applicablePlugins)
        {
            var detail = new PluginTransformDetail
            {
                PluginId = plugin.PluginId,
                PluginName = plugin.Name
            };
            var pluginStopwatch = Stopwatch.StartNew();

            try
            {
                // Checked before each plugin starts; once cancellation is requested, the remaining
                // plugins are not run.
                context.CancellationToken.ThrowIfCancellationRequested();

                // Each plugin receives the current FinalDocument, so plugins chain: with three
                // applicable plugins where the second fails, the third transforms the first
                // plugin's output and PluginsAppliedCount ends at 2.
                var result = await plugin.TransformAsync(report.FinalDocument, context);
                // The manager's own timing overwrites any duration the plugin set on its result.
                result.TransformDurationMs = pluginStopwatch.ElapsedMilliseconds;

                detail.Success = result.Success;
                detail.DurationMs = result.TransformDurationMs;
                detail.Warnings = result.Warnings;
                detail.Metadata = result.Metadata;

                // A result marked successful but carrying no document counts as a failure and
                // leaves FinalDocument unchanged.
                if (result.Success && result.TransformedDocument != null)
                {
                    report.FinalDocument = result.TransformedDocument;
                    report.PluginsAppliedCount++;
                    _logger.LogInformation("Plugin {PluginId} appliqué avec succès en {Duration}ms",
                        plugin.PluginId, result.TransformDurationMs);
                    UpdateStatistics(plugin.PluginId, true, result.TransformDurationMs);
                }
                else
                {
                    detail.ErrorMessage = result.ErrorMessage;
                    _logger.LogWarning("Plugin {PluginId} a échoué: {Error}", plugin.PluginId, result.ErrorMessage);
                    UpdateStatistics(plugin.PluginId, false, result.TransformDurationMs);
                }
            }
            catch (OperationCanceledException)
            {
                detail.Success = false;
                detail.ErrorMessage = "Transformation annulée";
                detail.DurationMs = pluginStopwatch.ElapsedMilliseconds;
                _logger.LogWarning("Plugin {PluginId} annulé après {Duration}ms", plugin.PluginId, detail.DurationMs);
                // The cancelled plugin's detail is not added to the report and no statistics are
                // recorded for it; the exception reaches the caller and the partial report is not
                // returned.
                throw;
            }
            catch (Exception ex)
            {
                detail.Success = false;
                detail.ErrorMessage = ex.Message;
                detail.DurationMs = pluginStopwatch.ElapsedMilliseconds;
                _logger.LogError(ex, "Erreur non gérée dans le plugin {PluginId}", plugin.PluginId);
                // Any other exception counts as a failure for that plugin, and the loop goes on to
                // the next one with the unchanged document.
                UpdateStatistics(plugin.PluginId, false, detail.DurationMs);
            }

            report.TransformDetails.Add(detail);
        }

        report.TotalDurationMs = stopwatch.ElapsedMilliseconds;
        _logger.LogInformation("Transformations RSS terminées: {Applied}/{Total} plugins appliqués en {Duration}ms",
            report.PluginsAppliedCount, applicablePlugins.Count, report.TotalDurationMs);

        return report;
    }

    public IDictionary<string, PluginStatistics> GetStatistics()
    {
        // Returns a new dictionary, so callers cannot add or remove entries in the manager's map.
        return new Dictionary<string, PluginStatistics>(_statistics);
    }

    public void ResetStatistics()
    {
        foreach (var pluginId in _statistics.Keys)
        {
            // Each plugin gets a new zeroed statistics object while its id stays registered.
            _statistics[pluginId] = new PluginStatistics();
        }

        _logger.LogInformation("Statistiques des plugins RSS réinitialisées");
    }

    private void UpdateStatistics(string pluginId, bool success, long durationMs)
    {
        // The add branch only runs when the id has no entry, for example for a plugin unregistered
        // while its transform was running; registration normally creates the entry.
        _statistics.AddOrUpdate(pluginId,
            _ => new PluginStatistics
            {
                TransformCount = 1,
                SuccessCount = success ? 1 : 0,
                FailureCount = success ? 0 : 1,
                TotalDurationMs = durationMs,
                AverageTransformDurationMs = durationMs,
                LastUsed = DateTime.UtcNow
            },
            (_, stats) =>
            {
                stats.TransformCount++;
                if (success)
                    stats.SuccessCount++;
                else
                    stats.FailureCount++;

                stats.TotalDurationMs += durationMs;
                // Average is recomputed from running totals: after 3 runs totalling 300 ms, a 100
                // ms run gives count 4, total 400 and average 100.
                stats.AverageTransformDurationMs = (double)stats.TotalDurationMs / stats.TransformCount;
                stats.LastUsed = DateTime.UtcNow;
                return stats;
            });
    }
}
