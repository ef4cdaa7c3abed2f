/*
 * Data shapes for reporting on universal plugins. One holds per-plugin execution counters with an
 * average duration and a last run time; the other describes a loaded plugin by identity, enabled
 * flag and processing stage. Neither class computes anything, so callers must keep the counters
 * and the average consistent.
 */
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Statistiques d'exécution d'un plugin universel
    /// </summary>
    public class PluginStatistics
    {
        public string PluginId { get; set; }

        public ProcessingStage Stage { get; set; }

        public int ExecutionCount { get; set; }

        public int SuccessCount { get; set; }

        public int FailureCount { get; set; }

        public double AverageExecutionTimeMs { get; set; }

        /// <summary>
        /// Nullable, so a plugin with no recorded run can be represented.
        /// </summary>
        public DateTime? LastExecution { get; set; }
    }

    /// <summary>
    /// Informations sur un plugin chargé
    /// </summary>
    public class PluginInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string Author { get; set; }

        public bool IsEnabled { get; set; }

        public ProcessingStage Stage { get; set; }
    }
}
