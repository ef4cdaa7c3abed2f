namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Accès à Microsoft Graph
    /// </summary>
    public interface IGraphApiService
    {
    }
}
