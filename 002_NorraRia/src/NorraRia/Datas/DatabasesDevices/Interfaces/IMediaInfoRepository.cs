using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Interface for MediasInfo (videos) data access in PostgreSQL
    /// </summary>
    public interface IMediaInfoRepository
    {
        /// <summary>
        /// Get media videos by status (typically status=2 for error)
        /// </summary>
        Task<List<TVToolsResponseMediasInfoLANVORIX>> GetMediasInfoListAsync(int status);

        /// <summary>
        /// Insert new media video, returns generated ID
        /// </summary>
        Task<int> InsertMediaInfoAsync(TVToolsResponseMediasInfoLANVORIX mediaInfo);

        /// <summary>
        /// Update existing media video by MDB1_ID and type
        /// </summary>
        Task<bool> UpdateMediaInfoAsync(TVToolsResponseMediasInfoLANVORIX mediaInfo);

        /// <summary>
        /// Delete media info entries by type (0=played videos, 3=screen errors)
        /// </summary>
        Task DeleteMediasInfoAsync(int mode);
    }
}
