/*
 * Declares reads and writes of MediaItems: lookup by id or level, lookup by name or title within a
 * level and type, text search, conversion between ids and full paths, and walking a hierarchy from
 * a starting item.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Medias.Interfaces
{
    public interface IMediaItemRepository
    {
        Task<MediaItems?> GetByIdAsync(int id);
        Task<List<MediaItems>> GetByLevelAsync(int levelId, List<MediaItems>? existingList = null, string root = "", bool attached = false);
        Task<List<MediaItems>> GetDirectoriesByLevelAsync(int levelId);
        /// <summary>
        /// The result is nullable, so callers must handle null. username defaults to an empty
        /// string.
        /// </summary>
        Task<MediaItems?> CreateAsync(MediaItems mediaItem, string username = "");
        /// <summary>
        /// userId defaults to 0 and useExtendedUpdate to false. The bool reports the outcome to the
        /// caller.
        /// </summary>
        Task<bool> UpdateAsync(MediaItems mediaItem, int userId = 0, bool useExtendedUpdate = false);
        Task<bool> UpdateEncodedStatusAsync(int id, int encodedLevel);
        Task<MediaItems?> FindByNameAsync(string name, int level, int type);
        Task<MediaItems?> FindByTitleAsync(string title, int level, int type);
        /// <summary>
        /// subDirs and createDateMode default to none and 0 (no date filter).
        /// </summary>
        Task<List<MediaItems>> SearchByTextAsync(string searchText, int type, int level, int subDirOption, string subDirsList, List<int> subDirs = null, int createDateMode = 0, List<MediaItems>? existingList = null);
        Task<int> GetRootIdByTypeAsync(int type);
        Task<string> GetMediaFullPathSQLAsync(int mediaCompteur);
        /// <summary>
        /// When the caller omits type, it is 1.
        /// </summary>
        Task<int> GetIDFromNameSQLAsync(string fullPath, int type = 1);
        /// <summary>
        /// maxDepth defaults to 100 when the caller gives none.
        /// </summary>
        Task<List<MediaItems>> GetMediaItemsHierarchyAsync(int companyId, int startingItemId, int maxDepth = 100);
    }
}
