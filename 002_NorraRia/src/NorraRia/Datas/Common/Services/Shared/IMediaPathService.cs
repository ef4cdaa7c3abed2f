namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Chemins des médias mis en cache
    /// </summary>
    public interface IMediaPathService
    {
        string GetRelativeImagePath(string fullPath);

        string FindLocalMediaFile(string cacheDir, string mediaValue, int index);
    }
}
