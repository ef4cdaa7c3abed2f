/*
 * Reads file-based settings and manages a few on-disk areas: license counts from an XML file, a
 * comma-separated list of master-database ids to skip, and synchronization groups from a delimited
 * string. It also empties the "trans" media directories, stores and reads per-device key files
 * under MediasDir/misc/keys, and returns the raw IPX800 config file. Master DB version updates and
 * the skip list are passed to a state manager fetched from ServiceLocator on each call. Public
 * methods catch their own exceptions, log them and return an empty list, empty string, false or
 * error text instead of throwing. The two private reset helpers log and rethrow, so the reset
 * methods can turn the first failure into an error message. Paths come from a rootPath argument or
 * from the injected TVToolsDir and MediasDir.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.DatabasesDevices.Interfaces;
using NorraRia.Data.Infrastructure;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly IConfigurationRepository _configRepository;
        private readonly IDeviceCryptographicService _cryptoService;
        private readonly ILogger<ConfigurationService> _logger;
        private readonly ITVToolsConfiguration _tvToolsConfiguration;

        public ConfigurationService(
            IConfigurationRepository configRepository,
            IDeviceCryptographicService cryptoService,
            ITVToolsConfiguration tvToolsConfiguration,
            ILogger<ConfigurationService> logger)
        {
            // Every dependency is required, so a null argument fails at construction with
            // ArgumentNullException rather than later at first use.
            _configRepository = configRepository ?? throw new ArgumentNullException(nameof(configRepository));
            _cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
            _tvToolsConfiguration = tvToolsConfiguration ?? throw new ArgumentNullException(nameof(tvToolsConfiguration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns an empty list when the file is missing, unreadable or has no license text. The
        /// relative path is one backslash-separated segment joined under rootPath.
        /// </summary>
        public async Task<List<TVTServiceLicence>> GetLicensesAsync(string rootPath)
        {
            var licences = new List<TVTServiceLicence>();

            try
            {
                // Load license configuration from XML file
                string licenseFile = Path.Combine(rootPath, @"prive\dotnet\QuaviZoScanner\licences.xml");
                _logger.LogInformation("Loading licenses from " + licenseFile);

                if (!File.Exists(licenseFile))
                {
                    _logger.LogWarning("License file " + licenseFile + " not found");
                    return licences;
                }

                // Deserialize the license file
                var generalParams = await DeserializeObjectAsync<GeneralParams>(licenseFile);
                
                // DeserializeObjectAsync returns a default-constructed object on a read or parse
                // error, not null. This check therefore also depends on command6 being empty in
                // that case.
                if (generalParams == null || string.IsNullOrEmpty(generalParams.command6))
                {
                    _logger.LogWarning("No license information found in configuration file");
                    return licences;
                }

                // Parse the license information
                int totalLicenses = 0;
                // Entries are separated by '¤' and the fields within an entry by ','. For example
                // "1,5¤2,10" yields level 1 with nbre 5 and level 2 with nbre 10, for a logged
                // total of 15.
                string[] licensesStr = generalParams.command6.Split('¤');

                foreach (string licenseStr in licensesStr)
                {
                    if (!string.IsNullOrEmpty(licenseStr))
                    {
                        string[] parts = licenseStr.Split(',');
                        // Entries with fewer than two fields are skipped without logging. Fields
                        // after the second are ignored.
                        if (parts.Length >= 2)
                        {
                            // The per-entry try means a bad entry such as "a,3" is logged and
                            // skipped while later entries still load. int.Parse throws on
                            // non-numeric or out-of-range text.
                            try
                            {
                                int level = int.Parse(parts[0]);
                                int nbre = int.Parse(parts[1]);

                                var licence = new TVTServiceLicence
                                {
                                    level = level,
                                    nbre = nbre
                                };

                                // totalLicenses is only used in the summary log line.
                                totalLicenses += licence.nbre;
                                licences.Add(licence);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error parsing license entry: " + licenseStr);
                            }
                        }
                    }
                }

                _logger.LogInformation($"Loaded {licences.Count} license types with {totalLicenses} total licenses");
                
                return licences;
            }
            catch (Exception ex)
            {
                // Entries added before a failure outside the per-entry try are still returned.
                _logger.LogError(ex, "Error loading licenses");
                return licences;
            }
        }

        /// <summary>
        /// Returns positive integers from a comma-separated text file under rootPath. A missing
        /// file or a read error gives an empty list.
        /// </summary>
        public async Task<List<int>> GetDoNotUpdateMasterDbIdsAsync(string rootPath)
        {
            var doNotUpdateIds = new List<int>();

            try
            {
                string doNotUpdateFile = Path.Combine(rootPath, @"nv\doNotUpdateMasterDb.txt");
                _logger.LogInformation("Loading do-not-update IDs from " + doNotUpdateFile);

                if (!File.Exists(doNotUpdateFile))
                {
                    _logger.LogWarning("Do-not-update file " + doNotUpdateFile + " not found");
                    return doNotUpdateIds;
                }

                string doNotUpdateContent = await File.ReadAllTextAsync(doNotUpdateFile);
                string[] idsStr = doNotUpdateContent.Split(',');

                foreach (string idStr in idsStr)
                {
                    // int.TryParse with default styles accepts surrounding whitespace, so "3,
                    // 7,x,-2\n" yields [3, 7]. Non-numbers, zero and negatives are dropped, and
                    // duplicates are kept.
                    if (int.TryParse(idStr, out int id) && id > 0)
                    {
                        doNotUpdateIds.Add(id);
                    }
                }

                _logger.LogInformation($"Loaded {doNotUpdateIds.Count} do-not-update IDs");
                return doNotUpdateIds;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading do-not-update IDs");
                return doNotUpdateIds;
            }
        }

        /// <summary>
        /// No await occurs, so this runs synchronously and returns a completed task. Null or empty
        /// settings return an empty container.
        /// </summary>
        public async Task<synchroInfoMaster> ParseSynchronizationSettingsAsync(string settings)
        {
            var syncl = new synchroInfoMaster();

            try
            {
                if (string.IsNullOrEmpty(settings))
                {
                    return syncl;
                }

                // Parse the synchronization settings
                // Groups separated by '¤', within each group: name then device IDs separated by ','
                string[] syncGroups = settings.Split('¤');

                foreach (var syncGroup in syncGroups)
                {
                    string[] syncIds = syncGroup.Split(',');

                    // A group needs at least three fields, a name plus two more, to be considered.
                    // For "A,1,2¤B,5", group B is skipped, and so is the empty piece left by a
                    // trailing '¤'.
                    if (syncIds.Length < 3)
                    {
                        continue;
                    }

                    var sync = new synchroInfo
                    {
                        name = syncIds[0]
                    };

                    bool hasDevices = false;

                    _logger.LogInformation("Processing sync group: " + sync.name);

                    // Parse IDs (starting from index 1)
                    for (int i = 1; i < syncIds.Length; i++)
                    {
                        // Non-numeric or non-positive ids are ignored. "C,0,x" passes the length
                        // check but adds nothing.
                        if (int.TryParse(syncIds[i], out int id) && id > 0)
                        {
                            var oneSync = new synchroInfoOne
                            {
                                ids = id,
                                dts = DateTime.Now
                            };
                            sync.sol.Add(oneSync);
                            hasDevices = true;
                            
                            _logger.LogInformation("Added device ID " + id + " to sync group " + sync.name);
                        }
                    }

                    // Groups whose ids were all rejected are left out of the result.
                    if (hasDevices)
                    {
                        syncl.syncl.Add(sync);
                    }
                }

                return syncl;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error parsing synchronization settings");
                return syncl;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and then deserializes from a StringReader. On any
        /// failure it logs and returns new T(). It returns null only when the deserialized root
        /// cannot be cast to T.
        /// </summary>
        private async Task<T?> DeserializeObjectAsync<T>(string filename) where T : class, new()
        {
            try
            {
                using (var reader = new StreamReader(filename))
                {
                    string contents = await reader.ReadToEndAsync();
                    var serializer = new XmlSerializer(typeof(T));
                    using (var stringReader = new StringReader(contents))
                    {
                        return serializer.Deserialize(stringReader) as T;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deserializing object from " + filename);
                return new T();
            }
        }
        /// <summary>
        /// The steps run in order, and ResetDirectoryAsync and ResetFileAsync rethrow on error. The
        /// first failure skips the remaining steps and is returned as text, while directories
        /// already reset stay empty. Callers can tell success only by the exact "OK RAZServer"
        /// string.
        /// </summary>
        public async Task<string> ResetServerAsync()
        {
            try
            {
                _logger.LogInformation("Resetting server (trans directories)");

                string transPath = Path.Combine(_tvToolsConfiguration.MediasDir, "trans");

                // Reset directories
                await ResetDirectoryAsync(Path.Combine(transPath, "designs"));
                await ResetDirectoryAsync(Path.Combine(transPath, "groups"));
                await ResetDirectoryAsync(Path.Combine(transPath, "schedules"));
                await ResetDirectoryAsync(Path.Combine(transPath, "misc"));

                // Remove specific files
                await ResetFileAsync(Path.Combine(transPath, "startDatasCollector.txt"));
                await ResetFileAsync(Path.Combine(transPath, "startPullMode.txt"));

                _logger.LogInformation("Server reset completed successfully");
                return "OK RAZServer";
            }
            catch (Exception ex)
            {
                string errorMsg = "Error resetting server: " + ex.Message;
                _logger.LogError(ex, errorMsg);
                return errorMsg;
            }
        }

        /// <summary>
        /// Deletes and recreates the whole trans tree, so the four subdirectories reset by
        /// ResetServerAsync are removed too and not recreated. Success is signalled only by the
        /// exact "OK RAZAllServer" string.
        /// </summary>
        public async Task<string> ResetAllServerAsync()
        {
            try
            {
                _logger.LogInformation("Resetting all server (entire trans directory)");

                // Reset entire trans directory
                string transPath = Path.Combine(_tvToolsConfiguration.MediasDir, "trans");
                await ResetDirectoryAsync(transPath);

                _logger.LogInformation("Complete server reset completed successfully");
                return "OK RAZAllServer";
            }
            catch (Exception ex)
            {
                string errorMsg = "Error resetting all server: " + ex.Message;
                _logger.LogError(ex, errorMsg);
                return errorMsg;
            }
        }

        /// <summary>
        /// No await occurs, so this runs synchronously. It returns false only when the state
        /// manager is unavailable or the call throws.
        /// </summary>
        public async Task<bool> UpdateMasterDBVersionAsync(int id, int count, int currentVersion)
        {
            try
            {
                _logger.LogInformation("Updating Master DB Version: id={Id}, count={Count}, currentVersion={CurrentVersion}", 
                    id, count, currentVersion);

                var stateManager = ServiceLocator.Get<ITVTStateManager>();
                if (stateManager == null)
                {
                    _logger.LogWarning("TVTStateManager not available, cannot update master DB version");
                    return false;
                }

                bool result = stateManager.UpdateMasterDBVersion(id, count, currentVersion);
                // The bool from the state manager only chooses the log wording "Updated" or
                // "Added"; the method returns true either way.
                _logger.LogInformation("Master DB Version update result: {Result}", result ? "Updated" : "Added");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating master DB version");
                return false;
            }
        }

        /// <summary>
        /// GetDoNotUpdateMasterDbIdsAsync never throws and returns an empty list on a missing or
        /// unreadable file. That empty list is still passed to SetDoNotUpdateMasterDbIds.
        /// </summary>
        public async Task LoadDoNotUpdateMasterDbAsync()
        {
            try
            {
                var stateManager = ServiceLocator.Get<ITVTStateManager>();
                if (stateManager == null)
                {
                    _logger.LogWarning("TVTStateManager not available, cannot load do-not-update IDs");
                    return;
                }

                var doNotUpdateIds = await GetDoNotUpdateMasterDbIdsAsync(_tvToolsConfiguration.TVToolsDir);
                stateManager.SetDoNotUpdateMasterDbIds(doNotUpdateIds);
                _logger.LogInformation("Loaded {Count} do-not-update master DB IDs", doNotUpdateIds.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading do-not-update master DB IDs");
            }
        }

        /// <summary>
        /// Returns the file content as raw text without parsing it. A missing file and a read error
        /// both give an empty string, just as an empty file would.
        /// </summary>
        public async Task<string> GetIpx800ConfigAsync()
        {
            try
            {
                // Load IPX800 configuration from XML file
                string configFile = Path.Combine(_tvToolsConfiguration.TVToolsDir, "prive", "dotnet", "TVTBooking", "IPX800", "config.xml");
                _logger.LogInformation("Loading IPX800 configuration from {ConfigFile}", configFile);

                if (!File.Exists(configFile))
                {
                    _logger.LogWarning("IPX800 configuration file not found: {ConfigFile}", configFile);
                    return string.Empty;
                }

                // Read the file content
                string configContent = await File.ReadAllTextAsync(configFile);
                
                return configContent;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading IPX800 configuration");
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes to MediasDir/misc/keys/ID{deviceId}.xml, so device 42 goes to ID42.xml, the same
        /// path GetDeviceKeyAsync reads. An existing file is overwritten.
        /// </summary>
        public async Task SaveDeviceKeyAsync(int deviceId, string keyData)
        {
            try
            {
                // Invalid input is only logged; like write errors, it never reaches the caller, so
                // a completed task does not confirm the key was saved.
                if (deviceId <= 0 || string.IsNullOrEmpty(keyData))
                {
                    _logger.LogWarning("Invalid parameters for saving device key: deviceId={DeviceId}", deviceId);
                    return;
                }

                // Create the key file path
                string keyPath = Path.Combine(_tvToolsConfiguration.MediasDir, "misc", "keys", $"ID{deviceId}.xml");
                
                _logger.LogInformation("Saving device key for device {DeviceId} to {KeyPath}", deviceId, keyPath);
                
                // Ensure the directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
                
                // Save the key data
                await File.WriteAllTextAsync(keyPath, keyData);
                
                _logger.LogInformation("Device key saved successfully for device {DeviceId}", deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving device key for device {DeviceId}", deviceId);
            }
        }

        /// <summary>
        /// A non-positive id, a missing file and a read error all return an empty string, as an
        /// empty key file would.
        /// </summary>
        public async Task<string> GetDeviceKeyAsync(int deviceId)
        {
            try
            {
                if (deviceId <= 0)
                {
                    _logger.LogWarning("Invalid deviceId for getting device key: {DeviceId}", deviceId);
                    return string.Empty;
                }

                // Construct the path to the device key file
                string keyPath = Path.Combine(_tvToolsConfiguration.MediasDir, "misc", "keys", $"ID{deviceId}.xml");
                
                _logger.LogInformation("Getting device key for device {DeviceId} from {KeyPath}", deviceId, keyPath);
                
                if (!File.Exists(keyPath))
                {
                    _logger.LogWarning("Device key file not found for device {DeviceId}", deviceId);
                    return string.Empty;
                }
                
                // Read the key data
                string keyData = await File.ReadAllTextAsync(keyPath);
                
                return keyData;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting device key for device {DeviceId}", deviceId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Leaves an empty directory whether or not it existed before. The recursive delete removes
        /// all contents first.
        /// </summary>
        private async Task ResetDirectoryAsync(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
                Directory.CreateDirectory(directoryPath);
                // Awaiting a completed task does no work; the deletion and creation above are
                // synchronous.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting directory: {DirectoryPath}", directoryPath);
                // Rethrowing after logging lets the reset methods stop at the first failure and
                // report it.
                throw;
            }
        }

        /// <summary>
        /// A missing file is not an error; the method simply does nothing.
        /// </summary>
        private async Task ResetFileAsync(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting file: {FilePath}", filePath);
                throw;
            }
        }
    }
}
