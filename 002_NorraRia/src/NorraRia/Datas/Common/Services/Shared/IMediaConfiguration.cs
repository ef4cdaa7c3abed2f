namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Configuration centralisée des médias
    /// </summary>
    public interface IMediaConfiguration
    {
    }
}
