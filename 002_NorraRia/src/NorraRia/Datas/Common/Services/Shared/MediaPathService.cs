/*
 * Maps media files between the configured media root, per-recordset cache folders and download
 * URLs. GetCacheDirectory builds a recordset's cache folder under MediasDir, and
 * FindLocalMediaFile searches such a folder for an item's media. GetRelativeImagePath turns a file
 * path in that layout, or any path under MediasDir, into a URL under the download route.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Shared
{
    public class MediaPathService : IMediaPathService
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<MediaPathService> _logger;

        public MediaPathService(
            ITVToolsConfiguration configuration,
            ILogger<MediaPathService> logger)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string GetRelativeImagePath(string fullPath)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(fullPath))
                return fullPath;

            // Handle paths like "c:\misc\cache\rss\2009948\DJIAArts1.jpg"
            if (fullPath.Contains(@"\misc\cache\rss\"))
            {
                // Extract the portion after the cache/rss folder
                var cacheIndex = fullPath.IndexOf(@"\misc\cache\rss\");
                // The marker match is case-sensitive and uses backslashes, so only Windows-style
                // paths with this exact casing take this branch. For example
                // C:\data\misc\cache\rss\12\a.jpg keeps misc\cache\rss\12\a.jpg, which is appended
                // to the download route as misc/cache/rss/12/a.jpg.
                if (cacheIndex != -1)
                {
                    var relativePath = fullPath.Substring(cacheIndex + 1); // +1 to skip the initial backslash
                                                                           // Convert Windows backslashes to forward slashes for web URLs
                    var webPath = relativePath.Replace('\\', '/');

                    // Return the full relative path that Media/download can serve
                    return $"/FenleVia/Media/download/download/path/{webPath}";
                }
            }

            // Check if path starts with our media root
            var mediaRoot = _configuration.MediasDir;
            // Otherwise a path under MediasDir, matched case-insensitively, has the root and any
            // leading backslashes removed before its backslashes are turned into forward slashes.
            if (!string.IsNullOrEmpty(mediaRoot) && fullPath.StartsWith(mediaRoot, StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = fullPath.Substring(mediaRoot.Length)
                    .TrimStart('\\')
                    .Replace('\\', '/');

                return $"/FenleVia/Media/download/download/path/{relativePath}";
            }

            // A path matching neither form is returned unchanged, so the caller may get a file
            // system path rather than a URL.
            _logger.LogWarning($"Unable to convert path to relative URL: {fullPath}");
            return fullPath;
        }

        public string FindLocalMediaFile(string cacheDir, string mediaValue, int index)
        {
            // Returns null without touching the disk when either argument is empty.
            if (string.IsNullOrEmpty(cacheDir) || string.IsNullOrEmpty(mediaValue))
                return null;

            // First, check if mediaValue is a TVTCloud local path (e.g., /2009948/DJIAArts1.jpg)
            if (mediaValue.Contains("/"))
            {
                // A value containing "/" is treated as a path or URL, and only its last segment is
                // tried as a file name; for example "/12/a.jpg" checks cacheDir\a.jpg. A value
                // ending in "/" yields cacheDir itself, which File.Exists reports as missing.
                var parts = mediaValue.Split('/');
                var fileName = parts[parts.Length - 1];
                var localPath = Path.Combine(cacheDir, fileName);

                if (File.Exists(localPath))
                {
                    _logger.LogDebug($"Found media file from TVTCloud path: {localPath}");
                    return localPath;
                }
            }

            // Try to find file using common patterns
            var patterns = new[]
            {
                $"dcfile{index}.jpg",
                $"dcfile{index}.png",
                $"dcfile{index}.gif",
                $"dcfile{index}.webp",
                $"image{index}.jpg",
                $"image{index}.png",
                $"thumb{index}.jpg",
                $"media{index}.jpg"
            };

            // The fixed names are tried in listed order, and the first existing file wins; for
            // index 3, dcfile3.jpg beats image3.png when both exist.
            foreach (var pattern in patterns)
            {
                var localPath = Path.Combine(cacheDir, pattern);
                if (File.Exists(localPath))
                {
                    _logger.LogDebug($"Found media file with pattern: {localPath}");
                    return localPath;
                }
            }

            _logger.LogDebug($"No media file found for index {index} in {cacheDir}");
            return null;
        }

        public string GetCacheDirectory(int recordSetId)
        {
            var mediasDir = _configuration.MediasDir;

            // Unlike the lookup methods, this method treats a missing MediasDir as an error and
            // throws after logging it.
            if (string.IsNullOrEmpty(mediasDir))
            {
                _logger.LogError("MediasDir not defined in configuration. Cannot determine cache directory.");
                throw new InvalidOperationException("Configuration.MediasDir is required but not set.");
            }

            // For example, recordset 12 maps to MediasDir\misc\cache\rss\12 on Windows, the same
            // layout that GetRelativeImagePath recognizes.
            return Path.Combine(
                mediasDir,
                "misc",
                "cache",
                "rss",
                recordSetId.ToString());
        }

        public bool FileExistsInCache(string cacheDir, string fileName)
        {
            // Empty arguments return false without checking the disk.
            if (string.IsNullOrEmpty(cacheDir) || string.IsNullOrEmpty(fileName))
                return false;

            var filePath = Path.Combine(cacheDir, fileName);
            return File.Exists(filePath);
        }
    }
}
