/*
 * Accepts chunked file uploads into a temporary folder, and checks in advance whether a batch of
 * files may be uploaded into a media directory. ProcessChunkAsync appends each chunk to one .tmp
 * file named after the chunk's FileGuid. It reports the temp and target names only when the final
 * chunk arrives. ValidateUploadAsync resolves the target directory's name, checks the user's
 * access through the media service, then asks ValidateFileAsync whether each file's name or title
 * already exists. GenerateUniqueNameAsync proposes a numbered alternative when one does. Chunks
 * must arrive in index order, because every chunk is appended to the end of the same file.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Utilities;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models;
using NorraRia.Models.Upload;
using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Middleware.Medias.Implementations
{
    /// <summary>
    /// Service responsible for uploading media files to the server
    /// Handles file validation and chunked uploads
    /// </summary>
    internal class MediaUploadService : IMediaUploadService
    {
        private readonly IMediaItemRepository _mediaItemRepository;
        private readonly IMediaService _mediaService;
        private readonly ITVToolsConfiguration _configuration;
        private readonly ITVTUserRepository _userRepo;
        private readonly ILogger<MediaUploadService> _logger;
        private readonly ICacheService _cacheService;

        private const string CacheName = "MediaPaths";

        public MediaUploadService(
            IMediaItemRepository mediaItemRepository,
            ITVToolsConfiguration configuration,
            ITVTUserRepository userRepo,
            ICacheService cacheService,
            IMediaService mediaService,
            ILogger<MediaUploadService> logger)
        {
            this._mediaItemRepository = mediaItemRepository;
            this._mediaService = mediaService;
            this._configuration = configuration;
            this._userRepo = userRepo;
            this._cacheService = cacheService;
            this._logger = logger;
        }

        /// <summary>
        /// Writes at Information level with a class prefix so these trace lines can be filtered in
        /// the log.
        /// </summary>
        private void AjouteDebug(string msg)
        {
            _logger.LogInformation("MediaUploadService:" + msg);
        }

        /// <summary>
        /// Processes a chunk of an uploaded file
        /// </summary>
        /// <param name="file">The file chunk</param>
        /// <param name="metaDataObject">Metadata about the chunk</param>
        /// <param name="tempPath">Temporary path to store chunks</param>
        /// <returns>Tuple indicating if the chunk was stored, response message, and temp and destination filenames, given only with the last chunk</returns>
        public async Task<(bool Success, string ErrorMessage, string UploadPath, string MediaPath)> ProcessChunkAsync(
            IFormFile file, ChunkMetadata metaDataObject, string tempPath)
        {
            // Both stay empty unless the last chunk is processed; they become UploadPath and
            // MediaPath in the returned tuple.
            string tempFileName = string.Empty;
            string destinationFileName = string.Empty;

            try
            {
                // Create directory if it doesn't exist
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // Full temp file path
                string fullTempPath = Path.Combine(tempPath, metaDataObject.FileGuid + ".tmp");
                // Rejects a FileGuid whose combined path would resolve outside tempPath, such as
                // one containing "..\" segments, before any byte is written.
                if (!IsInsideFolder(tempPath, fullTempPath))
                {
                    AjouteDebug("ProcessChunkAsync: invalid file identifier " + metaDataObject.FileGuid);
                    return (false, "Upload failed: invalid file identifier.", string.Empty, string.Empty);
                }

                AjouteDebug("File upload tempFilename=" + tempFileName);

                // Append content to file
                await AppendContentToFileAsync(fullTempPath, file);

                // Check if this is the last chunk
                if (metaDataObject.Index == metaDataObject.TotalCount - 1)
                {
                    // Reached only when Index equals TotalCount - 1, so indices are zero-based:
                    // with TotalCount 4, this is the chunk at index 3. UploadPath is the bare temp
                    // file name relative to tempPath, not a full path.
                    tempFileName = metaDataObject.FileGuid + ".tmp";
                    destinationFileName = metaDataObject.FileName;

                    AjouteDebug("File upload completed: tempFilename=" + tempFileName + " destFilename=" + destinationFileName);

                    return (true, "File uploaded successfully.", tempFileName, destinationFileName);
                }

                // Earlier chunks report success with empty names, which is how the caller tells
                // that the file is not complete yet.
                return (true, "Chunk uploaded successfully.", string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                // Any IO or copy failure becomes a failed tuple instead of propagating; the partly
                // written .tmp file is left where it is.
                AjouteDebug("ProcessChunkAsync:exception: " + ex.Message);
                _logger.LogError(ex, "Error processing chunk");
                return (false, "Upload failed: " + ex.Message, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Checks that a path resolves to a location inside the given folder
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator keeps sibling folders from matching: with base "C:\tmp\", the
            // path "C:\tmp2\a.tmp" fails the prefix test while "C:\tmp\a.tmp" passes. The
            // comparison is ordinal, so letter case must match exactly.
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetFull = Path.GetFullPath(path);
            return targetFull.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Appends content to an existing file
        /// </summary>
        private async Task AppendContentToFileAsync(string path, IFormFile content)
        {
            // FileMode.Append creates the file when it is missing, so the first chunk needs no
            // separate create step. The using block closes the handle before the next chunk opens
            // the same file.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                await content.CopyToAsync(stream);
            }
        }

        /// <summary>
        /// Gets the status of an ongoing upload
        /// </summary>
        public async Task<UploadStatusResponse> GetUploadStatusAsync(TVTUser user, string uploadId)
        {
            // Returns null without looking at user or uploadId.
            return null;
        }

        /// <summary>
        /// Cancels an ongoing upload
        /// </summary>
        public async Task<bool> CancelUploadAsync(TVTUser user, string uploadId)
        {
            // Returns false for every call.
            return false;
        }

        /// <summary>
        /// Removes temporary files for expired uploads
        /// </summary>
        public async Task<int> CleanupExpiredUploadsAsync(int maxAgeHours = 24)
        {
            // Returns 0 whatever maxAgeHours is.
            return 0;
        }

        /// <summary>
        /// Validates a list of files to check if they would be accepted for upload
        /// </summary>
        /// <param name="user">The user requesting the validation</param>
        /// <param name="request">The validation request containing files to check</param>
        /// <returns>Validation response with results for each file</returns>
        public async Task<UploadValidationResponse> ValidateUploadAsync(TVTUser user, UploadValidationRequest request)
        {

            // 5242880 is 5 × 1024 × 1024 bytes. Success starts true and is only ever switched to
            // false below.
            var response = new UploadValidationResponse
            {
                Success = true,
                Message = "Validation completed",
                MaxChunkSize = 5242880 // Default 5MB chunk size
            };

            // A null request, a null file list and an empty list all stop here, before any service
            // call.
            if (request == null || request.Files == null || request.Files.Count == 0)
            {
                response.Success = false;
                response.Message = "No files to validate";
                return response;
            }

            try
            {
                AjouteDebug("ValidateUploadAsync request=" + SerializationUtils.SerializeObject(request)); ;
                // Vérifier l'accès utilisateur au répertoire cible
                string origName = await _mediaService.getFullMediaItemName(request.TargetDirectoryId, "");
                // Remove last '\' from origName
                origName = origName.TrimEnd('\\');

                // MIX is the default. If the request's runtime type has a property named "Type",
                // its value replaces the default; a null value there throws and ends up in the
                // catch block.
                int mediaType = (int)MediaType.MIX;
                if (request.GetType().GetProperty("Type") != null)
                {
                    var prop = request.GetType().GetProperty("Type");
                    mediaType = (int)prop.GetValue(request, null);
                    AjouteDebug("ValidateUploadAsync mediaType come from Type property");
                }


                AjouteDebug("ValidateUploadAsync user=" + user.Name + " email=" + user.email + " origName=" + origName + " request.TargetDirectoryId=" + request.TargetDirectoryId.ToString() + " mediaType = " + mediaType.ToString());

                // A null result is treated as no access. The name passed in has had its trailing
                // backslashes trimmed.
                var medias = await _mediaService.verifyIfUserCanAccessMedia(user, origName, mediaType, true, null, false);
                if (medias == null)
                {
                    AjouteDebug("ValidateUploadAsync not authorized for ID=" + request.TargetDirectoryId.ToString() + " name=" + origName);
                    response.Success = false;
                    response.Message = "Not authorized to upload to this directory";
                    return response;
                }
                AjouteDebug("ValidateUploadAsync après");

                // Valider chaque fichier
                foreach (var fileInfo in request.Files)
                {
                    // Every file is validated even after one fails, so Results holds one entry per
                    // file in request order, and Success ends false if any entry is rejected.
                    var fileResult = await ValidateFileAsync(fileInfo, request.TargetDirectoryId, mediaType);
                    response.Results.Add(fileResult);
                    if (!fileResult.IsAllowed)
                    {
                        response.Success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text goes into Message; results added before the failure stay in
                // the response.
                AjouteDebug("ValidateUploadAsync Exception error:" + ex.Message);
                response.Success = false;
                response.Message = "Error during validation: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Valide un seul fichier par rapport aux règles d'upload
        /// </summary>
        private async Task<UploadValidationResponse.FileValidationResult> ValidateFileAsync(
            UploadValidationRequest.FileInfo file, int directoryId, int mediaType)
        {
            // ResultCode is 0 when there is no conflict, 1 when the name clashes and 2 when only
            // the title clashes.
            var result = new UploadValidationResponse.FileValidationResult
            {
                FileName = file.FileName,
                IsAllowed = true,
                ResultCode = 0,
                MediaItemId = 0,
                CanvaId = "",
                RenameAttempt = 0
            };

            // MIX is replaced by M_UPLOADED for the lookups; the change is local to this call.
            if (mediaType == (int)MediaType.MIX)
            {
                mediaType = (int)MediaType.M_UPLOADED;
            }


            // Vérifier si le fichier existe déjà en base de données
            var existingMedia = await _mediaItemRepository.FindByNameAsync(file.FileName, directoryId, mediaType);

            // The name is checked first; the title is looked up only when no item has that name.
            if (existingMedia != null)
            {
                AjouteDebug("ValidateFileAsync: filename=" + file.FileName + " already exists in database!");
                result.IsAllowed = false;
                result.ReasonForRejection = "File with this name already exists";
                result.ResultCode = 1;
                result.MediaItemId = existingMedia.compteur;
                result.CanvaId = existingMedia.canvaId;

                string newName = await GenerateUniqueNameAsync(file.FileName, directoryId, mediaType);
                // A suggestion switches IsAllowed back to true but keeps ResultCode, MediaItemId
                // and CanvaId of the clashing item, so the caller still sees the conflict. If no
                // free name is found within 100 tries, the file stays rejected.
                if (!string.IsNullOrEmpty(newName))
                {
                    result.SuggestedFileName = newName;
                    result.IsAllowed = true;
                    result.ReasonForRejection = "Original filename exists, suggested alternative filename";
                }
            }
            else
            {
                existingMedia = await _mediaItemRepository.FindByTitleAsync(file.FileName, directoryId, mediaType);
                if (existingMedia != null)
                {
                    AjouteDebug("ValidateFileAsync: filename=" + file.FileName + " already exists in database (for title)!");
                    result.IsAllowed = false;
                    result.ReasonForRejection = "File with this title already exists";
                    result.ResultCode = 2;
                    result.MediaItemId = existingMedia.compteur;
                    result.CanvaId = existingMedia.canvaId;

                    // Same fallback as for a name clash, but the rejection text and code 2 mark it
                    // as a title clash.
                    string newName = await GenerateUniqueNameAsync(file.FileName, directoryId, mediaType);
                    if (!string.IsNullOrEmpty(newName))
                    {
                        result.SuggestedFileName = newName;
                        result.IsAllowed = true;
                        result.ReasonForRejection = "Original filename exists as title, suggested alternative filename";
                    }
                }
                else
                {
                    // Only logged; the result keeps its defaults of allowed and code 0.
                    AjouteDebug("ValidateFileAsync: not found in database: filename=" + file.FileName + " directoryId=" + directoryId.ToString() + " mediaType=" + mediaType.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Génère un nom de fichier unique en ajoutant un suffixe numérique
        /// </summary>
        private async Task<string?> GenerateUniqueNameAsync(string filename, int directoryId, int mediaType)
        {
            // Tries suffixes 1 to 100; the check at count 101 gives up and returns null.
            int count = 0;
            string newName;

            do
            {
                count++;
                if (count > 100)
                {
                    return null; // Limite de tentatives atteinte
                }

                // Each try builds on the original name, so suffixes never stack: "clip.mp4"
                // becomes "clip_(1).mp4", then "clip_(2).mp4". A name without an extension just
                // gets the suffix.
                newName = Path.GetFileNameWithoutExtension(filename) + "_(" + count.ToString() + ")" + Path.GetExtension(filename);

                // Vérifier si le nouveau nom est disponible
                var existing = await _mediaItemRepository.FindByNameAsync(newName, directoryId, mediaType);
                // A candidate must be free both as a name and as a title in the same directory and
                // media type, the same two checks ValidateFileAsync makes.
                if (existing == null)
                {
                    existing = await _mediaItemRepository.FindByTitleAsync(newName, directoryId, mediaType);
                    if (existing == null)
                    {
                        break; // Nom unique trouvé
                    }
                }

            } while (true);

            return newName;
        }
    }
}
