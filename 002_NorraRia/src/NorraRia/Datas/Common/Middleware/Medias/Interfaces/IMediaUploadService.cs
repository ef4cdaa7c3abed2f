using Microsoft.AspNetCore.Http;
using NorraRia.Models.Upload;
using NorraRia.Models.Users;

namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces
{
    /// <summary>
    /// Checks files before an upload and stores the chunks of an upload in progress.
    /// </summary>
    public interface IMediaUploadService
    {
        Task<(bool Success, string ErrorMessage, string UploadPath, string MediaPath)> ProcessChunkAsync(IFormFile file, ChunkMetadata metaDataObject, string tempPath);
        Task<UploadValidationResponse> ValidateUploadAsync(TVTUser user, UploadValidationRequest request);
    }
}
