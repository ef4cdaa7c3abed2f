namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Licences: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface ILicenseService
    {
    }
}
