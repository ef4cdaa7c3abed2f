/*
 * Declares one query that returns TVTMediasDatabase rows for a media id, a database id and a mode.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Medias.Interfaces
{
    public interface IMediaItemDatabaseRepository
    {
        Task<List<TVTMediasDatabase>> GetTVTMediasDatabasesAsync(int mediaId, int databaseId, int mode);
    }
}
