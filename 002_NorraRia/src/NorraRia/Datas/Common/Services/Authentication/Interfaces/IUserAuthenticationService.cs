namespace NorraRia.Datas.Common.Services.Authentication.Interfaces
{
    /// <summary>
    /// User sign-in with e-mail and password. Nothing calls it yet, so it has no members.
    /// </summary>
    public interface IUserAuthenticationService
    {
    }
}
