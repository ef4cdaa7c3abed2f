/*
 * Collects per-run metrics for label update tasks, derives alarms from them and keeps a JSON
 * history file on disk. A caller creates the metrics object with StartExecution, feeds it through
 * AddLabelResult and AddLog, then passes it to CompleteExecutionAsync, which stamps the end time,
 * adds alarms, logs a summary and merges the run into the history file. The file is the only state
 * shared between calls: each save reads it, puts the newest run first, trims it to 50 entries,
 * recomputes the 24-hour statistics and rewrites it whole. The getters re-read the file every
 * time, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum
{
    /// <summary>
    /// Service d'instrumentation et monitoring pour les tâches Solum
    /// ✅ v2.28.5 - SOLUM_INSTRUMENTATION_AND_ALARMS
    ///
    /// Responsabilites:
    /// - Suivi des métriques d'exécution (cache hit/miss, durée, uploads/skips)
    /// - Détection d'anomalies et calcul des alarmes
    /// - Historique persistant avec statistiques 24h
    /// - Calcul des taux (skip rate, failure rate)
    /// </summary>
    public class SolumMetricsService : ISolumMetricsService
    {
        private readonly ILogger<SolumMetricsService> _logger;
        private readonly ITVToolsConfiguration _config;

        // Chemin du fichier d'historique
        private readonly string _historyFilePath;

        // Seuils pour détection d'anomalies
        private const double FAILURE_RATE_WARNING_THRESHOLD = 10.0;
        /// <summary>
        /// Both rate thresholds are compared directly against FailureRate and SkipRate, which the
        /// summary logs with a percent sign, so they are on a 0–100 scale.
        /// </summary>
        private const double SKIP_RATE_WARNING_THRESHOLD = 30.0;
        /// <summary>
        /// The 24-hour statistics are computed only from the entries kept under this cap, so if
        /// more than 50 runs fall within a day, the oldest of them drop out of the statistics.
        /// </summary>
        private const int MAX_HISTORY_ENTRIES = 50;

        public SolumMetricsService(
            ILogger<SolumMetricsService> logger,
            ITVToolsConfiguration config)
        {
            _logger = logger;
            _config = config;

            // Configurer le chemin du fichier d'historique
            var historyDir = Path.Combine(_config.MediasDir, "misc", "booking", "ePaper");
            // The history directory is created at construction time. There is no catch here, so if
            // creation fails, the constructor throws.
            Directory.CreateDirectory(historyDir);
            _historyFilePath = Path.Combine(historyDir, "solum_history.json");
        }

        /// <summary>
        /// StartedAtUtc set here is the base for TotalDurationMs at completion and for the 24-hour
        /// window in the statistics.
        /// </summary>
        public SolumTaskExecutionMetrics StartExecution(int? taskExecutionId = null)
        {
            var metrics = new SolumTaskExecutionMetrics
            {
                ExecutionId = Guid.NewGuid().ToString(),
                TaskExecutionId = taskExecutionId,
                StartedAtUtc = DateTime.UtcNow
            };

            _logger.LogInformation("[SOLUM_METRICS] 📊 Starting execution tracking: {ExecutionId} (TaskExecutionId: {TaskExecutionId})",
                metrics.ExecutionId, taskExecutionId?.ToString() ?? "null");

            return metrics;
        }

        public void AddLabelResult(SolumTaskExecutionMetrics metrics, SolumLabelExecutionResult labelResult)
        {
            // Every result adds to the total, PartialSuccess counts as a success, and any status
            // other than the three checked adds only to the total.
            metrics.LabelResults.Add(labelResult);
            metrics.TotalLabelsProcessed++;

            if (labelResult.Status == SolumLabelExecutionStatus.Success ||
                labelResult.Status == SolumLabelExecutionStatus.PartialSuccess)
            {
                metrics.LabelsSuccess++;
            }

            if (labelResult.Status == SolumLabelExecutionStatus.Failed)
            {
                metrics.LabelsFailed++;
            }

            // Upload and skip counts are added whatever the label's status, so a failed label can
            // still contribute uploads or skips.
            metrics.TotalUploads += labelResult.UploadsCount;
            metrics.TotalSkips += labelResult.SkipsCount;

            _logger.LogDebug("[SOLUM_METRICS] 📊 Label result added: {LabelCode} - {Status}",
                labelResult.LabelCode, labelResult.Status);
        }

        public void AddLog(SolumTaskExecutionMetrics metrics, string logMessage)
        {
            // Timestamps are UTC with milliseconds and are prefixed in brackets to each stored log
            // line.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            metrics.ExecutionLogs.Add($"[{timestamp}] {logMessage}");
        }

        public async Task CompleteExecutionAsync(SolumTaskExecutionMetrics metrics, SolumTokenStatus tokenStatus)
        {
            try
            {
                metrics.CompletedAtUtc = DateTime.UtcNow;
                // The cast to int truncates fractional milliseconds, e.g. 1234.9 ms is stored as
                // 1234.
                metrics.TotalDurationMs = (int)(metrics.CompletedAtUtc.Value - metrics.StartedAtUtc).TotalMilliseconds;
                metrics.TokenStatus = tokenStatus;

                // Calculer les alarmes
                CalculateAlarms(metrics);

                // Alarms were added just above, so both the logged alarm count and the saved
                // history include them.
                _logger.LogInformation("[SOLUM_METRICS] 📊 Execution completed: {ExecutionId}", metrics.ExecutionId);
                _logger.LogInformation("[SOLUM_METRICS] 📊   Total labels: {Total}, Success: {Success}, Failed: {Failed}",
                    metrics.TotalLabelsProcessed, metrics.LabelsSuccess, metrics.LabelsFailed);
                _logger.LogInformation("[SOLUM_METRICS] 📊   Uploads: {Uploads}, Skips: {Skips}, Skip rate: {SkipRate:F1}%",
                    metrics.TotalUploads, metrics.TotalSkips, metrics.SkipRate);
                _logger.LogInformation("[SOLUM_METRICS] 📊   Failure rate: {FailureRate:F1}%, Avg time: {AvgTime:F0}ms/label",
                    metrics.FailureRate, metrics.AverageTimePerLabel);
                _logger.LogInformation("[SOLUM_METRICS] 📊   Alarms: {AlarmCount}", metrics.Alarms.Count);

                // Sauvegarder dans l'historique
                await SaveToHistoryAsync(metrics);
            }
            catch (Exception ex)
            {
                // This catch covers CalculateAlarms and the logging; if either throws, the run is
                // never saved to history, and the caller never sees the exception.
                _logger.LogError(ex, "[SOLUM_METRICS] ❌ Error completing execution");
            }
        }

        /// <summary>
        /// Appends to metrics.Alarms without clearing it, so calling it twice on the same metrics
        /// duplicates the alarms. The token is critical unless Status is exactly "OK" and ExpiresAt
        /// is set. Otherwise, it warns when expiry is under two hours away, e.g. 90 minutes gives
        /// 1.5. An "OK" token whose ExpiresAt is already past lands in the warning branch with
        /// negative hours.
        /// </summary>
        private void CalculateAlarms(SolumTaskExecutionMetrics metrics)
        {
            var now = DateTime.UtcNow;

            // Alarme: Token expiré ou invalide
            if (metrics.TokenStatus.Status != "OK" || !metrics.TokenStatus.ExpiresAt.HasValue)
            {
                metrics.Alarms.Add(new SolumAlarm
                {
                    Type = SolumAlarmType.TokenExpired,
                    Severity = SolumAlarmSeverity.Critical,
                    Message = "Token Solum invalide ou expiré",
                    DetectedAtUtc = now
                });
                _logger.LogWarning("[SOLUM_METRICS] 🔴 ALARM: Token expired");
            }
            else if (metrics.TokenStatus.ExpiresAt.Value < now.AddHours(2))
            {
                // Alerte si expire dans moins de 2h
                var hoursRemaining = (metrics.TokenStatus.ExpiresAt.Value - now).TotalHours;
                metrics.Alarms.Add(new SolumAlarm
                {
                    Type = SolumAlarmType.TokenExpired,
                    Severity = SolumAlarmSeverity.Warning,
                    Message = $"Token Solum expire bientôt ({hoursRemaining:F1}h restantes)",
                    Value = hoursRemaining,
                    Threshold = 2.0,
                    DetectedAtUtc = now
                });
                _logger.LogWarning("[SOLUM_METRICS] ⚠️ ALARM: Token expires soon ({Hours:F1}h)", hoursRemaining);
            }

            // Alarme: Taux d'échec élevé
            if (metrics.FailureRate > FAILURE_RATE_WARNING_THRESHOLD && metrics.TotalLabelsProcessed >= 3)
            {
                // The comparison is strict and needs at least three labels, so a FailureRate of
                // exactly 10.0, or any rate over one or two labels, raises nothing.
                metrics.Alarms.Add(new SolumAlarm
                {
                    Type = SolumAlarmType.HighFailureRate,
                    Severity = SolumAlarmSeverity.Warning,
                    Message = $"Taux d'échec élevé: {metrics.FailureRate:F1}% (seuil: {FAILURE_RATE_WARNING_THRESHOLD}%)",
                    Value = metrics.FailureRate,
                    Threshold = FAILURE_RATE_WARNING_THRESHOLD,
                    DetectedAtUtc = now
                });
                _logger.LogWarning("[SOLUM_METRICS] ⚠️ ALARM: High failure rate {Rate:F1}%", metrics.FailureRate);
            }

            // Alarme: Taux de skip bas (suspicieux si aucun upload)
            if (metrics.SkipRate < SKIP_RATE_WARNING_THRESHOLD &&
                metrics.TotalLabelsProcessed >= 3 &&
                (metrics.TotalUploads + metrics.TotalSkips) > 0)
            {
                // Besides the rate and label-count conditions, at least one upload or skip must
                // have happened, so a run with no upload activity at all never raises this alarm.
                metrics.Alarms.Add(new SolumAlarm
                {
                    Type = SolumAlarmType.LowSkipRate,
                    Severity = SolumAlarmSeverity.Warning,
                    Message = $"Taux de skip faible: {metrics.SkipRate:F1}% (seuil: {SKIP_RATE_WARNING_THRESHOLD}%). Cache problématique?",
                    Value = metrics.SkipRate,
                    Threshold = SKIP_RATE_WARNING_THRESHOLD,
                    DetectedAtUtc = now
                });
                _logger.LogWarning("[SOLUM_METRICS] ⚠️ ALARM: Low skip rate {Rate:F1}% (cache issue?)", metrics.SkipRate);
            }

            // Alarme: Latence API élevée
            if (metrics.AverageTimePerLabel > 5000 && metrics.TotalLabelsProcessed >= 3)
            {
                // The 5000 ms limit applies to AverageTimePerLabel. This alarm has Info severity
                // and is logged at Information level, not Warning.
                metrics.Alarms.Add(new SolumAlarm
                {
                    Type = SolumAlarmType.HighApiLatency,
                    Severity = SolumAlarmSeverity.Info,
                    Message = $"Latence API élevée: {metrics.AverageTimePerLabel:F0}ms/label (seuil: 5000ms)",
                    Value = metrics.AverageTimePerLabel,
                    Threshold = 5000,
                    DetectedAtUtc = now
                });
                _logger.LogInformation("[SOLUM_METRICS] ℹ️ INFO: High API latency {Latency:F0}ms", metrics.AverageTimePerLabel);
            }
        }

        private async Task SaveToHistoryAsync(SolumTaskExecutionMetrics metrics)
        {
            try
            {
                // Charger l'historique existant
                var history = await LoadHistoryAsync();

                // Ajouter la nouvelle exécution
                history.LastExecution = metrics;
                history.LastUpdatedUtc = DateTime.UtcNow;
                // Inserting at index 0 keeps the list newest-first, so the Take below keeps the
                // newest 50 and drops the oldest; LastExecution always equals the first entry.
                history.RecentExecutions.Insert(0, metrics);

                // Limiter à MAX_HISTORY_ENTRIES
                if (history.RecentExecutions.Count > MAX_HISTORY_ENTRIES)
                {
                    history.RecentExecutions = history.RecentExecutions.Take(MAX_HISTORY_ENTRIES).ToList();
                }

                // Calculer les statistiques 24h
                history.Statistics24h = CalculateStatistics24h(history.RecentExecutions);

                // Sauvegarder
                var options = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
                var json = JsonSerializer.Serialize(history, options);
                // The whole file is rewritten from the merged in-memory history. The reader uses
                // case-insensitive property matching, so the names written here load back.
                await File.WriteAllTextAsync(_historyFilePath, json);

                _logger.LogInformation("[SOLUM_METRICS] 💾 History saved to {File}", _historyFilePath);
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the run's figures then exist only in the caller's
                // metrics object.
                _logger.LogError(ex, "[SOLUM_METRICS] ❌ Error saving history to {File}", _historyFilePath);
            }
        }

        private async Task<SolumExecutionHistory> LoadHistoryAsync()
        {
            try
            {
                // A missing file yields an empty history without writing anything; the file first
                // appears on the next successful save.
                if (!File.Exists(_historyFilePath))
                {
                    _logger.LogInformation("[SOLUM_METRICS] 📁 No history file found, creating new");
                    return new SolumExecutionHistory();
                }

                var json = await File.ReadAllTextAsync(_historyFilePath);
                var history = JsonSerializer.Deserialize<SolumExecutionHistory>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Deserialize returns null when the file holds the JSON literal null; this is
                // treated like a missing file.
                if (history == null)
                {
                    _logger.LogWarning("[SOLUM_METRICS] ⚠️ History deserialization returned null, creating new");
                    return new SolumExecutionHistory();
                }

                _logger.LogDebug("[SOLUM_METRICS] 📁 History loaded: {Count} executions", history.RecentExecutions.Count);
                return history;
            }
            catch (Exception ex)
            {
                // Any read or parse error also yields an empty history. The next save then starts
                // from it and overwrites the file, so earlier entries are lost.
                _logger.LogError(ex, "[SOLUM_METRICS] ❌ Error loading history, creating new");
                return new SolumExecutionHistory();
            }
        }

        private SolumStatistics24h CalculateStatistics24h(List<SolumTaskExecutionMetrics> executions)
        {
            var cutoff = DateTime.UtcNow.AddHours(-24);
            // The window uses StartedAtUtc, so a run that started 25 hours ago is excluded even if
            // it finished later.
            var recentExecutions = executions.Where(e => e.StartedAtUtc >= cutoff).ToList();

            var stats = new SolumStatistics24h
            {
                TotalExecutions = recentExecutions.Count,
                TotalLabelsProcessed = recentExecutions.Sum(e => e.TotalLabelsProcessed),
                TotalUploads = recentExecutions.Sum(e => e.TotalUploads),
                TotalSkips = recentExecutions.Sum(e => e.TotalSkips),
                AverageSkipRate = recentExecutions.Count > 0 ? recentExecutions.Average(e => e.SkipRate) : 0,
                AverageFailureRate = recentExecutions.Count > 0 ? recentExecutions.Average(e => e.FailureRate) : 0,
                TotalAlarms = recentExecutions.Sum(e => e.Alarms.Count),
                CalculatedAtUtc = DateTime.UtcNow
            };

            _logger.LogDebug("[SOLUM_METRICS] 📊 Stats 24h: {Executions} executions, {Labels} labels, {Alarms} alarms",
                stats.TotalExecutions, stats.TotalLabelsProcessed, stats.TotalAlarms);

            return stats;
        }

        /// <summary>
        /// Récupère l'historique d'exécutions
        /// </summary>
        public async Task<SolumExecutionHistory> GetHistoryAsync()
        {
            // There is no in-memory cache; each call re-reads and parses the file.
            return await LoadHistoryAsync();
        }

        /// <summary>
        /// Récupère la dernière exécution
        /// </summary>
        public async Task<SolumTaskExecutionMetrics?> GetLastExecutionAsync()
        {
            var history = await LoadHistoryAsync();
            // This is null until a run has been saved, or after the file failed to load.
            return history.LastExecution;
        }

        /// <summary>
        /// Récupère les statistiques sur 24h
        /// </summary>
        public async Task<SolumStatistics24h> GetStatistics24hAsync()
        {
            var history = await LoadHistoryAsync();
            // These figures were computed at the last save, not now, so a run that has since aged
            // past 24 hours is still counted until the next save.
            return history.Statistics24h;
        }
    }
}
