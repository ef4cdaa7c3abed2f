using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorraRia.Models.Recordset;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Common.Services.Shared.RecordSet;
using NorraRia.Datas.Databases.Recordset.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Shared.RecordSet
{
    /// <summary>
    /// Résultat d'une génération de prévisualisation temporaire
    /// </summary>
    public class RecordSetPreviewResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? RecordSetId { get; set; }
        public string? PreviewHtml { get; set; }
        public bool IsTemporary { get; set; }
        public bool UsesCachedData { get; set; }
    }
}

namespace NorraRia.Datas.Common.Services.Shared.RecordSet.Implementations
{
    /// <summary>
    /// Implémentation du service de prévisualisation de recordsets
    /// </summary>
    public class RecordSetPreviewService : IRecordSetPreviewService
    {
        private readonly IRecordSetCacheService _cacheService;
        private readonly IRecordSetProcessorService _processorService;
        private readonly IDataSourceTransformer _dataTransformer;
        private readonly IRecordsetCacheRepository _recordsetRepo;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<RecordSetPreviewService> _logger;
        /// <summary>
        /// Temporary previews are written here, in a temp subfolder next to the permanent
        /// per-recordset cache folders.
        /// </summary>
        private readonly string _tempCacheBasePath;

        /// <summary>
        /// Dictionnaire statique pour stocker les métadonnées des recordsets temporaires en mémoire
        /// Format: RecordSetId -> DateCreated
        /// </summary>
        private static readonly Dictionary<int, DateTime> _temporaryRecordSets = new();
        /// <summary>
        /// Guards the static dictionary, which all instances share and which is reached from
        /// request threads and from the cleanup job.
        /// </summary>
        private static readonly object _lockObject = new();

        /// <summary>
        /// Constructeur
        /// </summary>
        public RecordSetPreviewService(
            IRecordSetCacheService cacheService,
            IRecordSetProcessorService processorService,
            IDataSourceTransformer dataTransformer,
            IRecordsetCacheRepository recordsetRepo,
            ITVToolsConfiguration configuration,
            ILogger<RecordSetPreviewService> logger)
        {
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _processorService = processorService ?? throw new ArgumentNullException(nameof(processorService));
            _dataTransformer = dataTransformer ?? throw new ArgumentNullException(nameof(dataTransformer));
            _recordsetRepo = recordsetRepo ?? throw new ArgumentNullException(nameof(recordsetRepo));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Chemin du cache temporaire (extérieur) - utiliser le dossier partagé misc/cache/rss/temp
            _tempCacheBasePath = Path.Combine(configuration.MediasDir ?? @"d:\Medias", "misc", "cache", "rss", "temp");
            // CreateDirectory does nothing when the folder already exists; the check only avoids
            // that call.
            if (!Directory.Exists(_tempCacheBasePath))
            {
                Directory.CreateDirectory(_tempCacheBasePath);
            }
        }

