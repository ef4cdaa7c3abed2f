/*
 * Declares the media operations the controllers call. Most of them take the calling TVTUser along
 * with an id, a folder or a search term, and all of them are asynchronous. The type and level
 * arguments are plain integers.
 */
using NorraRia.Models.Medias;
using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces
{
    /// <summary>
    /// The media library as the controllers see it: listings, searches, properties, paths,
    /// thumbnails and the end of an upload.
    /// </summary>
    public interface IMediaService
    {
        /// <summary>
        /// Takes the same parameters as IMediaLibraryService.VerifyIfUserCanAccessMediaAsync, and
        /// admin defaults to false.
        /// </summary>
        Task<List<MediaItems>> verifyIfUserCanAccessMedia(TVTUser myTVTUser, string name, int type, bool modeWrite, MediaItems mis, bool admin = false);
        /// <summary>
        /// Takes only the media id, whereas GetFullPath also takes the user.
        /// </summary>
        Task<string> GetMediaFullPathAsync(int mediaId);
        Task<MediaItems> GetMediaItemFromId(TVTUser myTVTUser, int Id);
        Task<string> GetFullPath(TVTUser myTVTUser, int Id);
        /// <summary>
        /// Takes the same parameters as IMediaLibraryService.GetFullMediaItemNameAsync: a folder id
        /// and a file name.
        /// </summary>
        Task<string> getFullMediaItemName(int dirID, string file);
        Task<List<TvtAngMediaItem>> getMediasFromUserId(TVTUser myTVTUser, int id, int type, int notBase64, int specialParameter = 0);
        /// <summary>
        /// The hierarchy walk takes maxDepth, which defaults to 100.
        /// </summary>
        Task<List<TvtAngMediaItem>> getMediasHierarchyAsync(TVTUser myTVTUser, int parentId, int type, int maxDepth = 100);
        Task<TvtMediaProperties> getMediaPropertiesFromIdAsync(TVTUser myTVTUser, int id, bool access = false);
        Task<List<TvtAngMediaItem>> searchMediasByNameAsync(TVTUser myTVTUser, string searchTerm, int mediaType = 0);
        Task<List<TvtAngMediaItem>> searchMedias(TVTUser myTVTUser, int type, int level, string search, bool includeSubdir = false, int notBase64 = 0, int createDateMode = 0);
        Task<bool> updateThumbnailFromId(int fileId, int idUser);
        Task<TvtAngMediaItem> UploadFileEnd(TVTUser myTVTUser, int dirID, int databaseID, string canvaId, string tempFilename, string destFilename);
    }
}
