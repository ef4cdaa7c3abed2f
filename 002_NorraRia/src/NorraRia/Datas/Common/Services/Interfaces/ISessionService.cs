namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Sessions of the players (registered; no caller in this tree uses a member yet).
    /// </summary>
    public interface ISessionService
    {
    }
}
