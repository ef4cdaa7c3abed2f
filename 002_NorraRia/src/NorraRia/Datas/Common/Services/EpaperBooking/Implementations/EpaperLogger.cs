/*
 * Writes one plain-text log file per screen id for the ePaper booking processing, under the
 * configured media directory. Each public helper formats a fixed line pattern and passes it to
 * Log. Log builds the path, creates the folder, rotates an oversized file and appends one
 * timestamped line, all under a lock. Rotation keeps one previous file per screen and replaces any
 * older one. Lines go straight to disk with no buffering, so a multi-line entry such as an
 * exception is several separate appends, and lines from other threads can fall between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Implementations
{
    public class EpaperLogger
    {
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// The lock is static, so it serializes writes across every EpaperLogger instance, since
        /// they all write to the same per-screen paths.
        /// </summary>
        private readonly static object _lockObj = new object();
        /// <summary>
        /// Decimal megabytes. The check is strictly greater-than and runs before each append, so a
        /// file can grow past this by one line before it rotates.
        /// </summary>
        private const long MaxLogSizeBytes = 2_000_000; // 2MB

        public EpaperLogger(ITVToolsConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Log un message (écriture directe dans fichier, pas de buffer)
        /// </summary>
        public void Log(int screenId, string message)
        {
            lock (_lockObj)
            {
                var logPath = GetLogPath(screenId);
                EnsureDirectoryExists(logPath);

                // Rotation runs before the append, so a line written after a rotation lands in the
                // fresh file, just below the rotation marker.
                RotateIfNeeded(screenId);

                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Uses a bare "\n" rather than Environment.NewLine, so line endings are LF on
                // every platform. The timestamp is local time with no offset.
                var logLine = $"[{timestamp}] {message}\n";

                File.AppendAllText(logPath, logLine);
            }
        }

        /// <summary>
        /// Log le début du traitement
        /// </summary>
        public void LogProcessingStart(int screenId, DateTime referenceTime)
        {
            Log(screenId, $"========== PROCESSING SCREEN {screenId} ==========");
            // zzz adds a zone offset, unlike the bracketed timestamp on each line.
            Log(screenId, $"Reference: {referenceTime:yyyy-MM-dd HH:mm:ss zzz}");
        }

        /// <summary>
        /// Log les infos de la salle/étage
        /// </summary>
        public void LogRoomInfo(int screenId, string roomName)
        {
            Log(screenId, $"Room: {roomName}");
        }

        /// <summary>
        /// Log les infos de l'étage (summary)
        /// </summary>
        public void LogFloorSummary(int screenId, int roomCount)
        {
            Log(screenId, $"Mode: FLOOR_SUMMARY ({roomCount} rooms)");
        }

        /// <summary>
        /// Log l'état actuel
        /// </summary>
        public void LogCurrentState(int screenId, string status, string details)
        {
            Log(screenId, $"Current: {status} {details}");
        }

        /// <summary>
        /// Log l'état suivant
        /// </summary>
        public void LogNextState(int screenId, string? details)
        {
            // Only null maps to NONE. An empty string still logs "Next: " with nothing after it.
            if (details != null)
                Log(screenId, $"Next: {details}");
            else
                Log(screenId, $"Next: NONE (no more events)");
        }

        /// <summary>
        /// Log l'heure de switch
        /// </summary>
        public void LogSwitchTime(int screenId, DateTime? switchTime)
        {
            if (switchTime.HasValue)
                Log(screenId, $"Switch at: {switchTime.Value:HH:mm}");
            else
                Log(screenId, "Switch at: N/A");
        }

        /// <summary>
        /// Log la comparaison avec le dernier état envoyé
        /// </summary>
        public void LogComparison(int screenId, DateTime? lastSentAt, bool hasChanged, List<string>? changes = null)
        {
            if (lastSentAt.HasValue)
            {
                Log(screenId, $"Last sent: {lastSentAt.Value:yyyy-MM-dd HH:mm:ss}");
            }
            else
            {
                Log(screenId, "Last sent: NOT FOUND (first run)");
            }

            // The changes list is only read when hasChanged is true. A null or empty list falls
            // back to the single YES line.
            if (hasChanged)
            {
                if (changes != null && changes.Count > 0)
                {
                    Log(screenId, "Changes detected:");
                    foreach (var change in changes)
                    {
                        // Each change is its own Log call, so each one locks again and re-checks
                        // rotation.
                        Log(screenId, $"  - {change}");
                    }
                }
                else
                {
                    Log(screenId, "Changes detected: YES");
                }
            }
            else
            {
                Log(screenId, "Comparison: NO CHANGE detected");
            }
        }

        /// <summary>
        /// Log la décision d'envoi
        /// </summary>
        public void LogDecision(int screenId, bool willSend, string reason)
        {
            if (willSend)
            {
                Log(screenId, $"Decision: SEND (reason: {reason})");
            }
            else
            {
                Log(screenId, $"Decision: SKIP (reason: {reason})");
            }
        }

        /// <summary>
        /// Log la génération d'image
        /// </summary>
        public void LogImageGeneration(int screenId, long currentSize, long nextSize)
        {
            Log(screenId, $"Images generated: current ({FormatSize(currentSize)}), next ({FormatSize(nextSize)})");
        }

        /// <summary>
        /// Log l'envoi vers SaaS
        /// </summary>
        public void LogSaaSSend(int screenId, bool success, string? errorMessage = null)
        {
            if (success)
            {
                Log(screenId, "✓ SUCCESS - Sent to SaaS");
                Log(screenId, "Saved last_sent state");
            }
            else
            {
                // A null errorMessage leaves nothing after the colon.
                Log(screenId, $"✗ FAILED - Error sending to SaaS: {errorMessage}");
            }
        }

        /// <summary>
        /// Log une erreur
        /// </summary>
        public void LogError(int screenId, string message, Exception? ex = null)
        {
            Log(screenId, $"ERROR: {message}");
            if (ex != null)
            {
                Log(screenId, $"Exception: {ex.GetType().Name} - {ex.Message}");
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    // The stack trace spans several lines and is appended as one entry without the
                    // per-line timestamp prefix.
                    Log(screenId, $"Stack trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Rotation du log si nécessaire (>2MB)
        /// </summary>
        private void RotateIfNeeded(int screenId)
        {
            var logPath = GetLogPath(screenId);

            if (!File.Exists(logPath))
                return;

            var fileInfo = new FileInfo(logPath);
            // The size is read before the current message is appended. For example, a
            // 2,000,001-byte file rotates on the next call.
            if (fileInfo.Length > MaxLogSizeBytes)
            {
                var oldLogPath = GetOldLogPath(screenId);

                // Supprimer ancien old log s'il existe
                if (File.Exists(oldLogPath))
                {
                    // The older backup is deleted first because File.Move throws when the
                    // destination already exists.
                    File.Delete(oldLogPath);
                }

                // Renommer log actuel en old
                File.Move(logPath, oldLogPath);

                // Créer nouveau log avec message de rotation
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The fresh file starts with a marker line naming the backup file.
                File.AppendAllText(logPath, $"[{timestamp}] ========== LOG ROTATED (previous log saved to {Path.GetFileName(oldLogPath)}) ==========\n");
            }
        }

        /// <summary>
        /// Obtient le chemin du fichier log
        /// </summary>
        private string GetLogPath(int screenId)
        {
            // The path is MediasDir/misc/booking/ePaper/{screenId}_log.txt. GetOldLogPath must
            // stay in the same folder for the rotation move to work.
            return Path.Combine(_configuration.MediasDir, "misc", "booking", "ePaper", $"{screenId}_log.txt");
        }

        /// <summary>
        /// Obtient le chemin du fichier old log
        /// </summary>
        private string GetOldLogPath(int screenId)
        {
            return Path.Combine(_configuration.MediasDir, "misc", "booking", "ePaper", $"{screenId}_log_old.txt");
        }

        /// <summary>
        /// Crée le répertoire si nécessaire
        /// </summary>
        private void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and then nothing is created.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Formate la taille en bytes
        /// </summary>
        private string FormatSize(long bytes)
        {
            // Thresholds are binary: 1023 gives "1023 B", 1536 gives "1.5 KB" and 3,145,728 gives
            // "3.0 MB". F1 uses the current culture's decimal separator.
            if (bytes < 1024)
                return $"{bytes} B";

            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";

            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
