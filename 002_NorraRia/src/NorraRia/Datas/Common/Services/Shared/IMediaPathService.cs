/*
 * Declares media path lookups: relative image paths and local cached media files.
 */
namespace NorraRia.Datas.Common.Services.Shared
{
    public interface IMediaPathService
    {
        string GetRelativeImagePath(string fullPath);
        string FindLocalMediaFile(string cacheDir, string mediaValue, int index);
    }
}
