namespace NorraRia.Datas.Common.Middleware.Medias.Interfaces
{
    /// <summary>
    /// Registered at startup; no caller uses it yet.
    /// </summary>
    public interface IMediaThumbnailService
    {
    }
}
