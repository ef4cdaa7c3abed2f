using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Interface for MediasI (images) data access in PostgreSQL
    /// </summary>
    public interface IMediaIRepository
    {
        /// <summary>
        /// Get media images by status (3=Error, 9=Ignored)
        /// </summary>
        Task<List<TVToolsResponseMediasIEVW>> GetMediasIListAsync(int status);

        /// <summary>
        /// Insert new media image, returns generated ID
        /// </summary>
        Task<int> InsertMediaIAsync(TVToolsResponseMediasIEVW mediaI);

        /// <summary>
        /// Update existing media image by MDB1_ID
        /// </summary>
        Task<bool> UpdateMediaIAsync(TVToolsResponseMediasIEVW mediaI);
    }
}
