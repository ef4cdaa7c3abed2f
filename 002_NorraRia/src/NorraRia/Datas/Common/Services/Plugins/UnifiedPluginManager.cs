/*
 * Keeps external RSS-processing plugins grouped by processing stage and runs them as a chain over
 * a piece of content. A loader supplies plugins during InitializeAsync. Each plugin is registered
 * in its stage's list, sorted by descending priority, given its own configuration section and
 * initialized. ExecutePluginsAsync passes the output of each enabled plugin that accepts the
 * content on to the next one, with a time limit per plugin, and records execution statistics. A
 * single lock object guards the stage lists and the inspection list, while the statistics live in
 * a concurrent dictionary. When configuration turns plugins off, initialization, reload, execution
 * and enabling return early, and content passes through unchanged.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Gestionnaire unifié des plugins pour tous les stages de traitement
    /// Compatible .NET 8 avec injection de dépendances
    /// </summary>
    public class UnifiedPluginManager : IUnifiedPluginManager
    {
        /// <summary>
        /// Holds one list per stage, kept sorted by descending Priority. Every read and write
        /// happens under _lockObject. The constructor creates an entry for every stage, so callers
        /// can index by stage without an existence check.
        /// </summary>
        private readonly Dictionary<ProcessingStage, List<IRssUniversalPlugin>> _pluginsByStage;
        private readonly object _lockObject = new object();
        /// <summary>
        /// Keyed by plugin ID. Because the dictionary is concurrent, UpdateStatistics writes to it
        /// without taking _lockObject.
        /// </summary>
        private readonly ConcurrentDictionary<string, PluginStatistics> _statistics;
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<UnifiedPluginManager> _logger;
        private readonly IPluginLoader? _pluginLoader;
        /// <summary>
        /// Read once in the constructor, so changing the configuration later has no effect on this
        /// instance.
        /// </summary>
        private readonly bool _isEnabled;
        /// <summary>
        /// Used twice for each plugin run: as the cancellation token's deadline and as the delay
        /// raced against ProcessAsync.
        /// </summary>
        private readonly int _timeoutSeconds;
        private PluginFileExchangeService? _fileExchangeService;
        /// <summary>
        /// Holds every plugin the loader returned. Each is added before registration, so this list
        /// also contains plugins whose registration failed. Guarded by _lockObject.
        /// </summary>
        private readonly List<IRssUniversalPlugin> _allPlugins = new(); // Store all plugins for inspection

        public bool IsEnabled => _isEnabled;

        public UnifiedPluginManager(
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILogger<UnifiedPluginManager> logger,
            IPluginLoader? pluginLoader = null)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
            _pluginLoader = pluginLoader;

            _pluginsByStage = new Dictionary<ProcessingStage, List<IRssUniversalPlugin>>();
            _statistics = new ConcurrentDictionary<string, PluginStatistics>();

            // Lire la configuration
            _isEnabled = _configuration.GetValue<bool>("Plugins:EnableExternalPlugins", false);
            // Missing keys fall back to false for enabling and to 5 seconds for the timeout.
            _timeoutSeconds = _configuration.GetValue<int>("Plugins:TimeoutSeconds", 5);

            // Initialiser les listes pour chaque stage
            foreach (ProcessingStage stage in Enum.GetValues<ProcessingStage>())
            {
                // Creating a list for every enum value up front lets RegisterPluginAsync,
                // ExecutePluginsAsync and GetPluginsForStage index the dictionary directly.
                _pluginsByStage[stage] = new List<IRssUniversalPlugin>();
            }

            if (!_isEnabled)
            {
                _logger.LogInformation("External plugins are disabled by configuration");
            }
        }

        /// <summary>
        /// Sets the plugin file exchange service for file-based communication
        /// </summary>
        public void SetFileExchangeService(PluginFileExchangeService fileExchangeService)
        {
            _fileExchangeService = fileExchangeService;
            _logger.LogInformation("File exchange service configured for plugins");
        }

        /// <summary>
        /// Initialise le gestionnaire de plugins et recherche les plugins disponibles
        /// </summary>
        public async Task InitializeAsync()
        {
            // A disabled manager never calls the loader, so the stage lists stay empty.
            if (!_isEnabled)
            {
                _logger.LogDebug("Plugin system is disabled, skipping initialization");
                return;
            }

            // Any failure is logged and swallowed, so startup continues with whatever plugins were
            // registered before the error.
            try
            {
                _logger.LogInformation("Initializing unified plugin manager");

                // Load plugins via PluginLoader if available
                if (_pluginLoader != null)
                {
                    await LoadExternalPluginsAsync();
                }
                else
                {
                    _logger.LogWarning("No plugin loader configured, external plugins will not be loaded");
                }

                // Counts only the plugins registered in the stage lists, not the loader's raw
                // output kept in _allPlugins.
                _logger.LogInformation("Total {Count} plugins loaded", GetAllPlugins().Count());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize plugin manager, plugins will be disabled");
                // Don't throw - allow application to continue without plugins
            }
        }

        /// <summary>
        /// Charge les plugins externes depuis le dossier plugins
        /// </summary>
        private async Task LoadExternalPluginsAsync()
        {
            if (_pluginLoader == null)
            {
                return;
            }

            _logger.LogDebug("Loading external plugins");

            try
            {
                // The loader decides where plugins come from. This method only registers what it
                // returns.
                var externalPlugins = await _pluginLoader.LoadPluginsAsync();

                foreach (var plugin in externalPlugins)
                {
                    // The per-plugin try block keeps one failing plugin from stopping the
                    // registration of the rest.
                    try
                    {
                        // Store in _allPlugins for inspection
                        lock (_lockObject)
                        {
                            // Adding the plugin before registration keeps it visible through
                            // GetAllInternalPlugins even when RegisterPluginAsync throws.
                            _allPlugins.Add(plugin);
                        }

                        _logger.LogInformation("External plugin '{Name}' registered", plugin.Name);
                        await RegisterPluginAsync(plugin);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to register plugin {PluginId}",
                            plugin?.PluginId ?? "unknown");
                    }
                }

                // Reports the loader's count, which can be larger than the number of plugins
                // actually registered.
                _logger.LogInformation("{Count} external plugins loaded", externalPlugins.Count());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading external plugins");
            }
        }

        /// <summary>
        /// Enregistre un plugin dans le manager
        /// </summary>
        private async Task RegisterPluginAsync(IRssUniversalPlugin? plugin)
        {
            if (plugin == null)
                return;

            // The duplicate check, insertion and sort all run under one lock, so readers never see
            // a doubled or unsorted list. The sort puts the highest Priority first. For example,
            // priorities 1, 10 and 5 end up ordered 10, 5, 1, so the plugin with 10 runs first.
            // List.Sort is unstable, so plugins with equal priority have no guaranteed order.
            // TryAdd keeps any existing statistics entry for the ID.
            lock (_lockObject)
            {
                // Vérifier les doublons
                var existing = _pluginsByStage[plugin.SupportedStages]
                    .FirstOrDefault(p => p.PluginId == plugin.PluginId);

                // Duplicates are detected only within the plugin's own stage. A second plugin with
                // the same ID replaces the first in that stage, while the same ID in another stage
                // is left alone.
                if (existing != null)
                {
                    _logger.LogWarning("Plugin {PluginId} already registered, replacing",
                        plugin.PluginId);
                    _pluginsByStage[plugin.SupportedStages].Remove(existing);
                }

                // Ajouter le plugin pour son stage
                _pluginsByStage[plugin.SupportedStages].Add(plugin);

                // Trier par priorité
                _pluginsByStage[plugin.SupportedStages].Sort((a, b) => b.Priority.CompareTo(a.Priority));

                // Initialiser les statistiques
                _statistics.TryAdd(plugin.PluginId, new PluginStatistics
                {
                    PluginId = plugin.PluginId,
                    Stage = plugin.SupportedStages
                });
            }

            // Initialize le plugin
            try
            {
                // Initialization runs outside the lock because it awaits. The plugin is already
                // visible in its stage list during this call. It stays registered if
                // InitializeAsync throws, and the error is only logged.
                var pluginConfig = LoadPluginConfiguration(plugin.PluginId);
                await plugin.InitializeAsync(pluginConfig);

                _logger.LogInformation("Plugin {PluginId} v{Version} registered for stage {Stage} (Priority: {Priority})",
                    plugin.PluginId, plugin.Version, plugin.SupportedStages, plugin.Priority);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing plugin {PluginId}", plugin.PluginId);
            }
        }

        /// <summary>
        /// Exécute tous les plugins pour un stage donné
        /// </summary>
        public async Task<T?> ExecutePluginsAsync<T>(ProcessingStage stage, T? input, UniversalPluginContext baseContext) where T : class
        {
            // Si les plugins ne sont pas activés, retourner l'input original
            if (!_isEnabled)
            {
                // With the system disabled, the content is returned untouched.
                return input;
            }

            // Validate inputs
            if (input == null)
            {
                _logger.LogWarning("Null input provided to plugin execution");
                // A null input is returned as is, with a warning, before any plugin is consulted.
                return input;
            }

            try
            {
                // Récupérer les plugins actifs pour ce stage
                List<IRssUniversalPlugin> plugins;
                // Takes a snapshot of the enabled plugins, in priority order, under the lock.
                // Later registration, reload or enable changes do not affect this run.
                lock (_lockObject)
                {
                    plugins = _pluginsByStage[stage].Where(p => p.IsEnabled).ToList();
                }

                if (!plugins.Any())
                {
                    _logger.LogDebug("No active plugins for stage {Stage}", stage);
                    return input;
                }

                _logger.LogInformation("Executing {Count} plugin(s) for stage {Stage}",
                    plugins.Count, stage);
                foreach (var plugin in plugins)
                {
                    _logger.LogInformation("  - Plugin: {PluginId} v{Version} (Priority: {Priority}, Enabled: {Enabled})",
                        plugin.PluginId, plugin.Version, plugin.Priority, plugin.IsEnabled);
                }

                // Enrichir le contexte avec les services
                var currentInput = input;
                // EnrichContext changes and returns the caller's own context object. Afterwards
                // that object carries the stage, the services and the cancellation token of the
                // last plugin tried.
                var context = EnrichContext(baseContext, stage);

                // Exécuter chaque plugin dans l'ordre de priorité
                foreach (var plugin in plugins)
                {
                    try
                    {
                        // Créer un CancellationTokenSource avec timeout
                        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds));
                        // The token's deadline starts before CanProcess, so time spent there
                        // counts against it. The Task.Delay race below starts only once
                        // ProcessAsync has been called.
                        context.CancellationToken = cts.Token;

                        // The measured time includes CanProcess as well as ProcessAsync.
                        var sw = Stopwatch.StartNew();
                        _logger.LogInformation("Calling CanProcess for plugin {PluginId} with input type {InputType}",
                            plugin.PluginId, currentInput?.GetType()?.Name ?? "null");

                        // Vérifier si le plugin peut traiter ce contenu
                        bool canProcess = false;
                        try
                        {
                            // If CanProcess throws, the plugin is skipped and its statistics are
                            // left untouched.
                            canProcess = plugin.CanProcess(currentInput, context);
                            _logger.LogInformation("Plugin {PluginId} CanProcess returned: {Result}",
                                plugin.PluginId, canProcess);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Plugin {PluginId} threw exception in CanProcess", plugin.PluginId);
                            continue;
                        }

                        if (!canProcess)
                        {
                            _logger.LogDebug("Plugin {PluginId} cannot process this content", plugin.PluginId);
                            // Content the plugin declines records no statistics either.
                            continue;
                        }

                        // Exécuter le plugin avec timeout
                        var processTask = plugin.ProcessAsync(currentInput, context);

                        // Example with the default 5 seconds: a plugin still running after 5 s is
                        // logged as timed out and recorded as a 5000 ms failure. The chain then
                        // continues with the previous input, and ProcessAsync is not awaited any
                        // further.
                        if (await Task.WhenAny(processTask, Task.Delay(TimeSpan.FromSeconds(_timeoutSeconds))) != processTask)
                        {
                            _logger.LogWarning("Plugin {PluginId} timed out after {Timeout}s",
                                plugin.PluginId, _timeoutSeconds);
                            UpdateStatistics(plugin.PluginId, false, _timeoutSeconds * 1000);
                            continue;
                        }

                        // The task has already completed here. Awaiting it rethrows any fault,
                        // such as an OperationCanceledException raised from the token, and that
                        // exception lands in the catch blocks below.
                        var result = await processTask;

                        // Mettre à jour les statistiques
                        sw.Stop();
                        UpdateStatistics(plugin.PluginId, result.Success, sw.ElapsedMilliseconds);

                        // Logger les messages du plugin dans les logs de l'application
                        if (result.Logs != null && result.Logs.Any())
                        {
                            foreach (var log in result.Logs)
                            {
                                _logger.LogInformation("[PLUGIN] {LogEntry}", log);
                            }
                        }

                        // The current input is replaced only by a successful result whose non-null
                        // output is of type T. A wrong type, a failure, or a success with null
                        // output leaves the input unchanged for the next plugin.
                        if (result.Success && result.Output != null)
                        {
                            if (result.Output is T typedOutput)
                            {
                                currentInput = typedOutput;
                                _logger.LogDebug("Plugin {PluginId} executed successfully in {Duration}ms",
                                    plugin.PluginId, sw.ElapsedMilliseconds);
                            }
                            else
                            {
                                _logger.LogWarning("Plugin {PluginId} returned incorrect type", plugin.PluginId);
                            }
                        }
                        else if (!result.Success)
                        {
                            _logger.LogWarning("Plugin {PluginId} failed: {Error}",
                                plugin.PluginId, result.ErrorMessage);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("Plugin {PluginId} was cancelled", plugin.PluginId);
                        // A cancellation is recorded with the full timeout as its duration, the
                        // same way a timeout is.
                        UpdateStatistics(plugin.PluginId, false, _timeoutSeconds * 1000);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error executing plugin {PluginId}", plugin.PluginId);
                        // Any other error is recorded as a failure with zero duration, which
                        // lowers that plugin's average.
                        UpdateStatistics(plugin.PluginId, false, 0);
                        // Continuer avec les autres plugins
                    }
                }

                // This is the output of the last plugin that produced a usable result, or the
                // original input if none did.
                return currentInput;
            }
            catch (Exception ex)
            {
                // An error outside the per-plugin handling discards any partial chain result, and
                // the original input is returned.
                _logger.LogError(ex, "Critical error in plugin execution for stage {Stage}", stage);
                // Retourner l'input original en cas d'erreur critique
                return input;
            }
        }

        /// <summary>
        /// Recharge tous les plugins depuis le disque
        /// </summary>
        public async Task ReloadPluginsAsync()
        {
            if (!_isEnabled)
            {
                _logger.LogDebug("Plugin system is disabled, skipping reload");
                return;
            }

            try
            {
                _logger.LogInformation("Reloading plugins");

                // Disposer les anciens plugins
                List<IRssUniversalPlugin> oldPlugins;
                // Takes the snapshot and clears the lists under the lock. Disposal happens
                // afterwards, because a lock statement cannot contain an await.
                lock (_lockObject)
                {
                    oldPlugins = _pluginsByStage.Values.SelectMany(list => list).ToList();
                    foreach (var plugins in _pluginsByStage.Values)
                    {
                        plugins.Clear();
                    }
                    _allPlugins.Clear();
                }

                // Each plugin is disposed on its own, so one failing DisposeAsync does not block
                // the others. Statistics are not cleared, so counts carry on across the reload
                // under the same IDs.
                foreach (var plugin in oldPlugins)
                {
                    try
                    {
                        await plugin.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error disposing plugin {PluginId}", plugin.PluginId);
                    }
                }

                // Recharger
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reloading plugins");
            }
        }

        /// <summary>
        /// Retourne tous les plugins disponibles
        /// </summary>
        public IEnumerable<IRssUniversalPlugin> GetAllPlugins()
        {
            lock (_lockObject)
            {
                // Calling ToList inside the lock gives callers a snapshot they can enumerate while
                // the lists keep changing.
                return _pluginsByStage.Values.SelectMany(list => list).ToList();
            }
        }

        /// <summary>
        /// Retourne les plugins pour un stage spécifique
        /// </summary>
        public IEnumerable<IRssUniversalPlugin> GetPluginsForStage(ProcessingStage stage)
        {
            lock (_lockObject)
            {
                // Returns a copied list for one stage, in priority order.
                return _pluginsByStage[stage].ToList();
            }
        }

        /// <summary>
        /// Désactive/Active un plugin
        /// </summary>
        public bool SetPluginEnabled(string pluginId, bool enabled)
        {
            // Returns false both when the system is disabled and when no registered plugin has
            // this ID.
            if (!_isEnabled)
            {
                return false;
            }

            lock (_lockObject)
            {
                foreach (var plugins in _pluginsByStage.Values)
                {
                    // Stops at the first match. If one ID appears in several stages, only the copy
                    // in the first stage enumerated is changed.
                    var plugin = plugins.FirstOrDefault(p => p.PluginId == pluginId);
                    if (plugin != null)
                    {
                        plugin.IsEnabled = enabled;
                        _logger.LogInformation("Plugin {PluginId} {Status}", pluginId, enabled ? "enabled" : "disabled");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Retourne les statistiques d'exécution des plugins
        /// </summary>
        public Dictionary<string, PluginStatistics> GetStatistics()
        {
            // Copies the entries into a new dictionary, so callers cannot add or remove entries in
            // the manager's own store.
            return _statistics.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        #region Private Methods

        /// <summary>
        /// Enrichit le contexte de base avec les services disponibles
        /// </summary>
        private UniversalPluginContext EnrichContext(UniversalPluginContext baseContext, ProcessingStage stage)
        {
            // Définir le stage actuel
            baseContext.CurrentStage = stage;

            // Ajouter les services au contexte
            baseContext.Services = new PluginServices
            {
                XmlParser = _serviceProvider.GetService<IXmlParserService>(),
                UrlValidator = _serviceProvider.GetService<IUrlValidatorService>(),
                HtmlSanitizer = _serviceProvider.GetService<IHtmlSanitizerService>(),
                HttpClient = _serviceProvider.GetService<IPluginHttpClientService>(),
                Cache = _serviceProvider.GetService<IPluginCacheService>(),
                FileService = _serviceProvider.GetService<IPluginFileService>()
            };

            // Ajouter le logger
            var logger = _serviceProvider.GetService<ILogger<UnifiedPluginManager>>();
            // GetService returns null for any service that is not registered, so any member of
            // Services may be unset. LogMessage is assigned only when a logger resolves.
            if (logger != null)
            {
                baseContext.Services.LogMessage = (message, level) =>
                {
                    // Maps each plugin log level one-to-one onto the Microsoft level of the same
                    // name. Any value not listed is logged as Information.
                    var microsoftLogLevel = level switch
                    {
                        TVTools.Plugins.Interfaces.LogLevel.Trace => Microsoft.Extensions.Logging.LogLevel.Trace,
                        TVTools.Plugins.Interfaces.LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
                        TVTools.Plugins.Interfaces.LogLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
                        TVTools.Plugins.Interfaces.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
                        TVTools.Plugins.Interfaces.LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
                        TVTools.Plugins.Interfaces.LogLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
                        _ => Microsoft.Extensions.Logging.LogLevel.Information
                    };
                    logger.Log(microsoftLogLevel, "[Plugin] {Message}", message);
                };
            }

            // Garantir un dictionnaire de métadonnées partagées
            baseContext.SharedMetadata ??= new Dictionary<string, object>();

            // SharedMetadata is created only when it is missing, so an existing dictionary carries
            // data between plugins in the chain and between calls that reuse the same context.
            return baseContext;
        }

        /// <summary>
        /// Met à jour les statistiques d'un plugin
        /// </summary>
        private void UpdateStatistics(string pluginId, bool success, long durationMs)
        {
            // The first call for an unseen ID creates an entry with a count of 1 and the duration
            // as its average. Otherwise the running mean is updated. For example, two runs
            // averaging 100 ms followed by a 40 ms run give a count of 3 and an average of (100 ×
            // 2 + 40) / 3 = 80.
            _statistics.AddOrUpdate(
                pluginId,
                new PluginStatistics
                {
                    PluginId = pluginId,
                    ExecutionCount = 1,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    AverageExecutionTimeMs = durationMs,
                    LastExecution = DateTime.UtcNow
                },
                (id, existing) =>
                {
                    existing.ExecutionCount++;
                    if (success)
                        existing.SuccessCount++;
                    else
                        existing.FailureCount++;

                    existing.AverageExecutionTimeMs =
                        ((existing.AverageExecutionTimeMs * (existing.ExecutionCount - 1)) + durationMs) / existing.ExecutionCount;
                    existing.LastExecution = DateTime.UtcNow;

                    return existing;
                });
        }

        /// <summary>
        /// Charge la configuration d'un plugin depuis la configuration de l'application
        /// </summary>
        private Dictionary<string, object>? LoadPluginConfiguration(string pluginId)
        {
            // Reads only the direct children of Plugins:Configurations:{pluginId}. For example,
            // Plugins:Configurations:MyPlugin:Mode = "fast" yields {"Mode": "fast"}.
            var configSection = _configuration.GetSection($"Plugins:Configurations:{pluginId}");

            // When the section is absent, the plugin's InitializeAsync receives null rather than
            // an empty dictionary.
            if (!configSection.Exists())
            {
                return null;
            }

            var config = new Dictionary<string, object>();
            foreach (var child in configSection.GetChildren())
            {
                // A child that is itself a section has a null Value, so it is stored as an empty
                // string.
                config[child.Key] = child.Value ?? "";
            }

            return config;
        }

        /// <summary>
        /// Retourne les informations sur tous les plugins chargés
        /// </summary>
        public List<PluginInfo> GetLoadedPlugins()
        {
            var result = new List<PluginInfo>();

            lock (_lockObject)
            {
                // Entries are unique by ID. If two stages hold a plugin with the same ID, the
                // stage enumerated first is the one reported.
                foreach (var (stage, plugins) in _pluginsByStage)
                {
                    foreach (var plugin in plugins)
                    {
                        // Éviter les doublons
                        if (!result.Any(p => p.Id == plugin.PluginId))
                        {
                            result.Add(new PluginInfo
                            {
                                Id = plugin.PluginId,
                                Name = plugin.Name,
                                Version = plugin.Version,
                                Author = plugin.Author,
                                IsEnabled = plugin.IsEnabled,
                                Stage = stage
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Retourne tous les plugins internes chargés
        /// </summary>
        public IEnumerable<IRssUniversalPlugin> GetAllInternalPlugins()
        {
            lock (_lockObject)
            {
                // Returns the loader's full list, including plugins whose registration failed,
                // unlike GetAllPlugins.
                return _allPlugins.ToList();
            }
        }

        /// <summary>
        /// Libère les ressources
        /// </summary>
        public void Dispose()
        {
            // Blocks on each plugin's DisposeAsync while holding the lock, logging errors one
            // plugin at a time.
            lock (_lockObject)
            {
                foreach (var plugins in _pluginsByStage.Values)
                {
                    foreach (var plugin in plugins)
                    {
                        try
                        {
                            plugin.DisposeAsync().GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error disposing plugin {PluginId}", plugin.PluginId);
                        }
                    }
                }
                // Clearing the dictionary also removes the stage keys. The manager must not be
                // used after this, because stage lookups in the other methods would throw
                // KeyNotFoundException.
                _pluginsByStage.Clear();
                _statistics.Clear();
                _allPlugins.Clear();

                // The loader is disposed only when it implements IDisposable.
                if (_pluginLoader is IDisposable disposableLoader)
                {
                    disposableLoader.Dispose();
                }
            }
        }

        #endregion
    }
}
