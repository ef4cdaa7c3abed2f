/*
 * Serves the read-only media endpoints for one media type, which a derived controller picks by
 * passing a type id, a display name and, optionally, the set of endpoint names it allows. Every
 * action first checks its own name against that set and answers 405 if it is absent. The
 * folder-tree and single-item actions hand off to the base helpers with a debug label built from
 * the type name. The two search actions authenticate, query the media service with the user and
 * type id, keep only folders or only files, and format the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Medias;
using NorraRia.Models.Medias.DTOs;
using NorraRia.Models.ViewBag;

namespace FenleVia.Controllers
{
    /// <summary>
    /// Generic controller for media endpoints.
    /// </summary>
    public abstract class GenericMediaController : MediaControllerBase
    {
        /// <summary>
        /// Media type filter passed to both search queries and to ProcessMediaRequest;
        /// ProcessMediaItemRequest does not receive it.
        /// </summary>
        protected readonly int _typeId;
        /// <summary>
        /// Interpolated into every debug label and into the 405 message, so each derived controller
        /// logs under its own name.
        /// </summary>
        protected readonly string _mediaTypeName;
        /// <summary>
        /// Holds the action names exactly as the literals in each action; the default string
        /// comparer makes the match case-sensitive.
        /// </summary>
        protected readonly HashSet<string> _supportedEndpoints;

        public GenericMediaController(
            IViewBagService viewBagService,
            ILogger<MediaControllerBase> logger,
            IMediaService mediaService,
            int typeId,
            string mediaTypeName,
            HashSet<string> supportedEndpoints = null)
            : base(viewBagService, logger, mediaService)
        {
            _typeId = typeId;
            _mediaTypeName = mediaTypeName;
            // Uses the field just assigned above, so the assignment order must stay as it is.
            SetMediaType(_mediaTypeName);
            // A null argument enables all seven actions, while an empty set makes every action
            // return 405. The caller's set object itself is stored, so later changes to it alter
            // which actions answer.
            _supportedEndpoints = supportedEndpoints ?? new HashSet<string>
            {
                "GetRootItems", "SearchFolders", "SearchFiles", "GetFolderContent", "GetFolder", "GetFile", "GetFileMetadata"
            };
        }

        protected bool IsEndpointSupported(string endpointName)
            => _supportedEndpoints.Contains(endpointName);

        /// <summary>
        /// 405 carries the same success/message body shape as the 401 replies used by the search
        /// actions.
        /// </summary>
        protected ActionResult EndpointNotSupported(string endpointName)
            => StatusCode(405, new { success = false, message = $"The endpoint {endpointName} is not supported for {_mediaTypeName}" });

        #region Endpoints

        /// <summary>
        /// Get root items
        /// </summary>
        [HttpGet]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> GetRootItems([FromQuery] int depth = 1)
        {
            // The check runs before any helper call, so a disabled action never reaches
            // authentication or the media service.
            if (!IsEndpointSupported("GetRootItems"))
                return EndpointNotSupported("GetRootItems");
            // Root listing uses directory id 0 and a label with no id; depth defaults to 1 when
            // the query omits it.
            return await ProcessMediaRequest(0, _typeId, 0, $"Get{_mediaTypeName}", 
                null, depth);
        }

        /// <summary>
        /// Get folder content
        /// </summary>
        [HttpGet("folder/{directoryId}/content")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> GetFolderContent(int directoryId, [FromQuery] int depth = 1)
        {
            if (!IsEndpointSupported("GetFolderContent"))
                return EndpointNotSupported("GetFolderContent");
            // The label carries the id, e.g. name "Video" and id 12 give
            // "GetVideoFolderContent(12)".
            return await ProcessMediaRequest(directoryId, _typeId, 0, $"Get{_mediaTypeName}FolderContent({directoryId})", 
                null, depth);
        }

        /// <summary>
        /// Get information about a folder
        /// </summary>
        [HttpGet("folder/{directoryId}")]
        [Authorize]
        [ProducesResponseType(typeof(MediaBasicDto), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> GetFolder(int directoryId)
        {
            if (!IsEndpointSupported("GetFolder"))
                return EndpointNotSupported("GetFolder");
            // The true flag marks a folder lookup; GetFile uses the same mapper with false.
            return await ProcessMediaItemRequest<MediaBasicDto>(directoryId, true, $"Get{_mediaTypeName}Folder",
                mediaProperties => MapToMediaBasicDto(mediaProperties));
        }

        /// <summary>
        /// Get information about a file
        /// </summary>
        [HttpGet("file/{fileId}")]
        [Authorize]
        [ProducesResponseType(typeof(MediaBasicDto), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> GetFile(int fileId)
        {
            if (!IsEndpointSupported("GetFile"))
                return EndpointNotSupported("GetFile");
            return await ProcessMediaItemRequest<MediaBasicDto>(fileId, false, $"Get{_mediaTypeName}File",
                mediaProperties => MapToMediaBasicDto(mediaProperties));
        }

        /// <summary>
        /// Get file metadata
        /// </summary>
        [HttpGet("file/{fileId}/metadata")]
        [Authorize]
        [ProducesResponseType(typeof(MediaMetadataDto), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> GetFileMetadata(int fileId)
        {
            if (!IsEndpointSupported("GetFileMetadata"))
                return EndpointNotSupported("GetFileMetadata");
            // Same file lookup as GetFile, differing only in mapping the result to metadata
            // instead of basic info.
            return await ProcessMediaItemRequest<MediaMetadataDto>(fileId, false, $"Get{_mediaTypeName}FileMetadata",
                mediaProperties => MapToMediaMetadataDto(mediaProperties));
        }

        /// <summary>
        /// Search folders by name
        /// </summary>
        [HttpGet("folder/search")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> SearchFolders([FromQuery] string term)
        {
            if (!IsEndpointSupported("SearchFolders"))
                return EndpointNotSupported("SearchFolders");
            try
            {
                // A null view bag means authentication failed and is turned into a 401 with the
                // file's usual message.
                var viewBag = await AuthenticateAndGetViewBag($"Search{_mediaTypeName}Folders({term})");
                if (viewBag == null)
                    return Unauthorized(new { success = false, message = "Non autorisé" });
                // Output format depends on whether the caller is flagged as AI access.
                var responseFormat = DetermineResponseFormat(viewBag.IsAIAccess);
                var mediaItems = await _mediaService.searchMediasByNameAsync(viewBag.tvtUser, term, _typeId);
                // Keeps folder entries only (dirType 1) and rebuilds a list so Count is available
                // for the debug line.
                mediaItems = mediaItems.Where(item => item.dirType == 1).ToList();
                AjouteDebug($"Search{_mediaTypeName}Folders({term}) result count: {mediaItems.Count}");
                return FormatAndReturnResponse(mediaItems, responseFormat);
            }
            catch (Exception ex)
            {
                // Any failure in authentication, search or formatting goes through HandleException
                // under a label without the search term.
                return HandleException(ex, $"Search{_mediaTypeName}Folders");
            }
        }

        /// <summary>
        /// Search files by name
        /// </summary>
        [HttpGet("file/search")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(405)]
        public virtual async Task<ActionResult> SearchFiles([FromQuery] string term, [FromQuery] bool includeSubdir = false, [FromQuery] int level = 0, [FromQuery] int createDateMode = 0)
        {
            if (!IsEndpointSupported("SearchFiles"))
                return EndpointNotSupported("SearchFiles");
            try
            {
                var viewBag = await AuthenticateAndGetViewBag($"Search{_mediaTypeName}Files({term})");
                if (viewBag == null) 
                    return Unauthorized(new { success = false, message = "Non autorisé" });
                var responseFormat = DetermineResponseFormat(viewBag.IsAIAccess);
                // The sixth argument is fixed at 0, while level, includeSubdir and createDateMode
                // come straight from the query string with defaults 0, false and 0.
                var mediaItems = await _mediaService.searchMedias(viewBag.tvtUser, _typeId, level, term, includeSubdir, 0, createDateMode);
                // No list means the folder searched is outside the user's rights.
                if (mediaItems == null)
                    return Unauthorized(new { success = false, message = "Non autorisé" });
                // Keeps file entries only (dirType 0); a result of 3 folders and 5 files returns
                // the 5 files.
                mediaItems = mediaItems.Where(item => item.dirType == 0).ToList();
                AjouteDebug($"Search{_mediaTypeName}Files({term}) result count: {mediaItems.Count}");
                return FormatAndReturnResponse(mediaItems, responseFormat);
            }
            catch (Exception ex)
            {
                return HandleException(ex, $"Search{_mediaTypeName}Files");
            }
        }

        #endregion
    }
}
