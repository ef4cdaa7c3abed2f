namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Validation des flux
    /// </summary>
    public interface IRssValidationService
    {
    }
}
