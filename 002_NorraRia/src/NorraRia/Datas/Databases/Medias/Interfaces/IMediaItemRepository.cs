using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Medias.Interfaces
{
    /// <summary>
    /// MediaItems table (MediaItemRepository). Holds only the members the Solum service calls;
    /// the media area brings the full interface.
    /// </summary>
    public interface IMediaItemRepository
    {
        Task<MediaItems?> GetByIdAsync(int id);
    }
}
