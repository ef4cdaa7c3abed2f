namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Fonctions partagées de configuration des conteneurs
    /// </summary>
    public interface IContainerConfigSharedService
    {
    }
}
