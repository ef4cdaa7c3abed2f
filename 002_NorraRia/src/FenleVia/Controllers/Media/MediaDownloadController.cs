/*
 * Serves files from the configured media directory over HTTP, and relays a news or events feed
 * from an external HTTP endpoint. A file can be requested by a client-supplied relative path, by a
 * database asset id, or as up to 100 ids in one multipart response. Path requests are decoded,
 * switched to backslash separators, sanitised, reduced to canonical form by GetMediaRelativePath
 * and checked against a whitelist of top-level folders. Id requests get the path from the media
 * service after checking that the item is a plain file. Both single-file routes end in
 * DownloadFile, which checks extension, containment, thumbnail substitution, existence, MIME type
 * and cache headers in that order. The batch route repeats these checks inline for each asset and
 * writes either the file or a JSON error part straight to the response body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Common.Utilities;
using System.Collections.Generic;
using tss = global::QuaviZo.sources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json;

namespace FenleVia.Controllers.Media
{
    /// <summary>
    /// Contrsleur API da la famille des médias gérant le téléchargement des assets.
    /// </summary>
    [ApiController]
    [Route("Media/download")]
    [Authorize]
    public class MediaDownloadController : MediaControllerBase
    {
        protected readonly IMediaUploadService _mediaUploadService;
        /// <summary>
        /// Supplies MediasDir, the root that every relative path is combined with and resolved
        /// against in DownloadFile, DownloadBatch and GetMediaRelativePath.
        /// </summary>
        private readonly ITVToolsConfiguration _tvtoolsConfiguration;
        /// <summary>
        /// Used only by GetVeldaniaEvents, which asks it for a named client on each call.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        public MediaDownloadController(IViewBagService viewBagService, ILogger<MediaDownloadController> logger, IMediaService mediaService, ITVToolsConfiguration tvtoolsConfiguration, IMediaUploadService mediaUploadService, IHttpClientFactory httpClientFactory)
            : base(viewBagService, logger, mediaService)
        {
            // Stored without a null check, unlike the next two dependencies, so a null upload
            // service does not stop construction.
            _mediaUploadService = mediaUploadService;
            // Throwing here makes a missing configuration fail when the controller is activated
            // rather than on the first download.
            _tvtoolsConfiguration = tvtoolsConfiguration ?? throw new ArgumentNullException(nameof(tvtoolsConfiguration));
            this._httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }


        /// <summary>
        /// Télécharge un fichier en utilisant son chemin relatif dans l'arborescence des médias.
        /// </summary>
        /// <param name="relativePath">Chemin relatif du fichier dans l'arborescence des médias</param>
        /// <returns>Le fichier demandé ou une erreur si le fichier n'existe pas</returns>
        [HttpGet]
        [Route("download/path/{*relativePath}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public IActionResult DownloadByPath(string relativePath, bool nocache = false, bool thumbnail = false)
        {
            // The catch-all route segment can carry slashes, so null or empty is the only case
            // rejected before any decoding happens.
            if (string.IsNullOrEmpty(relativePath))
            {
                return BadRequest("Chemin de fichier non spécifié");
            }

            // Any exception during decoding, sanitising or canonicalisation becomes a 500;
            // DownloadFile has its own catch, so failures inside it are answered from there.
            try
            {
                // Décoder l'URL
                relativePath = Uri.UnescapeDataString(relativePath);

                // Sanitiser le chemin pour des raisons de sécurité
                string sanitizedPath = relativePath.Replace("/", "\\").Replace("%20", " ");
                // From here on only the sanitised form is used; the decoded relativePath is kept
                // only for the error log in the catch below.
                sanitizedPath = FileUtils.SanitizeFilename(sanitizedPath);

                // Ramener le chemin à sa forme canonique sous le dossier des médias
                string normalizedPath = GetMediaRelativePath(sanitizedPath);
                // Null means the path resolves to the media root itself or somewhere outside it,
                // for example "..\\x" or an absolute path, so the request is refused before the
                // whitelist check.
                if (normalizedPath == null)
                {
                    _logger.LogInformation("DownloadByPath: chemin non autorisé: " + sanitizedPath);
                    return BadRequest("Accès refusé: chemin non autorisé");
                }
                // Working on the canonical form matters for the prefix checks below: where
                // backslash is the separator, "images\\..\\misc\\Databases\\db" becomes
                // "misc\\Databases\\db", so a path that climbs through ".." is judged by its real
                // target.
                sanitizedPath = normalizedPath;

                _logger.LogInformation("DownloadByPath: filePath=" + sanitizedPath);
                // Dossiers autorisés
                var authorizedDirs = new[] { "anims", "backgrounds", "cadres", "commands", "designs", "fonts", "formats", "images", "misc", "multizones", "sounds" };
                // Starts false so that only a matching whitelisted prefix grants access; a path
                // that matches no folder is refused.
                bool isAuthorized = false;

                foreach (var dir in authorizedDirs)
                {
                    // The trailing backslash makes this match a whole folder name, and the
                    // comparison ignores case: "Images\\a.png" passes, while "imagesX\\a.png" and
                    // a bare "images" do not.
                    if (sanitizedPath.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        isAuthorized = true;
                        break;
                    }
                }
                // Exclure le dossier des bases de données
                if (sanitizedPath.StartsWith("misc\\Databases\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs after the loop so that it overrides the "misc" whitelist entry; because
                    // the comparison ignores case, "MISC\\databases\\x" is refused too.
                    isAuthorized = false;
                }

                if (!isAuthorized)
                {
                    // The response is the same 400 as for a path that leaves the media root, so
                    // the caller cannot tell which check refused it.
                    _logger.LogInformation("DownloadByPath: chemin non autorisé: " + sanitizedPath);
                    return BadRequest("Accès refusé: chemin non autorisé");
                }

                // DownloadFile checks containment again and also validates extension and MIME
                // type, so passing the whitelist alone does not get a file served.
                return DownloadFile(sanitizedPath, nocache, thumbnail);
            }
            catch (Exception ex)
            {
                // relativePath holds the decoded value if decoding succeeded before the failure,
                // otherwise the raw route value.
                _logger.LogError("Erreur lors du téléchargement du fichier " + relativePath + ": " + ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Erreur serveur lors du traitement du fichier");
            }
        }

        /// <summary>
        /// Télécharge un fichier en utilisant son ID dans la base de données.
        /// </summary>
        /// <param name="assetId">ID du fichier dans la base de données</param>
        /// <returns>Le fichier demandé ou une erreur si le fichier n'existe pas</returns>
        [HttpGet]
        [Route("download/asset/{assetId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> DownloadById(int assetId, bool nocache = false, bool thumbnail = false)
        {
            // Zero and negative ids are treated as not specified and answered with 400 before the
            // view bag is read.
            if (assetId <= 0)
            {
                return BadRequest("ID de fichier non spécifié");
            }
            AjouteDebug("DownloadById id=" + assetId + " nocache=" + nocache);
            // verif viewbag
            var viewbag = await GetViewBagAsync();
            // A missing view bag or a missing user email is answered with 401 and a JSON body,
            // unlike the plain-text 400 answers.
            if (viewbag == null)
            {
                AjouteDebug("DownloadById no Viewbag");
                return Unauthorized(new { success = false, message = "Non autorisé" });
            }

            // Vérifier si l'utilisateur a les droits nécessaires
            if (string.IsNullOrEmpty(viewbag.userEmail))
            {
                AjouteDebug("DownloadById  no userEmail");
                return Unauthorized(new { success = false, message = "Non autorisé" });
            }

            // IsAIAccess only changes the debug message; both branches continue into the same
            // checks.
            if (viewbag.IsAIAccess)
            {
                AjouteDebug("DownloadById  Accès IA détecté pour " + viewbag.userEmail);
            }
            else
            {
                AjouteDebug("DownloadById  Viewbag OK");
            }
            // The lookup takes the user from the view bag as well as the id. A null result gets
            // the same 401 as missing credentials, so the caller cannot distinguish an unknown id
            // from a refused one.
            var mi = await _mediaService.GetMediaItemFromId(viewbag.tvtUser, assetId);
            if (mi == null)
            {
                AjouteDebug("DownloadById  no MediaItems");
                return Unauthorized(new { success = false, message = "Non autorisé" });
            }
            // Only items with dirType 0 and type Fichier or Fichier_SVG are served; anything else
            // is 401. DownloadBatch repeats this exact condition, so the two must be changed
            // together.
            if (mi.dirType != 0 || (mi.type != (int)QuaviZo.sources.MediaItems.MediaTypes.Fichier && mi.type != (int)QuaviZo.sources.MediaItems.MediaTypes.Fichier_SVG))
            {
                AjouteDebug("DownloadById  mi.dirType=" + mi.dirType + " mi.type=" + mi.type + " not authorized");
                return Unauthorized(new { success = false, message = "Non autorisé" });
            }
            // The path comes from the media service, not from the client, so the folder whitelist
            // of DownloadByPath is not applied here; containment and the type checks in
            // DownloadFile are the remaining gates.
            var relativePath = await _mediaService.GetFullPath(viewbag.tvtUser, assetId);
            if (string.IsNullOrEmpty(relativePath))
            {
                AjouteDebug("DownloadById  no relativePath");
                return Unauthorized(new { success = false, message = "Non autorisé" });
            }
            // Same normalisation as the path route except URL decoding: a stored
            // "images/my%20pic.png" becomes "images\\my pic.png" before sanitising.
            string sanitizedPath = relativePath.Replace("/", "\\").Replace("%20", " ");
            sanitizedPath = FileUtils.SanitizeFilename(sanitizedPath);

            return DownloadFile(sanitizedPath, nocache, thumbnail);
        }


        /// <summary>
        ///  Méthode privée pour télécharger un fichier à partir du chemin corrigé
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private IActionResult DownloadFile(string filePath, bool nocache = false, bool thumbnail = false)
        {
            // Any exception while checking, building headers or creating the file result is logged
            // and answered with 500.
            try
            {
                // Vérifier l'extension - Refus que les extensions autorisées
                if (!FileUtils.CheckFileExtensionValid(filePath))
                {
                    _logger.LogInformation("DownloadByPath: extension de fichier non autorisée: " + filePath);
                    // The extension check runs on the requested path before any thumbnail
                    // substitution, so a thumbnail image can be served for any allowed source
                    // extension.
                    return BadRequest("Extension de fichier non autorisée");
                }

                // Construire le chemin complet
                var baseMediaPath = _tvtoolsConfiguration.MediasDir;
                // If filePath were absolute, Path.Combine would return it unchanged; the
                // containment check below resolves the same combination and refuses a result
                // outside the media root.
                var fullPath = Path.Combine(baseMediaPath, filePath);
                _logger.LogInformation("DownloadByPath: baseMediaPath=" + baseMediaPath + " fullPath=" + fullPath);
                // This second containment check is what covers DownloadById, whose path comes from
                // the media service; for DownloadByPath it repeats a check that has already
                // passed.
                if (GetMediaRelativePath(filePath) == null)
                {
                    _logger.LogInformation("DownloadByPath: chemin hors du dossier des médias: " + filePath);
                    return BadRequest("Accès refusé: chemin non autorisé");
                }
                // si Thumbnail demandé -> rechercher la vignette du fichier
                if (thumbnail)
                {
                    // The thumbnail is looked up in order: getVignetteVideoTempName, then
                    // getVignetteVideoDirTempName, then for .xml files a temp jpg named after the
                    // file without .xml. The first candidate that exists wins; otherwise the
                    // answer is 400.
                    this.AjouteDebug("getFile2: ask thumbnail1=" + fullPath);
                    string temp = MediaDownloadController.getVignetteVideoTempName(fullPath);
                    this.AjouteDebug("getFile2: ask thumbnail=" + temp);
                    if (!System.IO.File.Exists(temp))
                    {
                        this.AjouteDebug("getFile2: ask thumbnail2");
                        temp = MediaDownloadController.getVignetteVideoDirTempName(fullPath);
                        if (!System.IO.File.Exists(temp))
                        {
                            this.AjouteDebug("getFile2: ask thumbnail3");
                            // The extension comparison is case-sensitive, so a ".XML" file skips
                            // this branch and gets the "File not found1." answer.
                            if (System.IO.Path.GetExtension(fullPath) == ".xml")
                            {
                                // Replace removes each ".xml" in the string, e.g.
                                // "M:\\media\\formats\\f1.xml" becomes "M:\\media\\formats\\f1".
                                fullPath = fullPath.Replace(".xml", "");
                                this.AjouteDebug("getFile2: ask thumbnail4 filePath =" + fullPath);
                                string tempThumbnail = "";

                                // Extraire cotes fichier brut debut.
                                int lastBackslashIndex = fullPath.LastIndexOf('\\');

                                // LastIndexOf returns -1 when there is no backslash, and
                                // Substring(0, -1) then throws, which the outer catch turns into a
                                // 500.
                                string tempPathChevalGenerique = fullPath.Substring(0, lastBackslashIndex);
                                tempPathChevalGenerique += @"\temp";

                                // Continuing the example, "M:\\media\\formats\\f1" gives
                                // "M:\\media\\formats\\temp\\f1.jpg".
                                tempThumbnail = tempPathChevalGenerique + "\\" + fullPath.Substring(lastBackslashIndex + 1);
                                tempThumbnail += ".jpg";
                                this.AjouteDebug("getFile2: ask thumbnail4 filePath =" + tempThumbnail);
                                if (System.IO.File.Exists(tempThumbnail))
                                {
                                    temp = tempThumbnail;
                                }
                                else
                                {
                                    // A missing thumbnail is answered with 400, while a missing
                                    // main file gets 404 further down.
                                    return BadRequest("File not found.");
                                }
                            }
                            else
                            {
                                return BadRequest("File not found1.");
                            }
                        }
                    }
                    // From here on fullPath is the thumbnail, so the existence check, MIME
                    // detection, cache headers and the download file name all apply to the image
                    // and not to the source file.
                    fullPath = temp;
                    this.AjouteDebug("getFile2: ask thumbnail=" + fullPath);
                }
                // Vérifier si le fichier existe
                if (!System.IO.File.Exists(fullPath))
                {
                    // Existence is checked only now because the thumbnail step may have replaced
                    // fullPath.
                    return NotFound("Fichier non trouvé");
                }
                // Détecter le MIME type de manière plus précise
                string mimeType;
                try
                {
                    // Detection from the file is tried first; any exception falls back to the
                    // name-based GetMimeType, so a failed detection does not abort the download.
                    mimeType = FileUtils.GetMimeFromFile(fullPath);
                    _logger.LogInformation("DownloadByPath: mimeType détecté=" + mimeType + " pour " + filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("DownloadByPath: erreur détection MIME: " + ex.Message);
                    mimeType = FileUtils.GetMimeType(fullPath);
                }
                // The extension is taken from fullPath after any thumbnail swap, so it can differ
                // from the extension checked at the start.
                var extension = Path.GetExtension(fullPath).ToLowerInvariant();
                // Garantir l'utilisation du type MIME correct pour les images PNG, indépendamment de la détection
                if (extension == ".png" && !mimeType.Contains("png"))
                {
                    // Example: "logo.png" detected as "application/octet-stream" is relabelled
                    // "image/png" before the whitelist check, so the PNG is still allowed whenever
                    // image/png is.
                    _logger.LogWarning("Type MIME incohérent pour PNG: " + mimeType + ", forçage à image/png");
                    mimeType = "image/png";
                }
                // Vérifier que le type MIME est autorisé apr sécurité

                if (!FileUtils.CheckMimeTypeValid(mimeType, fullPath))
                {
                    _logger.LogInformation("DownloadByPath: type MIME non autorisé: " + mimeType + " pour " + filePath);
                    // Refused only after the file is known to exist, so a bad type gets 400 and a
                    // missing file gets 404.
                    return BadRequest("Type de fichier non autorisé");
                }

                // Nom d'affichage du fichier
                var displayName = Path.GetFileName(fullPath);

                // Avant de lire le fichier, ajouter les en-têtes de cache
                bool isRssCachePath = filePath.Contains(@"misc\cache\rss\") ||
                      filePath.Contains("misc/cache/rss/");

                // Déterminer si on doit mettre en cache:
                // - Si ce n'est pas JSON, XML ou TXT
                // - ET si nocache n'est pas explicitement demandé
                // - ET si ce n'est pas un chemin de cache RSS
                bool shouldCache = !(extension == ".json" ||
                                     extension == ".xml" ||
                                     extension == ".txt") &&
                                     !nocache &&
                                     !isRssCachePath;

                // The RSS test looks at the requested filePath, while the extension comes from the
                // final fullPath. For example, "images\\a.png" without nocache is cached for a
                // day; "misc\\cache\\rss\\f.jpg" is not; any .json, .xml or .txt is never cached.
                if (shouldCache)
                {
                    // Cache standard
                    var fileInfo = new FileInfo(fullPath);
                    // The ETag joins the last-write ticks and the byte length, e.g.
                    // "\"638000000000000000-2048\"", so either a rewrite or a size change gives a
                    // new tag.
                    Response.Headers.ETag = $"\"{fileInfo.LastWriteTime.Ticks}-{fileInfo.Length}\"";
                    // 86400 seconds is one day of shared caching.
                    Response.Headers.CacheControl = "public, max-age=86400";
                    // The "R" format writes the RFC 1123 date form that HTTP date headers use.
                    Response.Headers["Last-Modified"] = fileInfo.LastWriteTime.ToString("R");
                }
                else
                {
                    // Pas de cache
                    Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                    Response.Headers.Pragma = "no-cache";
                    Response.Headers.Expires = "0";
                    Response.Headers["X-Timestamp"] = DateTime.UtcNow.Ticks.ToString();
                }

                // Renvoyer le fichier
                return PhysicalFile(
                    fullPath,
                    mimeType,
                    displayName,
                    enableRangeProcessing: true); // Support pour reprendre les téléchargements interrompus
            }
            catch (Exception ex)
            {
                // filePath is logged rather than fullPath, so the message shows the relative
                // request path even after a thumbnail swap.
                _logger.LogError("Erreur lors du téléchargement du fichier " + filePath + ": " + ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, "Erreur serveur lors du traitement du fichier");
            }
        }

        #region methodes liées au téléchargement

        /// <summary>
        /// Télécharge une vignette d'un élément média en utilisant son ID.
        /// </summary>
        /// <param name="assetId">ID du fichier dans la base de données</param>
        /// <returns>La vignette du fichier média demandé ou une erreur si la vignette n'existe pas</returns>
        [HttpGet]
        [Route("download/asset/{assetId}/thumbnail")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> DownloadThumbnailById(int assetId, bool nocache = false)
        {
            // Delegates with thumbnail set to true, so every DownloadById check still applies and
            // the item itself must be a file type; the result is returned unchanged.
            var res = await DownloadById(assetId, nocache, true);
            return res;
        }
        /// <summary>
        /// Builds the first thumbnail candidate "&lt;dir&gt;\\temp\\&lt;name&gt;_&lt;ext&gt;.jpg"
        /// from a full file path, e.g. "M:\\media\\images\\clip.mp4" gives
        /// "M:\\media\\images\\temp\\clip_mp4.jpg". Apart from the existence test it only
        /// manipulates strings, and the caller decides whether the candidate exists.
        /// </summary>
        public static String getVignetteVideoTempName(String name)
        {
            string tempThumbnail = "";
            // The test lowercases the path, so case does not matter here:
            // "...\\Temp\\MasterDB\\idhigh\\idhigh_42.jpg" maps directly to
            // "...\\Temp\\MasterDB\\idhigh\\id_42.jpg" with no temp folder added.
            if (name.ToLower().Contains(@"temp\masterdb\idhigh"))
            {
                name = name.Replace("idhigh_", "id_");
                return name;
            }
            // Extraire cotes fichier brut debut.
            int lastBackslashIndex = name.LastIndexOf('\\');

            // As in DownloadFile, a path without a backslash makes Substring throw; callers pass
            // paths built with Path.Combine on the media root.
            string tempPathChevalGenerique = name.Substring(0, lastBackslashIndex);
            tempPathChevalGenerique += @"\temp";

            tempThumbnail = tempPathChevalGenerique + "\\" + name.Substring(lastBackslashIndex + 1);
            // convertir fichier.extension en fichier_extension.jpg
            lastBackslashIndex = tempThumbnail.LastIndexOf('.');
            if (lastBackslashIndex != -1)
            {
                string extension = tempThumbnail.Substring(lastBackslashIndex + 1);
                // For lowercase "svg" the original path is returned, so when that file exists
                // DownloadFile serves the SVG itself as its own thumbnail. The test is
                // case-sensitive, so "SVG" gets a jpg candidate.
                if (extension == "svg")
                {
                    return name;
                }
                // Example: "...\\temp\\logo.png" becomes "...\\temp\\logo_png.jpg", which keeps
                // the source extension inside the name so logo.png and logo.gif do not share a
                // thumbnail.
                tempThumbnail = tempThumbnail.Substring(0, lastBackslashIndex) + "_" + extension + ".jpg";
            }
            else
            {
                // A name with no dot simply gets ".jpg" appended.
                tempThumbnail += ".jpg";
            }

            // Vérifier si le fichier existe
            string temp = tempThumbnail;
            if (System.IO.File.Exists(temp))
            {
                tempThumbnail = temp;
            }
            return tempThumbnail;
        }
        /// <summary>
        /// Second candidate: the full file name with ".jpg" appended inside a temp folder, e.g.
        /// "M:\\media\\images\\clip.mp4" gives "M:\\media\\images\\temp\\clip.mp4.jpg". If that
        /// file is missing, the same name with .png is tried.
        /// </summary>
        public static String getVignetteVideoDirTempName(String name)
        {
            string tempThumbnail = "";

            // Extraire cotes fichier brut debut.
            int lastBackslashIndex = name.LastIndexOf('\\');

            // A path without a backslash throws here as well, and the exception goes to the
            // caller's catch.
            string tempPathChevalGenerique = name.Substring(0, lastBackslashIndex);
            tempPathChevalGenerique += @"\temp";

            tempThumbnail = tempPathChevalGenerique + "\\" + name.Substring(lastBackslashIndex + 1);
            tempThumbnail += ".jpg";
            // Vérifier si le fichier existe
            string temp = tempThumbnail;
            if (System.IO.File.Exists(temp))
            {
                tempThumbnail = temp;
            }
            else
            {
                // essayer avec .png  
                temp = tempThumbnail.Replace(".jpg", ".png");
                if (System.IO.File.Exists(temp))
                {
                    tempThumbnail = temp;
                }
            }
            // When neither the jpg nor the png exists, the jpg candidate is returned, so the
            // caller's File.Exists check fails and the next fallback runs.
            return tempThumbnail;
        }

        /// <summary>
        /// Télécharge plusieurs fichiers mdias en un seul tlchargement groups.
        /// </summary>
        /// <param name="request">Liste des identifiants des fichiers à télécharger</param>
        /// <returns>Une réponse multipart contenant tous les fichiers demandés</returns>
        [HttpPost]
        [Route("download/batch")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> DownloadBatch([FromBody] BatchDownloadRequest request)
        {
            // A null body, a null list or an empty list is answered with 400 through ErrorResponse
            // before any authorisation work.
            if (request == null || request.Assets == null || !request.Assets.Any())
            {
                return ErrorResponse("Aucun fichier spécifié", 400);
            }

            // Limiter à 100 fichiers maximum par groupe
            if (request.Assets.Count > 100)
            {
                // The limit is inclusive: exactly 100 assets are accepted and 101 are refused.
                return ErrorResponse("Trop de fichiers demandés (maximum 100)", 400);
            }

            // Vrifier l'autorisation via le Viewbag
            var viewbag = await GetViewBagAsync();
            // Authorisation is checked once for the whole batch; each asset is then looked up with
            // the same tvtUser.
            if (viewbag == null || string.IsNullOrEmpty(viewbag.userEmail))
            {
                AjouteDebug("DownloadBatch: no valid ViewBag");
                return ErrorResponse("Non autorisé", 401);
            }

            // Failures for a single asset are caught inside the loop, so this outer handler only
            // sees failures outside it, such as writing the closing boundary.
            try
            {
                // Créer la rponse multipart
                var boundary = $"batch-boundary-{Guid.NewGuid()}";
                // A fresh Guid makes the boundary unlikely to occur inside file content. Every
                // part delimiter and the closing delimiter below must use this same value.
                Response.ContentType = $"multipart/mixed; boundary={boundary}";

                // Utiliser un StreamWriter pour crire les donnes
                await using (var writer = new StreamWriter(Response.Body, leaveOpen: true) { NewLine = "\r\n" })
                {
                    // Traiter chaque fichier
                    foreach (var assetRequest in request.Assets)
                    {
                        // Each asset has its own try, so one bad asset produces a JSON error part
                        // and the loop moves on to the next one.
                        try
                        {
                            // Invalid ids become an error part instead of failing the request, so
                            // the response still holds one part per requested asset in request
                            // order.
                            if (assetRequest.Id <= 0)
                            {
                                await WriteJsonErrorResponse(writer, boundary, "ID de fichier invalide", assetRequest.Id.ToString());
                                continue;
                            }

                            // Rcuprer l'lment mdia
                            var mediaItem = await _mediaService.GetMediaItemFromId(viewbag.tvtUser, assetRequest.Id);
                            if (mediaItem == null)
                            {
                                // As in DownloadById, an unknown id and a refused one give the
                                // same message.
                                await WriteJsonErrorResponse(writer, boundary, "Média non trouvé ou non autorisé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Vérifier que c'est un fichier
                            if (mediaItem.dirType != 0 || (mediaItem.type != (int)QuaviZo.sources.MediaItems.MediaTypes.Fichier && mediaItem.type != (int)QuaviZo.sources.MediaItems.MediaTypes.Fichier_SVG))
                            {
                                // Same file-type rule as DownloadById; keep the two conditions
                                // identical.
                                await WriteJsonErrorResponse(writer, boundary, "Type de média non autorisé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Récupérer le chemin
                            var relativePath = await _mediaService.GetFullPath(viewbag.tvtUser, assetRequest.Id);
                            if (string.IsNullOrEmpty(relativePath))
                            {
                                await WriteJsonErrorResponse(writer, boundary, "Chemin du fichier non trouvé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Sanitiser le chemin
                            string sanitizedPath = relativePath.Replace("/", "\\").Replace("%20", " ");
                            // Same normalisation as DownloadById, and likewise no folder
                            // whitelist; only the containment check below limits the path.
                            sanitizedPath = FileUtils.SanitizeFilename(sanitizedPath);

                            // Construire le chemin complet
                            var baseMediaPath = _tvtoolsConfiguration.MediasDir;
                            var fullPath = Path.Combine(baseMediaPath, sanitizedPath);
                            // Containment is tested on the sanitised relative path, the same way
                            // DownloadFile does it.
                            if (GetMediaRelativePath(sanitizedPath) == null)
                            {
                                await WriteJsonErrorResponse(writer, boundary, "Accès refusé: chemin non autorisé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Vrifier si on veut un thumbnail
                            if (assetRequest.Thumbnail)
                            {
                                // Same lookup order as the thumbnail branch of DownloadFile, but
                                // every miss becomes a "Vignette non trouvée" part instead of a
                                // 400.
                                string temp = getVignetteVideoTempName(fullPath);
                                if (!System.IO.File.Exists(temp))
                                {
                                    temp = getVignetteVideoDirTempName(fullPath);
                                    if (!System.IO.File.Exists(temp))
                                    {
                                        // Essayer avec d'autres m&eacute;thodes...
                                        if (System.IO.Path.GetExtension(fullPath) == ".xml")
                                        {
                                            fullPath = fullPath.Replace(".xml", "");
                                            int lastBackslashIndex = fullPath.LastIndexOf('\\');
                                            string tempPathChevalGenerique = fullPath.Substring(0, lastBackslashIndex);
                                            tempPathChevalGenerique += @"\temp";

                                            string tempThumbnail = tempPathChevalGenerique + "\\" + fullPath.Substring(lastBackslashIndex + 1) + ".jpg";
                                            if (System.IO.File.Exists(tempThumbnail))
                                            {
                                                temp = tempThumbnail;
                                            }
                                            else
                                            {
                                                await WriteJsonErrorResponse(writer, boundary, "Vignette non trouvée", assetRequest.Id.ToString());
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            await WriteJsonErrorResponse(writer, boundary, "Vignette non trouvée", assetRequest.Id.ToString());
                                            continue;
                                        }
                                    }
                                }
                                // As in DownloadFile, the thumbnail replaces fullPath for the
                                // existence, MIME and header steps that follow.
                                fullPath = temp;
                            }

                            // Vrifier si le fichier existe
                            if (!System.IO.File.Exists(fullPath))
                            {
                                // A missing file becomes an error part and the loop goes on.
                                await WriteJsonErrorResponse(writer, boundary, "Fichier non trouvé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Dtecter le type MIME
                            string detectedMimeType;
                            try
                            {
                                // A bare catch falls back to name-based detection, as in
                                // DownloadFile.
                                detectedMimeType = FileUtils.GetMimeFromFile(fullPath);
                            }
                            catch
                            {
                                detectedMimeType = FileUtils.GetMimeType(fullPath);
                            }

                            // Vrifier l'extension pour les PNG
                            var fileExtension = Path.GetExtension(fullPath).ToLowerInvariant();
                            if (fileExtension == ".png" && !detectedMimeType.Contains("png"))
                            {
                                // Same PNG relabelling as DownloadFile, without the warning log.
                                detectedMimeType = "image/png";
                            }

                            // Vrifier que le type dMIME est autoris
                            if (!FileUtils.CheckMimeTypeValid(detectedMimeType, fullPath))
                            {
                                // A refused type becomes an error part, and the file bytes are not
                                // written.
                                await WriteJsonErrorResponse(writer, boundary, "Type de fichier non autorisé", assetRequest.Id.ToString());
                                continue;
                            }

                            // Nom d'affichage du fichier
                            var displayName = Path.GetFileName(fullPath);

                            // Information sur le cache
                            var fileInfo = new FileInfo(fullPath);
                            // Unlike DownloadFile there is no RSS-path rule here; only the
                            // extension and NoCache decide. These values become headers of this
                            // part, not HTTP response headers.
                            bool shouldCache = !(fileExtension == ".json" ||
                                               fileExtension == ".xml" ||
                                               fileExtension == ".txt") &&
                                                !assetRequest.NoCache;

                            // crire l'en-tte de cette partie
                            await writer.WriteLineAsync($"\r\n--{boundary}");
                            // The writer's NewLine is "\r\n", so each WriteLineAsync ends its
                            // header with the CRLF that multipart requires.
                            await writer.WriteLineAsync($"Content-Type: {detectedMimeType}");
                            await writer.WriteLineAsync($"Content-Disposition: attachment; filename=\"{displayName}\"");
                            // The length comes from the FileInfo read before copying, so it
                            // describes the file as it was at that moment.
                            await writer.WriteLineAsync($"Content-Length: {fileInfo.Length}");
                            // Files and error parts are interleaved in request order, and this
                            // header lets the client match each part to its requested id.
                            await writer.WriteLineAsync($"X-Asset-Id: {assetRequest.Id}");

                            // Example: a .png with NoCache false gets an ETag, Last-Modified and a
                            // one-day Cache-Control; a .json always gets "no-cache".
                            if (shouldCache)
                            {
                                // En-ttes de cache
                                await writer.WriteLineAsync($"ETag: \"{fileInfo.LastWriteTime.Ticks}-{fileInfo.Length}\"");
                                await writer.WriteLineAsync($"Last-Modified: {fileInfo.LastWriteTime.ToString("R")}");
                                await writer.WriteLineAsync("Cache-Control: public, max-age=86400");
                            }
                            else
                            {
                                // En-ttes anti-cache
                                await writer.WriteLineAsync("Cache-Control: no-cache");
                            }

                            // The empty line ends this part's headers; the file bytes follow right
                            // after it.
                            await writer.WriteLineAsync(); // Ligne vide pour marquer la fin des en-ttes

                            // Flush pour envoyer les en-ttes immdiatement
                            await writer.FlushAsync();

                            // Lire et envoyer le fichier
                            using (var fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // The headers sit in the StreamWriter's buffer, so the flush above
                                // must come before copying bytes straight into Response.Body;
                                // without it the file content would be sent ahead of its own
                                // headers.
                                await fileStream.CopyToAsync(Response.Body);
                                // Flushing after each file sends it to the client before the next
                                // asset is processed.
                                await Response.Body.FlushAsync(); // Important de flusher les donnes fichier
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the failure happens after file bytes have started to flow, the
                            // error part follows whatever was already written for this asset.
                            AjouteDebug($"DownloadBatch: erreur pour l'asset {assetRequest.Id}: {ex.Message}");
                            // continuer avec le fichier suivant
                            try
                            {
                                // Writing the error part can fail too, for example if the response
                                // stream is broken; that failure is swallowed so the loop still
                                // reaches the next asset.
                                await WriteJsonErrorResponse(writer, boundary, $"Erreur lors du traitement: {ex.Message}", assetRequest.Id.ToString());
                            }
                            catch
                            {
                                // Ignorer les erreurs d'criture supplmentaires
                            }
                        }
                    }

                    // Fermer le multipart
                    await writer.WriteLineAsync($"\r\n--{boundary}--");
                    // The closing delimiter "--boundary--" ends the multipart body; the flush
                    // pushes out any error parts still held in the writer's buffer.
                    await writer.FlushAsync();
                }

                // The body has already been written directly, so an empty result keeps MVC from
                // writing anything more.
                return new EmptyResult(); // Retourner un résultat vide car la réponse a déjà été envoyée
            }
            catch (Exception ex)
            {
                AjouteDebug($"DownloadBatch: erreur générale: {ex.Message}");
                // This path goes through the same ErrorResponse helper as the validation failures
                // above.
                return ErrorResponse("Erreur serveur lors du traitement des fichiers", 500);
            }
        }

        /// <summary>
        /// Shape of the POST body: a list of per-asset requests that DownloadBatch handles in
        /// order.
        /// </summary>
        public class BatchDownloadRequest
        {
            public List<AssetDownloadRequest> Assets { get; set; }
        }

        public class AssetDownloadRequest
        {
            /// <summary>
            /// Id must be positive; Thumbnail and NoCache are false when left out of the JSON, so a
            /// bare id downloads the file itself with caching allowed.
            /// </summary>
            public int Id { get; set; }
            public bool Thumbnail { get; set; }
            public bool NoCache { get; set; }
        }

        /// <summary>
        /// Proxy pour récupérer les actualités ou événements de Veldania.
        /// </summary>
        /// <param name="type">Type de contenu: 'Actualites' ou 'Evenements'</param>
        /// <param name="cityId">ID de la ville</param>
        /// <returns>Contenu brut de la réponse Veldania</returns>
        /// <response code="200">Retourne les actualités ou événements de Veldania</response>
        /// <response code="400">Paramètres invalides</response>
        /// <response code="401">Non authentifié</response>
        /// <response code="502">Erreur lors de l'appel à l'API Veldania</response>
        /// <response code="500">Erreur interne du serveur</response>
        [HttpGet("GetVeldaniaEvents")]
        [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetVeldaniaEvents([FromQuery] string type, [FromQuery] int cityId)
        {
            // Relays one of two feed endpoints from an external HTTP service, selected by type and
            // filtered by city id, and wraps the body with request metadata.
            try
            {
                // Validation des paramètres
                if (string.IsNullOrWhiteSpace(type))
                {
                    _logger.LogWarning("GetVeldaniaEvents: Type parameter is missing or empty");
                    return BadRequest(new ProblemDetails
                    {
                        Title = "Invalid parameters",
                        Detail = "The 'type' parameter is required",
                        Status = StatusCodes.Status400BadRequest
                    });
                }

                // Zero and negative city ids are refused with 400 before any outgoing call.
                if (cityId <= 0)
                {
                    _logger.LogWarning("GetVeldaniaEvents: Invalid cityId {CityId}", cityId);
                    return BadRequest(new ProblemDetails
                    {
                        Title = "Invalid parameters",
                        Detail = "The 'cityId' must be a positive integer",
                        Status = StatusCodes.Status400BadRequest
                    });
                }

                // Construire l'URL selon le type
                string url;
                // The match is exact and case-sensitive: "Actualites" and "Evenements" are the
                // only accepted values, and "actualites" falls through to the 400 default.
                switch (type)
                {
                    case "Actualites":
                        // Only cityId is interpolated; it is an int, so the query value holds
                        // digits and an optional minus sign, and the check above has already ruled
                        // out the minus.
                        url = $"https://feeds.example/.Intramuros/news_intramuros.php?city-id={cityId}";
                        break;
                    case "Evenements":
                        url = $"https://feeds.example/.Intramuros/events_intramuros.php?city-id={cityId}";
                        break;
                    default:
                        _logger.LogWarning("GetVeldaniaEvents: Invalid type '{Type}' requested", type);
                        return BadRequest(new ProblemDetails
                        {
                            Title = "Invalid type",
                            Detail = $"The type '{type}' is not valid. Use 'Actualites' or 'Evenements'",
                            Status = StatusCodes.Status400BadRequest
                        });
                }

                // Récupérer le client depuis la factory
                using var client = _httpClientFactory.CreateClient("VeldaniaClient");

                // The client comes from the factory's "VeldaniaClient" registration, so its base
                // settings and timeout are defined where that client is configured.
                _logger.LogInformation("GetVeldaniaEvents: Fetching {Type} for cityId {CityId} from {Url}", type, cityId, url);

                // Faire l'appel à l'API Veldania
                var response = await client.GetAsync(url);

                // Vérifier le code de statut
                if (!response.IsSuccessStatusCode)
                {
                    // Any non-success upstream status becomes a 502, with the upstream code quoted
                    // in Detail.
                    _logger.LogError("GetVeldaniaEvents: External API returned {StatusCode} for {Url}", response.StatusCode, url);
                    return StatusCode(StatusCodes.Status502BadGateway, new ProblemDetails
                    {
                        Title = "External API error",
                        Detail = $"The Veldania API returned an error: {response.StatusCode}",
                        Status = StatusCodes.Status502BadGateway
                    });
                }

                // Lire le contenu brut
                var content = await response.Content.ReadAsStringAsync();

                // The upstream body is kept as a string in data, so the client receives it as an
                // escaped JSON string and must parse it a second time.
                _logger.LogInformation("GetVeldaniaEvents: Successfully retrieved {Type} for cityId {CityId}", type, cityId);

                // Retourner le JSON brut avec des métadonnées
                return Ok(new
                {
                    type = type,
                    cityId = cityId,
                    data = content,
                    timestamp = DateTime.UtcNow
                });
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures such as DNS or refused connections arrive as
                // HttpRequestException and are reported as 502.
                _logger.LogError(httpEx, "GetVeldaniaEvents: Network error while fetching {Type} for cityId {CityId}", type, cityId);
                return StatusCode(StatusCodes.Status502BadGateway, new ProblemDetails
                {
                    Title = "Network error",
                    Detail = "Failed to connect to the Veldania API",
                    Status = StatusCodes.Status502BadGateway
                });
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient reports a timeout as TaskCanceledException. This catch must stay
                // before the general Exception catch, or timeouts would be reported as 500.
                _logger.LogError(timeoutEx, "GetVeldaniaEvents: Timeout while fetching {Type} for cityId {CityId}", type, cityId);
                return StatusCode(StatusCodes.Status502BadGateway, new ProblemDetails
                {
                    Title = "Request timeout",
                    Detail = "The request to Veldania API timed out",
                    Status = StatusCodes.Status502BadGateway
                });
            }
            catch (Exception ex)
            {
                // Anything else becomes a 500 whose Detail hides the exception message, which
                // appears only in the log.
                _logger.LogError(ex, "GetVeldaniaEvents: Unexpected error for {Type} and cityId {CityId}: {Message}", type, cityId, ex.Message);
                return StatusCode(StatusCodes.Status500InternalServerError, new ProblemDetails
                {
                    Title = "Internal server error",
                    Detail = "An unexpected error occurred while processing your request",
                    Status = StatusCodes.Status500InternalServerError
                });
            }
        }

        /// <summary>
        /// Retourne le chemin relatif canonique dans le dossier des médias, ou null s'il en sort.
        /// </summary>
        private string GetMediaRelativePath(string relativePath)
        {
            // An empty MediasDir falls back to the process's current directory through ".".
            var baseMediaPath = _tvtoolsConfiguration.MediasDir;
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseMediaPath) ? "." : baseMediaPath);
            // Path.GetFullPath resolves "." and ".." segments. If relativePath is absolute,
            // Path.Combine drops basePath and the result is judged on its own.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // Examples with base "M:\\media": "images\\a.png" gives "images\\a.png";
            // "images\\..\\..\\x" gives "..\\x"; "" gives "."; a path on another drive gives a
            // rooted result.
            var rel = Path.GetRelativePath(basePath, fullPath);
            // The root itself ("."), its parent, anything climbing above it, and anything on
            // another root all return null; every caller treats null as a refused path.
            if (rel == "." || rel == ".." || Path.IsPathRooted(rel) ||
                rel.StartsWith(".." + Path.DirectorySeparatorChar) ||
                rel.StartsWith(".." + Path.AltDirectorySeparatorChar))
            {
                return null;
            }
            // The relative path is returned with the platform's separator, which the backslash
            // prefix checks in DownloadByPath depend on.
            return rel;
        }

        /// <summary>
        /// Ecrit une rponse d'erreur au format JSON dans un multipart groups.
        /// </summary>
        private async Task WriteJsonErrorResponse(StreamWriter writer, string boundary, string errorMessage, string assetId)
        {
            // Writes an error part in the same layout as a file part: delimiter, application/json
            // Content-Type, X-Asset-Id, a blank line, then the body. It has no Content-Length, so
            // the part ends at the next delimiter.
            await writer.WriteLineAsync($"\r\n--{boundary}");
            await writer.WriteLineAsync("Content-Type: application/json");
            await writer.WriteLineAsync($"X-Asset-Id: {assetId}");
            await writer.WriteLineAsync(); // Ligne vide pour marquer la fin des en-ttes

            // The id is serialised as the string it was passed as, e.g. {"error":"Fichier non
            // trouvé","assetId":"42"}.
            var jsonResponse = new { error = errorMessage, assetId = assetId };
            var jsonString = JsonConvert.SerializeObject(jsonResponse);
            // No flush happens here; the text stays in the writer's buffer until the flush before
            // the next file copy or the final flush, which keeps its order relative to direct body
            // writes.
            await writer.WriteLineAsync(jsonString);
        }

        #endregion
    }
}
