using NorraRia.Models.Medias;

namespace NorraRia.Datas.Common.Medias.Interfaces
{
    /// <summary>
    /// Reads the size, duration and stream details of a media file.
    /// </summary>
    public interface IMediaInfoService
    {
        MediaInfo GetMediaInfo(string filePath);
    }
}
