namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Détection des champs d'un flux
    /// </summary>
    public interface IRssFieldDetectionService
    {
    }
}