        /// <summary>
        /// Génère une prévisualisation temporaire pour une source URL ou données locales
        /// </summary>
        /// <param name="sourceUrl">URL de la source RSS distante (optionnel si sourceData fourni)</param>
        /// <param name="sourceType">Type de source: "Web", "XML", "JSON", "Excel", "Word"</param>
        /// <param name="sourceData">Données locales de la source (pour sources locales comme Excel, Word, XML)</param>
        /// <param name="selectedFields">Champs sélectionnés par l'utilisateur (filtre la transformation)</param>
        /// <param name="fieldMappings">Mappages personnalisés des champs</param>
        /// <returns>Résultat de la génération avec ID temporaire</returns>
        public async Task<RecordSetPreviewResult> GenerateTemporaryPreviewAsync(
            string sourceUrl,
            string sourceType,
            string sourceData,
            List<FieldSelection>? selectedFields = null,
            Dictionary<string, string>? fieldMappings = null)
        {
            try
            {
                // The source URL goes into the log as given.
                _logger.LogInformation($"Generating temporary preview for {sourceUrl} ({sourceType})");

                // Déterminer l'URL temporaire pour le cache
                var tempUrl = $"temp://{Guid.NewGuid():N}_{sourceUrl}";

                // Utiliser le service de cache pour créer un RecordSet temporaire
                var recordSet = await _cacheService.GetOrCreateRecordSetAsync(tempUrl, sourceType);

                if (recordSet == null)
                {
                    return new RecordSetPreviewResult
                    {
                        Success = false,
                        ErrorMessage = "Impossible de créer un RecordSet temporaire"
                    };
                }

                // Marquer comme temporaire en mémoire dans le dictionnaire statique
                lock (_lockObject)
                {
                    // The creation time is kept only in memory, so temporary marks are lost on
                    // process restart and those recordsets are never cleaned up by this service.
                    _temporaryRecordSets[recordSet.Id] = DateTime.UtcNow;
                }

                // Raw data is kept unless the caller selected at least one field and also supplied
                // mappings.
                var transformedData = sourceData;

                // Si des champs sélectionnés et des mappages sont fournis, transformer les données
                if (selectedFields != null && selectedFields.Any(f => f.Selected) && fieldMappings != null)
                {
                    transformedData = await TransformDataWithMappings(sourceData, sourceType, selectedFields, fieldMappings);
                }

                // Écrire dans le cache temporaire extérieur
                var recordSetCacheDir = Path.Combine(_tempCacheBasePath, recordSet.Id.ToString());
                if (!Directory.Exists(recordSetCacheDir))
                {
                    Directory.CreateDirectory(recordSetCacheDir);
                }

                // The file is always named recordset.xml, whatever the source type.
                var filePath = Path.Combine(recordSetCacheDir, "recordset.xml");
                await File.WriteAllTextAsync(filePath, transformedData);

                // UsesCachedData is false because the data was just written from the request.
                return new RecordSetPreviewResult
                {
                    Success = true,
                    RecordSetId = recordSet.Id,
                    IsTemporary = true,
                    UsesCachedData = false
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating temporary preview");
                // Every failure comes back as a result carrying the exception message; nothing is
                // thrown to the caller.
                return new RecordSetPreviewResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Nettoie un recordset temporaire
        /// </summary>
        /// <param name="recordSetId">ID du recordset à nettoyer</param>
        public async Task CleanupTemporaryRecordSetAsync(int recordSetId)
        {
            try
            {
                _logger.LogInformation($"Cleaning up temporary RecordSet {recordSetId}");

                // Vérifier si c'est un recordset temporaire et le supprimer du dictionnaire
                bool isTemporary = false;
                lock (_lockObject)
                {
                    // Check and removal happen under one lock, so two concurrent cleanups of the
                    // same id delete files only once.
                    isTemporary = _temporaryRecordSets.ContainsKey(recordSetId);
                    if (isTemporary)
                    {
                        _temporaryRecordSets.Remove(recordSetId);
                    }
                }

                // Ids not marked temporary, including ones marked before a restart, are never
                // deleted here.
                if (!isTemporary)
                {
                    _logger.LogWarning($"RecordSet {recordSetId} is not marked as temporary, skipping cleanup");
                    return;
                }

                // Supprimer les fichiers du cache temporaire
                var cacheDir = Path.Combine(_tempCacheBasePath, recordSetId.ToString());
                if (Directory.Exists(cacheDir))
                {
                    // The mark is already removed before files and the database row are deleted,
                    // so if either step fails the entry is not retried.
                    Directory.Delete(cacheDir, true);
                }

                // Supprimer le RecordSet de la base de données
                await _recordsetRepo.DeleteRecordSetAsync(recordSetId);

                _logger.LogInformation($"Successfully cleaned up temporary RecordSet {recordSetId}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so cleanup never fails its caller.
                _logger.LogError(ex, $"Error cleaning up temporary RecordSet {recordSetId}");
                // Ne pas lever d'exception, on veut que le cleanup soit idempotent
            }
        }

        /// <summary>
        /// Vérifie si un recordset est temporaire
        /// </summary>
        public async Task<bool> IsTemporaryRecordSetAsync(int recordSetId)
        {
            // Vérifier directement dans le dictionnaire statique
            lock (_lockObject)
            {
                // The async signature returns a finished result; only the in-memory mark is
                // consulted.
                return _temporaryRecordSets.ContainsKey(recordSetId);
            }
        }

        /// <summary>
        /// Convertit un recordset temporaire en permanent
        /// </summary>
        public async Task<int> ConvertToPermanentRecordSetAsync(int temporaryRecordSetId)
        {
            try
            {
                _logger.LogInformation($"Converting temporary RecordSet {temporaryRecordSetId} to permanent");

                // Vérifier que c'est un recordset temporaire
                var isTemporary = await IsTemporaryRecordSetAsync(temporaryRecordSetId);
                if (!isTemporary)
                {
                    throw new InvalidOperationException($"RecordSet {temporaryRecordSetId} is not temporary");
                }

                // Récupérer le recordset temporaire
                var tempRecordSet = await _recordsetRepo.GetRecordSetByIdAsync(temporaryRecordSetId);
                if (tempRecordSet == null)
                {
                    throw new InvalidOperationException($"RecordSet {temporaryRecordSetId} not found");
                }

                // Récupérer l'URL réelle (sans le préfixe "temp://")
                var realUrl = tempRecordSet.SourceUrl;
                if (realUrl.StartsWith("temp://"))
                {
                    var parts = realUrl.Substring(7).Split('_', 2);
                    if (parts.Length > 1) realUrl = parts[1];
                }

                // Créer un nouveau recordset permanent
                var permanentRecordSet = await _cacheService.GetOrCreateRecordSetAsync(realUrl, tempRecordSet.SourceType);

                // Copier les fichiers de cache temporaire vers le cache permanent
                var tempCacheDir = Path.Combine(_tempCacheBasePath, temporaryRecordSetId.ToString());
                // The permanent cache sits one level above the temp folder, under the permanent
                // recordset id.
                var permanentCacheDir = Path.Combine(_configuration.MediasDir ?? @"d:\Medias", "misc", "cache", "rss", permanentRecordSet.Id.ToString());

                if (Directory.Exists(tempCacheDir))
                {
                    if (!Directory.Exists(permanentCacheDir))
                    {
                        Directory.CreateDirectory(permanentCacheDir);
                    }

                    foreach (var file in Directory.GetFiles(tempCacheDir))
                    {
                        var destFile = Path.Combine(permanentCacheDir, Path.GetFileName(file));
                        // Overwrites existing files, so converting onto an existing recordset
                        // replaces its cached data.
                        File.Copy(file, destFile, true);
                    }
                }

                // Nettoyer le recordset temporaire
                await CleanupTemporaryRecordSetAsync(temporaryRecordSetId);

                _logger.LogInformation($"Successfully converted temporary RecordSet {temporaryRecordSetId} to permanent {permanentRecordSet.Id}");

                return permanentRecordSet.Id;
            }
            catch (Exception ex)
            {
                // Unlike cleanup, conversion failures are rethrown after logging.
                _logger.LogError(ex, $"Error converting temporary RecordSet {temporaryRecordSetId} to permanent");
                throw;
            }
        }

        /// <summary>
        /// Transforme les données brutes en RSS avec les mappages appliqués
        /// </summary>
        private async Task<string> TransformDataWithMappings(
            string sourceData,
            string sourceType,
            List<FieldSelection> selectedFields,
            Dictionary<string, string> fieldMappings)
        {
            try
            {
                // Construire la liste des chemins de champs avec leurs mappages
                var fieldPathsWithMappings = new Dictionary<string, string>();

                if (fieldMappings != null)
                {
                    // Supplied mappings take precedence; the field selections are used only when
                    // no mappings are given.
                    fieldPathsWithMappings = new Dictionary<string, string>(fieldMappings);
                }
                else if (selectedFields != null)
                {
                    // Construire des mappages depuis les sélections
                    foreach (var field in selectedFields.Where(f => f.Selected))
                    {
                        fieldPathsWithMappings[field.Path] = field.Path;
                    }
                }

                // Utiliser le DataSourceTransformer pour convertir en RSS
                var rssData = await _dataTransformer.TransformToRssAsync(sourceData, sourceType, fieldPathsWithMappings, null);

                // Both a null transform result and an exception fall back to the raw data, so the
                // preview is still written.
                return rssData ?? sourceData; // Fallback au sourceData si la transformation retourne null
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error transforming data with mappings");
                // En cas d'erreur, retourner les données brutes
                return sourceData;
            }
        }

        /// <summary>
        /// Nettoie les recordsets temporaires expirés (appelé par le service de nettoyage)
        /// </summary>
        public static async Task CleanupExpiredTemporaryRecordSets(IServiceProvider serviceProvider, ILogger logger)
        {
            try
            {
                // Récupérer les recordsets expirés du dictionnaire statique
                List<int> expiredRecordSets = new();
                lock (_lockObject)
                {
                    // An entry expires one hour after creation; any later use of it does not
                    // extend that time.
                    var cutoffTime = DateTime.UtcNow.AddHours(-1); // 1 heure d'inactivité

                    // The ids are copied out under the lock so the slow deletions run without
                    // holding it.
                    expiredRecordSets = _temporaryRecordSets
                        .Where(kvp => kvp.Value < cutoffTime)
                        .Select(kvp => kvp.Key)
                        .ToList();
                }

                if (expiredRecordSets.Any())
                {
                    logger.LogInformation($"Cleaning up {expiredRecordSets.Count} expired temporary RecordSets");

                    // A new scope is created because this static method has no instance and the
                    // preview service's dependencies may be scoped.
                    using var scope = serviceProvider.CreateScope();
                    var previewService = scope.ServiceProvider.GetRequiredService<IRecordSetPreviewService>();

                    foreach (var recordSetId in expiredRecordSets)
                    {
                        // Each id goes through the instance cleanup, which logs its own failures,
                        // so one bad id does not stop the rest.
                        await previewService.CleanupTemporaryRecordSetAsync(recordSetId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error cleaning up expired temporary RecordSets");
            }
        }
    }
}
