/*
 * Rewrites an RSS feed's XML so that each Item's Enclosure image points at a locally cached copy
 * instead of its remote URL, then prunes cached files the XML no longer uses.
 * ProcessMediaAndUpdateXmlAsync walks the items in document order and filters out non-image
 * enclosures with IsImageMimeType and IsImageUrl. For each remaining item it keeps an existing
 * TVTCloud path, reuses a stored mapping, re-downloads over a mapped file, or downloads a new file
 * named from ComputeUrlHash and GetMediaExtension. Every file name it keeps goes into a list that
 * CleanupOrphanedMediaFilesAsync uses to decide which files in the record set's cache folder
 * survive. Files live under {mediasDir}/misc/cache/rss/{recordSetId}, and the XML gets the
 * matching TVTCloud:Medias/misc/cache/rss/{recordSetId}/{fileName} value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security.Validation;
using NorraRia.Datas.Common.Services.Interfaces.RSS;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Service de traitement des médias RSS - Extrait de la logique ImportData
    /// </summary>
    public class RssMediaProcessor : IRssMediaProcessor
    {
        /// <summary>
        /// Collaborators are set once by the constructor and only read afterwards. The download
        /// service writes files to disk, the mapping service stores the
        /// remote-URL-to-local-file-name link per record set, the configuration supplies the
        /// preferred media root, and the URL validator is consulted before each of the two download
        /// calls.
        /// </summary>
        private readonly ILogger<RssMediaProcessor> _logger;
        private readonly ISecureDownloadService _downloadService;
        private readonly IRssMediaMappingService _mediaMappingService;
        private readonly ITVToolsConfiguration _tvToolsConfig;
        private readonly IUrlValidator _urlValidator;

        public RssMediaProcessor(
            ILogger<RssMediaProcessor> logger,
            ISecureDownloadService downloadService,
            IRssMediaMappingService mediaMappingService,
            ITVToolsConfiguration tvToolsConfig,
            IUrlValidator urlValidator)
        {
            _logger = logger;
            _downloadService = downloadService;
            _mediaMappingService = mediaMappingService;
            _tvToolsConfig = tvToolsConfig;
            _urlValidator = urlValidator;
        }

        /// <summary>
        /// Méthode legacy pour compatibilité (une seule image mise en avant)
        /// </summary>
        /// <param name="xml">XML RSS à traiter</param>
        /// <param name="recordSetId">ID du RecordSet</param>
        /// <param name="options">Options de traitement</param>
        /// <returns>XML mis à jour avec les nouveaux chemins de médias</returns>
        public async Task<string> ProcessMediaAndUpdateXmlAsync(string xml, int recordSetId, RssMediaProcessingOptions options)
        {
            // Returns the input string unchanged when recordSetId is not positive or when anything
            // throws, including XDocument.Parse on malformed XML; otherwise returns the
            // re-serialized document. Files written and mappings saved before an exception stay in
            // place even though the returned XML does not reference them.
            try
            {
                _logger.LogInformation($"[RSS_MEDIA] Début traitement médias - RecordSet: {recordSetId}, MaxItems: {options.MaxItems}, ForceRefreshMedia: {options.ForceRefreshMedia}");

                if (recordSetId <= 0)
                {
                    _logger.LogError($"[RSS_MEDIA] RecordSetId invalide: {recordSetId}");
                    return xml;
                }

                // Diagnostic: vérifier le nombre d'items dans le XML reçu
                var doc = XDocument.Parse(xml);
                // Only elements named exactly Item, at any depth, are processed; XML names are
                // case-sensitive, so item or ITEM elements are ignored.
                var allItems = doc.Descendants("Item").ToList();
                int totalItemsInXml = allItems.Count;

                // Calculer le nombre d'items éligibles pour téléchargement d'images
                int itemsEligibleForDownload = options.MaxItems > 0 && options.MaxItems < totalItemsInXml
                    ? options.MaxItems
                    : totalItemsInXml;

                // itemsEligibleForDownload caps new downloads by position: with 10 items and
                // MaxItems 3 it is 3, while with MaxItems 0 or 20 it is 10, so a non-positive
                // MaxItems means no positional limit.
                _logger.LogInformation($"[RSS_MEDIA] Items dans le XML: {totalItemsInXml}, Éligibles pour téléchargement: {itemsEligibleForDownload}");

                // Les statistiques seront mises à jour en temps réel
                var statistics = new MediaProcessingStatistics();

                // Liste des fichiers médias actuellement utilisés pour la préservation
                var processedMediaFiles = new List<string>();

                // Limiter le nombre de médias téléchargés selon options.MaxItems
                int maxMediaDownloads = options.MaxItems;
                // downloadsCount counts successful network downloads in both download routes, but
                // it is compared with maxMediaDownloads only in the new-URL route, and cache hits
                // never raise it; a maxMediaDownloads of zero or less disables the cap.
                int downloadsCount = 0;
                // itemIndex is 1-based and advances for every Item, including those without an
                // Enclosure or skipped as non-image, so the positional limit refers to document
                // position, not to the number of images.
                int itemIndex = 0;
                // Kept apart from the statistics object because items already holding a TVTCloud
                // path are neither downloaded, cached nor failed.
                int preservedMediaCount = 0; // Compteur des médias existants préservés

                foreach (var item in allItems)
                {
                    itemIndex++;
                    // Traitement de l'élément Enclosure (image mise en avant)
                    var enclosureElement = item.Element("Enclosure");
                    // Items with no Enclosure or a blank one are passed over without touching the
                    // XML or any counter.
                    if (enclosureElement != null && !string.IsNullOrWhiteSpace(enclosureElement.Value))
                    {
                        var mediaUrl = enclosureElement.Value;
                        // A missing type attribute becomes an empty string, which skips the MIME
                        // test below and leaves the decision to the URL test alone.
                        var enclosureType = enclosureElement.Attribute("type")?.Value ?? string.Empty;

                        // Valider que l'Enclosure est une image avant tout téléchargement (type MIME ou extension d'URL)
                        if (!string.IsNullOrEmpty(enclosureType) && !IsImageMimeType(enclosureType))
                        {
                            _logger.LogInformation($"[RSS_MEDIA] Item {itemIndex}: Média ignoré (non-image) - Type: {enclosureType}");
                            continue;
                        }
                        // The URL test runs before the TVTCloud test, so an already rewritten
                        // TVTCloud value is only preserved when IsImageUrl accepts it; otherwise
                        // the item is skipped and its file name is not added to the keep list.
                        if (!IsImageUrl(mediaUrl))
                        {
                            // Only the first 80 characters of the URL are logged.
                            _logger.LogInformation($"[RSS_MEDIA] Item {itemIndex}: Média ignoré (URL non-image) - {mediaUrl.Substring(0, Math.Min(80, mediaUrl.Length))}...");
                            continue;
                        }

                        // Si c'est déjà un chemin TVTCloud récupéré via recordset:XX, préserver tel quel (traiter comme simple conservation)
                        if (mediaUrl.StartsWith("TVTCloud:"))
                        {
                            // The last path segment is taken as the cached file name, e.g.
                            // TVTCloud:Medias/misc/cache/rss/5/media_abc.jpg yields media_abc.jpg;
                            // a trailing slash yields an empty name, which is not recorded but
                            // still ends processing of the item.
                            var preservedFileName = ExtractFileNameFromTvtCloudPath(mediaUrl);
                            if (!string.IsNullOrEmpty(preservedFileName))
                            {
                                processedMediaFiles.Add(preservedFileName);
                                preservedMediaCount++;
                                _logger.LogDebug($"[RSS_MEDIA] Item {itemIndex}: Média existant préservé: {preservedFileName}");
                            }
                            continue;
                        }

                        // Gestion robuste des différents états du mapping
                        var existingEnclosureMapping = await _mediaMappingService.GetMediaByUrlAsync(recordSetId, mediaUrl);
                        // A stored mapping is used without checking that its file still exists on
                        // disk; the XML is pointed at it and it counts as cached. This route and
                        // the forced-refresh route below ignore the positional and download
                        // limits, which apply only when no mapping exists.
                        if (existingEnclosureMapping != null && !options.ForceRefreshMedia)
                        {
                            var existingEnclosureFileName = existingEnclosureMapping.LocalFileName;
                            var existingEnclosureTvtPath = $"TVTCloud:Medias/misc/cache/rss/{recordSetId}/{existingEnclosureFileName}";
                            enclosureElement.SetValue(existingEnclosureTvtPath);
                            processedMediaFiles.Add(existingEnclosureFileName);
                            statistics.CachedCount++;
                            _logger.LogDebug($"[RSS_MEDIA] Item {itemIndex}: Média existant préservé depuis mapping: {existingEnclosureFileName}");
                        }
                        else if (existingEnclosureMapping != null && options.ForceRefreshMedia)
                        {
                            // Force refresh: supprimer le fichier en cache et retélécharger
                            var existingFileName = existingEnclosureMapping.LocalFileName;
                            // The media root prefers the configured MediasDir, then
                            // options.MediasDir, then the fixed d:\\Medias fallback; every path
                            // built in this method uses the same order, so all of them resolve
                            // under one root.
                            var mediasRoot = _tvToolsConfig.MediasDir ?? options.MediasDir ?? "d:\\Medias";
                            var existingFilePath = Path.Combine(mediasRoot, "misc", "cache", "rss", recordSetId.ToString(), existingFileName);

                            // Mettre de côté le fichier existant s'il existe (restauré si le re-téléchargement échoue)
                            var backupFilePath = existingFilePath + ".bak";
                            if (File.Exists(existingFilePath))
                            {
                                _logger.LogInformation($"[RSS_MEDIA] Item {itemIndex}: Suppression du fichier en cache pour re-téléchargement (ForceRefreshMedia): {existingFileName}");
                                // The existing file is renamed to a .bak sibling, replacing any
                                // earlier backup, so the previous image can be restored if
                                // validation or the download fails. If no file existed there is
                                // nothing to restore, and a failure then leaves the item out of
                                // the keep list.
                                File.Move(existingFilePath, backupFilePath, true);
                            }

                            // Raised before validation, so blocked and failed URLs are included in
                            // this count.
                            statistics.MediaWithUrlCount++;

                            // Sécurité: valider l'URL et retélécharger
                            var validationResultForce = await _urlValidator.ValidateAsync(mediaUrl);
                            if (!validationResultForce.IsValid)
                            {
                                _logger.LogWarning($"[RSS_MEDIA][SECURITY] URL de média bloquée - {mediaUrl}: {validationResultForce.BlockedReason}");
                                statistics.FailedCount++;
                                // On rejection the backup is moved back and its name kept, while
                                // the Enclosure still holds the remote URL because SetValue has
                                // not run.
                                if (File.Exists(backupFilePath)) { File.Move(backupFilePath, existingFilePath, true); processedMediaFiles.Add(existingFileName); }
                                continue;
                            }

                            // The re-download reuses the mapped file name rather than recomputing
                            // a hash, so the target path equals the vacated original and the
                            // mapping and TVTCloud path keep the same name.
                            var fileNameForced = existingFileName;
                            var tvtCloudPathForced = $"TVTCloud:Medias/misc/cache/rss/{recordSetId}/{fileNameForced}";
                            var mediasDirForced = _tvToolsConfig.MediasDir ?? options.MediasDir ?? "d:\\Medias";
                            var localPathForced = Path.Combine(mediasDirForced, "misc", "cache", "rss", recordSetId.ToString(), fileNameForced);
                            var directoryPathForced = Path.GetDirectoryName(localPathForced);

                            // Makes sure the record set's cache folder exists before the download
                            // service writes into it; CreateDirectory does nothing if the folder
                            // is already there.
                            if (!string.IsNullOrEmpty(directoryPathForced))
                            {
                                Directory.CreateDirectory(directoryPathForced);
                            }

                            long fileSizeForced = 0;

                            var downloadResultForced = await _downloadService.DownloadMediaAsync(mediaUrl, localPathForced);
                            if (!downloadResultForced.Success)
                            {
                                _logger.LogWarning($"[RSS_MEDIA] Échec téléchargement média {statistics.MediaWithUrlCount}: {mediaUrl} - {downloadResultForced.ErrorMessage}");
                                statistics.FailedCount++;
                                if (File.Exists(backupFilePath)) { File.Move(backupFilePath, existingFilePath, true); processedMediaFiles.Add(existingFileName); }
                                continue;
                            }

                            fileSizeForced = downloadResultForced.ContentLength;
                            // The backup is discarded only after a successful download. A leftover
                            // .bak of a media_ or dcfile file would match the cleanup patterns
                            // and, not being in the keep list, would be deleted there.
                            if (File.Exists(backupFilePath)) File.Delete(backupFilePath);
                            enclosureElement.SetValue(tvtCloudPathForced);
                            processedMediaFiles.Add(fileNameForced);
                            // The content type stored with the mapping is the fixed string
                            // image/jpeg, whatever the real format or extension.
                            await _mediaMappingService.AddOrUpdateMediaAsync(recordSetId, mediaUrl, fileNameForced, fileSizeForced, "image/jpeg");
                            _logger.LogDebug($"[RSS_MEDIA] Média {statistics.MediaWithUrlCount} téléchargé (ForceRefreshMedia): {fileNameForced} ({fileSizeForced} bytes)");
                            statistics.DownloadedCount++;
                            downloadsCount++;
                            _logger.LogInformation($"[RSS_MEDIA] Téléchargements: {downloadsCount}/{maxMediaDownloads}");
                        }
                        else
                        {
                            // Vérifier si on doit télécharger cet item (limite d'items à importer)
                            bool shouldDownloadImage = itemIndex <= itemsEligibleForDownload;

                            // Example: with itemsEligibleForDownload 3, the fourth Item is skipped
                            // here even if earlier items had no image, and its Enclosure keeps the
                            // remote URL.
                            if (!shouldDownloadImage)
                            {
                                _logger.LogDebug($"[RSS_MEDIA] Item {itemIndex} au-delà de la limite ({itemsEligibleForDownload}), pas de téléchargement pour: {mediaUrl}");
                                continue;
                            }

                            // Once downloadsCount reaches a positive cap, later new URLs are
                            // skipped with their remote URL left in the XML; files reused from
                            // disk earlier did not consume the cap.
                            if (maxMediaDownloads > 0 && downloadsCount >= maxMediaDownloads)
                            {
                                _logger.LogInformation($"[RSS_MEDIA] Limite de {maxMediaDownloads} téléchargements atteinte, arrêt des nouveaux téléchargements");
                                continue;
                            }

                            // Nouveau traitement avec le système de cache - Enclosure
                            statistics.MediaWithUrlCount++;

                            // Sécurité: valider l'URL avant téléchargement
                            var validationResult = await _urlValidator.ValidateAsync(mediaUrl);
                            // A blocked URL leaves the Enclosure unchanged and adds nothing to the
                            // keep list.
                            if (!validationResult.IsValid)
                            {
                                _logger.LogWarning($"[RSS_MEDIA][SECURITY] URL de média bloquée - {mediaUrl}: {validationResult.BlockedReason}");
                                statistics.FailedCount++;
                                continue;
                            }

                            // Générer un nom de fichier déterministe basé sur l'URL
                            var extension = GetMediaExtension(mediaUrl);
                            var urlHash = ComputeUrlHash(mediaUrl);
                            // The name is media_ plus the first 12 lowercase hex characters of the
                            // URL's MD5 plus the extension, e.g. a path ending in photo.PNG gives
                            // media_<12 hex>.PNG. The same URL yields the same name on every run
                            // unless hashing falls back to a GUID, which lets a file left on disk
                            // by an earlier run be found below even without a mapping.
                            var fileName = $"media_{urlHash.Substring(0, 12)}{extension}";

                            var tvtCloudPath = $"TVTCloud:Medias/misc/cache/rss/{recordSetId}/{fileName}";
                            _logger.LogDebug($"[RSS_MEDIA] Nouvelle URL, fileName généré: {fileName}");

                            var mediasDir = _tvToolsConfig.MediasDir ?? options.MediasDir ?? "d:\\Medias";
                            var localPath = Path.Combine(mediasDir, "misc", "cache", "rss", recordSetId.ToString(), fileName);
                            var cacheDirectory = Path.GetDirectoryName(localPath);

                            if (!string.IsNullOrEmpty(cacheDirectory))
                            {
                                Directory.CreateDirectory(cacheDirectory);
                            }

                            bool fileExists = File.Exists(localPath);
                            // A file already on disk is reused only with ForceRefreshMedia off;
                            // with it on, the file is deleted and fetched again.
                            bool fromCache = fileExists && !options.ForceRefreshMedia;

                            long fileSize = 0;

                            if (fromCache)
                            {
                                // Fichier existe déjà, récupérer la taille
                                var fileInfo = new FileInfo(localPath);
                                fileSize = fileInfo.Length;
                                _logger.LogDebug($"[RSS_MEDIA] Média déjà existant dans le cache: {fileName} ({fileSize} bytes)");
                            }
                            else
                            {
                                // Fichier n'existe pas ou ForceRefreshMedia est activé, supprimer le cache existant si ForceRefreshMedia, puis télécharger
                                if (fileExists && options.ForceRefreshMedia)
                                {
                                    _logger.LogDebug($"[RSS_MEDIA] Suppression du fichier en cache pour forcer le re-téléchargement: {fileName}");
                                    File.Delete(localPath);
                                }
                                // Fichier n'existe pas, télécharger
                                var downloadResult = await _downloadService.DownloadMediaAsync(mediaUrl, localPath);
                                // A failed download leaves the Enclosure pointing at the remote
                                // URL and records neither a mapping nor a kept file name.
                                if (!downloadResult.Success)
                                {
                                    _logger.LogWarning($"[RSS_MEDIA] Échec téléchargement média {statistics.MediaWithUrlCount}: {mediaUrl} - {downloadResult.ErrorMessage}");
                                    statistics.FailedCount++;
                                    continue;
                                }
                                // A download records the ContentLength reported by the download
                                // service, while a cache hit records the length of the file on
                                // disk.
                                fileSize = downloadResult.ContentLength;
                            }

                            // Toujours mettre à jour le XML avec le bon chemin
                            enclosureElement.SetValue(tvtCloudPath);

                            // Ajouter à la liste apres avoir defini le path TVTCloud
                            processedMediaFiles.Add(fileName);

                            // Toujours ajouter/mettre à jour le mapping dans la base
                            await _mediaMappingService.AddOrUpdateMediaAsync(recordSetId, mediaUrl, fileName, fileSize, "image/jpeg");

                            // The mapping has already been written for both outcomes, so a file
                            // found on disk without a mapping gains one and takes the mapping
                            // route next time; only real downloads raise downloadsCount.
                            if (fromCache)
                            {
                                _logger.LogDebug($"[RSS_MEDIA] Média {statistics.MediaWithUrlCount} depuis cache: {fileName} ({fileSize} bytes)");
                                statistics.CachedCount++;
                            }
                            else
                            {
                                _logger.LogDebug($"[RSS_MEDIA] Média {statistics.MediaWithUrlCount} téléchargé: {fileName} ({fileSize} bytes)");
                                statistics.DownloadedCount++;
                                downloadsCount++;
                                _logger.LogInformation($"[RSS_MEDIA] Téléchargements: {downloadsCount}/{maxMediaDownloads}");
                            }
                        }
                    }
                }

                // Log final des statistiques
                _logger.LogInformation($"[RSS_MEDIA] Traitement terminé - Téléchargés: {statistics.DownloadedCount}, Cache: {statistics.CachedCount}, Préservés: {preservedMediaCount}, Échecs: {statistics.FailedCount}, Total avec URL: {statistics.MediaWithUrlCount}");

                // Diagnostic: résumé global
                _logger.LogInformation($"[RSS_MEDIA] Résumé: {totalItemsInXml} items traités, {processedMediaFiles.Count} fichiers médias à conserver");

                // Nettoyer les anciens médias orphelins si demandé
                if (options.PreserveRecentFiles)
                {
                    // Runs only when PreserveRecentFiles is set. It deletes each media_ or dcfile
                    // file in the record set's folder that is missing from processedMediaFiles, so
                    // older files belonging to skipped, blocked or failed items are removed as
                    // well.
                    await CleanupOrphanedMediaFilesAsync(recordSetId, processedMediaFiles, _tvToolsConfig.MediasDir ?? options.MediasDir ?? "d:\\Medias");
                }

                // XDocument.ToString produces indented output without any XML declaration, so the
                // result can differ from the input in formatting even when no Enclosure changed.
                return doc.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[RSS_MEDIA] Erreur lors du traitement des médias pour RecordSet {recordSetId}");
                return xml; // Retourner le XML original en cas d'erreur
            }
        }

        /// <summary>
        /// Nettoie les fichiers médias orphelins (non référencés dans le XML actuel)
        /// </summary>
        public async Task CleanupOrphanedMediaFilesAsync(int recordSetId, List<string> activeMediaFiles, string mediasDir)
        {
            // The method contains no await, so all deletions happen synchronously before the
            // returned task completes. Errors are logged and never propagate to the caller; a null
            // activeMediaFiles ends up in the outer catch.
            try
            {
                _logger.LogDebug($"[RSS_MEDIA] Nettoyage des médias orphelins pour RecordSet {recordSetId}");

                var mediaDirectory = Path.Combine(mediasDir, "misc", "cache", "rss", recordSetId.ToString());

                // A record set that never cached anything has no folder, and there is nothing to
                // clean.
                if (!Directory.Exists(mediaDirectory))
                {
                    return;
                }

                // Récupérer tous les fichiers médias du RecordSet (formats dcfile*.* et media_*.*)
                var allMediaFiles = Directory.GetFiles(mediaDirectory, "dcfile*.*")
                    .Concat(Directory.GetFiles(mediaDirectory, "media_*.*"))
                    .Select(Path.GetFileName)
                    .Where(name => name != "media_mapping.json")
                    .ToList();

                // Trouver les fichiers orphelins (dans le dossier mais pas dans activeMediaFiles)
                var orphanedFiles = allMediaFiles.Except(activeMediaFiles).ToList();

                // allMediaFiles holds names matching dcfile*.* or media_*.* minus
                // media_mapping.json, which the media_ pattern would otherwise catch. Except keeps
                // the names absent from activeMediaFiles using case-sensitive ordinal comparison
                // and drops duplicates.
                foreach (var orphanedFile in orphanedFiles)
                {
                    var fullPath = Path.Combine(mediaDirectory, orphanedFile);
                    // Each deletion has its own try, so one locked or vanished file does not stop
                    // the rest.
                    try
                    {
                        File.Delete(fullPath);
                        _logger.LogDebug($"[RSS_MEDIA] Fichier orphelin supprimé: {orphanedFile}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"[RSS_MEDIA] Impossible de supprimer {orphanedFile}: {ex.Message}");
                    }
                }

                // The reported count includes files whose deletion failed.
                if (orphanedFiles.Any())
                {
                    _logger.LogInformation($"[RSS_MEDIA] {orphanedFiles.Count} fichiers orphelins supprimés pour RecordSet {recordSetId}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[RSS_MEDIA] Erreur lors du nettoyage des médias orphelins pour RecordSet {recordSetId}");
            }
        }

        /// <summary>
        /// Obtient l'extension du fichier média depuis l'URL
        /// </summary>
        private string GetMediaExtension(string url)
        {
            try
            {
                var uri = new Uri(url);
                var path = uri.AbsolutePath;
                var extension = Path.GetExtension(path);

                // Si pas d'extension dans le chemin, essayer de deviner depuis le reste de l'URL
                if (string.IsNullOrEmpty(extension))
                {
                    if (url.Contains("jpg", StringComparison.OrdinalIgnoreCase) ||
                        url.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
                        return ".jpg";
                    if (url.Contains("png", StringComparison.OrdinalIgnoreCase))
                        return ".png";
                    if (url.Contains("gif", StringComparison.OrdinalIgnoreCase))
                        return ".gif";
                    if (url.Contains("mp4", StringComparison.OrdinalIgnoreCase))
                        return ".mp4";
                    if (url.Contains("mp3", StringComparison.OrdinalIgnoreCase))
                        return ".mp3";

                    return ".jpg"; // Défaut pour les médias RSS
                }

                return extension;
            }
            catch
            {
                return ".jpg"; // Extension par défaut
            }
        }

        /// <summary>
        /// Extrait le nom de fichier depuis un chemin TVTCloud (format: TVTCloud:Medias/misc/cache/rss/{id}/{fileName})
        /// </summary>
        private string? ExtractFileNameFromTvtCloudPath(string tvtCloudPath)
        {
            try
            {
                // Split always returns at least one element, so Last gives the text after the
                // final slash, or the whole string when there is no slash.
                var parts = tvtCloudPath.Split('/');
                return parts.Length > 0 ? parts.Last() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Vérifie si un type MIME est une image
        /// </summary>
        private bool IsImageMimeType(string mimeType)
        {
            // A blank type is rejected here, but the caller only asks when the attribute is
            // non-empty.
            if (string.IsNullOrWhiteSpace(mimeType))
                return false;

            var imageTypes = new[]
            {
                "image/jpeg",
                "image/jpg",
                "image/png",
                "image/gif",
                "image/webp",
                "image/bmp",
                "image/svg+xml",
                "image/tiff",
                "image/x-icon",
                "image/vnd.microsoft.icon"
            };

            // The match is a case-insensitive prefix test, so parameters are tolerated:
            // image/jpeg; q=0.9 and IMAGE/PNG pass, while text/html or video/mp4 fail.
            return imageTypes.Any(type => mimeType.StartsWith(type, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Vérifie si une URL correspond à une image (basé sur l'extension)
        /// </summary>
        private bool IsImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var imageExtensions = new[]
            {
                ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".svg", ".tiff", ".tif", ".ico"
            };

            // Relative or malformed URLs make the Uri constructor throw, which ends in false.
            try
            {
                var uri = new Uri(url);
                var path = uri.AbsolutePath.ToLowerInvariant();
                // Évaluer aussi l'URL complète (pas seulement AbsolutePath)
                var urlLower = url.ToLowerInvariant();

                // Vérifier l'extension d'image standard
                foreach (var ext in imageExtensions)
                {
                    if (path.EndsWith(ext))
                        return true;
                }

                // Vérifier dans l'URL complète (extension dans la query ou ailleurs)
                // Exemple: https://...cdninstagram.com/v/...jpg?stp=...
                if (urlLower.Contains(".jpg") || urlLower.Contains(".jpeg") ||
                    urlLower.Contains(".png") || urlLower.Contains(".gif"))
                {
                    // Exclure les vidéos et fichiers non-image
                    var nonImageIndicators = new[] { ".mp3", ".mp4", ".m4a", ".wav", ".avi", ".mov", ".wmv", ".flv", ".webm" };
                    foreach (var indicator in nonImageIndicators)
                    {
                        if (path.Contains(indicator) || urlLower.Contains(indicator))
                            return false;
                    }
                    return true;
                }

                // Cas spéciaux: LinkedIn / Facebook / Instagram / Twitter
                if (urlLower.Contains("media.licdn.com/dms/image/") || urlLower.Contains("media-exp1.licdn.com/dms/image/"))
                    return true;
                // The host rules, starting with the LinkedIn image paths just above, accept CDN
                // links that carry no extension: Instagram needs /v/ in the path, Twitter the
                // /media/ path, and Facebook /v/ or /photos/.
                if (urlLower.Contains("cdninstagram.com") && path.Contains("/v/"))
                    return true;
                if (urlLower.Contains("pbs.twimg.com/media/"))
                    return true;
                if (urlLower.Contains("fbcdn.net"))
                {
                    if (path.Contains("/v/") || path.Contains("/photos/"))
                        return true;
                }
            }
            catch
            {
                return false;
            }

            // A URL matching none of the rules is treated as not an image.
            return false;
        }

        /// <summary>
        /// Calcule le hash MD5 d'une URL pour générer un nom de fichier déterministe
        /// </summary>
        private string ComputeUrlHash(string url)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    // MD5 serves here only to derive a repeatable file name. BitConverter turns
                    // the 16 bytes into dash-separated pairs, and removing the dashes and
                    // lowercasing gives 32 hex characters. The GUID fallback in N format is also
                    // 32 hex characters, so the caller's 12-character substring works either way,
                    // but that name changes on every call.
                    var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
                    // Convertir en format hexadécimal (32 caractères)
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                }
            }
            catch
            {
                // Fallback: utiliser GUID pour garantir un fileName unique
                return Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Statistiques de traitement des médias
        /// </summary>
        private class MediaProcessingStatistics
        {
            /// <summary>
            /// Counts every item that entered a download route, new URL or forced refresh,
            /// including ones later blocked or failed.
            /// </summary>
            public int MediaWithUrlCount { get; set; }
            /// <summary>
            /// Successful network downloads from either download route.
            /// </summary>
            public int DownloadedCount { get; set; }
            /// <summary>
            /// Items resolved through a stored mapping or a file already on disk, with nothing
            /// downloaded.
            /// </summary>
            public int CachedCount { get; set; }
            /// <summary>
            /// Items rejected by the URL validator or whose download failed, in either route.
            /// </summary>
            public int FailedCount { get; set; }
        }
    }
}
