/*
 * Contract for state shared across player sessions, each keyed by an int session id. It covers the
 * ClientState objects with their last activity and notification status, the command waiting for a
 * session, and the master database versions. Sessions can be listed whole, counted, looked up,
 * added or replaced, and removed.
 */
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Shared state of the players: sessions, pending commands and master database versions.
    /// </summary>
    public interface ITVTStateManager
    {
        Dictionary<int, ClientState> GetAllSessions();
        ClientState GetSession(int sessionId);
        void AddOrUpdateSession(int sessionId, ClientState session);
        bool RemoveSession(int sessionId);
        int CountSessions();
        bool SessionExists(int sessionId);
        bool UpdateSessionLastActivity(int sessionId, DateTime date);
        bool UpdateSessionNotificationStatus(int sessionId, int notificationStatus);
        string GetPendingCommand(int sessionId);
        bool ClearPendingCommand(int sessionId);
        bool UpdateMasterDBVersion(int id, int count, int cur);
        void SetDoNotUpdateMasterDbIds(List<int> ids);
    }
}
