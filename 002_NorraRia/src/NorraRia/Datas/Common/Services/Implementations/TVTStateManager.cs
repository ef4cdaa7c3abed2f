/*
 * Keeps the live state of connected devices and synchronisation work in named regions of an
 * injected cache service, and mirrors device sessions and PPC command states to database
 * repositories. The constructor seeds any missing cache entries with defaults and then blocks on a
 * first load from both repositories. After that load it starts a timer that reloads sessions and
 * PPC states every five seconds, and the rows from the database are merged over the cached
 * entries. Each mutator reads a whole collection, changes it, and writes it back under a lock for
 * that collection. Session and PPC changes are then written synchronously to a repository, while
 * sync groups, master DB versions, configuration, licenses, sync classes, the sync master and
 * LANVORIX values live only in the cache. Readers take no lock and return an empty collection or
 * string when an entry is missing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Middleware.Caching;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Implementation of TVT state management
    /// </summary>
    public class TVTStateManager : ITVTStateManager, IDisposable
    {
        /// <summary>
        /// All state goes through region and key pairs on this service, and the class keeps no
        /// copies of its own. The constructor rejects a null for any of the five dependencies, so
        /// no later code checks them for null.
        /// </summary>
        private readonly ICacheService _cacheService;
        private readonly ILogger<TVTStateManager> _logger;
        private readonly ITVToolsConfiguration _configuration;
        /// <summary>
        /// Source of the rows that the session collection is rebuilt from on each refresh, and
        /// target of every session write-through.
        /// </summary>
        private readonly IDeviceStateRepository _deviceStateRepository;
        /// <summary>
        /// Source of PPC states on refresh, and target of PPC inserts, per-target state changes and
        /// deletes.
        /// </summary>
        private readonly IPPCCommandRepository _ppcCommandRepository;

        /// <summary>
        /// Region names passed as the first argument to the cache service. The four dictionary
        /// regions and the sync-classes region store their whole collection under the single key
        /// "Collection". The other regions hold several separately keyed values.
        /// </summary>
        private const string SessionsCache = "TVT.Sessions";
        private const string PPCStatesCache = "TVT.PPCStates";
        private const string SyncGroupsCache = "TVT.SyncGroups";
        private const string MasterDBVersionsCache = "TVT.MasterDBVersions";
        private const string ConfigurationCache = "TVT.Configuration";
        private const string LicensesCache = "TVT.Licenses";
        private const string SyncMasterCache = "TVT.SyncMaster";
        private const string SyncClassesCache = "TVT.SyncClasses";
        private const string LANVORIXDataCache = "TVT.LANVORIXData";

        // Configuration keys
        private const string SynchroPullModeNameKey = "SynchroPullModeName";
        /// <summary>
        /// The pull-mode name and date are written together by SetSynchroPullMode, and the date is
        /// stamped with the local time of that call.
        /// </summary>
        private const string SynchroPullModeDateKey = "SynchroPullModeDate";
        /// <summary>
        /// The license list and its date share one region. The date is only stored and returned
        /// here, and nothing in this class compares it with anything.
        /// </summary>
        private const string LicensesKey = "Licenses";
        private const string LicensesDateKey = "LicensesDate";
        /// <summary>
        /// The list of ids for ShouldUpdateMasterId lives in the configuration region, not in a
        /// region of its own.
        /// </summary>
        private const string DoNotUpdateIdsKey = "DoNotUpdateIds";
        /// <summary>
        /// The single key for one sync-master object, which is seeded as null.
        /// </summary>
        private const string SyncMasterKey = "SyncMaster";

        // LANVORIX data keys
        private const string LastLANVORIXDateKey = "LastLANVORIXDate";
        /// <summary>
        /// Two dates and five strings share the LANVORIX region. Each has its own getter and
        /// setter, and the string getters turn a missing or null value into an empty string.
        /// </summary>
        private const string LastLANVORIX2DateKey = "LastLANVORIX2Date";
        private const string LastLANVORIXInfoKey = "LastLANVORIXInfo";
        private const string LastEVWFLKey = "LastEVWFL";
        private const string LastLANVORIX2FLKey = "LastLANVORIX2FL";
        private const string LastLANVORIX2aKey = "LastLANVORIX2a";
        private const string LastLANVORIX2bKey = "LastLANVORIX2b";

        /// <summary>
        /// Drives RefreshCacheCallback. It is created last in the constructor, after the initial
        /// load has completed, and Dispose releases it.
        /// </summary>
        private System.Threading.Timer _refreshTimer;
        /// <summary>
        /// Used both as the delay before the first tick and as the period, so the first background
        /// refresh comes five seconds after construction and one follows every five seconds after
        /// that.
        /// </summary>
        private readonly TimeSpan _refreshInterval = TimeSpan.FromSeconds(5); // Temps très court
        /// <summary>
        /// Set while a background refresh is running, so a timer tick that fires during it returns
        /// at once instead of starting a second round of database reads.
        /// </summary>
        private bool _refreshInProgress = false;
        /// <summary>
        /// One lock for each mutable collection, so a read-modify-write on sessions, PPC states,
        /// sync groups or master DB versions waits only for writers of the same collection. Plain
        /// getters such as GetSession and CountSessions take no lock.
        /// </summary>
        private readonly object _sessionsLock = new object();
        private readonly object _ppcStatesLock = new object();
        private readonly object _syncGroupsLock = new object();
        private readonly object _masterDBVersionsLock = new object();
        /// <summary>
        /// Guards only the check-and-set of _refreshInProgress. The refresh work itself runs
        /// outside it.
        /// </summary>
        private readonly object _refreshLock = new object();

        /// <summary>
        /// The order matters. Defaults are seeded before the database load, so the merge in each
        /// refresh always finds a collection. The load is waited on synchronously, so construction
        /// does not return until both repositories have been read or their errors logged. The timer
        /// is created after that, so its first tick cannot overlap the initial load.
        /// </summary>
        public TVTStateManager(
            ICacheService cacheService,
            ILogger<TVTStateManager> logger,
            ITVToolsConfiguration configuration,
            IDeviceStateRepository deviceStateRepository,
            IPPCCommandRepository ppcCommandRepository)
        {
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _deviceStateRepository = deviceStateRepository ?? throw new ArgumentNullException(nameof(deviceStateRepository));
            _ppcCommandRepository = ppcCommandRepository ?? throw new ArgumentNullException(nameof(ppcCommandRepository));

            // Register cache expirations in the CacheExpirations dictionary
            _cacheService.Set("CacheExpirations", SessionsCache, TimeSpan.FromHours(24));
            // Each region name is written as a key in the "CacheExpirations" region with a 24-hour
            // span as its value, giving nine entries, all with the same span.
            _cacheService.Set("CacheExpirations", PPCStatesCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", SyncGroupsCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", MasterDBVersionsCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", ConfigurationCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", LicensesCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", SyncMasterCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", SyncClassesCache, TimeSpan.FromHours(24));
            _cacheService.Set("CacheExpirations", LANVORIXDataCache, TimeSpan.FromHours(24));

            // Initialize with default values
            InitializeDefaultValues();

            // Load initial state from database
            InitializeFromDatabaseAsync().Wait();

            // Setup periodic refresh
            _refreshTimer = new System.Threading.Timer(RefreshCacheCallback, null, _refreshInterval, _refreshInterval);
        }

        /// <summary>
        /// Initialize default cache values
        /// </summary>
        private void InitializeDefaultValues()
        {
            // Sessions
            if (!_cacheService.TryGetValue(SessionsCache, "Collection", out Dictionary<int, QuaviZo.sources.ClientState> existingSessions))
            {
                // Only absent entries are seeded. A value already present under a key is left as
                // it is, so repeated seeding on the same cache service does not wipe state.
                _cacheService.Set(SessionsCache, "Collection", new Dictionary<int, QuaviZo.sources.ClientState>());
            }

            // PPC States
            if (!_cacheService.TryGetValue(PPCStatesCache, "Collection", out Dictionary<int, QuaviZo.sources.PPCState> existingPpcStates))
            {
                _cacheService.Set(PPCStatesCache, "Collection", new Dictionary<int, QuaviZo.sources.PPCState>());
            }

            // Sync Groups
            if (!_cacheService.TryGetValue(SyncGroupsCache, "Collection", out Dictionary<string, QuaviZo.sources.ClientSynchroHead> existingSyncGroups))
            {
                _cacheService.Set(SyncGroupsCache, "Collection", new Dictionary<string, QuaviZo.sources.ClientSynchroHead>());
            }

            // Master DB Versions
            if (!_cacheService.TryGetValue(MasterDBVersionsCache, "Collection", out Dictionary<int, QuaviZo.sources.MasterDBVersion> existingDbVersions))
            {
                // The master DB version dictionary starts empty and is filled only by
                // UpdateMasterDBVersion. No repository feeds it.
                _cacheService.Set(MasterDBVersionsCache, "Collection", new Dictionary<int, QuaviZo.sources.MasterDBVersion>());
            }

            // Configuration values
            if (!_cacheService.TryGetValue(ConfigurationCache, SynchroPullModeNameKey, out string name))
            {
                // The pull-mode name starts empty, and GetSynchroPullModeName also maps a missing
                // or null value to empty.
                _cacheService.Set(ConfigurationCache, SynchroPullModeNameKey, "");
            }

            if (!_cacheService.TryGetValue(ConfigurationCache, SynchroPullModeDateKey, out DateTime date))
            {
                // Unlike the other dates, the pull-mode date is seeded with the construction time
                // rather than a fixed value. It reads as startup time until SetSynchroPullMode
                // replaces it.
                _cacheService.Set(ConfigurationCache, SynchroPullModeDateKey, DateTime.Now);
            }

            // Licenses
            if (!_cacheService.TryGetValue(LicensesCache, LicensesKey, out List<QuaviZo.sources.TVTServiceLicence> licenses))
            {
                _cacheService.Set(LicensesCache, LicensesKey, new List<QuaviZo.sources.TVTServiceLicence>());
            }
            if (!_cacheService.TryGetValue(LicensesCache, LicensesDateKey, out DateTime licenseDate))
            {
                // The license date and both LANVORIX dates start at one fixed early date that
                // sorts before any realistic timestamp.
                _cacheService.Set(LicensesCache, LicensesDateKey, new DateTime(1900, 1, 1));
            }

            // DoNotUpdateIds
            if (!_cacheService.TryGetValue(ConfigurationCache, DoNotUpdateIdsKey, out List<int> doNotUpdateIds))
            {
                _cacheService.Set(ConfigurationCache, DoNotUpdateIdsKey, new List<int>());
            }

            // SyncClasses
            if (!_cacheService.TryGetValue(SyncClassesCache, "Collection", out List<QuaviZo.sources.synchronizeClass> syncClasses))
            {
                _cacheService.Set(SyncClassesCache, "Collection", new List<QuaviZo.sources.synchronizeClass>());
            }

            // SyncMaster
            if (!_cacheService.TryGetValue(SyncMasterCache, SyncMasterKey, out QuaviZo.sources.synchroInfoMaster syncMaster))
            {
                // The generic arguments are spelled out because a bare null literal gives type
                // inference nothing to work from. GetSyncMaster returns null, and
                // UpdateSyncMasterGroupStatus returns false, until SetSyncMaster stores an object.
                _cacheService.Set<string, QuaviZo.sources.synchroInfoMaster>(SyncMasterCache, SyncMasterKey, null);
            }

            // LANVORIX data
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIXDateKey, out DateTime lanvorixDate))
            {
                _cacheService.Set(LANVORIXDataCache, LastLANVORIXDateKey, new DateTime(1900, 1, 1));
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2DateKey, out DateTime lanvorix2Date))
            {
                _cacheService.Set(LANVORIXDataCache, LastLANVORIX2DateKey, new DateTime(1900, 1, 1));
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIXInfoKey, out string info))
            {
                // The five LANVORIX strings start empty, and their getters also return empty for
                // null, so callers cannot tell an unset value from a cleared one.
                _cacheService.Set(LANVORIXDataCache, LastLANVORIXInfoKey, "");
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastEVWFLKey, out string fl))
            {
                _cacheService.Set(LANVORIXDataCache, LastEVWFLKey, "");
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2FLKey, out string fl2))
            {
                _cacheService.Set(LANVORIXDataCache, LastLANVORIX2FLKey, "");
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2aKey, out string lanvorix2a))
            {
                _cacheService.Set(LANVORIXDataCache, LastLANVORIX2aKey, "");
            }
            if (!_cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2bKey, out string lanvorix2b))
            {
                _cacheService.Set(LANVORIXDataCache, LastLANVORIX2bKey, "");
            }
        }

        /// <summary>
        /// Initialize cache from database
        /// </summary>
        private async Task InitializeFromDatabaseAsync()
        {
            // Both refresh methods catch and log their own exceptions, so this catch sees almost
            // nothing, and the success message is logged even when one of the two loads failed.
            try
            {
                // Load sessions
                await RefreshSessionsFromDatabaseAsync();

                // Load PPC commands
                await RefreshPPCCommandsFromDatabaseAsync();

                _logger.LogInformation("Cache initialized from database");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing cache from database");
            }
        }

        /// <summary>
        /// Timer callback - refresh cache from database
        /// </summary>
        private async void RefreshCacheCallback(object state)
        {

            // An unlocked pre-check that lets a tick skip the lock while a refresh is running. It
            // is repeated under _refreshLock because two ticks on different pool threads can both
            // pass this line before either sets the flag.
            if (_refreshInProgress)
                return;

            try
            {
                // Only the flag is set under the lock. The awaits below stay outside it, because
                // C# does not allow await inside a lock statement.
                lock (_refreshLock)
                {
                    if (_refreshInProgress)
                        return;
                    _refreshInProgress = true;
                }

                // Refresh sessions
                await RefreshSessionsFromDatabaseAsync();

                // Refresh PPC commands
                await RefreshPPCCommandsFromDatabaseAsync();
            }
            catch (Exception ex)
            {
                // Catches whatever escapes the two refresh calls. Because the callback is async
                // void, no caller would otherwise observe the exception.
                _logger.LogError(ex, "Error refreshing cache from database");
            }
            finally
            {
                _refreshInProgress = false;
            }
        }

        /// <summary>
        /// Refresh sessions from database
        /// </summary>
        private async Task RefreshSessionsFromDatabaseAsync()
        {
            try
            {
                // The repository read and the conversion into a fresh dictionary run without
                // _sessionsLock, so session writers are held up only during the short merge below.
                var deviceStates = await _deviceStateRepository.GetAllDeviceStatesFullAsync();
                var sessions = new Dictionary<int, QuaviZo.sources.ClientState>();

                // Convert entities to sources
                foreach (var deviceState in deviceStates)
                {
                    var clientState = deviceState.ToClientState();
                    // Keyed by DeviceId. If the repository returns two rows with the same
                    // DeviceId, the later row wins, because indexer assignment overwrites.
                    sessions[deviceState.DeviceId] = clientState;
                }

                // Update cache
                lock (_sessionsLock)
                {
                    // Preserve any sessions that exist only in cache and not in DB yet
                    var existingSessions = GetAllSessions();
                    // The merge rule is that every key in the database result keeps the database
                    // value and only keys missing from it are copied from the cache. For example,
                    // if the database has devices 1 and 2 and the cache holds 2 and 3, the stored
                    // collection is 1 and 2 from the database plus 3 from the cache, and the
                    // cached copy of device 2 is replaced.
                    foreach (var key in existingSessions.Keys.Where(k => !sessions.ContainsKey(k)))
                    {
                        // Keep the session if it's not in the database yet
                        sessions[key] = existingSessions[key];
                    }

                    // The merged dictionary replaces the cached one wholesale under the single
                    // "Collection" key.
                    _cacheService.Set(SessionsCache, "Collection", sessions);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and the cached sessions stay as they were.
                // Callers such as LoadStateAsync cannot tell a failed refresh from a successful
                // one.
                _logger.LogError(ex, "Error refreshing sessions from database");
            }
        }

        /// <summary>
        /// Refresh PPC commands from database
        /// </summary>
        private async Task RefreshPPCCommandsFromDatabaseAsync()
        {
            try
            {
                // Follows the same pattern as the session refresh. The read and conversion run
                // outside the lock, the merge runs under _ppcStatesLock, database entries win, and
                // PPC ids that exist only in the cache are kept.
                var ppcCommands = await _ppcCommandRepository.GetAllPPCCommandsAsync();
                var ppcStates = new Dictionary<int, QuaviZo.sources.PPCState>();

                // Convert entities to sources
                foreach (var ppcCommand in ppcCommands)
                {
                    var ppcState = ppcCommand.ToPPCState();
                    // Keyed by PPCID, so for duplicate PPCIDs the last row returned wins.
                    ppcStates[ppcCommand.PPCID] = ppcState;
                }

                // Update cache
                lock (_ppcStatesLock)
                {
                    // Preserve any PPC states that exist only in cache and not in DB yet
                    var existingPPCStates = GetAllPPCStates();
                    foreach (var key in existingPPCStates.Keys.Where(k => !ppcStates.ContainsKey(k)))
                    {
                        // Keep the PPC state if it's not in the database
                        ppcStates[key] = existingPPCStates[key];
                    }

                    _cacheService.Set(PPCStatesCache, "Collection", ppcStates);
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the cached PPC states untouched and is only logged.
                _logger.LogError(ex, "Error refreshing PPC commands from database");
            }
        }

        #region Sessions Management

        /// <summary>
        /// Returns the dictionary held by the cache service, or a new empty one when the key is
        /// missing or holds null. Mutators therefore change what this returns and then write it
        /// back with Set.
        /// </summary>
        public Dictionary<int, QuaviZo.sources.ClientState> GetAllSessions()
        {
            _cacheService.TryGetValue(SessionsCache, "Collection", out Dictionary<int, QuaviZo.sources.ClientState> sessions);
            return sessions ?? new Dictionary<int, QuaviZo.sources.ClientState>();
        }

        public QuaviZo.sources.ClientState GetSession(int sessionId)
        {
            var sessions = GetAllSessions();
            // Returns null for an unknown id instead of throwing.
            return sessions.ContainsKey(sessionId) ? sessions[sessionId] : null;
        }

        /// <summary>
        /// Updates the cache under _sessionsLock, then writes to the repository after releasing the
        /// lock. A database failure is only logged and the cached session stays in place. The
        /// repository call gets false as its second argument here, while the single-field updaters
        /// below pass true.
        /// </summary>
        public void AddOrUpdateSession(int sessionId, QuaviZo.sources.ClientState session)
        {
            lock (_sessionsLock)
            {
                var sessions = GetAllSessions();

                if (sessions.ContainsKey(sessionId))
                    sessions[sessionId] = session;
                else
                {
                    sessions.Add(sessionId, session);
                    // Only a first insertion is logged, and replacing an existing session is
                    // silent.
                    _logger.LogInformation("Session {SessionId} added", sessionId);
                }

                _cacheService.Set(SessionsCache, "Collection", sessions);
            }

            // Persist to database
            try
            {
                // Convert source to entity and save
                var deviceState = session.ToDeviceState();

                // Blocks the calling thread until the repository task finishes, so an exception
                // surfaces here and the catch below logs it.
                _deviceStateRepository.UpdateDeviceStateAsync(deviceState,false).Wait();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error persisting session {SessionId} to database", sessionId);
            }
        }

        /// <summary>
        /// Removes the session from the cache only, and the device-state repository is not called.
        /// The next refresh puts the session back if the repository still returns that device. The
        /// collection is written back only when the id was present.
        /// </summary>
        public bool RemoveSession(int sessionId)
        {
            lock (_sessionsLock)
            {
                var sessions = GetAllSessions();
                bool removed = sessions.Remove(sessionId);

                if (removed)
                {
                    _cacheService.Set(SessionsCache, "Collection", sessions);
                    _logger.LogInformation("Session {SessionId} removed from cache", sessionId);
                }

                return removed;
            }
        }

        /// <summary>
        /// Counts the current collection without taking _sessionsLock.
        /// </summary>
        public int CountSessions()
        {
            return GetAllSessions().Count;
        }

        public bool SessionExists(int sessionId)
        {
            return GetAllSessions().ContainsKey(sessionId);
        }

      
        /// <summary>
        /// Returns false only for an unknown id. Once the cache holds the new state it returns
        /// true, even if writing to the repository fails. The repository write runs while
        /// _sessionsLock is held, so other session writers wait for the database.
        /// </summary>
        public bool UpdateSessionState(int sessionId, string state)
        {
            lock (_sessionsLock)
            {

                var sessions = GetAllSessions();
                if (!sessions.ContainsKey(sessionId))
                    return false;

                // Update in-memory
                sessions[sessionId].etat = state;

                // Update cache
                _cacheService.Set(SessionsCache, "Collection", sessions);

                try
                {
                    var deviceState = sessions[sessionId].ToDeviceState();
                    _deviceStateRepository.UpdateDeviceStateAsync(deviceState,true).Wait();
                    
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error persisting session state {SessionId} to database", sessionId);
                }

                return true;
            }
        }

        public bool UpdateSessionCommand(int sessionId, string command)
        {
            lock (_sessionsLock)
            {

                var sessions = GetAllSessions();
                if (!sessions.ContainsKey(sessionId))
                    return false;

                // Update in-memory
                sessions[sessionId].command = command;
                // tdCommand is stamped from the local clock on every command change, including the
                // null written by ClearPendingCommand.
                sessions[sessionId].tdCommand = (int)DateTime.Now.Ticks;

               
                // Update cache
                _cacheService.Set(SessionsCache, "Collection", sessions);

                try
                {
                    var deviceState = sessions[sessionId].ToDeviceState();
                    _deviceStateRepository.UpdateDeviceStateAsync(deviceState,true).Wait();
                   

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error persisting session command {SessionId} to database", sessionId);
                }

                return true;
            }
        }

        /// <summary>
        /// Stores the date the caller supplies into lastSaved rather than the current time. Return
        /// value and persistence follow the same rules as UpdateSessionState.
        /// </summary>
        public bool UpdateSessionLastActivity(int sessionId, DateTime date)
        {
            lock (_sessionsLock)
            {
                var sessions = GetAllSessions();
                if (!sessions.ContainsKey(sessionId))
                    return false;

                // Update in-memory
                sessions[sessionId].lastSaved = date;

                // Update cache
                _cacheService.Set(SessionsCache, "Collection", sessions);

                try
                {

                    var deviceState = sessions[sessionId].ToDeviceState();
                    _deviceStateRepository.UpdateDeviceStateAsync(deviceState,true).Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error persisting session last activity {SessionId} to database", sessionId);
                }

                return true;
            }
        }

        /// <summary>
        /// Returns null both for an unknown session and for a session with no pending command.
        /// </summary>
        public string GetPendingCommand(int sessionId)
        {
            var session = GetSession(sessionId);
            return session?.command;
        }

        /// <summary>
        /// Clearing goes through UpdateSessionCommand, so it also restamps tdCommand, writes to the
        /// repository, and returns false for an unknown session.
        /// </summary>
        public bool ClearPendingCommand(int sessionId)
        {
            return UpdateSessionCommand(sessionId, null);
        }

        #endregion

        #region PPC States Management

        /// <summary>
        /// Uses the same fallback as GetAllSessions, returning a new empty dictionary when nothing
        /// usable is cached.
        /// </summary>
        public Dictionary<int, QuaviZo.sources.PPCState> GetAllPPCStates()
        {
            _cacheService.TryGetValue(PPCStatesCache, "Collection", out Dictionary<int, QuaviZo.sources.PPCState> states);
            return states ?? new Dictionary<int, QuaviZo.sources.PPCState>();
        }

        /// <summary>
        /// sessionId here is the dictionary key, which the refresh fills from PPCID.
        /// </summary>
        public QuaviZo.sources.PPCState GetPPCState(int sessionId)
        {
            var states = GetAllPPCStates();
            return states.ContainsKey(sessionId) ? states[sessionId] : null;
        }

        /// <summary>
        /// Updates the cache under _ppcStatesLock, then calls insert-or-update on the repository
        /// outside the lock. A persistence failure is logged and the cached state is kept.
        /// </summary>
        public void AddOrUpdatePPCState(int sessionId, QuaviZo.sources.PPCState state)
        {
            lock (_ppcStatesLock)
            {
                var states = GetAllPPCStates();

                if (states.ContainsKey(sessionId))
                    states[sessionId] = state;
                else
                {
                    states.Add(sessionId, state);
                    _logger.LogInformation("PPC State {SessionId} added", sessionId);
                }

                _cacheService.Set(PPCStatesCache, "Collection", states);
            }

            // Persist to database
            try
            {
                // Convert source to entity and save
                var ppcCommand = state.ToPPCCommand();
                 _ppcCommandRepository.InsertOrUpdatePPCCommandAsync(ppcCommand).Wait();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error persisting PPC state {SessionId} to database", sessionId);
            }
        }

        /// <summary>
        /// The repository delete runs inside the lock and even when the id was not cached. The
        /// return value reports only whether the cache held the id, so it is true after a cache
        /// removal even if the delete failed.
        /// </summary>
        public bool RemovePPCState(int sessionId)
        {
            lock (_ppcStatesLock)
            {
                var states = GetAllPPCStates();
                bool removed = states.Remove(sessionId);

                if (removed)
                {
                    _cacheService.Set(PPCStatesCache, "Collection", states);
                    _logger.LogInformation("PPC State {SessionId} removed", sessionId);
                }

                // Remove from database
                try
                {
                    _ppcCommandRepository.DeletePPCCommandAsync(sessionId).Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting PPC command {SessionId} from database", sessionId);
                }

                return removed;
            }
        }

        public bool PPCStateExists(int sessionId)
        {
            return GetAllPPCStates().ContainsKey(sessionId);
        }

        /// <summary>
        /// Returns false in three cases: the PPC id is unknown, the target is not in its ids list,
        /// or the repository update fails. In the third case the cache already holds the new state.
        /// </summary>
        public bool UpdatePPCCommandState(int sessionId, int targetSessionId, PPCCommandState state, string message)
        {
            lock (_ppcStatesLock)
            {
                var states = GetAllPPCStates();
                if (!states.ContainsKey(sessionId))
                    return false;

                var ppcState = states[sessionId];
                // ids, idsEtat and idsMess are used as parallel lists, and the position of the
                // target in ids selects the slot in the other two. For example, with ids [7, 9]
                // and target 9, the index is 1, so idsEtat[1] gets the enum's integer value and
                // idsMess[1] gets the message.
                int index = ppcState.ids.IndexOf(targetSessionId);
                if (index == -1)
                    return false;

                // Update in-memory
                ppcState.idsEtat[index] = (int)state;
                ppcState.idsMess[index] = message;

                // Update cache
                _cacheService.Set(PPCStatesCache, "Collection", states);
            }

            // Persist to database
            try
            {
                // The repository receives the same four values directly rather than a converted
                // PPC state, and the call runs after the lock is released.
                _ppcCommandRepository.UpdatePPCCommandStateAsync(sessionId, targetSessionId, (int)state, message).Wait();
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PPC command state for target {TargetId} in PPC {SessionId}",
                    targetSessionId, sessionId);
                return false;
            }
        }

        #endregion

        #region Synchronization Groups Management

        /// <summary>
        /// The refresh timer never touches sync groups, and none of the group methods call a
        /// repository, so groups exist only in the cache.
        /// </summary>
        public Dictionary<string, QuaviZo.sources.ClientSynchroHead> GetAllSyncGroups()
        {
            _cacheService.TryGetValue(SyncGroupsCache, "Collection", out Dictionary<string, QuaviZo.sources.ClientSynchroHead> groups);
            return groups ?? new Dictionary<string, QuaviZo.sources.ClientSynchroHead>();
        }

        public QuaviZo.sources.ClientSynchroHead GetSyncGroup(string name)
        {
            var groups = GetAllSyncGroups();
            return groups.ContainsKey(name) ? groups[name] : null;
        }

        /// <summary>
        /// Replaces the whole group object for that name. Membership changes for a single device go
        /// through AddDeviceToSyncGroup.
        /// </summary>
        public void AddOrUpdateSyncGroup(string name, QuaviZo.sources.ClientSynchroHead group)
        {
            lock (_syncGroupsLock)
            {
                var groups = GetAllSyncGroups();

                if (groups.ContainsKey(name))
                    groups[name] = group;
                else
                {
                    groups.Add(name, group);
                    _logger.LogInformation("Sync Group {Name} added", name);
                }

                _cacheService.Set(SyncGroupsCache, "Collection", groups);
            }
        }

        /// <summary>
        /// Returns false for an unknown name without rewriting the collection.
        /// </summary>
        public bool RemoveSyncGroup(string name)
        {
            lock (_syncGroupsLock)
            {
                var groups = GetAllSyncGroups();
                bool removed = groups.Remove(name);

                if (removed)
                {
                    _cacheService.Set(SyncGroupsCache, "Collection", groups);
                    _logger.LogInformation("Sync Group {Name} removed", name);
                }

                return removed;
            }
        }

        public bool SyncGroupExists(string name)
        {
            return GetAllSyncGroups().ContainsKey(name);
        }

        /// <summary>
        /// Creates the group on demand, then either updates the device with a matching Id or
        /// appends a new one. In both cases IsMaster, ip and LastRequestTime (local now) are set.
        /// refaitListSynchro runs after each call, before the write-back, and the method returns
        /// true on every path.
        /// </summary>
        public bool AddDeviceToSyncGroup(string groupName, int deviceId, bool isMaster, string ipAddress)
        {
            lock (_syncGroupsLock)
            {
                var groups = GetAllSyncGroups();
                if (!groups.ContainsKey(groupName))
                {
                    // Create the group if it doesn't exist
                    var newGroup = new QuaviZo.sources.ClientSynchroHead { GroupName = groupName };
                    groups.Add(groupName, newGroup);
                }

                var group = groups[groupName];

                // Check if device already exists in group
                bool deviceExists = false;
                // The break stops at the first match, so if diffs held two entries with the same
                // Id only the first would change.
                foreach (var device in group.diffs)
                {
                    if (device.Id == deviceId)
                    {
                        device.IsMaster = isMaster;
                        device.LastRequestTime = DateTime.Now;
                        device.ip = ipAddress;
                        deviceExists = true;
                        break;
                    }
                }

                // Add device if it doesn't exist
                if (!deviceExists)
                {
                    var newDevice = new QuaviZo.sources.ClientSynchro
                    {
                        Id = deviceId,
                        IsMaster = isMaster,
                        LastRequestTime = DateTime.Now,
                        ip = ipAddress
                    };

                    group.diffs.Add(newDevice);
                }

                // Refresh list
                group.refaitListSynchro();

                // Update cache
                _cacheService.Set(SyncGroupsCache, "Collection", groups);

                return true;
            }
        }

        /// <summary>
        /// Returns false and leaves the cache unwritten when the group or the device is missing.
        /// Unlike AddDeviceToSyncGroup it never creates anything and leaves IsMaster and ip alone.
        /// </summary>
        public bool UpdateDeviceSyncStatus(string groupName, int deviceId, string currentFile)
        {
            lock (_syncGroupsLock)
            {
                var groups = GetAllSyncGroups();
                if (!groups.ContainsKey(groupName))
                    return false;

                var group = groups[groupName];

                // Find device in group
                bool deviceFound = false;
                foreach (var device in group.diffs)
                {
                    if (device.Id == deviceId)
                    {
                        device.file = currentFile;
                        device.LastRequestTime = DateTime.Now;
                        deviceFound = true;
                        break;
                    }
                }

                if (!deviceFound)
                    return false;

                // Update cache
                _cacheService.Set(SyncGroupsCache, "Collection", groups);

                return true;
            }
        }

        #endregion

        #region Master DB Versions Management

        public Dictionary<int, QuaviZo.sources.MasterDBVersion> GetAllMasterDBVersions()
        {
            _cacheService.TryGetValue(MasterDBVersionsCache, "Collection", out Dictionary<int, QuaviZo.sources.MasterDBVersion> versions);
            return versions ?? new Dictionary<int, QuaviZo.sources.MasterDBVersion>();
        }

        public QuaviZo.sources.MasterDBVersion GetMasterDBVersion(int id)
        {
            var versions = GetAllMasterDBVersions();
            return versions.ContainsKey(id) ? versions[id] : null;
        }

        /// <summary>
        /// The return value tells whether the id already existed. It is true after count and cur
        /// are overwritten in place, and false after a new MasterDBVersion is added from the same
        /// two values. For example, the first call for id 4 returns false and the next returns
        /// true.
        /// </summary>
        public bool UpdateMasterDBVersion(int id, int count, int cur)
        {
            lock (_masterDBVersionsLock)
            {
                var versions = GetAllMasterDBVersions();
                bool exists = versions.ContainsKey(id);

                if (exists)
                {
                    versions[id].count = count;
                    versions[id].cur = cur;
                }
                else
                {
                    versions.Add(id, new QuaviZo.sources.MasterDBVersion(count, cur));
                }

                _cacheService.Set(MasterDBVersionsCache, "Collection", versions);

                return exists;
            }
        }

        public bool MasterDBVersionExists(int id)
        {
            return GetAllMasterDBVersions().ContainsKey(id);
        }

        #endregion

        #region Configuration Management

        public string GetSynchroPullModeName()
        {
            _cacheService.TryGetValue(ConfigurationCache, SynchroPullModeNameKey, out string name);
            return name ?? string.Empty;
        }

        /// <summary>
        /// Returns the DateTime default when the key is missing, because TryGetValue leaves the out
        /// value at its default.
        /// </summary>
        public DateTime GetSynchroPullModeDate()
        {
            _cacheService.TryGetValue(ConfigurationCache, SynchroPullModeDateKey, out DateTime date);
            return date;
        }

        /// <summary>
        /// The name and date are two separate Set calls with no lock, so a reader between them can
        /// see the new name with the previous date.
        /// </summary>
        public void SetSynchroPullMode(string name)
        {
            _cacheService.Set(ConfigurationCache, SynchroPullModeNameKey, name);
            _cacheService.Set(ConfigurationCache, SynchroPullModeDateKey, DateTime.Now);
            _logger.LogInformation("Pull mode set to {Name}", name);
        }

        #endregion

        #region Device-specific Operations

        /// <summary>
        /// Under _sessionsLock, sets averti to 1 on every cached session whose level matches and
        /// writes the collection back. It then makes one level-wide repository call instead of
        /// saving each session. A level with no matching sessions still rewrites the cache and
        /// calls the repository.
        /// </summary>
        public void NotifyScheduleLevel(int scheduleLevel)
        {
            lock (_sessionsLock)
            {
                var sessions = GetAllSessions();
                var affectedSessions = new List<int>();

                // Mark all devices at this schedule level for notification
                foreach (var sessionId in sessions.Keys)
                {
                    if (sessions[sessionId].level == scheduleLevel)
                    {
                        sessions[sessionId].averti = 1;
                        affectedSessions.Add(sessionId);
                    }
                }

                // Update cache
                _cacheService.Set(SessionsCache, "Collection", sessions);

                _logger.LogInformation("Schedule level {Level} marked for notification", scheduleLevel);

                // Update database for all affected sessions
                try
                {
                    _deviceStateRepository.UpdateNotificationStatusForLevelAsync(scheduleLevel).Wait();
                    
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating notification status for level {Level}", scheduleLevel);
                }
            }
        }

        /// <summary>
        /// Has the same shape as UpdateSessionState, applied to averti with any value the caller
        /// gives, including the 1 that NotifyScheduleLevel sets in bulk.
        /// </summary>
        public bool UpdateSessionNotificationStatus(int sessionId, int notificationStatus)
        {
            lock (_sessionsLock)
            {
                var sessions = GetAllSessions();
                if (!sessions.ContainsKey(sessionId))
                    return false;

                // Update in-memory
                sessions[sessionId].averti = notificationStatus;

                // Update cache
                _cacheService.Set(SessionsCache, "Collection", sessions);

                // Update database
                try
                {
                    var deviceState = sessions[sessionId].ToDeviceState();
                    _deviceStateRepository.UpdateDeviceStateAsync(deviceState,true).Wait();
                    
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error persisting notification status for session {SessionId}", sessionId);
                }

                return true;
            }
        }

        #endregion

        #region SyncMaster Operations

        /// <summary>
        /// Returns null until SetSyncMaster has stored an object.
        /// </summary>
        public QuaviZo.sources.synchroInfoMaster GetSyncMaster()
        {
            _cacheService.TryGetValue(SyncMasterCache, SyncMasterKey, out QuaviZo.sources.synchroInfoMaster syncMaster);
            return syncMaster;
        }

        public void SetSyncMaster(QuaviZo.sources.synchroInfoMaster syncMaster)
        {
            _cacheService.Set(SyncMasterCache, SyncMasterKey, syncMaster);
        }

        /// <summary>
        /// Takes no lock. It walks the groups in syncl and the entries in sol, and updates the
        /// first entry whose ids equals sessionId inside a group with that name, setting file and
        /// dts to local now. If several groups share the name, the later ones are searched when the
        /// first has no match. It returns false when there is no master or no match.
        /// </summary>
        public bool UpdateSyncMasterGroupStatus(string groupName, int sessionId, string currentFile)
        {
            var syncMaster = GetSyncMaster();
            if (syncMaster == null)
                return false;

            // Find group in SyncMaster
            foreach (var group in syncMaster.syncl)
            {
                if (group.name == groupName)
                {
                    // Find session in group
                    foreach (var session in group.sol)
                    {
                        if (session.ids == sessionId)
                        {
                            session.file = currentFile;
                            session.dts = DateTime.Now;

                            // Save changes
                            SetSyncMaster(syncMaster);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        #region License Operations

        public List<QuaviZo.sources.TVTServiceLicence> GetLicenses()
        {
            _cacheService.TryGetValue(LicensesCache, LicensesKey, out List<QuaviZo.sources.TVTServiceLicence> licenses);
            return licenses ?? new List<QuaviZo.sources.TVTServiceLicence>();
        }

        /// <summary>
        /// Stores the list as given. A null is accepted, and GetLicenses turns it back into an
        /// empty list.
        /// </summary>
        public void SetLicenses(List<QuaviZo.sources.TVTServiceLicence> licenses)
        {
            _cacheService.Set(LicensesCache, LicensesKey, licenses);
        }

        /// <summary>
        /// Returns the DateTime default if the key is missing.
        /// </summary>
        public DateTime GetLicensesDate()
        {
            _cacheService.TryGetValue(LicensesCache, LicensesDateKey, out DateTime date);
            return date;
        }

        public void SetLicensesDate(DateTime date)
        {
            _cacheService.Set(LicensesCache, LicensesDateKey, date);
        }

        /// <summary>
        /// Returns an empty string when the limit holds or no licenses are cached. It returns a
        /// warning text when the limit is exceeded, and an error text if an exception occurs.
        /// </summary>
        public string CheckLicenseLimits(int level)
        {
            string info = "";

            try
            {
                var licenses = GetLicenses();
                if (licenses == null || licenses.Count == 0)
                    return info;

                // Find licenses for the requested level
                foreach (var license in licenses)
                {
                    // Only the first license whose level matches is checked, and the break below
                    // ends the loop after it.
                    if (license.level == level)
                    {
                        int permittedDevices = license.nbre;

                        // Count current devices with this level
                        int currentDevices = 0;
                        var sessions = GetAllSessions();

                        foreach (var session in sessions.Values)
                        {
                            if (session.level == level)
                            {
                                currentDevices++;
                            }
                        }

                        _logger.LogInformation("License check for level {Level}: max={Max}, active={Active}",
                            level, permittedDevices, currentDevices);

                        // Check if we exceed permitted devices
                        if (currentDevices > permittedDevices + 5)
                        {
                            // The limit allows five devices beyond nbre. For example, with nbre
                            // 10, 15 cached sessions at that level pass and 16 produce this
                            // message. Every cached session counts, whatever its state.
                            info = $" Licence problem: findDevice error inserting Device: too many devices for level {level} max={permittedDevices} active device number={currentDevices}";
                            _logger.LogWarning(info);
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking license limits for level {Level}", level);
                // The message is prefixed, so callers see a non-empty result just as when the
                // limit is exceeded.
                info = "Error checking license limits: " + ex.Message;
            }

            return info;
        }
        #endregion

        #region DoNotUpdate3MasterDbId Operations

        public List<int> GetDoNotUpdateMasterDbIds()
        {
            _cacheService.TryGetValue(ConfigurationCache, DoNotUpdateIdsKey, out List<int> ids);
            return ids ?? new List<int>();
        }

        public void SetDoNotUpdateMasterDbIds(List<int> ids)
        {
            _cacheService.Set(ConfigurationCache, DoNotUpdateIdsKey, ids);
        }

        /// <summary>
        /// Returns true unless the id appears in the stored list, so an empty or missing list
        /// allows every id.
        /// </summary>
        public bool ShouldUpdateMasterId(int id)
        {
            var doNotUpdateIds = GetDoNotUpdateMasterDbIds();
            return doNotUpdateIds == null || !doNotUpdateIds.Contains(id);
        }

        /// <summary>
        /// Get sync classes from cache
        /// </summary>
        public List<QuaviZo.sources.synchronizeClass> GetSyncClasses()
        {
            // A missing or null entry comes back as a new empty list.
            _cacheService.TryGetValue(SyncClassesCache, "Collection", out List<QuaviZo.sources.synchronizeClass> syncClasses);
            return syncClasses ?? new List<QuaviZo.sources.synchronizeClass>();
        }

        /// <summary>
        /// Set sync classes in cache
        /// </summary>
        public void SetSyncClasses(List<QuaviZo.sources.synchronizeClass> syncClasses)
        {
            _cacheService.Set(SyncClassesCache, "Collection", syncClasses);
        }
        #endregion

        #region LANVORIX Data Management

        /// <summary>
        /// Returns the DateTime default if the key is missing. After startup the key holds the
        /// seeded early date until it is set.
        /// </summary>
        public DateTime GetLastLANVORIXDate()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIXDateKey, out DateTime date);
            return date;
        }

        public void SetLastLANVORIXDate(DateTime date)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIXDateKey, date);
        }

        public DateTime GetLastLANVORIX2Date()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2DateKey, out DateTime date);
            return date;
        }

        public void SetLastLANVORIX2Date(DateTime date)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIX2DateKey, date);
        }

        /// <summary>
        /// Each LANVORIX string getter maps missing or null to an empty string, and each setter
        /// stores its value as given, null included.
        /// </summary>
        public string GetLastLANVORIXInfo()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIXInfoKey, out string info);
            return info ?? string.Empty;
        }

        public void SetLastLANVORIXInfo(string info)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIXInfoKey, info);
        }

        public string GetLastEVWFL()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastEVWFLKey, out string fl);
            return fl ?? string.Empty;
        }

        public void SetLastEVWFL(string info)
        {
            _cacheService.Set(LANVORIXDataCache, LastEVWFLKey, info);
        }

        public string GetLastLANVORIX2FL()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2FLKey, out string fl2);
            return fl2 ?? string.Empty;
        }

        public void SetLastLANVORIX2FL(string info)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIX2FLKey, info);
        }

        public string GetLastLANVORIX2a()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2aKey, out string lanvorix2a);
            return lanvorix2a ?? string.Empty;
        }

        public void SetLastLANVORIX2a(string info)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIX2aKey, info);
        }

        public string GetLastLANVORIX2b()
        {
            _cacheService.TryGetValue(LANVORIXDataCache, LastLANVORIX2bKey, out string lanvorix2b);
            return lanvorix2b ?? string.Empty;
        }

        public void SetLastLANVORIX2b(string info)
        {
            _cacheService.Set(LANVORIXDataCache, LastLANVORIX2bKey, info);
        }

        #endregion

        #region State Persistence

        /// <summary>
        /// Load the state from persistence asynchronously
        /// </summary>
        public async Task<bool> LoadStateAsync()
        {
            // Runs the same two refreshes as the timer but without the _refreshInProgress flag, so
            // it can overlap a tick. Because both refreshes swallow their errors, it returns true
            // even when a load failed.
            try
            {
                await RefreshSessionsFromDatabaseAsync();
                await RefreshPPCCommandsFromDatabaseAsync();

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading state");
                return false;
            }
        }

        /// <summary>
        /// Save the state to persistence asynchronously
        /// </summary>
        public async Task<bool> SaveStateAsync()
        {
            // Does no I/O and returns true, since sessions and PPC states are written to their
            // repositories by each mutator and the other state exists only in the cache.
            try
            {
                // State is saved directly to the database by individual methods

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving state");
                return false;
            }
        }

        /// <summary>
        /// Cleanup resources
        /// </summary>
        public void Dispose()
        {
            // Stops further refresh ticks. The cached state stays in the cache service.
            _refreshTimer?.Dispose();
        }

        #endregion
    }
}
