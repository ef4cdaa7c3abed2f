/*
 * Reads width, height, duration, bitrate, frame rate and extra key/value details for image, SVG
 * and video files. It reads them by trying several sources in turn against one shared MediaInfo
 * object. GetMediaInfo checks the path and records the basic file facts. It then asks the Windows
 * Shell property system first and returns early only if that yields dimensions and IsComplete
 * holds. Otherwise it filters by extension, hands off to the image, SVG or video reader, and
 * finally runs FFprobe through FFMpegCore while the result is still incomplete. Most readers skip
 * fields already filled, so earlier sources usually win. The stream entry point writes to a
 * temporary file and reuses the path flow, and supported-type answers are cached in a static
 * dictionary shared by all instances.
 */
using FFMpegCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Medias.Interfaces;
using NorraRia.Models.Medias;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Text.RegularExpressions;
using System.Globalization;
namespace NorraRia.Datas.Common.Medias.Implementations
{
    /// <summary>
    /// Service pour récupérer les informations de métadonnées des fichiers média
    /// en utilisant plusieurs bibliothèques et méthodes
    /// </summary>
    public class MediaInfoService : IMediaInfoService
    {
        // Cache de types de fichiers supportés
        private static readonly ConcurrentDictionary<string, bool> _supportedTypeCache = new ConcurrentDictionary<string, bool>();

        // Extensions des formats d'image supportés
        private static readonly string[] _supportedImageExtensions = new[]
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".webp"
        };

        // Extensions des formats vidéo supportés
        private static readonly string[] _supportedVideoExtensions = new[]
        {
            ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg", ".webm", ".m4v", ".3gp", ".ts"
        };

        // Extensions des formats vectoriels supportés
        private static readonly string[] _supportedVectorExtensions = new[]
        {
            ".svg"
        };

        private readonly ILogger<MediaInfoService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Set once in the constructor from the FFmpeg:BinPath setting, or from an "ffmpeg" folder
        /// under the application base directory when the key is absent; nothing else reads it
        /// afterwards.
        /// </summary>
        private readonly string _ffmpegPath;

        /// <summary>
        /// Media Foundation entry points, called only from TryGetVideoInfo.
        /// </summary>
        [DllImport("mfplat.dll")]
        private static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll")]
        private static extern int MFShutdown();

