/*
 * Deletes or counts encoding-config.json files found directly inside each subdirectory of
 * MediasDir/misc/cache/rss. The cleanup method deletes such a file only when metadata.json sits
 * beside it, and returns how many it deleted. The count method tallies every such file whether or
 * not metadata.json exists, so after a cleanup it reports the files that were kept. Both return 0
 * when MediasDir is null or empty or the rss directory is missing, and both log errors instead of
 * throwing. Neither awaits anything, so each completes synchronously before returning its task.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Utilities
{
    /// <summary>
    /// Utilitaire pour nettoyer les fichiers encoding-config.json obsolètes du système de cache UID
    /// </summary>
    public class EncodingConfigCleanupUtility
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<EncodingConfigCleanupUtility> _logger;

        public EncodingConfigCleanupUtility(
            ITVToolsConfiguration configuration,
            ILogger<EncodingConfigCleanupUtility> logger)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Supprime tous les fichiers encoding-config.json du répertoire misc/cache/rss
        /// </summary>
        /// <returns>Nombre de fichiers supprimés</returns>
        public async Task<int> CleanupObsoleteEncodingConfigFiles()
        {
            // Declared before the try so the outer catch can still return the deletions made
            // before a failure, e.g. three files deleted and then an enumeration error gives 3.
            var deletedCount = 0;

            try
            {
                if (string.IsNullOrEmpty(_configuration?.MediasDir))
                {
                    _logger.LogError("Configuration.MediasDir est null ou vide.");
                    return 0;
                }

                // For a MediasDir of /data this gives /data/misc/cache/rss.
                var cacheRssPath = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss");

                if (!Directory.Exists(cacheRssPath))
                {
                    _logger.LogInformation($"Répertoire cache RSS non trouvé, aucun nettoyage nécessaire");
                    return 0;
                }

                // Parcourir tous les sous-répertoires (identifiés par RecordSets)
                var directories = Directory.GetDirectories(cacheRssPath);

                // Only the direct children of the rss directory are visited, because
                // GetDirectories without a search option does not recurse.
                foreach (var directory in directories)
                {
                    var encodingConfigPath = Path.Combine(directory, "encoding-config.json");

                    if (File.Exists(encodingConfigPath))
                    {
                        // The per-directory try means one failed delete, such as a locked file or
                        // a permission error, is logged and the loop moves on to the next
                        // directory.
                        try
                        {
                            // Vérifier si metadata.json existe aussi (confirme que c'est un ancien fichier)
                            var metadataPath = Path.Combine(directory, "metadata.json");

                            // metadata.json acts as the guard: a directory holding
                            // encoding-config.json without metadata.json keeps its file and only
                            // gets a warning.
                            if (File.Exists(metadataPath))
                            {
                                File.Delete(encodingConfigPath);
                                deletedCount++;

                                // The subdirectory name is the RecordSet id shown in the log.
                                var recordSetId = Path.GetFileName(directory);
                                _logger.LogInformation($"Fichier encoding-config.json supprimé pour RecordSet {recordSetId}");
                            }
                            else
                            {
                                _logger.LogWarning($"metadata.json manquant dans {directory}, encoding-config.json conservé");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Erreur lors de la suppression de {encodingConfigPath}");
                        }
                    }
                }

                _logger.LogInformation($"Nettoyage terminé : {deletedCount} fichiers encoding-config.json supprimés");
                return deletedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du nettoyage des fichiers encoding-config.json");
                // Returns the partial count, not 0, so callers learn how many files were removed
                // before the error.
                return deletedCount;
            }
        }

        /// <summary>
        /// Vérifie s'il existe encore des fichiers encoding-config.json dans le cache
        /// </summary>
        /// <returns>Nombre de fichiers encoding-config.json trouvés</returns>
        public async Task<int> CountObsoleteEncodingConfigFiles()
        {
            var count = 0;

            try
            {
                if (string.IsNullOrEmpty(_configuration?.MediasDir))
                {
                    _logger.LogError("Configuration.MediasDir est null ou vide.");
                    return 0;
                }

                var cacheRssPath = Path.Combine(_configuration.MediasDir, "misc", "cache", "rss");

                if (!Directory.Exists(cacheRssPath))
                {
                    return 0;
                }

                var directories = Directory.GetDirectories(cacheRssPath);

                foreach (var directory in directories)
                {
                    var encodingConfigPath = Path.Combine(directory, "encoding-config.json");
                    // The count ignores metadata.json, so it can exceed what a cleanup would
                    // delete.
                    if (File.Exists(encodingConfigPath))
                    {
                        count++;
                    }
                }

                _logger.LogInformation($"{count} fichiers encoding-config.json trouvés dans le cache");
                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du comptage des fichiers encoding-config.json");
                // Unlike the cleanup, a failure here returns 0 rather than a partial count, so a 0
                // result may also mean an error occurred.
                return 0;
            }
        }
    }
}
