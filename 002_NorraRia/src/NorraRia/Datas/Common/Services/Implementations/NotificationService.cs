using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Notifications: registered service that no caller in this tree uses yet.
    /// </summary>
    public class NotificationService : INotificationService
    {
    }
}
