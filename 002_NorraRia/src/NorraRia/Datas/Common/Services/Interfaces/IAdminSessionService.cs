namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Registered service that no caller in this tree uses yet.
    /// </summary>
    public interface IAdminSessionService
    {
    }
}
