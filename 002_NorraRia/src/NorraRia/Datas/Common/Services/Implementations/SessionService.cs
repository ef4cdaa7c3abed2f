/*
 * Manages client sessions held by an ITVTStateManager and keyed by an integer session id, and
 * reports last-activity changes to an IDeviceRepository. The methods that change a session's
 * fields check that the session exists, fetch its ClientState, change the fields, and write it
 * back with AddOrUpdateSession. Every method except the constructor catches exceptions, logs them
 * and returns a neutral value (false, 0, null or an empty dictionary). A failure therefore looks
 * the same as a missing session or an empty store. The methods are declared async, but the state
 * manager is called without awaiting.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations
{
    public class SessionService : NorraRia.Datas.Common.Services.Interfaces.ISessionService
    {
        private readonly ILogger<SessionService> _logger;
        /// <summary>
        /// _tvtStateManager holds the session states that all methods read and write.
        /// _deviceRepository is used only by UpdateLastActivityDateAsync.
        /// </summary>
        private readonly NorraRia.Datas.Common.Services.Interfaces.ITVTStateManager _tvtStateManager;
        private readonly IDeviceRepository _deviceRepository;
        public SessionService(
            ILogger<SessionService> logger,
            NorraRia.Datas.Common.Services.Interfaces.ITVTStateManager tvtStateManager,
            IDeviceRepository deviceRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tvtStateManager = tvtStateManager ?? throw new ArgumentNullException(nameof(tvtStateManager));
            _deviceRepository = deviceRepository ?? throw new ArgumentNullException(nameof(deviceRepository));
        }

        /// <summary>
        /// An existing id returns true without touching its state, so a second call with a
        /// different type, company or name leaves the stored session unchanged.
        /// </summary>
        public async Task<bool> StartSessionAsync(int sessionId, int type, int companyId, string name)
        {
            try
            {
                if (await SessionExistsAsync(sessionId))
                {
                    _logger.LogInformation("Session {SessionId} already exists", sessionId);
                    return true;
                }

                var state = new ClientState(sessionId, type, companyId, name);
                _tvtStateManager.AddOrUpdateSession(sessionId, state);
                _logger.LogInformation("Started session {SessionId} of type {Type} for company {CompanyId}", sessionId, type, companyId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<int> StartAdminSessionAsync(int companyId)
        {
            try
            {
                // Scans the 1000 ids from 99000000 to 99000999 and takes the first unused one,
                // with type 1 and the name "Admin". A return of 0 means no id was free or an error
                // occurred; 0 lies outside the scanned range.
                for (int sessionId = 99000000; sessionId < 99001000; sessionId++)
                {
                    if (!await SessionExistsAsync(sessionId))
                    {
                        await StartSessionAsync(sessionId, 1, companyId, "Admin");
                        _logger.LogInformation("Started admin session {SessionId} for company {CompanyId}", sessionId, companyId);
                        return sessionId;
                    }
                }
                _logger.LogWarning("No available admin session IDs for company {CompanyId}", companyId);
                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting admin session for company {CompanyId}", companyId);
                return 0;
            }
        }

        public async Task<bool> StopSessionAsync(int sessionId)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogWarning("Cannot stop session {SessionId}: Session does not exist", sessionId);
                    return false;
                }
                // With isStopped true, UpdateLastActivityDateAsync skips the in-memory timestamp
                // and only notifies the device repository. This call happens while the session is
                // still in the store.
                await UpdateLastActivityDateAsync(sessionId, true);
                // The removal's own result is returned, so a session that exists but cannot be
                // removed reports false.
                var result = _tvtStateManager.RemoveSession(sessionId);
                if (result)
                {
                    _logger.LogInformation("Stopped session {SessionId}", sessionId);
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<bool> UpdateSessionStateAsync(int sessionId, string state, string? errorState = null, string? downloadState = null)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogWarning("Cannot update state for session {SessionId}: Session does not exist", sessionId);
                    return false;
                }

                // Fetched after the existence check; the changed object is then written back whole
                // through AddOrUpdateSession.
                var currentState = await GetSessionStateAsync(sessionId);
                currentState.etat = state;
                // Null optional arguments keep their current values: UpdateSessionStateAsync(5,
                // "running") replaces etat but leaves etatError and etatDownload as they were.
                if (errorState != null) currentState.etatError = errorState;
                if (downloadState != null) currentState.etatDownload = downloadState;
                _tvtStateManager.AddOrUpdateSession(sessionId, currentState);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating state for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<ClientState?> GetSessionStateAsync(int sessionId)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogDebug("Session {SessionId} does not exist", sessionId);
                    return null;
                }

                return _tvtStateManager.GetSession(sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting state for session {SessionId}", sessionId);
                return null;
            }
        }

        public async Task<bool> SetSessionCommandAsync(int sessionId, string command)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogWarning("Cannot set command for session {SessionId}: Session does not exist", sessionId);
                    return false;
                }

                var state = await GetSessionStateAsync(sessionId);
                state.command = command;
                // The command and its tdCommand stamp are set together; the stamp is derived from
                // the current local tick count, cast to int.
                state.tdCommand = (int)DateTime.Now.Ticks;
                _tvtStateManager.AddOrUpdateSession(sessionId, state);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting command for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<string?> GetSessionCommandAsync(int sessionId)
        {
            try
            {
                // There is no existence check here. The result comes straight from
                // GetPendingCommand, and null is also returned on error.
                return _tvtStateManager.GetPendingCommand(sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting command for session {SessionId}", sessionId);
                return null;
            }
        }

        public async Task<bool> ClearSessionCommandAsync(int sessionId)
        {
            try
            {
                // Like GetSessionCommandAsync, this passes the manager's result through without
                // checking that the session exists.
                return _tvtStateManager.ClearPendingCommand(sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing command for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<int> CountSessionsAsync()
        {
            try
            {
                // A 0 returned on error cannot be told apart from an empty store.
                return _tvtStateManager.CountSessions();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting sessions");
                return 0;
            }
        }

        public async Task<bool> SessionExistsAsync(int sessionId)
        {
            try
            {
                // Returns false on error. The methods that guard on existence then treat the
                // session as missing, and StartSessionAsync would go on to create it.
                return _tvtStateManager.SessionExists(sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if session {SessionId} exists", sessionId);
                return false;
            }
        }

        public async Task<bool> UpdateSessionLevelAsync(int sessionId, int level)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogWarning("Cannot update level for session {SessionId}: Session does not exist", sessionId);
                    return false;
                }

                // Same fetch, change and write-back sequence as in UpdateSessionStateAsync, for
                // the level field only.
                var state = await GetSessionStateAsync(sessionId);
                state.level = level;
                _tvtStateManager.AddOrUpdateSession(sessionId, state);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating level for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<bool> UpdateSessionRoomIdAsync(int sessionId, int roomId)
        {
            try
            {
                if (!await SessionExistsAsync(sessionId))
                {
                    _logger.LogWarning("Cannot update roomId for session {SessionId}: Session does not exist", sessionId);
                    return false;
                }

                var state = await GetSessionStateAsync(sessionId);
                state.roomID = roomId;
                _tvtStateManager.AddOrUpdateSession(sessionId, state);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating roomId for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<bool> UpdateSessionNotificationStatusAsync(int sessionId, int notificationStatus)
        {
            try
            {
                // No existence check; the manager's boolean result passes straight through.
                return _tvtStateManager.UpdateSessionNotificationStatus(sessionId, notificationStatus);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating notification status for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<bool> UpdateLastActivityDateAsync(int sessionId, bool isStopped)
        {
            try
            {
                // With isStopped false, the session must exist: lastSaved is set on the fetched
                // state, the manager's last-activity time is updated, and then the repository is
                // told. With isStopped true, a missing session is accepted and only the repository
                // call runs; StopSessionAsync uses it this way.
                var state = await GetSessionStateAsync(sessionId);
                if (state == null && !isStopped)
                {
                    _logger.LogWarning("Cannot update last activity date for session {SessionId}: Session does not exist", sessionId);
                    return false;
                }
                if (!isStopped)
                {
                    state.lastSaved = DateTime.Now;
                    _tvtStateManager.UpdateSessionLastActivity(sessionId, DateTime.Now);
                }
                // Runs in both modes; an exception from the repository turns the result into
                // false.
                await _deviceRepository.UpdateLastActivityAsync(sessionId, isStopped);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating last activity date for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<Dictionary<int, ClientState>> GetAllSessionsAsync()
        {
            try
            {
                // Returns the dictionary the manager gives; on error a new empty dictionary is
                // returned instead.
                return _tvtStateManager.GetAllSessions();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all sessions");
                return new Dictionary<int, ClientState>();
            }
        }
    }
}
