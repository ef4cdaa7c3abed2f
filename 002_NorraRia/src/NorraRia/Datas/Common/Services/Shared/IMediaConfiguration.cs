namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Registered at startup; no caller reads it yet.
    /// </summary>
    public interface IMediaConfiguration
    {
    }
}
