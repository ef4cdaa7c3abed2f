namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Mise à jour des fichiers de données XML
    /// </summary>
    public interface IXmlDataService
    {
    }
}
