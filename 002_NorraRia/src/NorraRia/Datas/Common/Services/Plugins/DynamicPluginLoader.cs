/*
 * Loads external universal plugins from DLLs in a plugin folder, which comes from configuration or
 * defaults to a plugins folder beside the application. Each DLL gets its own load context. Every
 * concrete exported type implementing IRssUniversalPlugin is then built through the service
 * provider. The nested context resolves a plugin's own dependencies from its folder but defers
 * host-loaded assemblies to the default context, so the contract interface is the same type on
 * both sides and the cast succeeds. Errors are logged per file and do not stop the other files.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Charge les DLL du dossier des plugins et crée les plugins universels qu'elles contiennent
    /// </summary>
    public class DynamicPluginLoader : IPluginLoader
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<DynamicPluginLoader> _logger;
        private readonly string _pluginsPath;

        public DynamicPluginLoader(
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILogger<DynamicPluginLoader> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            // The Plugins:PluginsPath setting wins; without it the folder is the base directory
            // plus "plugins".
            _pluginsPath = configuration["Plugins:PluginsPath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
        }

        public Task<IEnumerable<IRssUniversalPlugin>> LoadPluginsAsync()
        {
            var plugins = new List<IRssUniversalPlugin>();
            // A missing folder is not an error: the result is an empty list.
            if (!Directory.Exists(_pluginsPath))
            {
                _logger.LogInformation("Plugin folder {Path} not found, no external plugin loaded", _pluginsPath);
                return Task.FromResult<IEnumerable<IRssUniversalPlugin>>(plugins);
            }

            // Only the top folder is scanned, and only files ending in .dll.
            foreach (var dllPath in Directory.GetFiles(_pluginsPath, "*.dll"))
            {
                try
                {
                    // Les assemblies déjà chargées par l'hôte (dont le contrat) ne sont pas rechargées
                    var name = AssemblyName.GetAssemblyName(dllPath);
                    // A DLL whose identity matches an assembly the host already loaded, such as a
                    // copy of the contract, is skipped so it never loads twice with two distinct
                    // types.
                    if (PluginLoadContext.IsShared(name))
                        continue;

                    // A new context per file keeps each plugin's dependencies apart from the other
                    // plugins'.
                    var assembly = new PluginLoadContext(dllPath).LoadFromAssemblyPath(Path.GetFullPath(dllPath));
                    foreach (var type in assembly.GetExportedTypes()
                        .Where(t => typeof(IRssUniversalPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                    {
                        // Constructor arguments come from the service provider where it can supply
                        // them. An exception here ends the loop for this file, but plugins already
                        // added from it stay in the list.
                        plugins.Add((IRssUniversalPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, type));
                        _logger.LogInformation("Plugin type {Type} loaded from {File}", type.FullName, Path.GetFileName(dllPath));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load plugins from {File}", dllPath);
                }
            }

            // All work is synchronous; the task is already completed when returned.
            return Task.FromResult<IEnumerable<IRssUniversalPlugin>>(plugins);
        }

        /// <summary>
        /// Contexte de chargement d'une DLL de plugin : ses dépendances viennent de son dossier,
        /// les assemblies de l'hôte restent partagées pour que les types du contrat soient les mêmes
        /// </summary>
        private class PluginLoadContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            /// <summary>
            /// The context is named after the DLL file name without extension.
            /// </summary>
            public PluginLoadContext(string pluginPath) : base(Path.GetFileNameWithoutExtension(pluginPath))
            {
                // The resolver works from the plugin's full path, so dependency lookups start in
                // the plugin's own folder.
                _resolver = new AssemblyDependencyResolver(Path.GetFullPath(pluginPath));
            }

            public static bool IsShared(AssemblyName name) =>
                Default.Assemblies.Any(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));

            protected override Assembly? Load(AssemblyName assemblyName)
            {
                // Returning null lets the runtime fall back to the default context, which gives
                // host assemblies to the plugin.
                if (IsShared(assemblyName))
                    return null;

                var path = _resolver.ResolveAssemblyToPath(assemblyName);
                // A dependency the resolver cannot find also returns null and so falls back to the
                // default context.
                return path != null ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
