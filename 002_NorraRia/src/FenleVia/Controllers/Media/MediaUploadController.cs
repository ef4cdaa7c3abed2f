/*
 * Exposes signed-in HTTP endpoints for uploading media in pieces: the client validates the upload,
 * sends chunks, then finalizes. Validation and chunk handling read the caller's view-bag and hand
 * the work to the upload service. Finalization goes through the base class's media service, which
 * receives the upload id with ".tmp" appended as the temporary file name. Before each chunk is
 * handled, any ".tmp" file in the configured upload folder that has gone unwritten for over sixty
 * minutes is deleted, whichever upload it belongs to. Failures come back as JSON objects with
 * success and message fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Medias;
using NorraRia.Models.ViewBag;
using NorraRia.Models.Upload;
using System.Text.Json;

namespace FenleVia.Controllers.Media
{
    // Contrôleur API pour la gestion des uploads de médias par chunks
    [ApiController]
    [Route("Media/upload")]
    [Authorize]
    public class MediaUploadController : MediaControllerBase
    {
        /// <summary>
        /// Upload service used by ValidateUpload and UploadChunk; it is assigned once, in the
        /// constructor.
        /// </summary>
        protected readonly IMediaUploadService _mediaUploadService;

        public MediaUploadController(
            IViewBagService viewBagService,
            ILogger<MediaUploadController> logger,
            IMediaService mediaService,
            IMediaUploadService mediaUploadService)
            : base(viewBagService, logger, mediaService)
        {
            _mediaUploadService = mediaUploadService;
        }

        // Point de terminaison pour la validation du fichier avant l'upload
        [HttpPost("validate")]
        [Produces("application/json")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(UploadValidationResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        public async Task<ActionResult<UploadValidationResponse>> ValidateUpload([FromBody] UploadValidationRequest request)
        {
            AjouteDebug("ValidateUpload");
            var v = await GetViewBagAsync();
            // A missing view-bag or email returns a null result with no JSON error body, unlike
            // FinalizeUpload, which answers with a 401 object.
            if (v == null)
            {
                AjouteDebug("ValidateUpload no Viewbag");
                return null;
            }

            if (string.IsNullOrEmpty(v.userEmail))
            {
                AjouteDebug("ValidateUpload no userEmail");
                return null;
            }

            // Accès IA détecté ?
            if (v.IsAIAccess)
            {
                // The AI-access flag only changes the debug text; validation runs the same way for
                // both kinds of caller.
                AjouteDebug($"ValidateUpload Accès IA détecté pour {v.userEmail}");
            }
            else
            {
                AjouteDebug("ValidateUpload Viewbag OK");
            }

            // The service's response is returned unchanged with status 200.
            var response = await _mediaUploadService.ValidateUploadAsync(v.tvtUser, request);
            return Ok(response);
        }



        // Point de terminaison pour l'upload d'un chunk
        [HttpPost("chunk")]
        [Produces("application/json")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        public async Task<ActionResult> UploadChunk(
            IFormFile file,
            [FromForm] string chunkMetadata
            )
        {
            AjouteDebug("UploadChunk");
            var v = await GetViewBagAsync();
            if (v == null)
            {
                AjouteDebug("UploadChunk no Viewbag");
                return null;
            }

            if (string.IsNullOrEmpty(v.userEmail))
            {
                AjouteDebug("UploadChunk no userEmail");
                return null;
            }

            // Accès IA détecté ?
            if (v.IsAIAccess)
            {
                AjouteDebug($"UploadChunk Accès IA détecté pour {v.userEmail}");
            }
            else
            {
                AjouteDebug("UploadChunk Viewbag OK");
            }

            // This one configured folder is used both for the expiry cleanup and as the target
            // passed to ProcessChunkAsync.
            var uploadPath = AppConfig.Configuration.uploadMedias;
            try
            {
                // Cleanup runs before the metadata is checked, so even a request that is later
                // rejected purges expired temporary files.
                AjouteDebug("UploadChunk P1");
                // Nettoyer les fichiers expirés du répertoire temporaire
                RemoveTempFilesAfterDelay(uploadPath, TimeSpan.FromMinutes(60));
                // Désérialiser les métadonnées du chunk
                if (string.IsNullOrEmpty(chunkMetadata))
                {
                    return BadRequest(new { success = false, message = "Chunk metadata is required." });
                }
                AjouteDebug("UploadChunk P2");

                // Malformed JSON makes Newtonsoft throw, which the catch below turns into a 400.
                // The literal text "null" deserializes to null and is caught by the check that
                // follows.
                var metadata = JsonConvert.DeserializeObject<ChunkMetadata>(chunkMetadata);
                if (metadata == null)
                {
                    return BadRequest(new { success = false, message = "Invalid chunk metadata." });
                }

                AjouteDebug("UploadChunk P3 " + metadata.FileGuid);
                // The chunk file, its metadata and the upload folder are passed together, and the
                // service decides where the chunk is written.
                var result = await _mediaUploadService.ProcessChunkAsync(file, metadata, uploadPath);
                AjouteDebug("UploadChunk P4");

                // A failure reported by the service becomes a 400 carrying the service's own
                // message.
                if (!result.Success)
                {
                    return BadRequest(new { success = false, message = result.ErrorMessage });
                }
                AjouteDebug("UploadChunk P5");
                // Renvoyer une réponse avec le chemin du fichier temporaire
                if (!string.IsNullOrEmpty(result.MediaPath) && !string.IsNullOrEmpty(result.UploadPath))
                {
                    // The two paths are echoed only when the service sets both. The message field
                    // carries ErrorMessage even on success, so it may hold text or be empty.
                    return Ok(new
                    {
                        success = true,
                        message = result.ErrorMessage,
                        mediaPath = result.MediaPath,
                        uploadPath = result.UploadPath
                    });
                }

                return Ok(new { success = true, message = result.ErrorMessage });

            }
            catch (Exception ex)
            {
                AjouteDebug("UploadChunk:exception: " + ex.Message);
                // Every exception, whether from parsing or from the service, becomes a 400,
                // although the endpoint also declares 500.
                return BadRequest(new { success = false, message = "Upload failed: " + ex.Message });
            }


        }


        // End point for finalize upload
        [HttpPost("finalize")]
        [Produces("application/json")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult> FinalizeUpload([FromBody] UploadFinalizationRequest request)
        {
            try
            {
                // 1. Authentifier et récupérer le ViewBag
                var v = await AuthenticateAndGetViewBag("FinalizeUpload");
                // Here a missing view-bag gets an explicit 401 JSON object rather than a null
                // result.
                if (v == null)
                {
                    return Unauthorized(new { success = false, message = "Non autorisé" });
                }

                // 2. Valider la requête
                if (request == null )
                {
                    return BadRequest(new { success = false, message = "Requête invalide" });
                }
                // UploadId is the base name of the temporary file. For example, an id of abc
                // reaches the service as abc.tmp. A missing DatabaseId is passed as 0 through
                // GetValueOrDefault.
                if (string.IsNullOrEmpty(request.UploadId) || string.IsNullOrEmpty(request.FileName))
                {
                    return BadRequest(new { success = false, message = "Identifiant d'upload ou nom de fichier manquant" });
                }

                // 3. Déterminer le format de réponse en fonction du type d'accès
                string format = DetermineResponseFormat(v.IsAIAccess);

                // 4. Finaliser l'upload via le service
                var uploadResult = await _mediaService.UploadFileEnd(
                    v.tvtUser,
                    request.TargetDirectoryId,                    
                    request.DatabaseId.GetValueOrDefault(),
                    request.SourceType,                    
                    request.UploadId + ".tmp",
                    request.FileName);

                // A null result from the service is reported as 404, not as a server error.
                if (uploadResult == null)
                {
                    return NotFound(new { success = false, message = "Impossible de finaliser l'upload" });
                }

                // 5. Formater et retourner la réponse
                return FormatAndReturnResponse(uploadResult, format);
            }
            catch (UnauthorizedAccessException uaex)
            {
                // Access denial maps to 403 and a missing file to 404. Every other exception goes
                // to the base class's HandleException.
                return StatusCode(403, new { success = false, message = uaex.Message });
            }
            catch (FileNotFoundException fnfex)
            {
                return NotFound(new { success = false, message = fnfex.Message });
            }
            catch (Exception ex)
            {
                return HandleException(ex, "FinalizeUpload");
            }
        }



        // Fonction pour supprimer les fichiers temporaires après un certain temps
        private void RemoveTempFilesAfterDelay(string path, TimeSpan delay)
        {
            // Any error is logged and swallowed, so a failed cleanup never stops the chunk upload
            // that triggered it.
            try
            {
                // Récupérer toutes les fichiers temporaires
                var directory = new DirectoryInfo(path);
                // If the folder does not exist, nothing is deleted.
                if (directory.Exists)
                {
                    // Only ".tmp" files directly in the folder are checked. With a 60-minute
                    // delay, a file last written 61 minutes ago is deleted because its write time
                    // plus 60 minutes is already past; one written 59 minutes ago is kept.
                    var expiredFiles = directory.GetFiles("*.tmp").Where(f => f.LastWriteTimeUtc.Add(delay) < DateTime.UtcNow);
                    foreach (var file in expiredFiles)
                    {
                        // If one delete throws, the loop ends there, and the remaining expired
                        // files wait for the next chunk request.
                        file.Delete();
                        AjouteDebug($"Removed expired temp file: {file.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning temporary files");
            }
        }

    }
}
