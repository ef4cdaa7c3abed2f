/*
 * Manages cached record sets: it lists them with their cache size and per-set settings, creates
 * public and private ones, and refreshes, previews, replaces, features, activates and deletes
 * them. Most operations load the record set through the repository, then find its cache folder on
 * disk from the path service and the configured MediasDir. They then read or change files in that
 * folder: recordset.json, recordset.xml, config.json, metadata.json and dcfileN images. Feed
 * downloads go through the processor service, creation through the cache service, and one status
 * update goes straight to SQL Server. Most public methods catch every exception, log it and return
 * a failure result, null, false or an empty list; SetAllActiveStatusAsync rethrows instead. A
 * RefCount of -1 marks a temporary record set, which ReplaceRecordSetAsync and
 * ConvertTemporaryToPermanentAsync build on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Shared.RecordSet;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Models.Recordset;
using NorraRia.Datas.Configuration.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Xml.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    // Service amélioré pour l'administration RecordSet avec nouvelles méthodes
    public class ImprovedRecordSetAdministrationService : IRecordSetAdministrationService
    {
        /// <summary>
        /// Repository behind every record set row operation here: lookups by id, media root and
        /// featured flag, creation, title, visibility, ref count, last fetch, deletion and the bulk
        /// status change.
        /// </summary>
        private readonly IRecordsetCacheRepository _recordsetRepo;
        /// <summary>
        /// Used only by CreateRecordSetAsync, to obtain the record set for a source URL and type
        /// before the title is saved.
        /// </summary>
        private readonly IRecordSetCacheService _cacheService;
        /// <summary>
        /// Runs feed downloads: ProcessRssFeedAsync on creation of rss and RSSAPP sets,
        /// ProcessAsync on refresh.
        /// </summary>
        private readonly IRecordSetProcessorService _processorService;
        private readonly IRssImageExtractor _imageExtractor;
        private readonly ILogger<ImprovedRecordSetAdministrationService> _logger;
        /// <summary>
        /// Supplies MediasDir, the root from which every cache path is built, and ConnectionString,
        /// which only SetActiveStatusAsync reads.
        /// </summary>
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Maps a record set model plus MediasDir to its cache folder, and checks MediaRoot paths
        /// before a private record set is created.
        /// </summary>
        private readonly IRecordSetPathService _pathService;

        public ImprovedRecordSetAdministrationService(
            IRecordsetCacheRepository recordsetRepo,
            IRecordSetCacheService cacheService,
            IRecordSetProcessorService processorService,
            IRssImageExtractor imageExtractor,
            ILogger<ImprovedRecordSetAdministrationService> logger,
            ITVToolsConfiguration configuration,
            IRecordSetPathService pathService)
        {
            // The logger is assigned and checked first so the constructor can log before the other
            // dependencies are checked. Any null dependency throws ArgumentNullException, so a
            // constructed service always has all seven fields set.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger.LogInformation("ImprovedRecordSetAdministrationService constructor called");
            _recordsetRepo = recordsetRepo ?? throw new ArgumentNullException(nameof(recordsetRepo));
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _processorService = processorService ?? throw new ArgumentNullException(nameof(processorService));
            _imageExtractor = imageExtractor ?? throw new ArgumentNullException(nameof(imageExtractor));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
            // MediasDir is logged here because every cache path computed later depends on it; a
            // wrong value shows up as missing cache folders in every method.
            _logger.LogInformation($"Configuration injected successfully: MediasDir = {_configuration?.MediasDir ?? "NULL"}");
        }

        /// <summary>
        /// Returns the active record sets with totals. It also overwrites each model's Mode and
        /// AccessLevel from that set's config.json, so the returned objects reflect the files on
        /// disk rather than only the database.
        /// </summary>
        public async Task<RecordSetListResult> GetRecordSetsAsync()
        {
            try
            {
                _logger.LogInformation("GetRecordSetsAsync called");

                // Vérifier que la configuration est bien injectée
                if (_configuration == null)
                {
                    _logger.LogError("Configuration is null!");
                    throw new InvalidOperationException("Configuration service is not properly injected");
                }

                // A null list from the repository is treated as empty. The call then succeeds with
                // TotalCount 0, ActiveCount 0 and TotalSize "0.00 MB".
                var recordSets = await _recordsetRepo.GetActiveRecordSetsAsync();

                // Si GetActiveRecordSetsAsync retourne null, utiliser une liste vide
                if (recordSets == null)
                {
                    _logger.LogWarning("GetActiveRecordSetsAsync returned null, using empty list");
                    recordSets = new List<RecordSetCacheModel>();
                }

                var totalCount = recordSets.Count;
                // Active means RefCount above zero. Temporary sets (RefCount -1) and permanent
                // unreferenced ones (RefCount 0) count in TotalCount but not in ActiveCount.
                var activeCount = recordSets.Count(rs => rs.RefCount > 0);

                // Calculer la taille totale du cache ET charger les données de config.json
                long totalBytes = 0;
                // A set whose cache folder does not exist adds nothing to the size and keeps the
                // Mode and AccessLevel that came from the database.
                foreach (var recordSet in recordSets)
                {
                    var cacheDir = GetCacheDirectory(recordSet);
                    if (Directory.Exists(cacheDir))
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(cacheDir);
                            // Sums the length of every file at any depth under the folder, images
                            // and JSON alike. For example, files of 2,097,152 and 1,048,576 bytes
                            // add 3,145,728 bytes.
                            totalBytes += dirInfo.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

                            // Charger les données de config.json si les champs ne sont pas déjà dans la base
                            var configJsonPath = Path.Combine(cacheDir, "config.json");
                            if (File.Exists(configJsonPath))
                            {
                                try
                                {
                                    var configJson = await File.ReadAllTextAsync(configJsonPath);
                                    // System.Text.Json matches property names case-sensitively by
                                    // default, so the keys must be exactly "Mode" and
                                    // "AccessLevel". Missing keys keep the class defaults, and
                                    // keys set explicitly to null fall back to "simple" and
                                    // "public" on the next lines.
                                    var configData = System.Text.Json.JsonSerializer.Deserialize<RecordSetConfigData>(configJson);

                                    if (configData != null)
                                    {
                                        // Utiliser les données de config.json si elles existent
                                        recordSet.Mode = configData.Mode ?? "simple";
                                        recordSet.AccessLevel = configData.AccessLevel ?? "public";
                                    }
                                }
                                catch (Exception exJson)
                                {
                                    // A malformed config.json is only logged. The set keeps its
                                    // database values, and its size has already been counted.
                                    _logger.LogWarning(exJson, $"Impossible de charger config.json pour RecordSet {recordSet.Id}");
                                }
                            }
                            else
                            {
                                // Valeurs par défaut si pas de config.json
                                recordSet.Mode = "simple";
                                // With no config.json present, the defaults replace whatever the
                                // database held, so a folder without that file always reports
                                // simple/public.
                                recordSet.AccessLevel = "public";
                            }
                        }
                        catch (Exception ex)
                        {
                            // The size sum runs before the config read inside the same try. An I/O
                            // error while enumerating files therefore also skips the config load
                            // for that set, and its size is not counted.
                            _logger.LogWarning(ex, "Impossible de calculer la taille du cache : " + cacheDir);
                        }
                    }
                }

                // Convertir en format lisible
                var totalMB = totalBytes / (1024.0 * 1024.0);
                var totalSize = totalMB.ToString("F2") + " MB";

                _logger.LogInformation($"RecordSets chargés : {totalCount} total, {activeCount} actifs, {totalSize}");

                return new RecordSetListResult
                {
                    Success = true,
                    RecordSets = recordSets,
                    TotalCount = totalCount,
                    ActiveCount = activeCount,
                    TotalSize = totalSize
                };
            }
            catch (Exception ex)
            {
                // Any exception, including a repository failure, returns Success false with the
                // exception message. No list or counts are set in that case.
                _logger.LogError(ex, "Erreur lors du chargement des RecordSets");
                return new RecordSetListResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Blank titles and URLs are rejected before anything is logged or created. sourceType is
        /// not checked here.
        /// </summary>
        public async Task<RecordSetOperationResult> CreateRecordSetAsync(string title, string sourceUrl, string sourceType)
        {
            // Validation des entrées
            if (string.IsNullOrWhiteSpace(title))
            {
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = "Le titre est obligatoire"
                };
            }

            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = "Veuillez entrer une URL valide"
                };
            }

            try
            {
                _logger.LogInformation($"Création d'un nouveau RecordSet : {sourceUrl} ({sourceType})");

                // Créer le RecordSet via le service de cache
                var recordSet = await _cacheService.GetOrCreateRecordSetAsync(sourceUrl, sourceType);

                // The record set is whatever the cache service returns. Its title is replaced both
                // on the model and through the repository before any download is attempted.
                if (recordSet != null)
                {
                    // Mettre à jour le titre
                    recordSet.Title = title;
                    await _recordsetRepo.UpdateRecordSetTitleAsync(recordSet.Id, title);

                    var message = "";

                    // Only the types rss and RSSAPP, in any letter case, trigger an immediate
                    // download. Other types are created without fetching. If a null sourceType got
                    // this far, Equals would throw after the title was already saved, and the
                    // catch would return a failure.
                    if (sourceType.Equals("rss", StringComparison.OrdinalIgnoreCase) ||
                        sourceType.Equals("RSSAPP", StringComparison.OrdinalIgnoreCase))
                    {
                        // Téléchargement RSS immédiat pour validation
                        var processResult = await _processorService.ProcessRssFeedAsync(
                            sourceUrl,
                            recordSet.Id,
                            true);

                        // A non-empty string from the processor means the feed was processed. An
                        // empty or null result still returns Success true; only the message
                        // changes to say processing failed.
                        if (!string.IsNullOrEmpty(processResult))
                        {
                            message = $"RecordSet #{recordSet.Id} créé et traité avec succès !";
                        }
                        else
                        {
                            message = $"RecordSet #{recordSet.Id} créé mais erreur lors du traitement";
                        }
                    }
                    else
                    {
                        message = $"RecordSet #{recordSet.Id} créé avec succès !";
                    }

                    _logger.LogInformation($"RecordSet créé avec ID : {recordSet.Id}");

                    return new RecordSetOperationResult
                    {
                        Success = true,
                        Message = message,
                        RecordSetId = recordSet.Id
                    };
                }
                else
                {
                    // A null record set from the cache service becomes a generic failure, and no
                    // title update or download happens.
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "Erreur lors de la création du RecordSet"
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la création du RecordSet");

                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Loads the record set, hands it to the processor and turns the processor's outcome into
        /// an operation result. limitToThreeItems defaults to true;
        /// UpdateRecordSetConfigurationAsync also calls this with true.
        /// </summary>
        public async Task<RecordSetOperationResult> RefreshRecordSetAsync(int recordSetId, bool limitToThreeItems = true)
        {
            try
            {
                _logger.LogInformation($"Rafraîchissement du RecordSet {recordSetId} (limitToThreeItems: {limitToThreeItems})");

                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                // An unknown id fails here, and the processor is never called.
                if (recordSet == null)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"RecordSet #{recordSetId} non trouvé"
                    };
                }

                _logger.LogInformation($"Traitement du RecordSet {recordSetId} depuis l'URL : {recordSet.SourceUrl}");

                // The whole stored model is passed, so the refresh works from the persisted
                // SourceUrl and not from any input of the caller.
                var processingResult = await _processorService.ProcessAsync(recordSet, limitToThreeItems);

                if (processingResult.Success)
                {
                    _logger.LogInformation($"RecordSet {recordSetId} mise à jour date fetch temporairement désactivée");

                    // ItemsProcessed is reported as the processor counted it; it is not recomputed
                    // from the cache folder.
                    _logger.LogInformation($"RecordSet {recordSetId} rafraîchi avec succès. Items traités : {processingResult.ItemsProcessed}");

                    return new RecordSetOperationResult
                    {
                        Success = true,
                        Message = $"RecordSet #{recordSetId} rafraîchi avec succès ! {processingResult.ItemsProcessed} items traités.",
                        RecordSetId = recordSetId
                    };
                }
                else
                {
                    // The processor's Error text is logged and appended to the user-facing
                    // message. No exception is thrown for a failed refresh.
                    _logger.LogError($"Échec du rafraîchissement du RecordSet {recordSetId} : {processingResult.Error}");
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "Erreur lors du rafraîchissement : " + processingResult.Error
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors du rafraîchissement du RecordSet {recordSetId}");

                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes the cache folder first and then the repository row. Folder errors are logged but
        /// do not stop the row deletion, so the method can report success while files remain on
        /// disk.
        /// </summary>
        public async Task<RecordSetOperationResult> DeleteRecordSetAsync(int recordSetId)
        {
            _logger.LogInformation($"[ImprovedService] Entrée dans DeleteRecordSetAsync pour RecordSet {recordSetId}");

            try
            {
                _logger.LogInformation($"[ImprovedService] Début de la suppression du RecordSet {recordSetId}");

                // Récupérer l'info du RecordSet avant suppression
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                // The model must be loaded before anything is removed, because the cache path is
                // computed from it. Once the row is gone, the folder could no longer be located
                // through GetCacheDirectory.
                if (recordSet == null)
                {
                    _logger.LogWarning($"[ImprovedService] RecordSet {recordSetId} non trouvé dans la base");
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet non trouvé"
                    };
                }

                // RefCount is only logged. A set still referenced (RefCount above 0) is deleted
                // the same way as an unreferenced one.
                _logger.LogInformation($"[ImprovedService] RecordSet {recordSetId} - RefCount: {recordSet.RefCount}");

                // Calculer le chemin du dossier cache physique
                var cacheDir = GetCacheDirectory(recordSet);
                _logger.LogInformation($"[ImprovedService] Chemin du dossier cache à supprimer : {cacheDir}");
                _logger.LogInformation($"[ImprovedService] Le dossier existe : {Directory.Exists(cacheDir)}");

                // Supprimer le dossier cache physique
                if (Directory.Exists(cacheDir))
                {
                    try
                    {
                        // Supprimer d'abord tous les fichiers
                        var files = Directory.GetFiles(cacheDir, "*", SearchOption.AllDirectories);
                        _logger.LogInformation($"[ImprovedService] Nombre de fichiers à supprimer : {files.Length}");

                        foreach (var file in files)
                        {
                            try
                            {
                                // Resetting the attributes to Normal clears read-only flags, which
                                // would otherwise make File.Delete throw. Each file that still
                                // fails is logged, and the loop goes on with the rest.
                                File.SetAttributes(file, FileAttributes.Normal);
                                File.Delete(file);
                                _logger.LogDebug($"[ImprovedService] Fichier supprimé : {file}");
                            }
                            catch (Exception exFile)
                            {
                                _logger.LogError(exFile, $"[ImprovedService] Impossible de supprimer le fichier : {file}");
                            }
                        }

                        // Puis supprimer les sous-dossiers vides
                        var directories = Directory.GetDirectories(cacheDir, "*", SearchOption.AllDirectories);
                        // Sorting by path length, longest first, visits children before parents,
                        // because a subfolder's path is always longer than its parent's. For
                        // example, ...\42\a\b is removed before ...\42\a, so each non-recursive
                        // Delete finds its folder already empty. A folder still holding an
                        // undeletable file fails and is logged.
                        foreach (var directory in directories.OrderByDescending(d => d.Length))
                        {
                            try
                            {
                                Directory.Delete(directory, false);
                                _logger.LogDebug($"[ImprovedService] Sous-dossier supprimé : {directory}");
                            }
                            catch (Exception exDir)
                            {
                                _logger.LogError(exDir, $"[ImprovedService] Impossible de supprimer le sous-dossier : {directory}");
                            }
                        }

                        // Enfin supprimer le dossier racine cache
                        Directory.Delete(cacheDir, false);
                        _logger.LogInformation($"[ImprovedService] Dossier cache supprimé avec succès : {cacheDir}");
                    }
                    catch (Exception ex)
                    {
                        // Reached when the non-recursive delete of the root throws because
                        // something survived the passes above. The recursive Delete(true) then
                        // makes one last attempt on whatever remains.
                        _logger.LogError(ex, $"[ImprovedService] Erreur lors de la suppression du dossier cache : {cacheDir}");

                        // Tentative finale : forcer la suppression
                        try
                        {
                            Directory.Delete(cacheDir, true);
                            _logger.LogInformation($"[ImprovedService] Dossier cache supprimé avec Delete(true) : {cacheDir}");
                        }
                        catch (Exception ex2)
                        {
                            _logger.LogError(ex2, $"[ImprovedService] Impossible de supprimer le dossier même avec Delete(true) : {cacheDir}");
                        }
                    }
                }
                else
                {
                    // A missing folder only raises a warning; the database row is still deleted
                    // below.
                    _logger.LogWarning($"[ImprovedService] Le dossier cache n'existe pas : {cacheDir}");
                }

                _logger.LogInformation($"[ImprovedService] Suppression de l'entrée dans la base de données");

                try
                {
                    _logger.LogInformation($"[ImprovedService] Suppression des médias associés au RecordSet {recordSetId}");
                    _logger.LogInformation($"[ImprovedService] Médias supprimés avec succès");
                }
                catch (Exception exMedia)
                {
                    _logger.LogError(exMedia, $"[ImprovedService] Erreur lors de la suppression des médias, tentative de continuer");
                }

                // Supprimer le RecordSet
                await _recordsetRepo.DeleteRecordSetAsync(recordSetId);

                // If the repository delete throws, the outer catch returns a failure, but by then
                // the cache folder has already been removed.
                _logger.LogInformation($"[ImprovedService] RecordSet {recordSetId} supprimé avec succès (RefCount était : {recordSet.RefCount})");

                return new RecordSetOperationResult
                {
                    Success = true,
                    Message = $"RecordSet #{recordSetId} supprimé avec succès !",
                    RecordSetId = recordSetId
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[ImprovedService] Erreur lors de la suppression du RecordSet {recordSetId}");

                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Wraps GeneratePreviewHtml, which reports missing folders, missing files and its own
        /// errors as alert HTML rather than exceptions. Once the record set is found, the result is
        /// therefore Success true even when the preview only shows a warning.
        /// </summary>
        public async Task<RecordSetPreviewResult> GetPreviewAsync(int recordSetId)
        {
            try
            {
                _logger.LogInformation($"Génération de l'aperçu pour RecordSet {recordSetId}");

                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    _logger.LogWarning($"RecordSet {recordSetId} non trouvé");
                    return new RecordSetPreviewResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet non trouvé"
                    };
                }

                // Only a missing record set or an exception thrown outside GeneratePreviewHtml
                // produces Success false here.
                var previewHtml = await GeneratePreviewHtml(recordSet);

                return new RecordSetPreviewResult
                {
                    Success = true,
                    PreviewHtml = previewHtml
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la génération de l'aperçu pour RecordSet {recordSetId}");

                return new RecordSetPreviewResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Builds field-level data from recordset.json only. Unlike the HTML preview there is no
        /// fallback to recordset.xml, so a missing JSON file returns a failure with an empty Items
        /// list.
        /// </summary>
        public async Task<RecordSetDataResult> GetStructuredPreviewAsync(int recordSetId)
        {
            try
            {
                _logger.LogInformation($"Génération de l'aperçu structuré pour RecordSet {recordSetId}");

                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    _logger.LogWarning($"RecordSet {recordSetId} non trouvé");
                    return new RecordSetDataResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet non trouvé"
                    };
                }

                var cacheDir = GetCacheDirectory(recordSet);
                _logger.LogInformation($"Cache directory pour RecordSet {recordSetId}: {cacheDir}");

                // Vérifier si le dossier cache existe
                if (!Directory.Exists(cacheDir))
                {
                    _logger.LogWarning("Dossier cache non trouvé : " + cacheDir);
                    return new RecordSetDataResult
                    {
                        Success = false,
                        ErrorMessage = "Dossier cache non trouvé"
                    };
                }

                // Lire le fichier JSON complet
                var jsonPath = Path.Combine(cacheDir, "recordset.json");

                if (File.Exists(jsonPath))
                {
                    _logger.LogInformation("Lecture du fichier JSON : " + jsonPath);

                    string rawJson;
                    // Reads as UTF-8 unless the file starts with a byte order mark. Because
                    // detection is turned on, a UTF-16 or UTF-32 mark overrides the UTF-8 default.
                    using (var reader = new StreamReader(jsonPath, Encoding.UTF8, true))
                    {
                        rawJson = await reader.ReadToEndAsync();
                    }

                    // Parser le JSON pour extraire les données structurées
                    var groupedItems = await ParseRecordSetJsonForStructuredData(rawJson, cacheDir, recordSetId);

                    // ParseRecordSetJsonForStructuredData catches its own errors. Malformed or
                    // unexpected JSON therefore yields Success true with an empty or partial Items
                    // list rather than an error result.
                    return new RecordSetDataResult
                    {
                        Success = true,
                        Items = groupedItems,
                        CacheDirectory = cacheDir
                    };
                }
                else
                {
                    _logger.LogWarning("Fichier recordset.json non trouvé dans " + cacheDir);
                    // Items is set to an empty list here, unlike the other failure paths of this
                    // method, which leave it unset.
                    return new RecordSetDataResult
                    {
                        Success = false,
                        ErrorMessage = "Fichier cache non trouvé",
                        Items = new List<RecordSetDataItem>()
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la génération de l'aperçu structuré pour RecordSet {recordSetId}");

                return new RecordSetDataResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // Méthode helper pour obtenir le chemin du dossier cache - délégation au service spécialisé
        private string GetCacheDirectory(RecordSetCacheModel recordSet)
        {
            // Every cache lookup in this class goes through this method, so the folder for a given
            // model always depends on the same two inputs: the model and MediasDir.
            // CreatePrivateRecordSetAsync calls the path service directly with the same arguments.
            return _pathService.GetRecordSetCachePath(recordSet, _configuration.MediasDir);
        }

        // Helper pour générer l'aperçu HTML
        private async Task<string> GeneratePreviewHtml(RecordSetCacheModel recordSet)
        {
            // Builds an HTML fragment of at most five items. It prefers recordset.json, falls back
            // to recordset.xml, and otherwise emits a warning block. Every exception is turned
            // into a danger alert, so this method never throws.
            var sb = new StringBuilder();

            try
            {
                var cacheDir = GetCacheDirectory(recordSet);
                _logger.LogInformation($"Cache directory pour RecordSet {recordSet.Id}: {cacheDir}");

                // Vérifier si le dossier cache existe
                if (!Directory.Exists(cacheDir))
                {
                    _logger.LogWarning("Dossier cache non trouvé : " + cacheDir);
                    // Problems are returned as alert markup so the caller can display them in the
                    // preview panel as they are.
                    sb.Append("<div class='alert alert-warning m-2'>Dossier cache non trouvé</div>");
                    return sb.ToString();
                }

                // Essayer de lire le fichier JSON
                var jsonPath = Path.Combine(cacheDir, "recordset.json");
                if (File.Exists(jsonPath))
                {
                    _logger.LogInformation("Lecture du fichier JSON : " + jsonPath);

                    string jsonContent;
                    using (var reader = new StreamReader(jsonPath, Encoding.UTF8, true))
                    {
                        jsonContent = await reader.ReadToEndAsync();
                    }

                    // Parser le JSON et extraire les items RSS
                    var cacheItems = await ParseRecordSetJson(jsonContent, cacheDir);

                    // An empty list means a recognized file with no rows, or a parse failure,
                    // which ParseRecordSetJson logs and turns into an empty or partial list.
                    if (cacheItems.Any())
                    {
                        // For example, 8 parsed items render the first 5, and the branch below
                        // adds "... et 3 autres articles".
                        foreach (var item in cacheItems.Take(5))
                        {
                            sb.Append("<div class='rss-item'>");

                            // Utiliser l'image locale si disponible
                            if (!string.IsNullOrEmpty(item.ImagePath) && File.Exists(item.ImagePath))
                            {
                                // Utiliser directement les fichiers du cache via WebApi Media controller
                                var relativePath = GetRelativeImagePath(item.ImagePath);
                                // An image tag is emitted only when ImagePath is non-empty and the
                                // file exists on disk. The local path is mapped to a media
                                // download route, so the browser never receives a raw file system
                                // path.
                                sb.Append($"<img src='{HttpUtility.HtmlEncode(relativePath)}' class='rss-thumbnail' alt='Thumbnail' data-recordset-id='{recordSet.Id}' data-media-type='cached' />");
                            }
                            else
                            {
                                sb.Append("<div class='no-thumb'><i class='fas fa-image'></i></div>");
                            }

                            sb.Append("<div class='rss-content'>");
                            // Title and description are HTML-encoded, so markup in feed text is
                            // shown as text and is not interpreted inside the preview.
                            sb.Append($"<div class='rss-title'>{HttpUtility.HtmlEncode(item.Title)}</div>");
                            sb.Append($"<div class='rss-description'>{HttpUtility.HtmlEncode(item.Description)}</div>");
                            sb.Append("</div>");

                            sb.Append("</div>");
                        }

                        if (cacheItems.Count > 5)
                        {
                            sb.Append($"<div class='text-center text-muted p-2'>... et {cacheItems.Count - 5} autres articles</div>");
                        }

                        // The cache folder path is written into the fragment, so the preview also
                        // shows where the data came from.
                        sb.Append($"<div class='text-info small mt-2'><i class='fas fa-info-circle'></i> Données chargées depuis le cache : {cacheDir}</div>");
                    }
                    else
                    {
                        sb.Append("<div class='alert alert-warning m-2'>Aucun article trouvé dans le cache JSON</div>");
                    }
                }
                else
                {
                    // Essayer le fichier XML comme fallback
                    var xmlPath = Path.Combine(cacheDir, "recordset.xml");
                    // Fallback used only when recordset.json is absent. A present but unparseable
                    // JSON file does not reach this branch.
                    if (File.Exists(xmlPath))
                    {
                        _logger.LogInformation("Lecture du fichier XML : " + xmlPath);

                        var xmlContent = await File.ReadAllTextAsync(xmlPath);
                        // ExtractRssItems returns an empty list on any parse error, which leads to
                        // the "Aucun article trouvé dans le flux RSS" message below.
                        var items = ExtractRssItems(xmlContent);

                        if (items.Any())
                        {
                            foreach (var item in items.Take(5))
                            {
                                sb.Append("<div class='rss-item'>");

                                // Chercher une image locale correspondante
                                var localImagePath = FindLocalImage(cacheDir, items.IndexOf(item));
                                // IndexOf returns the zero-based position. RssPreviewItem is a
                                // class, so reference equality finds this exact item even when two
                                // items have equal text. FindLocalImage adds 1, so item 0 looks
                                // for dcfile1.jpg.
                                if (!string.IsNullOrEmpty(localImagePath))
                                {
                                    // Utiliser directement les fichiers du cache via WebApi Media controller
                                    var relativePath = GetRelativeImagePath(localImagePath);
                                    sb.Append($"<img src='{HttpUtility.HtmlEncode(relativePath)}' class='rss-thumbnail' alt='Thumbnail' data-recordset-id='{recordSet.Id}' data-media-type='cached' />");
                                }
                                else
                                {
                                    sb.Append("<div class='no-thumb'><i class='fas fa-image'></i></div>");
                                }

                                sb.Append("<div class='rss-content'>");
                                sb.Append($"<div class='rss-title'>{HttpUtility.HtmlEncode(item.Title)}</div>");
                                sb.Append($"<div class='rss-description'>{HttpUtility.HtmlEncode(item.Description)}</div>");
                                sb.Append("</div>");

                                sb.Append("</div>");
                            }

                            if (items.Count > 5)
                            {
                                sb.Append($"<div class='text-center text-muted p-2'>... et {items.Count - 5} autres articles</div>");
                            }

                            sb.Append($"<div class='text-info small mt-2'><i class='fas fa-info-circle'></i> Données chargées depuis le cache : {cacheDir}</div>");
                        }
                        else
                        {
                            sb.Append("<div class='alert alert-warning m-2'>Aucun article trouvé dans le flux RSS</div>");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Aucun fichier recordset.json ou recordset.xml trouvé dans " + cacheDir);
                        sb.Append("<div class='alert alert-warning m-2'>Fichiers cache non trouvés</div>");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la génération de l'aperçu pour RecordSet {recordSet.Id}");
                // Clearing the builder discards markup already appended, so an error midway never
                // returns half a list followed by the alert.
                sb.Clear();
                sb.Append($"<div class='alert alert-danger m-2'>Erreur : {HttpUtility.HtmlEncode(ex.Message)}</div>");
            }

            return sb.ToString();
        }

        // Méthode pour parser le fichier JSON du RecordSet (CACHE/RSSAPP)
        private async Task<List<CachePreviewItem>> ParseRecordSetJson(string jsonContent, string cacheDir)
        {
            // Maps each row to a title, a description and an image path. On any error it returns
            // the items collected so far, or an empty list.
            var items = new List<CachePreviewItem>();

            try
            {
                using var document = JsonDocument.Parse(jsonContent);
                var root = document.RootElement;

                // Chercher les rows selon le format JSON -> RecordSetService
                JsonElement rows = default;
                // Two layouts are accepted: a top-level "rows" array, or a "tvToolsDatas" object
                // holding an "items" array; "rows" wins when both exist. If the root or
                // tvToolsDatas is not an object, TryGetProperty throws, and the catch returns an
                // empty list.
                if (root.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array)
                {
                    rows = rowsElement;
                }
                else if (root.TryGetProperty("tvToolsDatas", out var tvToolsDatas) &&
                         tvToolsDatas.TryGetProperty("items", out var dataItems) &&
                         dataItems.ValueKind == JsonValueKind.Array)
                {
                    rows = dataItems;
                    _logger.LogInformation("Format tvToolsDatas.items détecté");
                }
                else
                {
                    _logger.LogWarning("Format JSON inattendu, ni 'rows' ni 'tvToolsDatas.items' trouvés");
                    return items;
                }

                // The index is 1-based so that row 1 matches dcfile1. It increments once per row
                // whether or not an image is found.
                int index = 1;
                foreach (var row in rows.EnumerateArray())
                {
                    var item = new CachePreviewItem();

                    // Extraire le title (peut être dctitle ou title)
                    if (row.TryGetProperty("dctitle", out var titleElement))
                    {
                        // A dctitle property switches both fields to the dc-prefixed pair. For
                        // example, a row with dctitle and a plain description gets an empty
                        // Description. GetString throws on non-string values, which ends parsing
                        // for the remaining rows.
                        item.Title = titleElement.GetString() ?? "Sans titre";
                        item.Description = row.TryGetProperty("dcdescription", out var descElement) ? descElement.GetString() ?? "" : "";
                    }
                    else
                    {
                        item.Title = row.TryGetProperty("title", out var defaultTitleElement) ? defaultTitleElement.GetString() ?? "Sans titre" : "Sans titre";
                        item.Description = row.TryGetProperty("description", out var defaultDescElement) ? defaultDescElement.GetString() ?? "" : "";
                    }

                    // Construire le chemin de l'image locale
                    if (row.TryGetProperty("dcenclosure", out var enclosureElement) ||
                        row.TryGetProperty("enclosure", out enclosureElement))
                    {
                        var enclosureValue = enclosureElement.GetString();
                        // The enclosure is used only if it contains '/', and only its last segment
                        // is kept. For example, "a/b/photo.jpg" becomes cacheDir\photo.jpg, while
                        // "a/photo.jpg?w=100" keeps the query text in the file name.
                        if (!string.IsNullOrEmpty(enclosureValue) && enclosureValue.Contains("/"))
                        {
                            var fileName = enclosureValue.Split('/').Last();
                            item.ImagePath = Path.Combine(cacheDir, fileName);
                        }
                    }

                    // Si pas d'enclosure, chercher un fichier dcfile{index}.{extension}
                    if (string.IsNullOrEmpty(item.ImagePath) || !File.Exists(item.ImagePath))
                    {
                        // Runs when there was no usable enclosure or the named file is absent.
                        // Extensions are tried in this order and the first existing file wins; for
                        // example, the third row checks dcfile3.jpg, then dcfile3.png, dcfile3.gif
                        // and dcfile3.webp.
                        var possibleExtensions = new[] { ".jpg", ".png", ".gif", ".webp" };
                        foreach (var ext in possibleExtensions)
                        {
                            var potentialPath = Path.Combine(cacheDir, $"dcfile{index}{ext}");
                            if (File.Exists(potentialPath))
                            {
                                item.ImagePath = potentialPath;
                                break;
                            }
                        }
                    }

                    // Rows are added even without an image. The preview then renders the no-thumb
                    // placeholder for them.
                    items.Add(item);
                    index++;
                }

                _logger.LogInformation($"ParseRecordSetJson: {items.Count} items extraits");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du parsing du fichier JSON");
            }

            return items;
        }

        // Helper pour trouver une image locale
        private string FindLocalImage(string cacheDir, int index)
        {
            // Takes a zero-based index and tries dcfile names before image names, jpg before png.
            // For example, index 2 checks dcfile3.jpg, dcfile3.png, image3.jpg and image3.png.
            // Unlike ParseRecordSetJson, gif and webp are not tried here.
            var possibleNames = new[]
            {
                $"dcfile{index + 1}.jpg",  // Format CACHE/RSSAPP: dcfile1.jpg, dcfile2.jpg, etc.
                $"dcfile{index + 1}.png",
                $"image{index + 1}.jpg",   // Format alternatif si disponible
                $"image{index + 1}.png"
            };

            foreach (var name in possibleNames)
            {
                var path = Path.Combine(cacheDir, name);
                if (File.Exists(path))
                    return path;
            }

            // Null tells GeneratePreviewHtml to render the placeholder instead of an img tag.
            return null;
        }

        // Helper pour convertir le chemin local en chemin web via l'API Media
        private string GetRelativeImagePath(string fullPath)
        {
            // Chercher la partie misc\cache\rss dans le chemin
            if (fullPath.Contains(@"\misc\cache\rss\"))
            {
                // Only the backslash form of the marker is recognized; paths using forward
                // slashes, or lying outside that folder, are returned unchanged. For example,
                // C:\data\misc\cache\rss\42\dcfile1.jpg finds the marker at "\misc". Skipping that
                // backslash gives misc\cache\rss\42\dcfile1.jpg, which becomes
                // misc/cache/rss/42/dcfile1.jpg after the download route prefix.
                var miscIndex = fullPath.IndexOf(@"\misc\cache\rss\");
                if (miscIndex != -1)
                {
                    // Extraire tout ce qui suit le premier \
                    var relativeToMisc = fullPath.Substring(miscIndex + 1); // +1 pour skipper le \

                    // Convertir en chemin web relatif
                    var webPath = relativeToMisc.Replace('\\', '/');

                    // Utiliser le chemin correct pour l'API Media/download
                    return $"/FenleVia/Media/download/download/path/{webPath}";
                }
            }

            // Fallback: retourner le chemin tel quel
            return fullPath;
        }

        // Helper pour extraire les items RSS depuis le XML
        private List<RssPreviewItem> ExtractRssItems(string xmlContent)
        {
            // Reads items from an RSS 2.0 layout and returns an empty list when the XML cannot be
            // parsed.
            var items = new List<RssPreviewItem>();

            try
            {
                var doc = XDocument.Parse(xmlContent);
                // Expects root, then channel, then item elements with no namespace. A document
                // with a different structure, such as an Atom feed, produces an empty list rather
                // than an error.
                var rssItems = doc.Root?.Element("channel")?.Elements("item") ?? Enumerable.Empty<XElement>();

                foreach (var rssItem in rssItems)
                {
                    // A missing title becomes "Sans titre", and the description is reduced to
                    // plain text so it can be HTML-encoded for display.
                    var item = new RssPreviewItem
                    {
                        Title = rssItem.Element("title")?.Value ?? "Sans titre",
                        Description = StripHtml(rssItem.Element("description")?.Value ?? "")
                    };

                    items.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'extraction des items RSS");
            }

            return items;
        }

        // Helper pour nettoyer le HTML
        private string StripHtml(string html)
        {
            // Turns an HTML fragment into one line of plain text. For example, "<p>Un<br/>deux
            // &amp; trois</p>" becomes " Un deux &amp; trois " after the tag steps, "Un deux &
            // trois" after decoding, whitespace collapsing and trimming.
            if (string.IsNullOrWhiteSpace(html))
                return "";

            // Remplacer les balises <br> et <p> par des espaces
            var result = Regex.Replace(html, @"<br\s*/?>", " ", RegexOptions.IgnoreCase);
            // Opening p tags with attributes are matched as well, so <p class='x'> also becomes a
            // space and adjacent paragraphs do not run together.
            result = Regex.Replace(result, @"<p\s*[^>]*>", " ", RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"</p>", " ", RegexOptions.IgnoreCase);

            // Supprimer toutes les autres balises
            result = Regex.Replace(result, @"<[^>]+>", "", RegexOptions.IgnoreCase);

            // Décoder les entités HTML
            result = HttpUtility.HtmlDecode(result);

            // Nettoyer les espaces multiples
            result = Regex.Replace(result, @"\s+", " ");

            // Entities are decoded after tags are removed, so an encoded "&lt;b&gt;" ends up as
            // the literal text "<b>" and is not stripped.
            return result.Trim();
        }

        // Méthode pour parser le fichier JSON pour les données structurées
        private async Task<List<RecordSetDataItem>> ParseRecordSetJsonForStructuredData(string jsonContent, string cacheDir, int recordSetId)
        {
            // Copies every field of each row into a RecordSetDataItem and collects media-like
            // fields separately. The first image-like field with a local file becomes the item's
            // thumbnail.
            var dataItems = new List<RecordSetDataItem>();
            List<object> recordSetMedias = new List<object>();

            try
            {
                using var document = JsonDocument.Parse(jsonContent);
                var root = document.RootElement;
                // Chercher les rows selon le format JSON -> RecordSetService
                JsonElement rows = default;
                // The same two layouts as ParseRecordSetJson are accepted: "rows" first, then
                // "tvToolsDatas.items". Anything else returns an empty list.
                if (root.TryGetProperty("rows", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array)
                {
                    rows = rowsElement;
                }
                else if (root.TryGetProperty("tvToolsDatas", out var tvToolsDatas) &&
                         tvToolsDatas.TryGetProperty("items", out var dataItemsElement) &&
                         dataItemsElement.ValueKind == JsonValueKind.Array)
                {
                    rows = dataItemsElement;
                    _logger.LogInformation("Format tvToolsDatas.items détecté");
                }
                else
                {
                    _logger.LogWarning("Format JSON inattendu, ni 'rows' ni 'tvToolsDatas.items' trouvés");
                    return dataItems;
                }

                // The 1-based index is incremented even for rows that fail, so dcfileN numbering
                // stays tied to the row's position in the array.
                int index = 1; // Commencer l'index à 1

                foreach (var row in rows.EnumerateArray())
                {
                    // Each row has its own try block. A failing row is logged and skipped while
                    // the others continue, for example when a media field holds an object instead
                    // of a string, or when a nested object repeats a key.
                    try
                    {
                        var item = new RecordSetDataItem();

                        // Extraire tous les champs de l'élément
                        foreach (var property in row.EnumerateObject())
                        {
                            // Every property, media or not, ends up in Fields through the indexer,
                            // so if a row repeats a top-level name, the later value overwrites the
                            // earlier one.
                            var fieldName = property.Name;
                            var fieldValue = property.Value;

                            // Identifier les champs média
                            if (IsMediaField(fieldName))
                            {
                                // GetString throws for non-string values. A media-named field
                                // holding a number or an object, such as an enclosure object with
                                // a url inside, drops the whole row through the catch below.
                                var mediaValue = fieldValue.GetString();
                                if (!string.IsNullOrEmpty(mediaValue))
                                {
                                    // MediaFields keeps the original property name, including its
                                    // letter case, and only non-empty string values.
                                    item.MediaFields[fieldName] = mediaValue;

                                    // Traiter les champs média
                                    if (!item.HasThumbnail && IsImageField(fieldName, mediaValue))
                                    {
                                        // Only the first image-like media field that has a local
                                        // file sets the thumbnail; later fields are checked only
                                        // while HasThumbnail is still false.
                                        var localMedia = FindLocalMediaFile(cacheDir, mediaValue, index, recordSetMedias);
                                        if (!string.IsNullOrEmpty(localMedia))
                                        {
                                            item.HasThumbnail = true;
                                            item.ThumbnailPath = localMedia;
                                            // ThumbnailPath keeps the local file path, and
                                            // ThumbnailUrl is the web route built from it. Both
                                            // are set together with HasThumbnail.
                                            item.ThumbnailUrl = GetRelativeImagePath(localMedia);
                                            _logger.LogInformation($"Thumbnail trouvé: {localMedia} -> {item.ThumbnailUrl}");
                                        }
                                    }
                                }
                            }

                            // Stocker tous les champs
                            item.Fields[fieldName] = GetJsonValue(fieldValue);
                        }

                        dataItems.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // The failing row is left out of the result; dataItems holds only the rows
                        // that parsed completely.
                        _logger.LogError(ex, $"Erreur lors du parsing de l'item {index}");
                    }

                    index++;
                }

                _logger.LogInformation($"ParseRecordSetJsonForStructuredData: {dataItems.Count} items extraits");
            }
            catch (Exception ex)
            {
                // Errors outside a row, such as invalid JSON or an unexpected root, return
                // whatever rows were collected before the failure.
                _logger.LogError(ex, "Erreur lors du parsing du JSON");
            }

            return dataItems;
        }

        // Méthodes helper pour le traitement structuré
        private bool IsMediaField(string fieldName)
        {
            // Case-insensitive substring match against the names. For example, "dcenclosure",
            // "ImageUrl", "photos" and "multimedia" all count as media fields.
            var mediaFields = new[] { "enclosure", "dcenclosure", "image", "thumbnail", "media", "photo", "picture", "video", "audio", "attachment" };
            var lowerFieldName = fieldName.ToLower();
            return mediaFields.Any(mf => lowerFieldName.Contains(mf));
        }

        private bool IsImageField(string fieldName, string value)
        {
            // True when the value ends with a listed image extension, in any case, or when the
            // field name contains image, thumbnail or photo. For example, an enclosure ending in
            // ".mp4" is false, a field named photo holding "x.mp4" is true, and "a.jpg?w=1" fails
            // the extension test.
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };
            var lowerValue = value.ToLower();
            return imageExtensions.Any(ext => lowerValue.EndsWith(ext)) ||
                   fieldName.ToLower().Contains("image") ||
                   fieldName.ToLower().Contains("thumbnail") ||
                   fieldName.ToLower().Contains("photo");
        }

        /// <summary>
        /// First looks in cacheDir for the last '/' segment of the value, then for index-based
        /// names. A value without '/', such as "photo.jpg", skips straight to the patterns. Here
        /// the index is already 1-based, unlike in FindLocalImage.
        /// </summary>
        private string FindLocalMediaFile(string cacheDir, string mediaValue, int index, List<object> recordSetMedias)
        {
            // Si la valeur contient un chemin, extraire juste le nom du fichier
            if (mediaValue.Contains("/"))
            {
                var fileName = mediaValue.Split('/').Last();
                var potentialPath = Path.Combine(cacheDir, fileName);
                if (File.Exists(potentialPath))
                    return potentialPath;
            }

            // Essayer les noms de fichiers courants
            var possibleNames = new[]
            {
                $"dcfile{index}.jpg",  // Format CACHE/RSSAPP: dcfile1.jpg, dcfile2.jpg, etc.
                $"dcfile{index}.png",
                $"dcfile{index}.gif",
                $"dcfile{index}.webp",
                $"image{index}.jpg",
                $"image{index}.png"
            };

            foreach (var name in possibleNames)
            {
                var path = Path.Combine(cacheDir, name);
                if (File.Exists(path))
                    return path;
            }

            // Null leaves the item without a thumbnail, and the field's other media fields may
            // still be tried.
            return null;
        }

        // Convertir JsonElement en valeur C#
        private object GetJsonValue(JsonElement element)
        {
            // Converts recursively into plain .NET values. Numbers try Int32 first, then double:
            // 42 becomes int 42, 3.5 becomes double 3.5, and 3000000000 becomes double 3E+09.
            // Arrays become lists and objects become dictionaries, and ToDictionary throws on a
            // repeated key.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt32(out var intValue) ? intValue :
                                      element.TryGetDouble(out var doubleValue) ? doubleValue : element.GetRawText(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Array => element.EnumerateArray().Select(e => GetJsonValue(e)).ToList(),
                JsonValueKind.Object => element.EnumerateObject()
                                              .ToDictionary(p => p.Name, p => GetJsonValue(p.Value)),
                _ => element.GetRawText()
            };
        }

        // Helper pour l'affichage
        private class RssPreviewItem
        {
            /// <summary>
            /// Title and description of one item read from recordset.xml.
            /// </summary>
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
        }

        // Helper pour l'aperçu du cache
        private class CachePreviewItem
        {
            /// <summary>
            /// Item read from recordset.json; an empty ImagePath means no image was found.
            /// </summary>
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public string ImagePath { get; set; } = "";
        }

        // Helper pour la configuration RecordSet
        private class RecordSetConfigData
        {
            /// <summary>
            /// Target for config.json. These defaults apply when a key is absent from the file.
            /// </summary>
            public string Mode { get; set; } = "simple";
            public string AccessLevel { get; set; } = "public";
        }

        // NOUVELLES MÉTHODES POUR LES RECORDSETS MULTI-TENANT

        public async Task<RecordSetCacheModel> GetRecordSetByIdAsync(int recordSetId)
        {
            try
            {
                // Null is returned both when the id does not exist and when the repository throws,
                // so callers cannot tell the two apart.
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                return recordSet;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la récupération du RecordSet {recordSetId}");
                return null;
            }
        }


        /// <summary>
        /// Returns the raw text of the cached data file. Null covers an unknown id, a missing
        /// folder or file, and any exception.
        /// </summary>
        public async Task<string> GetRecordSetDataAsync(int recordSetId, string format)
        {
            try
            {
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    _logger.LogWarning($"RecordSet {recordSetId} non trouvé");
                    return null;
                }

                var cacheDir = GetCacheDirectory(recordSet);
                if (!Directory.Exists(cacheDir))
                {
                    _logger.LogWarning($"Dossier cache non trouvé : {cacheDir}");
                    return null;
                }

                // Déterminer le nom du fichier selon le format
                var filename = format.ToLower() switch
                {
                    "xml" => "recordset.xml",
                    "json" => "recordset.json",
                    _ => "recordset.xml" // Par défaut XML
                };

                // The format is matched ignoring case, so "XML" and "Json" work and any other
                // value falls back to recordset.xml. A null format makes ToLower throw, which the
                // catch turns into null.
                var dataFile = Path.Combine(cacheDir, filename);
                if (File.Exists(dataFile))
                {
                    var content = await File.ReadAllTextAsync(dataFile);
                    return content;
                }

                _logger.LogWarning($"Fichier {filename} non trouvé dans {cacheDir}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la lecture des données du RecordSet {recordSetId}");
                return null;
            }
        }

        /// <summary>
        /// Returns a configuration only when metadata.json exists and parses as JSON; otherwise it
        /// returns null. The values come from the database record and fixed defaults.
        /// </summary>
        public async Task<ExistingRecordSetConfiguration> GetRecordSetConfigurationAsync(int recordSetId)
        {
            try
            {
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null) return null;

                var cacheDir = GetCacheDirectory(recordSet);
                var configFile = Path.Combine(cacheDir, "metadata.json");

                // Invalid JSON in metadata.json throws on Parse, and the catch returns null.
                if (File.Exists(configFile))
                {
                    var json = await File.ReadAllTextAsync(configFile);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // Construire la configuration selon le type de source
                    var config = new ExistingRecordSetConfiguration
                    {
                        SourceType = recordSet.SourceType,
                        RepeatElement = "item", // Par défaut pour RSS
                    };

                    return config;
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la lecture de la configuration du RecordSet {recordSetId}");
                return null;
            }
        }

        /// <summary>
        /// Performs a refresh limited to three items and returns its result unchanged.
        /// </summary>
        public async Task<RecordSetOperationResult> UpdateRecordSetConfigurationAsync(int recordSetId, ContainerConfiguration configuration)
        {
            try
            {
                // Force un rafraîchissement du RecordSet
                var result = await RefreshRecordSetAsync(recordSetId, true);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erreur lors de la mise à jour de la configuration du RecordSet {recordSetId}");
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // MÉTHODES POUR LES RECORDSETS TEMPORAIRES

        public async Task<RecordSetOperationResult> ReplaceRecordSetAsync(int recordSetId, int temporaryRecordSetId)
        {
            // Swaps in the cache of a temporary record set. The current folder is renamed to a
            // backup, the temporary files are copied into the original path, the last fetch date
            // is updated and the temporary set is deleted. The backup is removed on success and
            // moved back on failure.
            try
            {
                _logger.LogInformation($"[ImprovedService] ReplaceRecordSetAsync: Remplacement du RecordSet {recordSetId} par le temporaire {temporaryRecordSetId}");

                // 1. Récupérer les informations du RecordSet original et du RecordSet temporaire
                var existingRecordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                // Both records are loaded before either is checked, so a missing original is
                // reported even when the temporary one is missing as well.
                var temporaryRecordSet = await _recordsetRepo.GetRecordSetByIdAsync(temporaryRecordSetId);
                if (existingRecordSet == null)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"RecordSet #{recordSetId} introuvable"
                    };
                }

                // 2. Vérifier le RecordSet temporaire
                if (temporaryRecordSet == null)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"RecordSet temporaire #{temporaryRecordSetId} introuvable"
                    };
                }

                // 3. Obtenir les chemins des caches
                var existingCacheDir = GetCacheDirectory(existingRecordSet);
                var temporaryCacheDir = GetCacheDirectory(temporaryRecordSet);

                // 4. Sauvegarder l'ancien cache (au cas où)
                var backupDir = existingCacheDir + "_backup_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                // The backup name is the original path plus "_backup_" and a 14-digit local
                // timestamp. Directory.Move throws if that name already exists; the move happens
                // before the inner try, so nothing is restored or changed and the outer catch
                // returns a failure.
                if (Directory.Exists(existingCacheDir))
                {
                    Directory.Move(existingCacheDir, backupDir);
                    _logger.LogInformation($"[ImprovedService] Ancien cache sauvegardé dans : {backupDir}");
                }

                // 5. Copier le nouveau cache vers l'emplacement original
                try
                {
                    // The original folder is recreated empty, so only files from the temporary
                    // cache end up in it.
                    if (Directory.Exists(temporaryCacheDir))
                    {
                        // Créer le dossier original
                        Directory.CreateDirectory(existingCacheDir);

                        // Copier tous les fichiers
                        var files = Directory.GetFiles(temporaryCacheDir, "*", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            // Keeps the folder layout. For example, tmp\img\dcfile1.jpg is copied
                            // to original\img\dcfile1.jpg, with the parent folder created first.
                            var relativePath = Path.GetRelativePath(temporaryCacheDir, file);
                            var targetPath = Path.Combine(existingCacheDir, relativePath);

                            // Créer les répertoires parents si nécessaire
                            var targetDir = Path.GetDirectoryName(targetPath);
                            if (!Directory.Exists(targetDir))
                            {
                                Directory.CreateDirectory(targetDir);
                            }

                            // Overwrite is enabled, although the target folder started out empty.
                            File.Copy(file, targetPath, true);
                        }

                        _logger.LogInformation($"[ImprovedService] Cache copié de {temporaryCacheDir} vers {existingCacheDir}");
                    }
                    else if (Directory.Exists(backupDir))
                    {
                        // A missing temporary cache aborts only when a backup exists, and the
                        // restore below then runs. If neither folder existed, the method goes on:
                        // the last fetch date is updated and the temporary set is deleted, with no
                        // cache in place.
                        throw new DirectoryNotFoundException($"Cache temporaire introuvable : {temporaryCacheDir}");
                    }

                    // 6. Mettre à jour la date du dernier fetch du RecordSet original
                    await _recordsetRepo.UpdateLastFetchAsync(recordSetId);

                    // 7. Supprimer le RecordSet temporaire
                    await DeleteRecordSetAsync(temporaryRecordSetId);

                    // 8. Nettoyer le backup après succès
                    if (Directory.Exists(backupDir))
                    {
                        // DeleteRecordSetAsync has already removed the temporary set's folder and
                        // row here. It catches its own errors and returns them in a result, so a
                        // failed temporary deletion never reaches the restore in the catch below.
                        try
                        {
                            Directory.Delete(backupDir, true);
                            _logger.LogInformation($"[ImprovedService] Backup supprimé : {backupDir}");
                        }
                        catch (Exception backupEx)
                        {
                            _logger.LogWarning(backupEx, $"[ImprovedService] Impossible de supprimer le backup : {backupDir}");
                        }
                    }

                    return new RecordSetOperationResult
                    {
                        Success = true,
                        Message = $"RecordSet #{recordSetId} mis à jour avec succès",
                        RecordSetId = recordSetId
                    };
                }
                catch (Exception)
                {
                    // Restaurer l'ancien cache en cas d'erreur
                    if (Directory.Exists(backupDir))
                    {
                        // Removes the partly copied folder, puts the backup back under the
                        // original name, then rethrows so the outer catch logs and returns a
                        // failure.
                        if (Directory.Exists(existingCacheDir))
                        {
                            Directory.Delete(existingCacheDir, true);
                        }
                        Directory.Move(backupDir, existingCacheDir);
                        _logger.LogInformation($"[ImprovedService] Backup restauré suite à l'erreur");
                    }

                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[ImprovedService] Erreur lors du remplacement du RecordSet {recordSetId} par {temporaryRecordSetId}");
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // ==================== Multi-Tenant Private RecordSets ====================

        public async Task<bool> CanUserAccessRecordSetAsync(int userMediaRootId, int recordSetId)
        {
            // Checks run in a fixed order: an unknown id denies, an inactive set denies, a public
            // set allows, and a private set allows only its own MediaRoot.
            try
            {
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    _logger.LogWarning("Tentative d'accès à RecordSet inexistant {RecordSetId} par MediaRoot {MediaRootId}", recordSetId, userMediaRootId);
                    return false;
                }

                // Vérifier si le RecordSet est actif
                if (!recordSet.IsActive)
                {
                    // An inactive set is refused even to the MediaRoot that owns it.
                    _logger.LogInformation("Accès refusé - RecordSet {RecordSetId} inactif", recordSetId);
                    return false;
                }

                // Si le RecordSet est public, tout le monde peut y accéder
                if (!recordSet.IsPrivate)
                {
                    _logger.LogDebug("Accès autorisé - RecordSet {RecordSetId} public", recordSetId);
                    return true;
                }

                // Si le RecordSet est privé, vérifier que c'est le bon MediaRoot
                var hasAccess = recordSet.MediaRootId == userMediaRootId;

                // Private access needs an exact match of MediaRootId; there is no other exception.
                if (!hasAccess)
                {
                    _logger.LogWarning("Accès non autorisé - MediaRoot {UserMediaRootId} a tenté d'accéder au RecordSet privé {RecordSetId} (MediaRoot requis: {RequiredMediaRootId})",
                        userMediaRootId, recordSetId, recordSet.MediaRootId);
                }
                else
                {
                    _logger.LogInformation("Accès autorisé - RecordSet privé {RecordSetId} pour MediaRoot {MediaRootId}", recordSetId, userMediaRootId);
                }

                return hasAccess;
            }
            catch (Exception ex)
            {
                // Any error denies access rather than allowing it.
                _logger.LogError(ex, "Erreur lors de la vérification d'accès au RecordSet {RecordSetId}", recordSetId);
                return false;
            }
        }

        public async Task<List<RecordSetCacheModel>> GetRecordSetsByMediaRootAsync(int mediaRootId)
        {
            try
            {
                // The repository's list is passed through; on error an empty list is returned, the
                // same as for a media root with no record sets.
                var recordSets = await _recordsetRepo.GetByMediaRootIdAsync(mediaRootId);
                return recordSets;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des RecordSets pour MediaRoot {MediaRootId}", mediaRootId);
                return new List<RecordSetCacheModel>();
            }
        }

        /// <summary>
        /// Creates the record set through the repository, then marks it private for one media root
        /// and saves that. Finally it makes sure the private cache folder exists.
        /// </summary>
        public async Task<RecordSetOperationResult> CreatePrivateRecordSetAsync(
            string title,
            string sourceUrl,
            string sourceType,
            int mediaRootId,
            string mediaRootPath,
            int creatorUserId)
        {
            try
            {
                // Validation de la sécurité du chemin
                if (!_pathService.ValidateMediaRootPath(mediaRootPath))
                {
                    // The MediaRoot path is validated before anything is written, so a rejected
                    // path leaves no row and no folder behind.
                    _logger.LogError("MediaRootPath dangereux détecté: {Path} pour MediaRootId: {MediaRootId}", mediaRootPath, mediaRootId);
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "Chemin MediaRoot invalide"
                    };
                }

                // Créer le RecordSet
                var recordSetId = await _recordsetRepo.CreateRecordSetAsync(sourceUrl, "", sourceType, 15);

                // The row is created with an empty title, which is set on the model below. An id
                // of zero or less is treated as a failed creation.
                if (recordSetId <= 0)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "Échec de la création du RecordSet"
                    };
                }

                // Récupérer le RecordSet créé pour le configurer en privé
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    // The row exists at this point, but the method stops without changing it.
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet créé mais introuvable"
                    };
                }

                // Convertir en RecordSet privé
                recordSet.Title = title;
                recordSet.IsPrivate = true;
                recordSet.MediaRootId = mediaRootId;
                recordSet.MediaRootPath = mediaRootPath;
                recordSet.CreatorUserId = creatorUserId;
                recordSet.IsActive = true;
                // UpdateRecordSetVisibilityAsync persists the private settings. If it reports
                // failure, the row created above stays in the repository without them.
                if (!await _recordsetRepo.UpdateRecordSetVisibilityAsync(recordSet))
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet créé mais non converti en privé"
                    };
                }

                // Calculer le chemin du cache privé
                var cacheDir = _pathService.GetRecordSetCachePath(recordSet, _configuration.MediasDir);

                // S'assurer que le répertoire existe
                Directory.CreateDirectory(cacheDir);

                // The cache path is computed from the updated model, after the private fields are
                // set. CreateDirectory does nothing when the folder already exists.
                _logger.LogInformation("RecordSet privé {RecordSetId} créé avec succès pour MediaRoot {MediaRootId} par User {UserId}",
                    recordSetId, mediaRootId, creatorUserId);

                return new RecordSetOperationResult
                {
                    Success = true,
                    RecordSetId = recordSetId,
                    Message = "RecordSet privé créé avec succès"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur création RecordSet privé");
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        public async Task<List<RecordSetCacheModel>> GetFeaturedRecordSetsAsync()
        {
            try
            {
                // Errors return an empty list, the same as when nothing is featured.
                var featuredRecordSets = await _recordsetRepo.GetFeaturedAsync();
                return featuredRecordSets;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des RecordSets featured");
                return new List<RecordSetCacheModel>();
            }
        }

        public async Task<bool> SetFeaturedAsync(int recordSetId, bool isFeatured, int? displayOrder = null, int? userId = null)
        {
            try
            {
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                // Missing and private record sets cannot be featured or unfeatured; both return
                // false.
                if (recordSet == null || recordSet.IsPrivate)
                {
                    _logger.LogWarning("Tentative de mise en avant d'un RecordSet invalide ou privé: {RecordSetId}", recordSetId);
                    return false;
                }

                // When unfeaturing, FeaturedDate and FeaturedByUserId are cleared, while
                // FeaturedOrder takes displayOrder as given, which is null by default. Feature
                // dates are recorded in UTC.
                recordSet.IsFeatured = isFeatured;
                recordSet.FeaturedOrder = displayOrder;
                recordSet.FeaturedDate = isFeatured ? DateTime.UtcNow : null;
                recordSet.FeaturedByUserId = isFeatured ? userId : null;
                if (!await _recordsetRepo.UpdateRecordSetVisibilityAsync(recordSet))
                {
                    return false;
                }

                _logger.LogInformation("RecordSet {RecordSetId} {Action} par User {UserId}",
                    recordSetId, isFeatured ? "mis en avant" : "retiré de la mise en avant", userId);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise en avant du RecordSet {RecordSetId}", recordSetId);
                return false;
            }
        }

        // Active ou désactive un RecordSet
        public async Task<RecordSetOperationResult> SetActiveStatusAsync(int recordSetId, bool isActive)
        {
            // The existence check goes through the repository, but the status itself is written
            // with a direct SQL UPDATE on RecordSetCache.
            try
            {
                // Récupérer le RecordSet pour vérifier qu'il existe
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"RecordSet {recordSetId} non trouvé"
                    };
                }

                // Mettre à jour le statut actif
                recordSet.IsActive = isActive;

                // The IsActive change on the model is not saved through the repository; only the
                // SQL below persists it. A missing connection string throws here, and the catch
                // turns it into an "Erreur: ..." message.
                var ConnectionString = _configuration.ConnectionString ?? throw new ArgumentNullException(nameof(_configuration.ConnectionString));

                // Créer une connexion SQL directe
                using (var connection = new SqlConnection(ConnectionString))
                {
                    await connection.OpenAsync();

                    // Simple update SQL sur la table RecordSetCache
                    var updateSql = @"UPDATE RecordSetCache 
                            SET IsActive = @IsActive 
                            WHERE Id = @RecordSetId";

                    using (var command = new SqlCommand(updateSql, connection))
                    {
                        // The values are sent as parameters, so neither the flag nor the id is
                        // concatenated into the SQL text.
                        command.Parameters.AddWithValue("@IsActive", isActive);
                        command.Parameters.AddWithValue("@RecordSetId", recordSetId);

                        var rowsAffected = await command.ExecuteNonQueryAsync();

                        // Zero affected rows, for example when the row disappeared after the
                        // lookup, returns a failure without throwing.
                        if (rowsAffected > 0)
                        {
                            _logger.LogInformation("RecordSet {RecordSetId} {Action} avec succès", recordSetId, isActive ? "activé" : "désactivé");
                            return new RecordSetOperationResult
                            {
                                Success = true,
                                Message = $"RecordSet {recordSetId} {(isActive ? "activé" : "désactivé")} avec succès",
                                RecordSetId = recordSetId
                            };
                        }
                        else
                        {
                            return new RecordSetOperationResult
                            {
                                Success = false,
                                ErrorMessage = $"Impossible de mettre à jour le RecordSet {recordSetId}"
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise à jour du statut du RecordSet {RecordSetId}", recordSetId);
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = $"Erreur: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Met TOUS les RecordSets à Actif(true) ou Inactif(false)
        /// </summary>
        public async Task<int> SetAllActiveStatusAsync(bool isActive, string deactivationType = null, string reason = null)
        {
            // Changes every record set through the repository and returns the repository's count
            // of affected rows. Both steps are logged at warning level.
            try
            {
                _logger.LogWarning("SetAllActiveStatusAsync appelé - {Action} de tous les RecordSets", 
                    isActive ? "Activation" : "Désactivation");

                var affectedCount = await _recordsetRepo.SetAllActiveStatusAsync(isActive, deactivationType, reason);

                _logger.LogWarning("SetAllActiveStatusAsync terminé - {Count} RecordSets {Action}", 
                    affectedCount, isActive ? "activés" : "désactivés");

                return affectedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de SetAllActiveStatusAsync");
                // Unlike the other public methods, this one rethrows after logging, so callers
                // must handle the exception.
                throw;
            }
        }

        /// <summary>
        /// Convertit un RecordSet temporaire en permanent
        /// </summary>
        public async Task<RecordSetOperationResult> ConvertTemporaryToPermanentAsync(int recordSetId)
        {
            // Turns a temporary set (RefCount -1) into a permanent one (RefCount 0) without
            // touching its cache files.
            try
            {
                _logger.LogInformation("Converting temporary RecordSet {RecordSetId} to permanent", recordSetId);

                // Récupérer le RecordSet existant
                var recordSet = await _recordsetRepo.GetRecordSetByIdAsync(recordSetId);
                if (recordSet == null)
                {
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = "RecordSet introuvable"
                    };
                }

                // Vérifier que c'est bien un RecordSet temporaire
                if (recordSet.RefCount != -1)
                {
                    // Any RefCount other than -1, such as 0 or 3, is rejected, so the conversion
                    // cannot reset the count of a set already in use.
                    return new RecordSetOperationResult
                    {
                        Success = false,
                        ErrorMessage = $"RecordSet {recordSetId} n'est pas temporaire (RefCount={recordSet.RefCount})"
                    };
                }

                // Convertir en permanent : RefCount = 0
                await _recordsetRepo.UpdateRefCountAsync(recordSetId, 0);

                // With RefCount 0 the set counts in TotalCount but not in ActiveCount of
                // GetRecordSetsAsync until its RefCount rises above zero.
                _logger.LogInformation("RecordSet {RecordSetId} successfully converted from temporary to permanent", recordSetId);

                return new RecordSetOperationResult
                {
                    Success = true,
                    Message = $"RecordSet {recordSetId} converti en permanent avec succès",
                    RecordSetId = recordSetId
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting RecordSet {RecordSetId} to permanent", recordSetId);
                return new RecordSetOperationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
