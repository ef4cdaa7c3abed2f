/*
 * Turns the text replies that TV devices send for three commands into a DeviceInfo record.
 * Parse060InfoResponseAsync creates a new DeviceInfo and fills it by testing each trimmed line of
 * the info reply against an else-if chain of prefixes and keywords. Parse066IniFileResponseAsync
 * and Parse092LicenseResponseAsync each take an existing DeviceInfo, such as the one the 060 parse
 * returns, write more fields onto it and return that same instance. The license parser reuses
 * ParseKeyValuePairsAsync for its metadata. All parsing runs synchronously and the async
 * signatures return already completed tasks. The three Parse methods log and rethrow any
 * exception, while the key/value helper logs and returns whatever it has collected so far.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.DeviceInfo.Interfaces;
using NorraRia.Models.DeviceInfo;

namespace NorraRia.Datas.Common.Services.DeviceInfo.Implementations
{
    using DeviceInfo = NorraRia.Models.DeviceInfo.DeviceInfo;

    /// <summary>
    /// Service for parsing device info responses from TV devices.
    /// Handles parsing of 060¤info, 066¤GetIniFile, and 092¤license responses.
    /// </summary>
    public class DeviceInfoParser : IDeviceInfoParser
    {
        /// <summary>
        /// Used for progress messages, raw reply dumps and error reports; the constructor
        /// guarantees it is never null.
        /// </summary>
        private readonly ILogger<DeviceInfoParser> _logger;

        public DeviceInfoParser(ILogger<DeviceInfoParser> logger)
        {
            // Failing here at construction means no later log call can hit a null logger.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Parses the response from 060¤info command.
        /// </summary>
        public async Task<DeviceInfo> Parse060InfoResponseAsync(string response, int deviceId)
        {
            try
            {
                _logger.LogInformation("[DeviceInfoParser] Parsing 060¤info response for device {DeviceId}", deviceId);

                // ===== COMPREHENSIVE RAW RESPONSE LOGGING =====
                _logger.LogInformation("[DeviceInfoParser] ===== RAW RESPONSE START (Device {DeviceId}) =====", deviceId);
                // The whole reply, including any MAC or IP lines, is written at Information level;
                // a null reply is shown as "(null)".
                _logger.LogInformation("{Response}", response ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser] ===== RAW RESPONSE END (Device {DeviceId}, Length: {Length}) =====", deviceId, response?.Length ?? 0);

                // DeviceId and the UTC collection time are set before the empty check, so even an
                // empty reply yields a record carrying both.
                var deviceInfo = new DeviceInfo
                {
                    DeviceId = deviceId,
                    CollectedAt = DateTime.UtcNow
                };

                if (string.IsNullOrWhiteSpace(response))
                {
                    _logger.LogWarning("[DeviceInfoParser] Empty response for device {DeviceId}", deviceId);
                    // An empty or whitespace reply is not an error; the caller gets the record
                    // with only DeviceId and CollectedAt set.
                    return deviceInfo;
                }

                // Parse the 060 response
                // Expected format from CLI:
                // TVSlide4Droid version 2.048
                // TVLauncher version 1.017 - TVService version 2.043
                // Brand: BrandName - Display: 3840x2160 - Hardware Model: ModelName - Hardware: tv
                // Android 9 is running
                // Storage - Internal: 2048MB/3,840MB - USB#1 (Not Present) - USB#2 (Not Present)
                // Screen resolution: 3840x2160 - Display: 10 - DRM: true - DPI: 280.45
                // Audio: 1024 Samples/2 Channels/48000 Hz
                // Timezone: UTC+3:00 - Time: 12.08.2025 10:19 - Last reboot: 256m
                // Device is NOT rooted

                using (var reader = new StringReader(response))
                {
                    string? line;
                    // ReadLine ends a line at \r, \n or \r\n, so both Windows and Unix line
                    // endings split the same way.
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();

                        // Strip control code prefix "!128." from lines
                        if (line.Contains("!") && line.Contains("TVSlide4Droid"))
                        {
                            // Both Contains tests are case-sensitive, but this search ignores
                            // case. idx > 0 means text precedes the app name, so
                            // "!128.TVSlide4Droid version 2.048" becomes "TVSlide4Droid version
                            // 2.048" and then takes the branch below.
                            var idx = line.IndexOf("TVSlide4Droid", StringComparison.OrdinalIgnoreCase);
                            if (idx > 0)
                            {
                                line = line.Substring(idx);
                            }
                        }

                        // Parse app version
                        if (line.StartsWith("TVSlide4Droid", StringComparison.OrdinalIgnoreCase))
                        {
                            var versionIndex = line.IndexOf("version", StringComparison.OrdinalIgnoreCase);
                            if (versionIndex != -1)
                            {
                                // The +7 skips the seven letters of "version". "2.048
                                // Devices.length 08:11:27.:1970:null" is cut at its first space to
                                // give "2.048". When "version" ends the line, Version becomes an
                                // empty string.
                                var versionStr = line.Substring(versionIndex + 7).Trim();
                                // Remove any timestamp info after version number (e.g., "2.048 Devices.length 08:11:27.:1970:null")
                                var spaceIndex = versionStr.IndexOf(' ');
                                if (spaceIndex != -1)
                                {
                                    deviceInfo.Version = versionStr.Substring(0, spaceIndex);
                                }
                                else
                                {
                                    deviceInfo.Version = versionStr;
                                }
                            }
                        }
                        // Parse TVLauncher and TVService versions
                        else if (line.Contains("TVLauncher version"))
                        {
                            // The two regexes run independently on the same line, so "TVLauncher
                            // version 1.017 - TVService version 2.043" sets TVLauncher to "1.017"
                            // and TVService to "2.043". A missing part leaves its field unchanged.
                            // [\d.]+ stops at the first other character, so "1.017-beta" yields
                            // "1.017".
                            var match = Regex.Match(line, @"TVLauncher version ([\d.]+)");
                            if (match.Success)
                            {
                                deviceInfo.TVLauncher = match.Groups[1].Value;
                            }

                            match = Regex.Match(line, @"TVService version ([\d.]+)");
                            if (match.Success)
                            {
                                deviceInfo.TVService = match.Groups[1].Value;
                            }
                        }
                        // Parse hardware info
                        else if (line.Contains("Hardware Model:"))
                        {
                            // Segments are split on " - ", then each on its first ": ". Segments
                            // without ": " are ignored. "Hardware Model" and "Hardware" both write
                            // Hardware, so the later one wins: "Brand: BrandName - Display:
                            // 3840x2160 - Hardware Model: ModelName - Hardware: tv" leaves
                            // Hardware as "tv".
                            var parts = line.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var part in parts)
                            {
                                var keyValue = part.Split(new[] { ": " }, 2, StringSplitOptions.None);
                                if (keyValue.Length == 2)
                                {
                                    var key = keyValue[0].Trim();
                                    var value = keyValue[1].Trim();

                                    if (key.Equals("Brand", StringComparison.OrdinalIgnoreCase))
                                        deviceInfo.Brand = value;
                                    else if (key.Equals("Display", StringComparison.OrdinalIgnoreCase))
                                        deviceInfo.Display = value;
                                    else if (key.Equals("Hardware", StringComparison.OrdinalIgnoreCase))
                                        deviceInfo.Hardware = value;
                                    else if (key.Equals("Hardware Model", StringComparison.OrdinalIgnoreCase))
                                        deviceInfo.Hardware = value;
                                }
                            }
                        }
                        // Parse Android version
                        else if (line.Contains("Android") && (line.Contains("version") || line.Contains("is running")))
                        {
                            // The regex takes the first position that matches. In "Android 9 is
                            // running" the "Android" alternative matches at the start and gives
                            // "9". In "Android version 9.0" the "Android" alternative fails
                            // because a letter follows the space, so "version 9.0" matches and
                            // gives "9.0".
                            var match = Regex.Match(line, @"(?:version|Android) ([\d.]+)");
                            if (match.Success)
                            {
                                deviceInfo.AndroidVersion = match.Groups[1].Value;
                            }
                        }
                        // Parse MAC address
                        else if (line.StartsWith("MAC:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(4) drops the four characters of "MAC:"; the prefix test
                            // ignores case.
                            deviceInfo.MacAddress = line.Substring(4).Trim();
                        }
                        // Parse IP addresses
                        else if (line.StartsWith("Internal IP:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(12) drops the twelve characters of "Internal IP:". Only
                            // the text before the first " - " is kept as IpAddress.
                            var parts = line.Substring(12).Split(new[] { " - " }, StringSplitOptions.None);
                            if (parts.Length > 0)
                            {
                                deviceInfo.IpAddress = parts[0].Trim();
                            }
                        }
                        // Parse storage
                        else if (line.Contains("Storage - Internal:"))
                        {
                            // The MB values are converted to bytes with long arithmetic.
                            // "Internal: 2048MB/3,840MB" gives AvailableStorage 2048×1024×1024 =
                            // 2,147,483,648. The total "3,840" has its comma removed and gives
                            // 3840×1024×1024 = 4,026,531,840. The pattern allows a single comma
                            // group in the total.
                            var match = Regex.Match(line, @"(\d+)MB/(\d+(?:,\d+)?)MB");
                            if (match.Success)
                            {
                                if (long.TryParse(match.Groups[1].Value, out var avail))
                                {
                                    deviceInfo.AvailableStorage = avail * 1024 * 1024;
                                }
                                var total = match.Groups[2].Value.Replace(",", "");
                                if (long.TryParse(total, out var totalNum))
                                {
                                    deviceInfo.TotalStorage = totalNum * 1024 * 1024;
                                }
                            }
                        }
                        // Parse screen resolution
                        else if (line.StartsWith("Screen resolution:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Takes the first WIDTHxHEIGHT on the line, so "Screen resolution:
                            // 3840x2160 - Display: 10 - DRM: true" gives "3840x2160".
                            var match = Regex.Match(line, @"(\d+x\d+)");
                            if (match.Success)
                            {
                                deviceInfo.ScreenResolution = match.Groups[1].Value;
                            }
                            // Substring(19) drops the 18-character prefix and one following
                            // character. The trimmed line must be longer than 18 characters,
                            // otherwise Substring throws and the outer catch logs and rethrows.
                            deviceInfo.RawScreenResolution = line.Substring(19);
                        }
                        // Parse audio
                        else if (line.StartsWith("Audio:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(7) drops "Audio: " and stores the rest unsplit, for
                            // example "1024 Samples/2 Channels/48000 Hz". The trimmed line must be
                            // at least 7 characters long.
                            deviceInfo.RawAudio = line.Substring(7);
                        }
                        // Parse timezone
                        else if (line.StartsWith("Timezone:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(10) drops "Timezone: " and stores the remainder, including
                            // the time and last-reboot segments, as one raw string.
                            deviceInfo.RawTimezone = line.Substring(10);
                        }
                        // Parse network
                        else if (line.StartsWith("Network connection", StringComparison.OrdinalIgnoreCase))
                        {
                            // Extracts the interface name between the parentheses
                            var protocolMatch = line.IndexOf('(');
                            // Uses the first '(' and the first ')'. A line such as "Network
                            // connection (X)" stores "X". If either bracket is missing or ')'
                            // comes first, RawLanInfo stays unchanged.
                            var protocolEnd = line.IndexOf(')');
                            if (protocolMatch != -1 && protocolEnd != -1 && protocolEnd > protocolMatch)
                            {
                                deviceInfo.RawLanInfo = line.Substring(protocolMatch + 1, protocolEnd - protocolMatch - 1);
                            }
                        }
                        // Parse root status
                        else if (line.Contains("Device is") && line.Contains("rooted"))
                        {
                            // Any line containing both "Device is" and "rooted" sets the flag. It
                            // is false only when "NOT rooted" appears, in any case, so "Device is
                            // not rooted" gives false and "Device is rooted" gives true.
                            deviceInfo.IsRooted = !line.Contains("NOT rooted", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }

                // Logs the value of every field the 060 parse can set; the ?? shows a null field
                // as "(null)". IsRooted and the storage sizes are not part of this dump.
                _logger.LogInformation("[DeviceInfoParser] ===== PARSED VALUES (Device {DeviceId}) =====", deviceId);
                _logger.LogInformation("[DeviceInfoParser]   Version: {Version}", deviceInfo.Version ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   Brand: {Brand}", deviceInfo.Brand ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   Display: {Display}", deviceInfo.Display ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   Hardware: {Hardware}", deviceInfo.Hardware ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   AndroidVersion: {AndroidVersion}", deviceInfo.AndroidVersion ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   TVLauncher: {TVLauncher}", deviceInfo.TVLauncher ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   TVService: {TVService}", deviceInfo.TVService ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   MacAddress: {MacAddress}", deviceInfo.MacAddress ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   IpAddress: {IpAddress}", deviceInfo.IpAddress ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   ScreenResolution: {ScreenResolution}", deviceInfo.ScreenResolution ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   RawScreenResolution: {RawScreenResolution}", deviceInfo.RawScreenResolution ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   RawAudio: {RawAudio}", deviceInfo.RawAudio ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   RawTimezone: {RawTimezone}", deviceInfo.RawTimezone ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser]   RawLanInfo: {RawLanInfo}", deviceInfo.RawLanInfo ?? "(null)");
                _logger.LogInformation("[DeviceInfoParser] ===== END PARSED VALUES =====");
                
                // Task.FromResult is already completed, so this await returns at once and the
                // whole method runs synchronously.
                return await Task.FromResult(deviceInfo);
            }
            catch (Exception ex)
            {
                // The exception is logged with the device id, and the bare throw keeps the
                // original stack trace for the caller.
                _logger.LogError(ex, "[DeviceInfoParser] Error parsing 060¤info response for device {DeviceId}", deviceId);
                throw;
            }
        }

        /// <summary>
        /// Parses the response from 066¤GetIniFile command.
        /// The response contains the raw INI file content as text.
        /// </summary>
        public async Task<DeviceInfo> Parse066IniFileResponseAsync(string response, DeviceInfo deviceInfo)
        {
            try
            {
                // Adds INI data to the given DeviceInfo, which must not be null. It stores the raw
                // text with its byte size and hash, then copies a fixed set of known keys into
                // typed fields.
                _logger.LogDebug("[DeviceInfoParser] Parsing 066¤GetIniFile response for device {DeviceId}", deviceInfo.DeviceId);

                if (string.IsNullOrWhiteSpace(response))
                {
                    // An empty reply returns the record untouched, so any earlier INI values on it
                    // survive.
                    _logger.LogWarning("[DeviceInfoParser] Empty INI file response for device {DeviceId}", deviceInfo.DeviceId);
                    return deviceInfo;
                }

                // Store raw INI file content
                deviceInfo.IniFileContent = response;
                // The size counts UTF-8 bytes, not characters, so a non-ASCII character such as
                // "ä" adds 2.
                deviceInfo.IniFileSize = System.Text.Encoding.UTF8.GetByteCount(response);

                // Calculate SHA256 hash
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    // The hash covers the reply exactly as received. BitConverter writes
                    // "AB-CD-..." and the dashes are removed, so the result is 64 lowercase hex
                    // characters.
                    var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(response));
                    deviceInfo.IniFileHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }

                // Parse common INI values into DeviceInfo fields
                // Format: "KeyName=Value\r\n"
                var iniDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Section headers are skipped, so keys from all sections share one
                // case-insensitive dictionary. A key repeated anywhere keeps its last value.
                using (var reader = new StringReader(response))
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();

                        // Skip empty lines and section headers
                        if (string.IsNullOrEmpty(line) || line.StartsWith("["))
                            continue;

                        var equalIndex = line.IndexOf('=');
                        // equalIndex > 0 rejects lines with an empty key. The upper bound rejects
                        // lines that end with '=', so "Key=" is skipped and the matching field
                        // keeps its previous value.
                        if (equalIndex > 0 && equalIndex < line.Length - 1)
                        {
                            var key = line.Substring(0, equalIndex).Trim();
                            var value = line.Substring(equalIndex + 1).Trim();
                            iniDict[key] = value;
                        }
                    }
                }

                // Extract known INI fields
                if (iniDict.TryGetValue("ScreenOrientation", out var orientationStr) && 
                    int.TryParse(orientationStr, out var orientation))
                {
                    // Each numeric field is set only when its key exists and int.TryParse
                    // succeeds; a non-numeric value leaves the field as it was.
                    deviceInfo.ScreenOrientation = orientation;
                }

                if (iniDict.TryGetValue("CacheUpdateDelay", out var cacheDelayStr) && 
                    int.TryParse(cacheDelayStr, out var cacheDelay))
                {
                    deviceInfo.CacheUpdateDelay = cacheDelay;
                }

                if (iniDict.TryGetValue("StreamExoplayer", out var streamExoStr) && 
                    int.TryParse(streamExoStr, out var streamExo))
                {
                    deviceInfo.StreamExoplayer = streamExo;
                }

                if (iniDict.TryGetValue("DisableExoplayer", out var disableExoStr) && 
                    int.TryParse(disableExoStr, out var disableExo))
                {
                    deviceInfo.DisableExoplayer = disableExo;
                }

                if (iniDict.TryGetValue("VideoRenderMode", out var videoRenderStr) && 
                    int.TryParse(videoRenderStr, out var videoRender))
                {
                    deviceInfo.VideoRenderMode = videoRender;
                }

                if (iniDict.TryGetValue("DisableWebSocket", out var disableWsStr) && 
                    int.TryParse(disableWsStr, out var disableWs))
                {
                    deviceInfo.DisableWebSocket = disableWs;
                }

                if (iniDict.TryGetValue("EnableWebSocketServer", out var enableWsServerStr) && 
                    int.TryParse(enableWsServerStr, out var enableWsServer))
                {
                    deviceInfo.EnableWebSocketServer = enableWsServer;
                }

                // WebSocketServer is copied as text with no parsing or validation.
                if (iniDict.TryGetValue("WebSocketServer", out var wsServer))
                {
                    deviceInfo.WebSocketServer = wsServer;
                }

                // Extract user variables
                if (iniDict.TryGetValue("UserVariable0", out var uv0))
                    deviceInfo.UserVariable0 = uv0;
                // UserVariable0 through UserVariable8 are copied as text whenever present, even
                // when the value is empty after trimming is impossible here because empty values
                // were already skipped; absent keys leave their fields unchanged.
                if (iniDict.TryGetValue("UserVariable1", out var uv1))
                    deviceInfo.UserVariable1 = uv1;
                if (iniDict.TryGetValue("UserVariable2", out var uv2))
                    deviceInfo.UserVariable2 = uv2;
                if (iniDict.TryGetValue("UserVariable3", out var uv3))
                    deviceInfo.UserVariable3 = uv3;
                if (iniDict.TryGetValue("UserVariable4", out var uv4))
                    deviceInfo.UserVariable4 = uv4;
                if (iniDict.TryGetValue("UserVariable5", out var uv5))
                    deviceInfo.UserVariable5 = uv5;
                if (iniDict.TryGetValue("UserVariable6", out var uv6))
                    deviceInfo.UserVariable6 = uv6;
                if (iniDict.TryGetValue("UserVariable7", out var uv7))
                    deviceInfo.UserVariable7 = uv7;
                if (iniDict.TryGetValue("UserVariable8", out var uv8))
                    deviceInfo.UserVariable8 = uv8;

                // Only the first 8 hex characters of the hash are logged. KeyCount is the number
                // of distinct keys read, including keys that map to no field.
                _logger.LogInformation("[DeviceInfoParser] Successfully parsed INI file for device {DeviceId}: {Size} bytes, hash={Hash}, {KeyCount} config values extracted", 
                    deviceInfo.DeviceId, deviceInfo.IniFileSize, deviceInfo.IniFileHash?.Substring(0, 8), iniDict.Count);

                return await Task.FromResult(deviceInfo);
            }
            catch (Exception ex)
            {
                // Logged with the device id and rethrown so the caller can decide whether to keep
                // the partly filled record.
                _logger.LogError(ex, "[DeviceInfoParser] Error parsing 066¤GetIniFile response for device {DeviceId}", deviceInfo.DeviceId);
                throw;
            }
        }

        /// <summary>
        /// Parses the response from 092¤license command.
        /// </summary>
        public async Task<DeviceInfo> Parse092LicenseResponseAsync(string response, DeviceInfo deviceInfo)
        {
            try
            {
                // Stores the whole trimmed reply as LicenseKey, including any metadata lines, then
                // reads optional metadata from the same text.
                _logger.LogDebug("[DeviceInfoParser] Parsing 092¤license response for device {DeviceId}", deviceInfo.DeviceId);

                if (string.IsNullOrWhiteSpace(response))
                {
                    // An empty reply leaves all license fields on the record unchanged.
                    _logger.LogWarning("[DeviceInfoParser] Empty license response for device {DeviceId}", deviceInfo.DeviceId);
                    return deviceInfo;
                }

                // Store raw license response
                deviceInfo.LicenseKey = response.Trim();

                // License response may include additional metadata
                var parsedValues = await ParseKeyValuePairsAsync(response);

                // Key lookup ignores case because the helper's dictionary uses OrdinalIgnoreCase,
                // so "LicenseType=..." matches too. An absent key leaves the field unchanged.
                if (parsedValues.TryGetValue("licenseType", out var licenseType))
                {
                    deviceInfo.LicenseType = licenseType;
                }

                if (parsedValues.TryGetValue("expiration", out var expiration))
                {
                    // DateTime.TryParse uses the current culture. An unparseable value leaves
                    // LicenseExpiration unchanged.
                    if (DateTime.TryParse(expiration, out var expirationDate))
                    {
                        deviceInfo.LicenseExpiration = expirationDate;
                    }
                }

                _logger.LogInformation("[DeviceInfoParser] Successfully parsed license for device {DeviceId}", deviceInfo.DeviceId);

                // Returns the same instance that was passed in, now carrying the license fields.
                return await Task.FromResult(deviceInfo);
            }
            catch (Exception ex)
            {
                // Same log-and-rethrow handling as the other parse methods.
                _logger.LogError(ex, "[DeviceInfoParser] Error parsing 092¤license response for device {DeviceId}", deviceInfo.DeviceId);
                throw;
            }
        }

        /// <summary>
        /// Parses key=value pairs from a response string.
        /// </summary>
        public async Task<Dictionary<string, string>> ParseKeyValuePairsAsync(string response)
        {
            // The dictionary ignores key case and is returned in every case, empty on blank input
            // and partly filled on failure.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(response))
            {
                // Blank input gives an empty dictionary without logging anything.
                return result;
            }

            try
            {
                // Split by lines
                var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles \r\n, \n and \r
                // endings and drops blank lines.
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrEmpty(trimmedLine)) continue;

                    if (trimmedLine.Contains('='))
                    {
                        var parts = trimmedLine.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();
                            var value = parts[1].Trim();
                            result[key] = value;
                        }
                    }
                    else if (trimmedLine.Contains(':'))
                    {
                        // Lines without '=' split at their first ':', so "time: 10:19" gives key
                        // "time" and value "10:19". Lines with neither separator are ignored.
                        var parts = trimmedLine.Split(new[] { ':' }, 2);
                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();
                            var value = parts[1].Trim();
                            result[key] = value;
                        }
                    }
                }

                // Task.FromResult makes this synchronous work look asynchronous; the await
                // completes at once.
                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Unlike the three Parse methods, this helper does not rethrow. It logs the error
                // and returns the pairs collected before the failure.
                _logger.LogError(ex, "[DeviceInfoParser] Error parsing key-value pairs");
                return result;
            }
        }
    }
}
