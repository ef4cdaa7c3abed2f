namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Notifications: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface INotificationService
    {
    }
}
