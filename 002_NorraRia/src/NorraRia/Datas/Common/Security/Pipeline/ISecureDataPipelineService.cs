namespace NorraRia.Datas.Common.Security.Pipeline
{
    /// <summary>
    /// Pipeline sécurisé de récupération des données externes
    /// </summary>
    public interface ISecureDataPipelineService
    {
    }
}
