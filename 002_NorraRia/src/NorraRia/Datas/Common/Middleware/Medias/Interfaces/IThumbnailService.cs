using NorraRia.Datas.Common.Middleware.Medias.Implementations;

namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces
{
    /// <summary>
    /// Makes the preview image of a media file.
    /// </summary>
    public interface IThumbnailService
    {
        Task<ThumbnailResult> GenerateThumbnailAsync(string sourcePath, string destinationPath, int width = 200, int height = 200);
    }
}