        /// <summary>
        /// Constructeur
        /// </summary>
        public MediaInfoService(ILogger<MediaInfoService> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            // GetValue returns null only when the key is missing, so the base-directory fallback
            // applies then. A key set to an empty string stays empty and is skipped by the next
            // check.
            _ffmpegPath = configuration.GetValue<string>("FFmpeg:BinPath") ??
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");

            // FFMpegCore's options are configured only when the folder really exists; otherwise
            // its existing global settings are left untouched.
            if (!string.IsNullOrEmpty(_ffmpegPath) && Directory.Exists(_ffmpegPath))
            {
                // GlobalFFOptions is process-wide, so the folder from the most recently
                // constructed instance applies to every FFProbe call in the process.
                GlobalFFOptions.Configure(new FFOptions { BinaryFolder = _ffmpegPath });
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier média
        /// </summary>
        public MediaInfo GetMediaInfo(string filePath)
        {
            // Any exception below turns into a MediaInfo with HasError set, rather than
            // propagating to the caller.
            try
            {
                // Bad input returns null, not an error object, so callers must handle both a null
                // result and a HasError result.
                if (string.IsNullOrEmpty(filePath))
                {
                    _logger.LogError("Le chemin du fichier est vide");
                    return null;
                }

                if (!File.Exists(filePath))
                {
                    _logger.LogError($"Le fichier n'existe pas: {filePath}");
                    return null;
                }

                _logger.LogDebug($"Récupération des métadonnées pour {filePath}");

                // Initialiser le chronomètre pour mesurer les performances
                Stopwatch stopwatch = Stopwatch.StartNew();

                // The extension is lowercased because the extension arrays are lowercase; for
                // example "Photo.JPG" gives ".jpg" and matches. FileSize is the byte length from
                // FileInfo.
                MediaInfo mediaInfo = new MediaInfo
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    FileSize = new FileInfo(filePath).Length,
                    Extension = Path.GetExtension(filePath).ToLowerInvariant()
                };

                // On essaie d'abord avec Shell32 (le plus rapide)
                bool shellSuccess = TryGetMediaInfoWithShell32(filePath, mediaInfo);
                // The Shell reader reports success only when width and height are both positive,
                // and the early return also needs IsComplete. A file with dimensions but, say, no
                // duration therefore continues to the other readers.
                if (shellSuccess && mediaInfo.IsComplete())
                {
                    stopwatch.Stop();
                    _logger.LogDebug($"Métadonnées récupérées avec Shell32 en {stopwatch.ElapsedMilliseconds}ms");
                    return mediaInfo;
                }

                // Vérifier que le type de fichier est supporté
                string extension = mediaInfo.Extension;
                // This check runs after the Shell attempt. For an unsupported extension, the Shell
                // reader reads no properties and returns false. The result here is a MediaInfo
                // with IsSupported false, not null.
                if (!IsSupportedMediaType(extension))
                {
                    _logger.LogWarning($"Type de fichier non supporté: {extension}");
                    mediaInfo.IsSupported = false;
                    return mediaInfo;
                }

                // Image files
                if (_supportedImageExtensions.Contains(extension))
                {
                    // The three branches are exclusive by extension. The image and SVG readers
                    // return at once if width and height are already set.
                    TryGetImageInfo(filePath, mediaInfo);
                }
                // Vector files (SVG)
                else if (_supportedVectorExtensions.Contains(extension))
                {
                    TryGetSvgInfo(filePath, mediaInfo);
                }
                // Video files
                else if (_supportedVideoExtensions.Contains(extension))
                {
                    // The video reader may already have called FFprobe itself; a second FFprobe
                    // call below happens only if IsComplete still fails.
                    TryGetVideoInfo(filePath, mediaInfo);
                }

                // Si les informations ne sont pas complètes, utiliser FFMpegCore
                if (!mediaInfo.IsComplete() && extension != ".svg") // SVG ne peut pas être traité par FFmpeg
                {
                    // This call ignores the success flag; whatever FFprobe fills in is simply
                    // kept.
                    TryGetMediaInfoWithFFmpeg(filePath, mediaInfo);
                }

                stopwatch.Stop();
                _logger.LogDebug($"Métadonnées récupérées en {stopwatch.ElapsedMilliseconds}ms (méthodes multiples)");

                return mediaInfo;
            }
            catch (Exception ex)
            {
                // This error object carries only the path and the message: FileName, size and
                // extension are left at their defaults.
                _logger.LogError(ex, $"Exception lors de la récupération des métadonnées pour {filePath}");
                return new MediaInfo
                {
                    FilePath = filePath,
                    HasError = true,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier média de manière asynchrone
        /// </summary>
        public async Task<MediaInfo> GetMediaInfoAsync(string filePath)
        {
            // The synchronous GetMediaInfo runs on the thread pool; there is no cancellation.
            return await Task.Run(() => GetMediaInfo(filePath));
        }

        /// <summary>
        /// Récupère les informations d'un fichier média à partir d'un stream
        /// </summary>
        public async Task<MediaInfo> GetMediaInfoFromStreamAsync(Stream mediaStream, string contentType)
        {
            // A null or zero-length stream returns null before any temporary file is created.
            if (mediaStream == null || mediaStream.Length == 0)
            {
                _logger.LogError("Stream vide ou null");
                return null;
            }

            try
            {
                // Créer un fichier temporaire pour stocker le stream
                string extension = GetExtensionFromContentType(contentType);
                // CreateDirectory does nothing if the folder already exists, so concurrent calls
                // can share it.
                string tempDir = Path.Combine(Path.GetTempPath(), "TVTools_MediaInfo");
                Directory.CreateDirectory(tempDir);

                // The GUID file name keeps concurrent calls from colliding. The extension decides
                // which reader the path flow picks: "video/mp4" gives ".mp4", while an unknown
                // type gives ".bin", which IsSupportedMediaType rejects.
                string tempFilePath = Path.Combine(tempDir, $"{Guid.NewGuid()}{extension}");

                // Copier le stream dans le fichier temporaire
                try
                {
                    // The copy always starts from the beginning of the stream, whatever position
                    // the caller left it at.
                    mediaStream.Position = 0;
                    // The using block closes the file before GetMediaInfo opens it, so the data is
                    // flushed and the file is not held open.
                    using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                    {
                        await mediaStream.CopyToAsync(fileStream);
                    }

                    // Obtenir les métadonnées du fichier temporaire
                    var mediaInfo = GetMediaInfo(tempFilePath);
                    // Only the path is cleared; FileName still holds the GUID-based temporary
                    // name.
                    mediaInfo.FilePath = null; // Ne pas exposer le chemin du fichier temporaire

                    return mediaInfo;
                }
                finally
                {
                    // Supprimer le fichier temporaire
                    try
                    {
                        // The finally block deletes the file whether or not reading succeeded. A
                        // failed delete is only logged, so it never replaces the returned result.
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Erreur lors du nettoyage des fichiers temporaires");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des métadonnées à partir du stream");
                // This catch also covers a failed copy or directory creation; the error object has
                // no path.
                return new MediaInfo
                {
                    HasError = true,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Détermine si un type de fichier est supporté
        /// </summary>
        public bool IsSupportedMediaType(string fileExtension)
        {
            // Callers may pass "mp4", ".MP4" or ".mp4"; all are normalized to ".mp4" before
            // lookup.
            if (string.IsNullOrEmpty(fileExtension))
                return false;

            // S'assurer que l'extension commence par un point
            if (!fileExtension.StartsWith("."))
                fileExtension = "." + fileExtension;

            // Lowercasing before the cache lookup means different casings share one cache entry.
            fileExtension = fileExtension.ToLowerInvariant();

            // Vérifier dans le cache
            if (_supportedTypeCache.TryGetValue(fileExtension, out bool isSupported))
                return isSupported;

            // Déterminer si le type est supporté
            isSupported = _supportedImageExtensions.Contains(fileExtension) ||
                          _supportedVideoExtensions.Contains(fileExtension) ||
                          _supportedVectorExtensions.Contains(fileExtension);

            // Mettre en cache le résultat
            _supportedTypeCache[fileExtension] = isSupported;

            // Unsupported extensions are cached too, so the dictionary grows with every distinct
            // extension seen. Answers never go stale, because the extension arrays are fixed.
            return isSupported;
        }

        /// <summary>
        /// Récupère les informations d'un fichier média avec Shell32
        /// </summary>
        private bool TryGetMediaInfoWithShell32(string filePath, MediaInfo mediaInfo)
        {
            // Uses the Windows API Code Pack Shell property store. Any failure here, including on
            // a non-Windows platform, is logged as a warning and reported as false.
            try
            {
                ShellFile shellFile = ShellFile.FromFilePath(filePath);
                ShellProperties properties = shellFile.Properties;

                // Déterminer si c'est une image ou une vidéo
                bool isImage = _supportedImageExtensions.Contains(mediaInfo.Extension);
                // SVG and unsupported extensions are neither image nor video, so for them no
                // property is read and the method returns false.
                bool isVideo = _supportedVideoExtensions.Contains(mediaInfo.Extension);

                // Récupérer les dimensions pour les images et vidéos
                if (isImage || isVideo)
                {
                    try
                    {
                        // The image size keys are read for videos as well as images.
                        var widthProp = properties.GetProperty(SystemProperties.System.Image.HorizontalSize);
                        var heightProp = properties.GetProperty(SystemProperties.System.Image.VerticalSize);

                        // Both properties must be present; if either is missing, the dimensions
                        // stay untouched.
                        if (widthProp != null && widthProp.ValueAsObject != null &&
                            heightProp != null && heightProp.ValueAsObject != null)
                        {
                            mediaInfo.Width = Convert.ToInt32(widthProp.ValueAsObject);
                            mediaInfo.Height = Convert.ToInt32(heightProp.ValueAsObject);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug($"Impossible de récupérer les dimensions avec Shell32: {ex.Message}");
                    }
                }

                // Récupérer les informations vidéo
                if (isVideo)
                {
                    try
                    {
                        var durationProp = properties.GetProperty(SystemProperties.System.Media.Duration);
                        if (durationProp != null && durationProp.ValueAsObject != null)
                        {
                            // The Shell duration value is divided by ten million as a double. For
                            // example, 50,000,000 gives 5.0 seconds, with no integer truncation.
                            mediaInfo.DurationInSeconds = Convert.ToInt64(durationProp.ValueAsObject) / 10000000.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug($"Impossible de récupérer la durée avec Shell32: {ex.Message}");
                    }

                    try
                    {
                        var bitRateProp = properties.GetProperty(SystemProperties.System.Video.TotalBitrate);
                        if (bitRateProp != null && bitRateProp.ValueAsObject != null)
                        {
                            // The total bitrate is stored as reported, with no unit conversion.
                            mediaInfo.Bitrate = Convert.ToInt32(bitRateProp.ValueAsObject);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug($"Impossible de récupérer le bitrate avec Shell32: {ex.Message}");
                    }

                    try
                    {
                        var frameRateProp = properties.GetProperty(SystemProperties.System.Video.FrameRate);
                        if (frameRateProp != null && frameRateProp.ValueAsObject != null)
                        {
                            // The stored value is divided by 1000; for example, 29970 becomes
                            // 29.97.
                            mediaInfo.FrameRate = Convert.ToDouble(frameRateProp.ValueAsObject) / 1000.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug($"Impossible de récupérer le framerate avec Shell32: {ex.Message}");
                    }
                }

                // Success depends only on the dimensions; a missing duration, bitrate or frame
                // rate does not count as failure here.
                return mediaInfo.Width > 0 && mediaInfo.Height > 0; // Au minimum, il faut les dimensions
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Échec de récupération des métadonnées avec Shell32");
                return false;
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier image avec ImageSharp ou system.drawing
        /// </summary>
        private bool TryGetImageInfo(string filePath, MediaInfo mediaInfo)
        {
            // Si nous avons déjà les dimensions, pas besoin d'aller plus loin
            if (mediaInfo.Width > 0 && mediaInfo.Height > 0)
                return true;

            // ImageSharp is tried first. Any exception it throws, such as an unknown format, drops
            // to the System.Drawing fallback in the catch block.
            try
            {
                // Essayer avec ImageSharp d'abord
                using (var image = SixLabors.ImageSharp.Image.Load(filePath))
                {
                    mediaInfo.Width = image.Width;
                    mediaInfo.Height = image.Height;

                    // Récupérer des informations EXIF si disponibles
                    if (image.Metadata.ExifProfile != null)
                    {
                        var exif = image.Metadata.ExifProfile;
                        var orientation = exif.GetValue(ExifTag.Orientation);
                        if (orientation != null)
                        {
                            // Only the EXIF orientation is kept, stored as the string form of its
                            // value.
                            mediaInfo.AdditionalInfo["Orientation"] = orientation.Value.ToString();
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Échec de récupération des métadonnées d'image avec ImageSharp");

                // Fallback to System.Drawing
                try
                {
                    using (var image = System.Drawing.Image.FromFile(filePath))
                    {
                        mediaInfo.Width = image.Width;
                        mediaInfo.Height = image.Height;
                        // DPI values are formatted with two decimals using the current culture, so
                        // the decimal separator can vary between machines.
                        mediaInfo.AdditionalInfo["DpiX"] = image.HorizontalResolution.ToString("F2");
                        mediaInfo.AdditionalInfo["DpiY"] = image.VerticalResolution.ToString("F2");

                        // Obtenir les propriétés EXIF
                        foreach (int propId in image.PropertyIdList)
                        {
                            try
                            {
                                PropertyItem prop = image.GetPropertyItem(propId);
                                // Tag 274 is the EXIF Orientation tag; only the first byte of its
                                // raw value is stored.
                                if (propId == 274) // Orientation
                                {
                                    mediaInfo.AdditionalInfo["Orientation"] = prop.Value[0].ToString();
                                }
                            }
                            catch
                            {
                                // Ignorer les propriétés non disponibles
                            }
                        }

                        return true;
                    }
                }
                catch (Exception ex2)
                {
                    // If both libraries fail, the dimensions stay zero, and GetMediaInfo then
                    // tries FFprobe.
                    _logger.LogError(ex2, "Échec de récupération des métadonnées d'image avec System.Drawing");
                    return false;
                }
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier SVG
        /// </summary>
        private bool TryGetSvgInfo(string filePath, MediaInfo mediaInfo)
        {
            // Si nous avons déjà les dimensions, pas besoin d'aller plus loin
            if (mediaInfo.Width > 0 && mediaInfo.Height > 0)
                return true;

            // The whole file is read as text and scanned with regular expressions; no XML parsing
            // is done.
            try
            {
                // Charger le fichier SVG pour l'analyser
                using (var reader = new StreamReader(filePath))
                {
                    string svgContent = reader.ReadToEnd();

                    // Extraction des dimensions via regex
                    // Rechercher width et height dans les attributs root svg
                    var viewBoxMatch = Regex.Match(svgContent, @"viewBox\s*=\s*[""'](\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)[""']", RegexOptions.IgnoreCase);

                    // viewBox takes priority over width and height. The pattern needs four
                    // unsigned numbers separated by whitespace, so negative or comma-separated
                    // values do not match and fall through to the next attempt.
                    if (viewBoxMatch.Success)
                    {
                        // Utiliser viewBox
                        mediaInfo.Width = (int)Double.Parse(viewBoxMatch.Groups[3].Value, CultureInfo.InvariantCulture);
                        // The third and fourth viewBox numbers are truncated to integers; for
                        // example, viewBox="0 0 24.5 16" gives Width 24 and Height 16.
                        mediaInfo.Height = (int)Double.Parse(viewBoxMatch.Groups[4].Value, CultureInfo.InvariantCulture);
                        // The viewBox is rebuilt with single spaces from the captured groups, not
                        // copied verbatim.
                        mediaInfo.AdditionalInfo["viewBox"] = $"{viewBoxMatch.Groups[1].Value} {viewBoxMatch.Groups[2].Value} {viewBoxMatch.Groups[3].Value} {viewBoxMatch.Groups[4].Value}";
                        return true;
                    }

                    // Essayer width/height
                    var widthMatch = Regex.Match(svgContent, @"width\s*=\s*[""'](\d+(?:\.\d+)?(?:px|pt|cm|mm|in|%)?)[""']", RegexOptions.IgnoreCase);
                    // Each pattern takes the first match anywhere in the text, not only on the
                    // root element.
                    var heightMatch = Regex.Match(svgContent, @"height\s*=\s*[""'](\d+(?:\.\d+)?(?:px|pt|cm|mm|in|%)?)[""']", RegexOptions.IgnoreCase);

                    if (widthMatch.Success && heightMatch.Success)
                    {
                        // Extraire numériquement la valeur sans unité
                        string widthStr = Regex.Match(widthMatch.Groups[1].Value, @"(\d+(?:\.\d+)?)").Value;
                        string heightStr = Regex.Match(heightMatch.Groups[1].Value, @"(\d+(?:\.\d+)?)").Value;

                        mediaInfo.Width = (int)Double.Parse(widthStr, CultureInfo.InvariantCulture);
                        mediaInfo.Height = (int)Double.Parse(heightStr, CultureInfo.InvariantCulture);
                        return true;
                    }

                    // Reached when there is no usable viewBox and at least one of width or height
                    // did not match.
                    _logger.LogWarning("Impossible de récupérer les dimensions du fichier SVG");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Échec de récupération des métadonnées du fichier SVG");
                return false;
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier vidéo avec MediaFoundation
        /// </summary>
        private bool TryGetVideoInfo(string filePath, MediaInfo mediaInfo)
        {
            try
            {
                // Both flags are fixed here. Unless both are false and the method returns early,
                // it ends by delegating to FFprobe and returns FFprobe's result.
                bool needsDimensions = mediaInfo.Width <= 0 || mediaInfo.Height <= 0;
                bool needsDuration = mediaInfo.DurationInSeconds <= 0;

                if (!needsDimensions && !needsDuration)
                    return true;

                try
                {
                    // MediaFoundation nécessite une initialisation explicite
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        MFStartup(65536, 0);
                        try
                        {
                        }
                        finally
                        {
                            MFShutdown();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Échec de récupération des métadonnées vidéo avec MediaFoundation");
                }

                // Si nous n'avons pas pu obtenir les dimensions, utiliser FFmpeg
                if (needsDimensions || needsDuration)
                    return TryGetMediaInfoWithFFmpeg(filePath, mediaInfo);

                return true;
            }
            catch (Exception ex)
            {
                // Reached only if something outside the inner try throws, for example inside the
                // FFprobe delegation.
                _logger.LogError(ex, "Échec complet de récupération des métadonnées vidéo");
                return false;
            }
        }

        /// <summary>
        /// Récupère les informations d'un fichier média avec FFMpegCore
        /// </summary>
        private bool TryGetMediaInfoWithFFmpeg(string filePath, MediaInfo mediaInfo)
        {
            try
            {
                _logger.LogDebug($"Tentative de récupération des métadonnées avec FFmpeg pour {filePath}");

                // FFProbe runs the external ffprobe tool, found through the global options set in
                // the constructor. A missing binary or unreadable file throws and ends in the
                // catch block below.
                IMediaAnalysis ffProbeData = FFProbe.Analyse(filePath);

                if (ffProbeData != null)
                {
                    // Récupérer les dimensions
                    if (mediaInfo.Width <= 0 || mediaInfo.Height <= 0)
                    {
                        if (ffProbeData.PrimaryVideoStream != null)
                        {
                            mediaInfo.Width = ffProbeData.PrimaryVideoStream.Width;
                            mediaInfo.Height = ffProbeData.PrimaryVideoStream.Height;
                        }
                    }

                    // Récupérer la durée
                    if (mediaInfo.DurationInSeconds <= 0 && _supportedVideoExtensions.Contains(mediaInfo.Extension))
                    {
                        mediaInfo.DurationInSeconds = ffProbeData.Duration.TotalSeconds;
                    }

                    // Informations supplémentaires seulement pour les vidéos
                    if (_supportedVideoExtensions.Contains(mediaInfo.Extension))
                    {
                        var videoStream = ffProbeData.PrimaryVideoStream;
                        if (videoStream != null)
                        {
                            // The bitrate is cast to int.
                            mediaInfo.Bitrate = (int)videoStream.BitRate;
                            mediaInfo.FrameRate = videoStream.FrameRate;
                            mediaInfo.AdditionalInfo["Codec"] = videoStream.CodecName;
                            mediaInfo.AdditionalInfo["PixelFormat"] = videoStream.PixelFormat;
                        }

                        var audioStream = ffProbeData.PrimaryAudioStream;
                        if (audioStream != null)
                        {
                            mediaInfo.AdditionalInfo["AudioCodec"] = audioStream.CodecName;
                            // Audio details are stored as strings in AdditionalInfo, not in typed
                            // fields.
                            mediaInfo.AdditionalInfo["AudioChannels"] = audioStream.Channels.ToString();
                            mediaInfo.AdditionalInfo["AudioSampleRate"] = audioStream.SampleRateHz.ToString();
                            mediaInfo.AdditionalInfo["AudioBitrate"] = audioStream.BitRate.ToString();
                        }
                    }

                    // True whenever an analysis object came back, even if it had no video or audio
                    // stream.
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception lors de la récupération des métadonnées avec FFmpeg: {filePath}");
                return false;
            }
        }

        /// <summary>
        /// Détermine l'extension à utiliser en fonction du type MIME
        /// </summary>
        private string GetExtensionFromContentType(string contentType)
        {
            // A missing content type falls back to ".bin", which IsSupportedMediaType rejects.
            if (string.IsNullOrEmpty(contentType))
                return ".bin";

            // Matching is exact after lowercasing, so a value with parameters, such as
            // "image/jpeg; charset=x", falls to ".bin". "application/pdf" maps to ".pdf", which is
            // not a supported extension, so the result gets IsSupported false.
            return contentType.ToLowerInvariant() switch
            {
                "image/jpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "image/bmp" => ".bmp",
                "image/webp" => ".webp",
                "image/tiff" => ".tiff",
                "image/svg+xml" => ".svg",
                "video/mp4" => ".mp4",
                "video/x-msvideo" => ".avi",
                "video/quicktime" => ".mov",
                "video/x-ms-wmv" => ".wmv",
                "video/x-matroska" => ".mkv",
                "video/x-flv" => ".flv",
                "video/mpeg" => ".mpg",
                "application/pdf" => ".pdf",
                _ => ".bin"
            };
        }
    }
}
