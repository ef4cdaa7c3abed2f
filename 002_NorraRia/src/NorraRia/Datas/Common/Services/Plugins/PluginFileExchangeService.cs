/*
 * Runs plugin service calls through JSON files in a PluginExchange folder under the given base
 * path, and also gives plugins in-process delegates for logging, URL and XML checks and
 * file-existence tests. The plugin's SendRequestAsync writes a req_ file and registers a
 * TaskCompletionSource under a fresh Guid. It then starts a background task that runs the named
 * operation, writes a matching res_ file and completes that source. GetResponseAsync waits up to
 * 30 seconds on the pending source; when the Guid is no longer pending, it reads the res_ file
 * from disk instead. The constructor deletes the folder's .json files, and CleanupOldFiles removes
 * those older than an hour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PluginInterfaces = TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// File-based exchange service for plugin isolated context communication
    /// </summary>
    public class PluginFileExchangeService
    {
        private readonly ILogger<PluginFileExchangeService> _logger;
        private readonly string _exchangeDirectory;
        /// <summary>
        /// Holds one entry per request still in flight, keyed by the Guid handed to the plugin.
        /// WriteRequestAsync adds the entry; ProcessRequestAsync removes it on completion or write
        /// failure, and ReadResponseAsync removes it on timeout.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<PluginInterfaces.ServiceResponse>> _pendingRequests;
        /// <summary>
        /// Used both to write request and response files and to read response files back, so the
        /// two directions share one format; case-insensitive names let property casing differ when
        /// a file is read.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly IServiceProvider _serviceProvider;

        public PluginFileExchangeService(
            ILogger<PluginFileExchangeService> logger,
            string tvToolsBlazorPath,
            IServiceProvider serviceProvider = null)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;

            // Use the provided TVToolsBlazor path
            if (string.IsNullOrEmpty(tvToolsBlazorPath))
            {
                // An empty string is rejected here too, with ArgumentNullException, before any
                // directory work is attempted.
                throw new ArgumentNullException(nameof(tvToolsBlazorPath), "TVToolsBlazor path must be provided");
            }

            // For example, a base path of C:\app gives C:\app\PluginExchange; request and response
            // files are created flat in this one folder.
            _exchangeDirectory = Path.Combine(tvToolsBlazorPath, "PluginExchange");
            _logger.LogInformation("Plugin exchange directory set to: {Dir}", _exchangeDirectory);

            // Ensure exchange directory exists
            if (!Directory.Exists(_exchangeDirectory))
            {
                Directory.CreateDirectory(_exchangeDirectory);
                _logger.LogInformation("Created plugin exchange directory: {Dir}", _exchangeDirectory);
            }

            // Clean up ALL existing files from previous sessions
            CleanupAllFiles();

            // Initialize pending requests dictionary
            _pendingRequests = new ConcurrentDictionary<Guid, TaskCompletionSource<PluginInterfaces.ServiceResponse>>();

            // Configure JSON options
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true
            };
        }

        /// <summary>
        /// Configure plugin services with file-based implementations
        /// </summary>
        public void ConfigurePluginServices(PluginInterfaces.PluginServicesV2 services)
        {
            // Set logging implementation
            services.LogMessage = (message, level) =>
            {
                // Translates the plugin's own level enum value by value; any value outside the six
                // listed ones is logged at Information instead of failing.
                var msLogLevel = level switch
                {
                    PluginInterfaces.LogLevel.Trace => Microsoft.Extensions.Logging.LogLevel.Trace,
                    PluginInterfaces.LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
                    PluginInterfaces.LogLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
                    PluginInterfaces.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
                    PluginInterfaces.LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
                    PluginInterfaces.LogLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
                    _ => Microsoft.Extensions.Logging.LogLevel.Information
                };
                // The plugin text goes in as a structured argument, so braces inside it are logged
                // literally and are not treated as template placeholders.
                _logger.Log(msLogLevel, "[Plugin] {Message}", message);
            };

            // Configure local implementations
            services.ValidateUrl = (url) =>
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                       (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            };

            services.IsValidXml = (xml) =>
            {
                // Any exception from parsing, whatever its cause, becomes false rather than
                // reaching the plugin.
                try
                {
                    System.Xml.Linq.XDocument.Parse(xml);
                    return true;
                }
                catch
                {
                    return false;
                }
            };

            // IsPathSafe runs first, so File.Exists is never consulted for a path outside the
            // allowed roots and such paths report false.
            services.FileExists = (path) =>
            {
                // Security: Validate path is in allowed directories
                return IsPathSafe(path) && System.IO.File.Exists(path);
            };

            // File-based remote operations
            services.SendRequestAsync = async (request) =>
            {
                // Resolves as soon as the request file is written and the work is queued; the
                // operation itself may still be running.
                return await WriteRequestAsync(request);
            };

            services.GetResponseAsync = async (requestId) =>
            {
                // May wait up to 30 seconds; see ReadResponseAsync for the timeout and the on-disk
                // fallback.
                return await ReadResponseAsync(requestId);
            };
        }

        /// <summary>
        /// Write a request file for the main context to process
        /// </summary>
        private async Task<Guid> WriteRequestAsync(PluginInterfaces.ServiceRequest request)
        {
            // The N format gives 32 hex digits with no hyphens, so the req_ and res_ file names
            // for one request differ only in their prefix.
            var requestId = Guid.NewGuid();
            var requestFile = $"req_{requestId:N}.json";
            var requestPath = Path.Combine(_exchangeDirectory, requestFile);

            try
            {
                // Write the request
                var json = JsonSerializer.Serialize(request, _jsonOptions);
                // If serialization or writing throws, no pending entry has been registered yet,
                // and the exception is rethrown to the plugin below.
                await File.WriteAllTextAsync(requestPath, json);

                _logger.LogDebug("Written request {RequestId} for operation {Operation}",
                    requestId, request.Operation);

                // Start async task to process and write response file
                // DO NOT complete the TaskCompletionSource here - that happens in ProcessRequestAsync
                var tcs = new TaskCompletionSource<PluginInterfaces.ServiceResponse>();
                // Registered before the background task starts, so both ProcessRequestAsync and an
                // immediate ReadResponseAsync call find the entry.
                _pendingRequests[requestId] = tcs;

                // Process the request asynchronously and write the response file
                _ = Task.Run(async () =>
                {
                    await ProcessRequestAsync(requestId, request);
                });

                return requestId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write request {RequestId}", requestId);
                throw;
            }
        }

        /// <summary>
        /// Process a request and write the response file
        /// </summary>
        private async Task ProcessRequestAsync(Guid requestId, PluginInterfaces.ServiceRequest request)
        {
            PluginInterfaces.ServiceResponse response;

            // A failing operation becomes a failed response instead of an exception, so a res_
            // file is still written and the waiter still gets an answer.
            try
            {
                // Process the request based on operation type
                response = await ExecuteOperationAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing request {RequestId} for operation {Operation}",
                    requestId, request.Operation);
                response = new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }

            // Write response file
            var responseFile = $"res_{requestId:N}.json";
            // Uses the same Guid as the req_ file, which lets ReadResponseAsync find the response
            // on disk later.
            var responsePath = Path.Combine(_exchangeDirectory, responseFile);

            try
            {
                // Write the response directly in ServiceResponse format
                var responseJson = JsonSerializer.Serialize(response, _jsonOptions);
                // The file is written before the source is completed, so a waiter that receives
                // the result can also find it on disk.
                await File.WriteAllTextAsync(responsePath, responseJson);

                _logger.LogDebug("Written response {RequestId} with success={Success}",
                    requestId, response.Success);

                // Complete the pending request if it exists in the dictionary
                // (It won't exist if the app was restarted after sending the request)
                if (_pendingRequests.TryRemove(requestId, out var tcs))
                {
                    tcs.SetResult(response);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write response {RequestId}", requestId);

                // Only try to set exception if the request is still pending
                if (_pendingRequests.TryRemove(requestId, out var tcsException))
                {
                    // The waiter's await then rethrows this exception, and ReadResponseAsync turns
                    // it into a failed response carrying the message.
                    tcsException.SetException(ex);
                }
            }
        }

        /// <summary>
        /// Execute a plugin operation
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> ExecuteOperationAsync(PluginInterfaces.ServiceRequest request)
        {
            // Operation names are matched case-sensitively. Parameters must be a
            // Dictionary<string, object>, otherwise the cast throws and ProcessRequestAsync
            // reports the exception message as the error.
            switch (request.Operation)
            {
                case "ParseXml":
                    return await ParseXmlOperation((Dictionary<string, object>)request.Parameters);

                case "SanitizeHtml":
                    return await SanitizeHtmlOperation((Dictionary<string, object>)request.Parameters);

                case "HttpGet":
                    return await HttpGetOperation((Dictionary<string, object>)request.Parameters);

                case "ReadFile":
                    return await ReadFileOperation((Dictionary<string, object>)request.Parameters);

                case "WriteFile":
                    return await WriteFileOperation((Dictionary<string, object>)request.Parameters);

                default:
                    return new PluginInterfaces.ServiceResponse
                    {
                        Success = false,
                        Error = $"Unknown operation: {request.Operation}"
                    };
            }
        }

        /// <summary>
        /// Returns the parsed document re-serialized as text, together with the local name of its
        /// root element.
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> ParseXmlOperation(Dictionary<string, object> parameters)
        {
            // A value that is present but not a string is reported the same way as an absent key;
            // the other operations apply the same rule.
            if (!parameters.TryGetValue("xml", out var xmlObj) || xmlObj is not string xml)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing xml parameter" };
            }

            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                return new PluginInterfaces.ServiceResponse
                {
                    Success = true,
                    Data = new Dictionary<string, object>
                    {
                        ["result"] = doc.ToString(),
                        ["rootElement"] = doc.Root?.Name.LocalName ?? ""
                    }
                };
            }
            catch (Exception ex)
            {
                return new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = $"XML parsing failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Returns the input with script blocks, on* event attributes and javascript:/vbscript:
        /// scheme text removed; all other markup is kept as is.
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> SanitizeHtmlOperation(Dictionary<string, object> parameters)
        {
            if (!parameters.TryGetValue("html", out var htmlObj) || htmlObj is not string html)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing html parameter" };
            }

            try
            {
                // Basic HTML sanitization
                // Script blocks (closed or unclosed), event-handler attributes and script URLs are
                // removed, repeating until the text no longer changes.
                var sanitized = html;
                string previous;
                // Repeats because one removal can join fragments into a new match. For example,
                // href="javajavascript:script:x" becomes href="javascript:x" in the first pass and
                // href="x" in the second; the loop stops once a pass changes nothing.
                do
                {
                    previous = sanitized;
                    // Removes each complete script element, content included, stopping at the
                    // first closing tag after the opening one.
                    sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"<script\b[^<]*(?:(?!<\/script>)<[^<]*)*<\/script>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Deletes an opening script tag that has no closing tag, along with everything
                    // after it to the end of the text.
                    sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"<script\b[\s\S]*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Matches each tag, allowing '>' inside quoted attribute values and a final
                    // tag with no '>'. Inside it, on* attributes that follow whitespace, '/' or a
                    // quote are removed: <img src=x onerror="a()"> becomes <img src=x >.
                    sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"<(?:[^>""']|""[^""]*""|'[^']*')*>?",
                        tag => System.Text.RegularExpressions.Regex.Replace(tag.Value, @"(?<=[\s/""'])on\w+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)|(?:java|vb)\s*script\s*:", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                } while (sanitized != previous);

                // Success only means the passes completed; the result is returned under the key
                // "sanitized".
                return new PluginInterfaces.ServiceResponse
                {
                    Success = true,
                    Data = new Dictionary<string, object> { ["sanitized"] = sanitized }
                };
            }
            catch (Exception ex)
            {
                return new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = $"HTML sanitization failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Fetches the URL as a string; a failed request or an error status comes back as a failed
        /// response whose message starts with "HTTP GET failed:".
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> HttpGetOperation(Dictionary<string, object> parameters)
        {
            if (!parameters.TryGetValue("url", out var urlObj) || urlObj is not string url)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing url parameter" };
            }

            try
            {
                // A new client is made and disposed on every call, with a 30-second limit for the
                // whole request.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);
                // GetStringAsync throws on a non-success status code, so a 404 reaches the catch
                // below rather than returning the error page.
                var content = await client.GetStringAsync(url);

                // "length" is the count of UTF-16 characters in the decoded text, not the byte
                // size of the download.
                return new PluginInterfaces.ServiceResponse
                {
                    Success = true,
                    Data = new Dictionary<string, object>
                    {
                        ["content"] = content,
                        ["length"] = content.Length
                    }
                };
            }
            catch (Exception ex)
            {
                return new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = $"HTTP GET failed: {ex.Message}"
                };
            }
        }

        private async Task<PluginInterfaces.ServiceResponse> ReadFileOperation(Dictionary<string, object> parameters)
        {
            // The path is taken as given, with no base folder; IsPathSafe decides whether it may
            // be read.
            if (!parameters.TryGetValue("path", out var pathObj) || pathObj is not string path)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing path parameter" };
            }

            // The allowed-root check runs before any disk access, so a denied path reveals nothing
            // about whether the file exists.
            if (!IsPathSafe(path))
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Access denied to path" };
            }

            try
            {
                // A missing file counts as Success with exists=false; only an exception while
                // reading gives Success=false.
                if (System.IO.File.Exists(path))
                {
                    var content = await System.IO.File.ReadAllTextAsync(path);
                    return new PluginInterfaces.ServiceResponse
                    {
                        Success = true,
                        Data = new Dictionary<string, object>
                        {
                            ["content"] = content,
                            ["exists"] = true
                        }
                    };
                }
                else
                {
                    // No "content" key is present in this case, so callers must check "exists"
                    // before reading it.
                    return new PluginInterfaces.ServiceResponse
                    {
                        Success = true,
                        Data = new Dictionary<string, object> { ["exists"] = false }
                    };
                }
            }
            catch (Exception ex)
            {
                return new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = $"File read failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Writes the whole text to an absolute path that is under one of the allowed roots; an
        /// existing file is overwritten.
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> WriteFileOperation(Dictionary<string, object> parameters)
        {
            if (!parameters.TryGetValue("path", out var pathObj) || pathObj is not string path)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing path parameter" };
            }

            // An empty string passes this check and produces an empty file; only a missing or
            // non-string value is rejected.
            if (!parameters.TryGetValue("content", out var contentObj) || contentObj is not string content)
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Missing content parameter" };
            }

            if (!IsPathSafe(path))
            {
                return new PluginInterfaces.ServiceResponse { Success = false, Error = "Access denied to path" };
            }

            try
            {
                // Parent folders are not created, so a path whose folder is missing ends in the
                // catch with a failed response.
                await System.IO.File.WriteAllTextAsync(path, content);
                // "size" is the character count of the content; the file's byte size depends on
                // the UTF-8 encoding.
                return new PluginInterfaces.ServiceResponse
                {
                    Success = true,
                    Data = new Dictionary<string, object>
                    {
                        ["written"] = true,
                        ["size"] = content.Length
                    }
                };
            }
            catch (Exception ex)
            {
                return new PluginInterfaces.ServiceResponse
                {
                    Success = false,
                    Error = $"File write failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Read a response file from the main context
        /// </summary>
        private async Task<PluginInterfaces.ServiceResponse> ReadResponseAsync(Guid requestId)
        {
            // Check if we have a pending task (works if request was sent in this session)
            if (_pendingRequests.TryGetValue(requestId, out var tcs))
            {
                // Each call starts its own 30-second timer; a request that finishes later is still
                // written to disk.
                try
                {
                    // Wait for response with timeout
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                    var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

                    if (completedTask == timeoutTask)
                    {
                        // After a timeout the entry is dropped, so the background task's TryRemove
                        // fails, and a later call for the same Guid reads the res_ file instead.
                        _pendingRequests.TryRemove(requestId, out _);
                        return new PluginInterfaces.ServiceResponse
                        {
                            Success = false,
                            Error = "Request timeout"
                        };
                    }

                    // By now the task has finished: either it yields the response, or it rethrows
                    // the exception set by ProcessRequestAsync, which the catch below turns into a
                    // failed response.
                    return await tcs.Task;
                }
                catch (Exception ex)
                {
                    return new PluginInterfaces.ServiceResponse
                    {
                        Success = false,
                        Error = ex.Message
                    };
                }
            }

            // If not in pending requests, check if response file still exists
            // This handles the case where the app was restarted
            var responseFile = $"res_{requestId:N}.json";
            // Reached for Guids this instance is no longer tracking, for example after a timeout
            // or after the response has already been delivered once.
            var responsePath = Path.Combine(_exchangeDirectory, responseFile);

            if (File.Exists(responsePath))
            {
                try
                {
                    var responseJson = await File.ReadAllTextAsync(responsePath);
                    var response = JsonSerializer.Deserialize<PluginInterfaces.ServiceResponse>(responseJson, _jsonOptions);
                    // A file containing only the JSON literal null deserializes to null and is
                    // reported as an invalid format.
                    return response ?? new PluginInterfaces.ServiceResponse { Success = false, Error = "Invalid response format" };
                }
                catch (Exception ex)
                {
                    return new PluginInterfaces.ServiceResponse
                    {
                        Success = false,
                        Error = $"Failed to read response: {ex.Message}"
                    };
                }
            }

            // Response not found
            return new PluginInterfaces.ServiceResponse
            {
                Success = false,
                Error = "Response not found"
            };
        }

        /// <summary>
        /// Check if a file path is safe to access
        /// </summary>
        private bool IsPathSafe(string path)
        {
            // Paths outside every allowed root and any path that makes GetFullPath throw, such as
            // null, both give false.
            try
            {
                // Get full path and normalize it
                var fullPath = Path.GetFullPath(path);

                // Define allowed directories
                var allowedDirs = new[]
                {
                    @"C:\tvtools",
                    @"D:\Medias",
                    Path.GetTempPath()
                };

                // Check if the path is under an allowed directory
                return allowedDirs.Any(allowed => IsUnderDirectory(fullPath, allowed));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check whether a full path is the given directory or lies inside it
        /// </summary>
        private static bool IsUnderDirectory(string fullPath, string directory)
        {
            // Trailing separators are trimmed so a temp path ending in a slash compares the same
            // way. "C:\TVTOOLS\a.txt" matches C:\tvtools because case is ignored, but
            // "C:\tvtoolsX\a.txt" does not, because a separator must follow the base.
            var baseDir = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(baseDir, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(baseDir + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clean up leftover exchange files from previous runs
        /// </summary>
        private void CleanupAllFiles()
        {
            // Called from the constructor, so a new instance starts with no leftover req_ or res_
            // files from earlier runs.
            try
            {
                if (!Directory.Exists(_exchangeDirectory))
                    return;

                // Only .json files are touched; other files in the folder stay.
                var files = Directory.GetFiles(_exchangeDirectory, "*.json");
                int deletedCount = 0;

                foreach (var file in files)
                {
                    try
                    {
                        // A file that cannot be deleted is logged and skipped, and the loop goes
                        // on with the rest.
                        File.Delete(file);
                        deletedCount++;
                        _logger.LogDebug("Deleted exchange file: {File}", Path.GetFileName(file));
                    }
                    catch (Exception fileEx)
                    {
                        _logger.LogWarning(fileEx, "Could not delete file: {File}", Path.GetFileName(file));
                    }
                }

                if (deletedCount > 0)
                {
                    _logger.LogInformation("Cleaned up {Count} exchange files at startup", deletedCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup exchange files at startup");
            }
        }

        /// <summary>
        /// Clean up old exchange files periodically (files older than 1 hour)
        /// </summary>
        public void CleanupOldFiles()
        {
            try
            {
                // Compared against each file's local last-write time: with a cutoff one hour back,
                // a file written 61 minutes ago is deleted and one written 59 minutes ago is kept.
                var cutoffTime = DateTime.Now.AddHours(-1);
                var files = Directory.GetFiles(_exchangeDirectory, "*.json");

                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTime < cutoffTime)
                    {
                        try
                        {
                            // Delete errors are ignored so that one locked file does not stop the
                            // sweep; pending entries in memory are not touched here.
                            File.Delete(file);
                            _logger.LogDebug("Deleted old exchange file: {File}", info.Name);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup old exchange files");
            }
        }
    }
}
