/*
 * Gives plugins text-file read, write, existence and delete operations confined to one data
 * folder, taken from the Plugins:DataPath setting or a PluginData folder in the application's base
 * directory. Each public method first resolves its relative path through GetSecurePath, and a null
 * result becomes a null or false return instead of an exception. Other exceptions are logged and
 * mapped the same way. Writes are limited by their UTF-8 byte size and create missing subfolders.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Server-side file service for plugins
    /// </summary>
    public class PluginFileService : IPluginFileService
    {
        private readonly ILogger<PluginFileService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Resolved once at construction; a relative setting is turned into a full path against the
        /// current working directory at that moment.
        /// </summary>
        private readonly string _pluginDataBasePath;
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes, measured after UTF-8 encoding.
        /// </summary>
        private const int MaxFileSize = 5 * 1024 * 1024; // 5MB limit

        public PluginFileService(
            ILogger<PluginFileService> logger,
            IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

            // Get plugin data path from configuration, falling back to the application directory
            var configPath = _configuration["Plugins:DataPath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginData");
            _pluginDataBasePath = Path.GetFullPath(configPath);

            // Ensure directory exists
            if (!Directory.Exists(_pluginDataBasePath))
            {
                Directory.CreateDirectory(_pluginDataBasePath);
            }
        }

        /// <summary>
        /// Read text content from a file
        /// </summary>
        public async Task<string> ReadTextAsync(string relativePath)
        {
            try
            {
                var fullPath = GetSecurePath(relativePath);
                // A rejected path and a missing file both give null, so callers cannot tell the
                // two apart.
                if (fullPath == null || !File.Exists(fullPath))
                {
                    return null;
                }

                var content = await File.ReadAllTextAsync(fullPath);
                return content;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading file: {Path}", relativePath);
                return null;
            }
        }

        /// <summary>
        /// Write text content to a file
        /// </summary>
        public async Task<bool> WriteTextAsync(string relativePath, string content)
        {
            try
            {
                // Check file size
                var byteCount = Encoding.UTF8.GetByteCount(content);
                if (byteCount > MaxFileSize)
                {
                    _logger.LogWarning("File content exceeds maximum size of {MaxSize} bytes", MaxFileSize);
                    return false;
                }

                var fullPath = GetSecurePath(relativePath);
                if (fullPath == null)
                {
                    return false;
                }

                // Ensure directory exists
                var dir = Path.GetDirectoryName(fullPath);
                // Lets nested paths such as "a/b/c.txt" create their folders on first write.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                await File.WriteAllTextAsync(fullPath, content);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing file: {Path}", relativePath);
                return false;
            }
        }

        /// <summary>
        /// Check if a file exists
        /// </summary>
        public bool FileExists(string relativePath)
        {
            try
            {
                var fullPath = GetSecurePath(relativePath);
                return fullPath != null && File.Exists(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking file existence: {Path}", relativePath);
                return false;
            }
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        public async Task<bool> DeleteAsync(string relativePath)
        {
            try
            {
                var fullPath = GetSecurePath(relativePath);
                if (fullPath == null || !File.Exists(fullPath))
                {
                    return false;
                }

                // The delete runs on the thread pool so the caller gets an awaitable task.
                await Task.Run(() => File.Delete(fullPath));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting file: {Path}", relativePath);
                return false;
            }
        }

        /// <summary>
        /// Get the plugin data base path for diagnostics
        /// </summary>
        public string GetPluginDataPath()
        {
            // Returns the normalized absolute folder computed in the constructor.
            return _pluginDataBasePath;
        }

        /// <summary>
        /// Get a secure file path that cannot escape the plugin data directory
        /// </summary>
        private string GetSecurePath(string relativePath)
        {
            try
            {
                // Null, empty and whitespace-only paths are refused before any other check.
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    return null;
                }

                // Normalize path separators
                relativePath = relativePath.Replace('\\', '/');

                // Remove any path traversal attempts
                if (relativePath.Contains("..") || Path.IsPathRooted(relativePath))
                {
                    // Any ".." substring is refused, including harmless names such as "a..b.txt".
                    // Rooted inputs such as "/etc/x" or "C:/x" are refused as well.
                    _logger.LogWarning("Attempted to access path outside plugin data directory: {Path}", relativePath);
                    return null;
                }

                // Combine with base path
                var fullPath = Path.Combine(_pluginDataBasePath, relativePath);

                // Get full path and ensure it's still within plugin data directory
                fullPath = Path.GetFullPath(fullPath);

                // The trailing separator makes the check strict. A sibling such as PluginData2 is
                // rejected, and so is the base folder itself: "." resolves to the base path with
                // no trailing separator and returns null.
                var basePrefix = _pluginDataBasePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Path escapes plugin data directory: {Path}", fullPath);
                    return null;
                }

                return fullPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating path: {Path}", relativePath);
                return null;
            }
        }
    }
}
