namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Accès aux communautés Viva Engage
    /// </summary>
    public interface IVivaEngageService
    {
    }
}
