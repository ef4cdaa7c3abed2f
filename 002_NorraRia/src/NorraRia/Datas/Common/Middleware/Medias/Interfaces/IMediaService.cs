namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces;

/// <summary>
/// Media facade (MediaService). Holds only the members the Solum service calls; the media area
/// brings the full interface.
/// </summary>
public interface IMediaService
{
    Task<string> GetMediaFullPathAsync(int mediaId);
}
