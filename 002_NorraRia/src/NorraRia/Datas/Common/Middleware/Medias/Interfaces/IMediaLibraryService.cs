using NorraRia.Models.Users;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces
{
    /// <summary>
    /// Paths of library items and the check of a user's rights on them.
    /// </summary>
    public interface IMediaLibraryService
    {
        Task<string> GetFullMediaItemNameAsync(int dirID, string file);
        Task<List<MediaItems>> VerifyIfUserCanAccessMediaAsync(TVTUser myTVTUser, string name, int type, bool modeWrite, MediaItems mis, bool admin = false);
    }
}
