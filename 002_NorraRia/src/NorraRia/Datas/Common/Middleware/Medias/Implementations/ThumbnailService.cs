/*
 * Produces JPEG thumbnails for image and video files and reports the outcome in a ThumbnailResult,
 * working either from a path on disk or from an uploaded stream. GenerateThumbnail does the work,
 * and the async and stream methods both call it. It checks the paths and probes videos for size
 * and duration. It then tries the Windows shell thumbnail, a helper chosen by extension, a generic
 * FFmpeg extraction and finally a drawn placeholder, stopping when one is accepted. All helpers
 * write to the same destination and fill the same result object, so later steps can use fields
 * that earlier steps set. FFmpeg is located through an FFMpegCore option that the constructor sets
 * for the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using FFMpegCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Shell;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;

namespace NorraRia.Datas.Common.Middleware.Medias.Implementations
{
    /// <summary>
    /// Instance fields are set once in the constructor and never changed afterwards. Data for each
    /// call lives in the ThumbnailResult that the call creates. The only shared mutable data is the
    /// static extension cache, which is a ConcurrentDictionary.
    /// </summary>
    public class ThumbnailService : IThumbnailService
    {
        private readonly ILogger<ThumbnailService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Folder holding the FFmpeg binaries. The generic FFmpeg attempt looks inside it for
        /// ffmpeg.exe on Windows or ffmpeg elsewhere, and gives up when that file is missing.
        /// </summary>
        private readonly string _ffmpegPath;
        
        // Cache pour les types de fichiers supportés
        private static readonly ConcurrentDictionary<string, bool> _supportedTypeCache = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Raster extensions handled by the image helpers. They are compared against the
        /// lower-cased extension of the source path, so entries must stay lower case with a leading
        /// dot. A match here also makes the Shell32 step read the real pixel size with
        /// System.Drawing before asking the shell.
        /// </summary>
        private static readonly string[] _supportedImageExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".webp" };
        /// <summary>
        /// Each entry here also appears in the FFmpeg list below. The video checks test both
        /// arrays, so the set they accept is that longer list.
        /// </summary>
        private static readonly string[] _supportedVideoExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg" };
        /// <summary>
        /// Vector formats. They have their own branch in GenerateThumbnail, and the generic FFmpeg
        /// attempt adds an SVG-specific run for .svg and .svgz.
        /// </summary>
        private static readonly string[] _supportedVectorExtensions = new[] { ".svg", ".svgz" };
        /// <summary>
        /// Wider set of video containers decoded through FFmpeg. An extension here sends
        /// GenerateThumbnail through the FFprobe pre-analysis and the video branch. It also makes
        /// the Shell32 step fetch a duration when none is known yet.
        /// </summary>
        private static readonly string[] _supportedFFmpegVideoExtensions = new[] { ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg", ".webm", ".m4v", ".3gp", ".ts", ".mts", ".m2ts", ".vob", ".ogv", ".asf", ".rm", ".rmvb", ".m2v", ".mp2", ".mpeg2", ".divx", ".xvid" };

        // Déclaration pour l'API MediaFoundation
        [DllImport("mfplat.dll")]
        private static extern int MFStartup(int version, int flags);
        
        /// <summary>
        /// Native entry points of the Windows Media Foundation platform library, bound on first
        /// call. TryGenerateVideoThumbnail brackets its work with them. Where the library cannot be
        /// loaded the call throws, and that method's catch then goes straight to FFmpeg frame
        /// extraction.
        /// </summary>
        [DllImport("mfplat.dll")]
        private static extern int MFShutdown();

        /// <summary>
        /// Reads the FFmpeg folder from the FFmpeg:BinPath setting. When the setting is absent it
        /// falls back to an ffmpeg folder under the application base directory. The folder is then
        /// registered with GlobalFFOptions, which is global to FFMpegCore, so each construction
        /// replaces the folder used by every FFProbe and FFMpegArguments call in the process.
        /// </summary>
        public ThumbnailService(
            ILogger<ThumbnailService> logger,
            IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;

            // Chemin vers les binaires FFmpeg - utiliser le chemin configuré ou la valeur par défaut
            _ffmpegPath = configuration.GetValue<string>("FFmpeg:BinPath") ?? 
                          Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");

            // Configuration globale de FFmpeg
            GlobalFFOptions.Configure(new FFOptions { BinaryFolder = _ffmpegPath });
        }

        /// <summary>
        /// Exceptions raised inside the try end in the catch, which logs them and returns the
        /// result with Success false. On every return, ProcessingTimeMs comes from this method's
        /// own stopwatch. Success means only that some JPEG was written: a drawn placeholder also
        /// counts, and callers can tell it apart because GenerationMethod is Default. width and
        /// height bound the longer side, 200 each by default. Helpers that succeed replace
        /// ThumbnailWidth and ThumbnailHeight with the size they actually produced.
        /// </summary>
        public ThumbnailResult GenerateThumbnail(string sourcePath, string destinationPath, int width = 200, int height = 200)
        {
            // The result starts as a failure, with method Unknown and the requested box as
            // thumbnail size. This lets the early returns for bad input report failure without
            // touching any other field.
            var result = new ThumbnailResult
            {
                Success = false,
                ThumbnailWidth = width,
                ThumbnailHeight = height,
                GenerationMethod = "Unknown"
            };

            // One stopwatch spans the whole cascade. Helpers that set ProcessingTimeMs themselves
            // have it replaced by this total before each successful return.
            var stopwatch = Stopwatch.StartNew();

            _logger.LogInformation($"ThumbnailService: GenerateThumbnail sourcePath={sourcePath} destinationPath={destinationPath} width={width} height={height}");
            
            try
            {
                // Null or empty paths end the call here with Success false. Nothing is created,
                // written or deleted.
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destinationPath))
                {
                    _logger.LogError("Les chemins source ou destination sont vides");
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return result;
                }

                // A missing source also returns at once. No folder is created, no helper runs and
                // no placeholder is drawn, so the caller gets Success false and no file.
                if (!File.Exists(sourcePath))
                {
                    _logger.LogError($"Le fichier source n'existe pas: {sourcePath}");
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return result;
                }

                // Only the last extension counts, lower-cased, so photo.JPG matches .jpg and
                // archive.tar.gz is judged by .gz. A name without an extension gives an empty
                // string, which matches no list.
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();

                // Pré-analyse du fichier pour déterminer sa nature
                bool isVideo = _supportedVideoExtensions.Contains(extension) || _supportedFFmpegVideoExtensions.Contains(extension);
                
                // Pour les vidéos, essayer de récupérer des métadonnées en premier
                if (isVideo)
                {
                    // Probing here, before Shell32, fills OriginalWidth, OriginalHeight and
                    // DurationInSeconds early. The Shell32 step only fills the size while it is
                    // still zero, and skips its own FFprobe call once DurationInSeconds has a
                    // value. A shell thumbnail of a 1920x1080 clip therefore still reports
                    // 1920x1080 as the original size, not the bitmap's size.
                    try
                    {
                        var mediaInfo = FFProbe.Analyse(sourcePath);
                        if (mediaInfo != null)
                        {
                            if (mediaInfo.PrimaryVideoStream != null)
                            {
                                result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                                result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                            }
                            result.DurationInSeconds = mediaInfo.Duration.TotalSeconds;
                            _logger.LogDebug($"Pré-analyse vidéo: dimensions={result.OriginalWidth}x{result.OriginalHeight}, durée={result.DurationInSeconds}s");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A probe failure is only a warning. The metadata stays unset and
                        // generation continues, because Shell32 or the later FFmpeg paths can
                        // still produce an image.
                        _logger.LogWarning(ex, "Impossible d'obtenir les métadonnées de la vidéo lors de la pré-analyse");
                    }
                }

                // Vérifier/créer le répertoire de destination
                var destDir = Path.GetDirectoryName(destinationPath);
                // The destination folder is created before any writer runs, so every helper can
                // save straight to destinationPath. A bare file name has an empty directory part,
                // so nothing is created and the file is written relative to the current directory.
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                _logger.LogDebug($"Génération du thumbnail pour {sourcePath}");

                // Essayer d'abord avec Shell32 qui est le plus polyvalent pour les formats natifs Windows
                if (TryGenerateThumbnailWithShell32(sourcePath, destinationPath, width, height, result))
                {
                    // Vérifier si le fichier thumbnail a bien été créé et n'est pas vide
                    if (File.Exists(destinationPath))
                    {
                        var fileInfo = new FileInfo(destinationPath);
                        _logger.LogInformation($"Shell32 thumbnail généré: {destinationPath}, Taille: {fileInfo.Length} octets");
                        
                        // Shell32 output under 1000 bytes is deleted and treated as a failure, and
                        // the cascade moves on. Metadata that the Shell32 step already wrote into
                        // result is kept and may be overwritten by later steps.
                        if (fileInfo.Length < 1000)
                        {
                            _logger.LogWarning($"Shell32 a généré un thumbnail trop petit ({fileInfo.Length} octets), passage aux méthodes alternatives");
                            File.Delete(destinationPath); // Supprimer le fichier trop petit
                            // Continuer avec d'autres méthodes
                        }
                        else
                        {
                            _logger.LogDebug($"Thumbnail généré avec Shell32: {destinationPath}");
                            result.Success = true;
                            result.GenerationMethod = "Shell32";
                            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                            return result;
                        }
                    }
                    else
                    {
                        // When Shell32 reports success but no file exists, nothing is recorded and
                        // the cascade simply continues.
                        _logger.LogWarning("Shell32 a rapporté un succès mais le fichier n'existe pas");
                    }
                }

                // Reached after every Shell32 outcome that did not return: an exception, a null or
                // 1024x1024 bitmap, an undersized file, or a missing file.
                _logger.LogInformation("Shell32 n'a pas pu générer le thumbnail, essai avec méthodes alternatives");

                // Si Shell32 a échoué, utiliser les méthodes alternatives existantes
                if (!IsSupportedMediaType(extension))
                {
                    // Extensions outside all four lists skip the type helpers and the generic
                    // FFmpeg attempt, and get a grey card naming the file and the extension. For
                    // example, a .pdf whose shell thumbnail failed ends here with method Default,
                    // and with Success true if the card could be saved.
                    _logger.LogWarning($"Type de fichier non supporté: {extension}");
                    var result2 = GenerateDefaultThumbnail(destinationPath, width, height, $"Type non supporté: {extension}", Path.GetFileName(sourcePath));
                    result.Success = result2;
                    result.GenerationMethod = "Default";
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return result;
                }

                // Méthodes alternatives selon le type de média
                if (_supportedImageExtensions.Contains(extension))
                {
                    // Images go to ImageSharp first and fall back to System.Drawing, and WebP is
                    // routed to FFmpeg inside that helper. If the helper returns false, the
                    // cascade drops to the generic FFmpeg attempt further down.
                    if (TryGenerateImageThumbnail(sourcePath, destinationPath, width, height, result))
                    {
                        result.Success = true;
                        result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                        return result;
                    }
                }
                else if (_supportedVectorExtensions.Contains(extension))
                {
                    if (TryGenerateSvgThumbnail(sourcePath, destinationPath, width, height, result))
                    {
                        result.Success = true;
                        result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                        return result;
                    }
                }
                else if (_supportedVideoExtensions.Contains(extension) || _supportedFFmpegVideoExtensions.Contains(extension))
                {
                    // Videos reach this branch only after Shell32 failed. The helper also returns
                    // true when it could only draw its own placeholder card. For videos,
                    // therefore, the generic FFmpeg attempt below runs only when that helper
                    // itself returns false.
                    if (TryGenerateVideoThumbnail(sourcePath, destinationPath, width, height, result))
                    {
                        result.Success = true;
                        result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                        return result;
                    }
                }

                // Échec avec les méthodes alternatives
                _logger.LogWarning($"Échec de toutes les méthodes de génération pour {sourcePath}");

                // Dernière tentative avec FFmpeg pour n'importe quel fichier de média
                if (TryGenerateGenericThumbnailWithFFmpeg(sourcePath, destinationPath, width, height, result))
                {
                    // Last decoder attempt for a supported type whose specific helper failed. It
                    // probes the file and asks FFmpeg for a single scaled frame.
                    result.Success = true;
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return result;
                }

                // Toutes les méthodes ont échoué, créer un thumbnail par défaut
                var defaultResult = GenerateDefaultThumbnail(destinationPath, width, height, $"Échec de génération", Path.GetFileName(sourcePath));
                // Last resort: a grey card showing the failure text and the file name. Success
                // here reflects only whether that card could be saved.
                result.Success = defaultResult;
                result.GenerationMethod = "Default";
                result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                return result;
            }
            catch (Exception ex)
            {
                // Catches anything the steps above let escape, such as a failing directory
                // creation, and reports it as a failed result instead of throwing.
                _logger.LogError(ex, $"Exception lors de la génération du thumbnail pour {sourcePath}");
                result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                return result;
            }
        }

        /// <summary>
        /// Returns true in two cases: FFmpeg wrote a real frame, or a dark blue card showing the
        /// file name and a video label was drawn and marked Default. Media Foundation is started
        /// before this work and shut down in a finally block, so shutdown runs whether the FFmpeg
        /// call or the drawing returns or throws. An exception from startup or from drawing is
        /// caught and leads to one more direct FFmpeg attempt, whose answer is returned.
        /// </summary>
        private bool TryGenerateVideoThumbnail(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            try
            {
                // Tentative avec MediaFoundation (Windows natif)
                try
                {
                    // Initialiser MediaFoundation
                    MFStartup(0x00010000, 0);
                    
                    try
                    {
                        // Obtenir les métadonnées de la vidéo
                        try
                        {
                            // Probes size and duration again so they are filled even when the
                            // earlier pre-analysis failed. Frame extraction probes the file once
                            // more itself, so a failure here costs only a warning.
                            var mediaInfo = FFProbe.Analyse(sourcePath);
                            if (mediaInfo != null)
                            {
                                if (mediaInfo.PrimaryVideoStream != null)
                                {
                                    result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                                    result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                                }
                                result.DurationInSeconds = mediaInfo.Duration.TotalSeconds;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Impossible d'obtenir les métadonnées de la vidéo");
                            // Continuer malgré l'erreur, le thumbnail par défaut sera utilisé
                        }

                        // Extraire une frame avec FFmpeg ; la carte de base ne sert qu'en cas d'échec
                        if (TryGenerateVideoThumbnailWithFFmpeg(sourcePath, destinationPath, width, height, result))
                        {
                            // A real frame takes priority. The card below is drawn only when
                            // FFmpeg extraction returns false.
                            return true;
                        }

                        // Pour les vidéos, on crée un thumbnail de base avec System.Drawing
                        using (var thumb = new Bitmap(width, height))
                        using (var g = Graphics.FromImage(thumb))
                        {
                            // The card puts the file name at the top-left and the label near the
                            // centre: in the default 200x200 box the label starts at (80, 100). It
                            // is saved as JPEG at exactly width by height, with no aspect-ratio
                            // handling.
                            g.Clear(System.Drawing.Color.DarkBlue);
                            using (var font = new Font("Arial", 10))
                            {
                                var filename = Path.GetFileName(sourcePath);
                                g.DrawString(filename, font, Brushes.White, 10, 10);
                                g.DrawString("Vidéo", font, Brushes.White, width / 2 - 20, height / 2);

                                thumb.Save(destinationPath, ImageFormat.Jpeg);
                                result.ThumbnailWidth = width;
                                result.ThumbnailHeight = height;
                                result.GenerationMethod = "Default";
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        // Arrêter MediaFoundation
                        MFShutdown();
                    }
                }
                catch (Exception ex)
                {
                    // Reached mainly when the native library cannot be loaded or drawing throws.
                    // The direct FFmpeg attempt then decides the return value, so no card is drawn
                    // on this path.
                    _logger.LogWarning(ex, "Échec de génération du thumbnail vidéo avec MediaFoundation, tentative avec FFmpeg");
                    // MediaFoundation a échoué, essayer directement avec FFmpeg
                    return TryGenerateVideoThumbnailWithFFmpeg(sourcePath, destinationPath, width, height, result);
                }
            }
            catch (Exception ex)
            {
                // Only an exception escaping the inner catch lands here, and the method then
                // reports plain failure.
                _logger.LogError(ex, "Échec complet de génération du thumbnail vidéo");
                return false;
            }
        }

        /// <summary>
        /// Asks the Windows shell for its extra-large thumbnail of the file and rejects a null
        /// bitmap or a 1024 by 1024 one. An accepted bitmap is scaled to fit the requested box and
        /// saved as JPEG. Before that, image extensions have their true size read with
        /// System.Drawing, and videos without a known duration get one from FFprobe. Any exception,
        /// including an unavailable shell API, is logged and turned into false so GenerateThumbnail
        /// can move on.
        /// </summary>
        private bool TryGenerateThumbnailWithShell32(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TryGenerateThumbnailWithShell32: {sourcePath} ===");
            
            try
            {
                var stopwatch = Stopwatch.StartNew();
                var sourceExt = Path.GetExtension(sourcePath).ToLowerInvariant();
                
                // Déterminer si c'est une image ou un autre type de fichier
                bool isImage = _supportedImageExtensions.Contains(sourceExt);
                
                // Pour les images, essayer d'obtenir les dimensions originales en premier
                if (isImage)
                {
                    try
                    {
                        // The full image is loaded only to read its size. Disposing it right away
                        // releases the file lock that Image.FromFile holds, before the shell opens
                        // the same file.
                        using (var originalImage = System.Drawing.Image.FromFile(sourcePath))
                        {
                            result.OriginalWidth = originalImage.Width;
                            result.OriginalHeight = originalImage.Height;
                            _logger.LogInformation($"Dimensions réelles de l'image lues: {result.OriginalWidth}x{result.OriginalHeight}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Impossible de lire les dimensions réelles de l'image avec System.Drawing");
                        // On continue malgré l'erreur, on utilisera les dimensions de Shell32 comme fallback
                    }
                }

                // Créer l'objet ShellFile qui permet d'accéder aux propriétés et thumbnails du fichier
                _logger.LogDebug("Chargement du fichier avec Shell32...");
                // The shell reads the file through its own handlers, so this step is not limited
                // to the extension lists above. Where the shell API is unavailable the call throws
                // and the catch returns false.
                var shellFile = ShellFile.FromFilePath(sourcePath);
                
                // Récupérer le thumbnail avec l'API Shell32 - en particulier ExtraLargeBitmap qui est une miniature haute qualité
                _logger.LogDebug("Récupération du thumbnail ExtraLargeBitmap...");
                // ExtraLargeBitmap is the largest size the shell offers. The using declaration
                // disposes it when the method exits, after the resized copy has been drawn from
                // it.
                using var bitmap = shellFile.Thumbnail.ExtraLargeBitmap;
                
                if (bitmap == null)
                {
                    _logger.LogWarning("Shell32 a retourné un thumbnail null");
                    return false;
                }
                
                _logger.LogInformation($"Shell32 a retourné un bitmap de {bitmap.Width}x{bitmap.Height}");
                
                // Vérifier si c'est une image par défaut (1024x1024 est souvent l'icône générique)
                if (bitmap.Width == 1024 && bitmap.Height == 1024)
                {
                    // Returning false here writes nothing, so GenerateThumbnail moves on to the
                    // type-specific helpers. A genuine 1024x1024 square picture is sent on to
                    // those helpers as well.
                    _logger.LogWarning("Shell32 a retourné une image par défaut (1024x1024), essai avec méthodes alternatives");
                    return false;
                }
                
                // Si nous n'avons pas encore d'information sur les dimensions originales,
                // on peut utiliser les dimensions du bitmap Shell32 comme fallback
                if ((result.OriginalWidth == 0 || result.OriginalHeight == 0))
                {
                    // Only reached when neither the System.Drawing read nor the pre-analysis set a
                    // size. The shell bitmap's own size is then recorded as the original size.
                    result.OriginalWidth = bitmap.Width;
                    result.OriginalHeight = bitmap.Height;
                    _logger.LogDebug($"Utilisation des dimensions Shell32 comme dimensions originales: {result.OriginalWidth}x{result.OriginalHeight}");
                }
                
                // Pour les vidéos, tenter d'obtenir la durée avec FFmpeg
                bool isVideo = _supportedVideoExtensions.Contains(sourceExt) || _supportedFFmpegVideoExtensions.Contains(sourceExt);
                if (isVideo)
                {
                    // Pour les vidéos, on peut obtenir la durée avec FFmpeg si pas déjà fait
                    if (!result.DurationInSeconds.HasValue)
                    {
                        // The pre-analysis in GenerateThumbnail normally sets DurationInSeconds
                        // already. This FFprobe call therefore runs only when that probe threw or
                        // returned nothing.
                        try
                        {
                            var mediaInfo = FFProbe.Analyse(sourcePath);
                            if (mediaInfo != null)
                            {
                                result.DurationInSeconds = mediaInfo.Duration.TotalSeconds;
                                _logger.LogDebug($"Durée de la vidéo récupérée avec FFProbe: {result.DurationInSeconds} secondes");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Impossible d'obtenir la durée de la vidéo avec FFProbe");
                        }
                    }
                }
                
                // Redimensionner si nécessaire en préservant le ratio
                int newWidth, newHeight;
                // Scaling rule shared by most helpers: the longer side is fitted to its box and
                // the other follows the aspect ratio, truncated to an int. With a 200x200 box, a
                // 1920x1080 bitmap gives 200 by (int)(1080 x 200/1920) = 112, and a 1080x1920 one
                // gives 112 by 200. Only one side is bounded, so with width 300 and height 100 a
                // 1000x900 source becomes 300x270.
                if (bitmap.Width >= bitmap.Height)
                {
                    // Image paysage ou carrée
                    newWidth = width;
                    newHeight = (int)(bitmap.Height * ((float)width / bitmap.Width));
                }
                else
                {
                    // Image portrait
                    newHeight = height;
                    newWidth = (int)(bitmap.Width * ((float)height / bitmap.Height));
                }
                
                // Créer un bitmap redimensionné si nécessaire
                using var resizedBitmap = new System.Drawing.Bitmap(newWidth, newHeight);
                // Drawing the source into a new bitmap of the target size with bicubic
                // interpolation performs the resize. The Graphics is disposed before the bitmap is
                // saved.
                using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(bitmap, 0, 0, newWidth, newHeight);
                }
                
                // Sauvegarder le thumbnail généré
                resizedBitmap.Save(destinationPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                // The reported size is the scaled one, so for the landscape example above callers
                // see 200x112 instead of the requested 200x200.
                result.ThumbnailWidth = newWidth;
                result.ThumbnailHeight = newHeight;
                
                stopwatch.Stop();
                var fileInfo = new FileInfo(destinationPath);
                _logger.LogInformation($"=== SUCCÈS Shell32: Thumbnail généré à {destinationPath}, Taille: {fileInfo.Length} octets, Dimensions: {newWidth}x{newHeight}, Temps: {stopwatch.ElapsedMilliseconds}ms ===");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Échec de génération du thumbnail avec Shell32");
                _logger.LogInformation($"Détails de l'erreur Shell32: {ex.GetType().Name} - {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Decodes raster images with ImageSharp and, when that throws anywhere, decodes them again
        /// with System.Drawing. Both paths use the longer-side scaling rule and save JPEG to the
        /// destination. WebP is handed to the FFmpeg-based WebP helper before ImageSharp is tried,
        /// and its answer is returned as is. For other formats, false means both decoders failed.
        /// </summary>
        private bool TryGenerateImageThumbnail(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TryGenerateImageThumbnail: {sourcePath} ===");
            
            try
            {
                var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                _logger.LogInformation($"Extension détectée: {extension}");
                
                // Cas spécial pour WebP qui cause des problèmes avec ImageSharp et System.Drawing
                if (extension == ".webp")
                {
                    // WebP leaves the method here, so no ImageSharp or System.Drawing attempt is
                    // made for it.
                    _logger.LogInformation("WebP détecté, utilisation de TryGenerateWebPThumbnail");
                    return TryGenerateWebPThumbnail(sourcePath, destinationPath, width, height, result);
                }
                
                _logger.LogInformation("Tentative avec ImageSharp");
                // Utiliser ImageSharp pour charger et redimensionner l'image
                using var image = SixLabors.ImageSharp.Image.Load(sourcePath);
                
                result.OriginalWidth = image.Width;
                result.OriginalHeight = image.Height;

                // Redimensionner en préservant le ratio si nécessaire
                int newWidth, newHeight;
                
                if (image.Width >= image.Height)
                {
                    // Image paysage ou carrée
                    newWidth = width;
                    // Same truncating fit as in the Shell32 step. A 3000x2000 photo in the default
                    // box gives 200 by (int)(2000 x 200/3000) = 133.
                    newHeight = (int)(image.Height * ((float)width / image.Width));
                }
                else
                {
                    // Image portrait
                    newHeight = height;
                    newWidth = (int)(image.Width * ((float)height / image.Height));
                }
                
                // Stretch mode resizes to exactly the computed size. That size already keeps the
                // aspect ratio, so the only distortion left is the sub-pixel loss from truncation.
                image.Mutate(x => x.Resize(new ResizeOptions
                {
                    Size = new SixLabors.ImageSharp.Size(newWidth, newHeight),
                    Mode = ResizeMode.Stretch
                }));
                
                // Read after Mutate, so these report the resized size. The JPEG encoder below uses
                // quality 85, while the System.Drawing and Shell32 paths use that library's
                // default JPEG settings.
                result.ThumbnailWidth = image.Width;
                result.ThumbnailHeight = image.Height;

                // Enregistrer le thumbnail en JPEG
                image.Save(destinationPath, new JpegEncoder { Quality = 85 });
                result.GenerationMethod = "ImageSharp";
                
                _logger.LogInformation($"=== SUCCÈS ImageSharp: Thumbnail généré à {destinationPath}, Taille: {new System.IO.FileInfo(destinationPath).Length} octets ===");
                return true;
            }
            catch (Exception ex)
            {
                // Any ImageSharp failure, whether during loading, resizing or saving, leads to a
                // fresh decode with System.Drawing. Sizes already written to result are
                // overwritten by that attempt.
                _logger.LogWarning(ex, "Échec de génération du thumbnail d'image avec ImageSharp");
                _logger.LogInformation($"Détails de l'erreur ImageSharp: {ex.GetType().Name} - {ex.Message}");
                
                // Essayer avec System.Drawing en fallback
                _logger.LogInformation("Tentative avec System.Drawing suite à l'échec d'ImageSharp");
                
                try
                {
                    // Image.FromFile keeps the source locked until it is disposed. The using
                    // declarations release the image, the resized bitmap and the Graphics when
                    // this try block ends.
                    using var image = System.Drawing.Image.FromFile(sourcePath);
                    
                    result.OriginalWidth = image.Width;
                    result.OriginalHeight = image.Height;
                    
                    // Redimensionner en préservant le ratio
                    int newWidth, newHeight;
                    if (image.Width >= image.Height)
                    {
                        // Image paysage ou carrée
                        newWidth = width;
                        newHeight = (int)(image.Height * ((float)width / image.Width));
                    }
                    else
                    {
                        // Image portrait
                        newHeight = height;
                        newWidth = (int)(image.Width * ((float)height / image.Height));
                    }
                    
                    using var resizedBitmap = new System.Drawing.Bitmap(newWidth, newHeight);
                    using var graphics = System.Drawing.Graphics.FromImage(resizedBitmap);
                    // Uses the same interpolation as the Shell32 path, so both System.Drawing
                    // resizes produce comparable output.
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, newWidth, newHeight);
                    
                    result.ThumbnailWidth = resizedBitmap.Width;
                    result.ThumbnailHeight = resizedBitmap.Height;
                    
                    // The sizes are recorded before saving. If the save throws, the catch below
                    // returns false but result keeps these sizes.
                    resizedBitmap.Save(destinationPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    result.GenerationMethod = "System.Drawing";
                    
                    _logger.LogInformation($"=== SUCCÈS System.Drawing: Thumbnail généré à {destinationPath}, Taille: {new System.IO.FileInfo(destinationPath).Length} octets ===");
                    return true;
                }
                catch (Exception ex2)
                {
                    // Reached only when both decoders failed. GenerateThumbnail then continues
                    // with the generic FFmpeg attempt.
                    _logger.LogError(ex2, "Échec de génération du thumbnail d'image avec System.Drawing");
                    _logger.LogInformation($"Détails de l'erreur System.Drawing: {ex2.GetType().Name} - {ex2.Message}");
                    
                    // Si c'est un WebP, tenter une dernière fois avec TryGenerateWebPThumbnail
                    var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                    if (extension == ".webp")
                    {
                        _logger.LogInformation("Tentative finale avec TryGenerateWebPThumbnail après échecs ImageSharp et System.Drawing");
                        return TryGenerateWebPThumbnail(sourcePath, destinationPath, width, height, result);
                    }
                    
                    _logger.LogInformation($"=== ÉCHEC TryGenerateImageThumbnail: Toutes les méthodes ont échoué pour {sourcePath} ===");
                    return false;
                }
            }
        }

        private bool TryGenerateSvgThumbnail(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TRAITEMENT SVG: {sourcePath} ===");
            
            return true;
        }

        private bool TryGenerateSvgThumbnailWithFFmpeg(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TRAITEMENT SVG AVEC FFMPEG: {sourcePath} ===");
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // Vérifier d'abord que le fichier source existe
                if (!File.Exists(sourcePath))
                {
                    _logger.LogError($"ÉCHEC SVG FFMPEG: Le fichier source n'existe pas: {sourcePath}");
                    return false;
                }
                
                _logger.LogDebug($"Taille du fichier SVG: {new FileInfo(sourcePath).Length} octets");
                
                // Vérifier FFmpeg fonctionne
                var ffmpegPath = Path.Combine(_ffmpegPath, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg");
                _logger.LogDebug($"Chemin vers FFmpeg: {ffmpegPath}");
                
                if (!File.Exists(ffmpegPath))
                {
                    _logger.LogError($"ÉCHEC SVG FFMPEG: FFmpeg n'est pas trouvé à l'emplacement: {ffmpegPath}");
                    return false;
                }
                
                // Utiliser FFmpeg pour convertir le SVG en PNG
                var scaleFilter = $"scale='if(gte(iw,ih),{width},-1)':'if(lt(iw,ih),{height},-1)'";
                _logger.LogDebug($"Filtre de redimensionnement: {scaleFilter}");
                
                // Afficher la commande FFmpeg complète
                var ffmpegCommand = $"ffmpeg -i \"{sourcePath}\" -vf \"{scaleFilter}\" -c:v mjpeg -movflags faststart \"{destinationPath}\"";
                _logger.LogDebug($"Commande FFmpeg équivalente: {ffmpegCommand}");
                
                var success = FFMpegCore.FFMpegArguments
                    .FromFileInput(sourcePath, true, null)
                    .OutputToFile(destinationPath, true, options => options
                        .WithCustomArgument($"-vf \"{scaleFilter}\"")
                        .WithVideoCodec("mjpeg")
                        .WithFastStart())
                    .ProcessSynchronously(true);
                    
                _logger.LogDebug("Exécution de FFmpeg...");
                
                try
                {
                    success = FFMpegCore.FFMpegArguments
                        .FromFileInput(sourcePath, true, null)
                        .OutputToFile(destinationPath, true, options => options
                            .WithCustomArgument($"-vf \"{scaleFilter}\"")
                            .WithVideoCodec("mjpeg")
                            .WithFastStart())
                        .ProcessSynchronously(true);
                    
                    _logger.LogDebug($"FFmpeg terminé avec le résultat: {success}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"ÉCHEC SVG FFMPEG: Exception pendant l'exécution de FFmpeg: {ex.Message}");
                    
                    if (ex.InnerException != null)
                    {
                        _logger.LogError($"Exception interne: {ex.InnerException.Message}");
                    }
                    
                    success = false;
                }
                    
                if (success)
                {
                    // Vérifier que le fichier de sortie a été créé
                    if (!File.Exists(destinationPath))
                    {
                        _logger.LogWarning($"ÉCHEC SVG FFMPEG: Le fichier de sortie n'a pas été créé: {destinationPath}");
                        stopwatch.Stop();
                        _logger.LogInformation($"=== FIN TRAITEMENT SVG FFMPEG (FICHIER NON CRÉÉ): {stopwatch.ElapsedMilliseconds}ms ===");
                        return false;
                    }
                    
                    // Vérifier que le fichier n'est pas vide
                    var fileInfo = new FileInfo(destinationPath);
                    if (fileInfo.Length == 0)
                    {
                        _logger.LogWarning($"ÉCHEC SVG FFMPEG: Le fichier de sortie est vide: {destinationPath}");
                        stopwatch.Stop();
                        _logger.LogInformation($"=== FIN TRAITEMENT SVG FFMPEG (FICHIER VIDE): {stopwatch.ElapsedMilliseconds}ms ===");
                        return false;
                    }
                    
                    _logger.LogDebug($"Fichier thumbnail créé: {destinationPath}, taille: {fileInfo.Length} octets");
                    
                    try
                    {
                        // Essayer de lire le fichier PNG généré pour obtenir les dimensions
                        _logger.LogDebug("Lecture du fichier généré pour obtenir les dimensions");
                        using (var image = System.Drawing.Image.FromFile(destinationPath))
                        {
                            result.ThumbnailWidth = image.Width;
                            result.ThumbnailHeight = image.Height;
                            _logger.LogDebug($"Dimensions du thumbnail généré: {image.Width}x{image.Height}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Impossible de lire les dimensions du thumbnail généré: {ex.Message}");
                        // Utiliser les dimensions spécifiées comme fallback
                        result.ThumbnailWidth = width;
                        result.ThumbnailHeight = height;
                    }
                    
                    // Récupérer les dimensions du SVG original si possible
                    if ((result.OriginalWidth == 0 || result.OriginalHeight == 0))
                    {
                        try
                        {
                            var mediaInfo = FFProbe.Analyse(sourcePath);
                            if (mediaInfo != null && mediaInfo.PrimaryVideoStream != null)
                            {
                                result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                                result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                                _logger.LogDebug($"Dimensions originales obtenues via FFprobe: {result.OriginalWidth}x{result.OriginalHeight}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Impossible d'obtenir les dimensions originales via FFprobe: {ex.Message}");
                        }
                    }
                    
                    result.GenerationMethod = "FFmpeg-SVG";
                    stopwatch.Stop();
                    _logger.LogInformation($"=== FIN TRAITEMENT SVG FFMPEG (SUCCÈS): {stopwatch.ElapsedMilliseconds}ms ===");
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return true;
                }
                
                _logger.LogWarning($"ÉCHEC SVG FFMPEG: Échec de génération du thumbnail SVG avec FFmpeg pour: {sourcePath}");
                stopwatch.Stop();
                _logger.LogInformation($"=== FIN TRAITEMENT SVG FFMPEG (ÉCHEC): {stopwatch.ElapsedMilliseconds}ms ===");
                
                // Tentative alternative avec d'autres paramètres FFmpeg
                try
                {
                    _logger.LogDebug("Tentative de dernier recours avec FFmpeg (paramètres alternatifs)");
                    success = FFMpegCore.FFMpegArguments
                        .FromFileInput(sourcePath, false, options => options
                            .WithCustomArgument("-c:v svg"))  // Forcer le lecteur SVG
                        .OutputToFile(destinationPath, true, options => options
                            .WithCustomArgument($"-vf \"{scaleFilter}\"")
                            .WithVideoCodec("mjpeg")
                            .WithCustomArgument("-q:v 2"))    // Qualité élevée
                        .ProcessSynchronously(true);
                        
                    if (success && File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                    {
                        result.GenerationMethod = "FFmpeg-SVG-Fallback";
                        _logger.LogDebug("Dernier recours FFmpeg réussi");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Échec de la dernière tentative FFmpeg: {ex.Message}");
                }
                
                return false;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _logger.LogError(ex, $"EXCEPTION CRITIQUE SVG FFMPEG: {ex.GetType().Name}: {ex.Message}");
                
                if (ex.InnerException != null)
                {
                    _logger.LogError($"Exception interne: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                
                _logger.LogError($"StackTrace: {ex.StackTrace}");
                _logger.LogInformation($"=== FIN TRAITEMENT SVG FFMPEG (EXCEPTION): {stopwatch.ElapsedMilliseconds}ms ===");
                return false;
            }
        }
        
        /// <summary>
        /// Probes the file and picks a seek point at 10 percent of the duration, capped at 5
        /// seconds. It computes an explicit scale size from the primary video stream and asks
        /// FFmpeg for one MJPEG frame at that point. ThumbnailWidth and ThumbnailHeight are set
        /// from the computed size before FFmpeg runs. Returns false for a missing file, a duration
        /// under 0.1 s or a failure reported by FFmpeg. Any exception from the probe or the run is
        /// logged and also gives false.
        /// </summary>
        private bool TryGenerateVideoThumbnailWithFFmpeg(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                
                // Approche alternative avec FFmpeg directement
                _logger.LogDebug($"Tentative de génération de thumbnail avec FFmpeg pour {sourcePath}");
                
                // Vérifier si le fichier existe
                if (!File.Exists(sourcePath))
                {
                    _logger.LogWarning($"Le fichier source n'existe pas pour FFmpeg: {sourcePath}");
                    return false;
                }
                
                // Obtenir les dimensions et la durée du média
                var mediaInfo = FFProbe.Analyse(sourcePath);
                if (mediaInfo.PrimaryVideoStream != null)
                {
                    result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                    result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                }
                result.DurationInSeconds = mediaInfo.Duration.TotalSeconds;
                
                // Prendre une image à 10% de la durée ou à 5 secondes maximum (pour les vidéos)
                if (mediaInfo.Duration.TotalSeconds < 0.1)
                {
                    // Below 0.1 seconds no seek point is used. Returning false lets the caller
                    // draw its card or try another method.
                    _logger.LogWarning($"La vidéo est trop courte pour extraire un frame: {sourcePath}");
                    return false;
                }
                
                // Worked values: a 30 s clip seeks to min(3, 5) = 3 s, a 2 minute clip to min(12,
                // 5) = 5 s, and a 0.5 s clip to 0.05 s.
                double timestamp = Math.Min(mediaInfo.Duration.TotalSeconds * 0.1, 5.0);
                
                // Construire le filtre de redimensionnement pour préserver le ratio
                string scaleFilter;
                // Landscape or square streams get the requested width and a truncated proportional
                // height; portrait streams get the requested height. A 1280x720 clip in a 200x200
                // box becomes scale=200:112.
                if (mediaInfo.PrimaryVideoStream.Width >= mediaInfo.PrimaryVideoStream.Height)
                {
                    // Vidéo paysage ou carrée
                    var newHeight = (int)(mediaInfo.PrimaryVideoStream.Height * ((float)width / mediaInfo.PrimaryVideoStream.Width));
                    scaleFilter = $"scale={width}:{newHeight}";
                    result.ThumbnailWidth = width;
                    result.ThumbnailHeight = newHeight;
                }
                else
                {
                    // Vidéo portrait
                    var newWidth = (int)(mediaInfo.PrimaryVideoStream.Width * ((float)height / mediaInfo.PrimaryVideoStream.Height));
                    scaleFilter = $"scale={newWidth}:{height}";
                    result.ThumbnailWidth = newWidth;
                    result.ThumbnailHeight = height;
                }
                
                // Utiliser FFmpeg pour extraire une frame et la redimensionner
                var success = FFMpegCore.FFMpegArguments
                    .FromFileInput(sourcePath, true, options => options
                        .Seek(TimeSpan.FromSeconds(timestamp)))
                    .OutputToFile(destinationPath, true, options => options
                        .WithCustomArgument($"-vf \"{scaleFilter}\"")
                        .WithFrameOutputCount(1)
                        .WithVideoCodec("mjpeg")      // Assure compatibilité Windows
                        .WithFastStart())             // Optimisation pour lecture
                    .ProcessSynchronously(true);
                
                stopwatch.Stop();
                
                if (success)
                {
                    _logger.LogDebug($"Thumbnail FFmpeg généré en {stopwatch.ElapsedMilliseconds}ms: {destinationPath}");
                    // ProcessingTimeMs set here covers only the FFmpeg work. GenerateThumbnail
                    // replaces it with its own total when this success reaches it.
                    result.GenerationMethod = "FFmpeg-Video";
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    return true;
                }
                
                _logger.LogWarning($"Échec de génération du thumbnail avec FFmpeg pour {sourcePath}");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception lors de la génération du thumbnail avec FFmpeg: {sourcePath}");
                return false;
            }
        }

        /// <summary>
        /// Converts WebP through FFmpeg in up to two runs, each writing a single MJPEG frame over
        /// the destination. The first run probes the file and, when a video stream is found, uses
        /// an explicit proportional scale as the video helper does. If the probe throws, finds no
        /// stream, or FFmpeg reports failure, a second run uses an expression filter that leaves
        /// the aspect ratio to FFmpeg.
        /// </summary>
        private bool TryGenerateWebPThumbnail(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TryGenerateWebPThumbnail: {sourcePath} ===");
            
            try
            {
                // Essayer d'abord avec FFmpeg qui a un bon support WebP
                _logger.LogDebug($"Tentative de génération de thumbnail WebP avec FFmpeg pour {sourcePath}");
                
                // Obtenir les dimensions originales
                try
                {
                    var mediaInfo = FFProbe.Analyse(sourcePath);
                    if (mediaInfo != null && mediaInfo.PrimaryVideoStream != null)
                    {
                        result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                        result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                        
                        // Construire le filtre de redimensionnement pour préserver le ratio
                        string scaleFilter;
                        // The explicit size is computed here so that result can report it before
                        // FFmpeg runs. An 800x600 WebP in a 200x200 box becomes scale=200:150.
                        if (mediaInfo.PrimaryVideoStream.Width >= mediaInfo.PrimaryVideoStream.Height)
                        {
                            // Image paysage ou carrée
                            var newHeight = (int)(mediaInfo.PrimaryVideoStream.Height * ((float)width / mediaInfo.PrimaryVideoStream.Width));
                            scaleFilter = $"scale={width}:{newHeight}";
                            result.ThumbnailWidth = width;
                            result.ThumbnailHeight = newHeight;
                        }
                        else
                        {
                            // Image portrait
                            var newWidth = (int)(mediaInfo.PrimaryVideoStream.Width * ((float)height / mediaInfo.PrimaryVideoStream.Height));
                            scaleFilter = $"scale={newWidth}:{height}";
                            result.ThumbnailWidth = newWidth;
                            result.ThumbnailHeight = height;
                        }
                        
                        // Utiliser FFmpeg pour redimensionner le WebP
                        var success = FFMpegCore.FFMpegArguments
                            .FromFileInput(sourcePath, true, null)
                            .OutputToFile(destinationPath, true, options => options
                                .WithCustomArgument($"-vf \"{scaleFilter}\"")
                                .WithFrameOutputCount(1)
                                .WithVideoCodec("mjpeg")      // Assure compatibilité Windows
                                .WithFastStart())             // Optimisation pour lecture
                            .ProcessSynchronously(true);
                            
                        if (success)
                        {
                            result.GenerationMethod = "FFmpeg-WebP";
                            _logger.LogDebug($"Thumbnail WebP généré avec FFmpeg: {destinationPath}");
                            return true;
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Impossible d'obtenir les dimensions du WebP avec FFprobe pour {sourcePath}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Impossible d'obtenir les dimensions du WebP avec FFprobe");
                }
                
                // Continuer avec une méthode plus basique
                var defaultScaleFilter = $"scale='if(gte(iw,ih),{width},-1)':'if(lt(iw,ih),{height},-1)'";
                // The expression sets the longer side to its box value and the other side to -1,
                // which FFmpeg derives from the aspect ratio. For a portrait 600x800 source, the
                // height is 200 and FFmpeg computes the width.
                var defaultSuccess = FFMpegCore.FFMpegArguments
                    .FromFileInput(sourcePath, true, null)
                    .OutputToFile(destinationPath, true, options => options
                        .WithCustomArgument($"-vf \"{defaultScaleFilter}\"")
                        .WithFrameOutputCount(1)
                        .WithVideoCodec("mjpeg")
                        .WithFastStart())
                    .ProcessSynchronously(true);
                    
                if (defaultSuccess)
                {
                    result.ThumbnailWidth = width;
                    result.ThumbnailHeight = height;
                    result.GenerationMethod = "FFmpeg-WebP-Default";
                    _logger.LogDebug($"Thumbnail WebP généré avec FFmpeg (méthode par défaut): {destinationPath}");
                    return true;
                }
                
                _logger.LogWarning($"Échec de génération du thumbnail WebP avec FFmpeg pour {sourcePath}");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception lors de la génération du thumbnail WebP: {sourcePath}");
                return false;
            }
        }

        /// <summary>
        /// Catch-all FFmpeg attempt used after the type-specific helpers failed. It first requires
        /// the ffmpeg binary to exist in the configured folder. It then tries up to three
        /// conversions in order: an explicit proportional scale computed from FFprobe data, an
        /// expression scale that leaves the aspect ratio to FFmpeg, and, for .svg and .svgz only, a
        /// forced SVG decoder with a fit-inside-the-box scale. An attempt counts only if FFmpeg
        /// reports success and the destination exists with a non-zero length.
        /// </summary>
        private bool TryGenerateGenericThumbnailWithFFmpeg(string sourcePath, string destinationPath, int width, int height, ThumbnailResult result)
        {
            _logger.LogInformation($"=== DÉBUT TRAITEMENT GÉNÉRIQUE FFMPEG: {sourcePath} ===");
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // Vérifier d'abord que le fichier source existe
                if (!File.Exists(sourcePath))
                {
                    _logger.LogError($"ÉCHEC GÉNÉRIQUE FFMPEG: Le fichier source n'existe pas: {sourcePath}");
                    return false;
                }
                
                _logger.LogDebug($"Taille du fichier source: {new FileInfo(sourcePath).Length} octets");
                _logger.LogDebug($"Extension du fichier: {Path.GetExtension(sourcePath)}");
                
                // Vérifier FFmpeg fonctionne
                var ffmpegPath = Path.Combine(_ffmpegPath, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg");
                _logger.LogDebug($"Chemin vers FFmpeg: {ffmpegPath}");
                
                // The binary is named ffmpeg.exe on Windows and ffmpeg elsewhere. When it is
                // absent, the method stops here before any FFmpeg run.
                if (!File.Exists(ffmpegPath))
                {
                    _logger.LogError($"ÉCHEC GÉNÉRIQUE FFMPEG: FFmpeg n'est pas trouvé à l'emplacement: {ffmpegPath}");
                    return false;
                }
                
                // Essayer d'abord avec ffprobe pour obtenir les infos du fichier
                _logger.LogDebug("Tentative d'analyse du fichier avec FFprobe");
                
                try
                {
                    // This probe overwrites size and duration set by earlier steps. The duration
                    // is recorded only when a video stream is present.
                    var mediaInfo = FFProbe.Analyse(sourcePath);
                    if (mediaInfo != null && mediaInfo.PrimaryVideoStream != null)
                    {
                        result.OriginalWidth = mediaInfo.PrimaryVideoStream.Width;
                        result.OriginalHeight = mediaInfo.PrimaryVideoStream.Height;
                        result.DurationInSeconds = mediaInfo.Duration.TotalSeconds;
                        
                        _logger.LogDebug($"Analyse FFprobe réussie: dimensions={result.OriginalWidth}x{result.OriginalHeight}, durée={result.DurationInSeconds}s");
                        
                        // Construire le filtre de redimensionnement pour préserver le ratio
                        string scaleFilter;
                        // Same truncating fit as the video helper. A 4000x3000 still in the
                        // default box gives scale=200:150.
                        if (mediaInfo.PrimaryVideoStream.Width >= mediaInfo.PrimaryVideoStream.Height)
                        {
                            // Image paysage ou carrée
                            var newHeight = (int)(mediaInfo.PrimaryVideoStream.Height * ((float)width / mediaInfo.PrimaryVideoStream.Width));
                            scaleFilter = $"scale={width}:{newHeight}";
                            result.ThumbnailWidth = width;
                            result.ThumbnailHeight = newHeight;
                        }
                        else
                        {
                            // Image portrait
                            var newWidth = (int)(mediaInfo.PrimaryVideoStream.Width * ((float)height / mediaInfo.PrimaryVideoStream.Height));
                            scaleFilter = $"scale={newWidth}:{height}";
                            result.ThumbnailWidth = newWidth;
                            result.ThumbnailHeight = height;
                        }
                        
                        _logger.LogDebug($"Utilisation du filtre de redimensionnement: {scaleFilter}");
                        
                        // Afficher la commande FFmpeg complète
                        var ffmpegCommand = $"ffmpeg -i \"{sourcePath}\" -vf \"{scaleFilter}\" -vframes 1 -c:v mjpeg -movflags faststart \"{destinationPath}\"";
                        _logger.LogDebug($"Commande FFmpeg équivalente: {ffmpegCommand}");
                        
                        // Utiliser FFmpeg pour extraire une frame et la redimensionner
                        bool success = false;
                        
                        try
                        {
                            _logger.LogDebug("Exécution de FFmpeg...");
                            // No seek is given, so with a frame count of one the output is the
                            // first frame FFmpeg decodes. The video helper, by contrast, seeks
                            // into the clip.
                            success = FFMpegCore.FFMpegArguments
                                .FromFileInput(sourcePath, true, null)
                                .OutputToFile(destinationPath, true, options => options
                                    .WithCustomArgument($"-vf \"{scaleFilter}\"")
                                    .WithFrameOutputCount(1)
                                    .WithVideoCodec("mjpeg")      // Assure compatibilité Windows
                                    .WithFastStart())             // Optimisation pour lecture
                                .ProcessSynchronously(true);
                                
                            _logger.LogDebug($"FFmpeg terminé avec le résultat: {success}");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"ÉCHEC GÉNÉRIQUE FFMPEG: Exception pendant l'exécution de FFmpeg: {ex.Message}");
                            
                            if (ex.InnerException != null)
                            {
                                _logger.LogError($"Exception interne: {ex.InnerException.Message}");
                            }
                            
                            success = false;
                        }
                        
                        // Vérifier que le fichier généré est valide
                        if (success && File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                        {
                            // An empty or absent output file counts as failure here even when
                            // FFmpeg reports success.
                            _logger.LogDebug($"Thumbnail généré avec méthode générique FFmpeg: {destinationPath}");
                            result.GenerationMethod = "FFmpeg-Generic";
                            
                            stopwatch.Stop();
                            _logger.LogInformation($"=== FIN TRAITEMENT GÉNÉRIQUE FFMPEG (SUCCÈS): {stopwatch.ElapsedMilliseconds}ms ===");
                            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                            
                            return true;
                        }
                        
                        _logger.LogWarning("FFmpeg a échoué ou le fichier de sortie est invalide, tentative avec filtre par défaut");
                    }
                    else
                    {
                        _logger.LogWarning("Impossible d'obtenir un flux vidéo à partir de FFprobe, tentative avec filtre par défaut");
                    }
                }
                catch (Exception ex)
                {
                    // All three ways out of the probe block lead to the expression-based attempt
                    // below, which needs no metadata: a probe error, no video stream, or a failed
                    // first run.
                    _logger.LogWarning(ex, $"Erreur lors de l'analyse avec FFprobe: {ex.Message}");
                    _logger.LogDebug("Tentative avec filtre par défaut après échec de FFprobe");
                }
                
                // Méthode alternative avec filtre par défaut
                var defaultScaleFilter = $"scale='if(gte(iw,ih),{width},-1)':'if(lt(iw,ih),{height},-1)'";
                _logger.LogDebug($"Utilisation du filtre de redimensionnement par défaut: {defaultScaleFilter}");
                
                // Afficher la commande FFmpeg complète
                var defaultFfmpegCommand = $"ffmpeg -i \"{sourcePath}\" -vf \"{defaultScaleFilter}\" -vframes 1 -c:v mjpeg -movflags faststart \"{destinationPath}\"";
                _logger.LogDebug($"Commande FFmpeg équivalente (défaut): {defaultFfmpegCommand}");
                
                var altSuccess = false;
                
                try
                {
                    _logger.LogDebug("Exécution de FFmpeg avec filtre par défaut...");
                    // The second run writes over the same destination, replacing whatever the
                    // first run may have left.
                    altSuccess = FFMpegCore.FFMpegArguments
                        .FromFileInput(sourcePath, true, null)
                        .OutputToFile(destinationPath, true, options => options
                            .WithCustomArgument($"-vf \"{defaultScaleFilter}\"")
                            .WithFrameOutputCount(1)
                            .WithVideoCodec("mjpeg")
                            .WithFastStart())
                        .ProcessSynchronously(true);
                        
                    _logger.LogDebug($"FFmpeg (défaut) terminé avec le résultat: {altSuccess}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"ÉCHEC GÉNÉRIQUE FFMPEG (DÉFAUT): Exception pendant l'exécution: {ex.Message}");
                    
                    if (ex.InnerException != null)
                    {
                        _logger.LogError($"Exception interne: {ex.InnerException.Message}");
                    }
                    
                    altSuccess = false;
                }
                    
                if (altSuccess && File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                {
                    // The requested box is recorded first, then replaced by the real size read
                    // back from the JPEG. If that read throws, the box values remain.
                    result.ThumbnailWidth = width;
                    result.ThumbnailHeight = height;
                    result.GenerationMethod = "FFmpeg-Generic-Default";
                    
                    // Vérifier les dimensions réelles du fichier généré
                    try
                    {
                        using (var image = System.Drawing.Image.FromFile(destinationPath))
                        {
                            result.ThumbnailWidth = image.Width;
                            result.ThumbnailHeight = image.Height;
                            _logger.LogDebug($"Dimensions réelles du thumbnail: {image.Width}x{image.Height}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Impossible de lire les dimensions du thumbnail: {ex.Message}");
                    }
                    
                    _logger.LogDebug($"Thumbnail généré avec méthode générique FFmpeg (filtre par défaut): {destinationPath}");
                    
                    stopwatch.Stop();
                    _logger.LogInformation($"=== FIN TRAITEMENT GÉNÉRIQUE FFMPEG (SUCCÈS DÉFAUT): {stopwatch.ElapsedMilliseconds}ms ===");
                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    
                    return true;
                }
                
                // Cas particulier pour les SVG
                var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                // The SVG-only run forces FFmpeg's SVG decoder on the input and scales with
                // force_original_aspect_ratio=decrease, which fits the whole image inside width by
                // height. A 400x100 drawing in the default box becomes 200x50.
                if (extension == ".svg" || extension == ".svgz")
                {
                    _logger.LogDebug("Fichier SVG détecté, tentative avec paramètres SVG spécifiques");
                    
                    try
                    {
                        var svgSuccess = FFMpegCore.FFMpegArguments
                            .FromFileInput(sourcePath, false, options => options
                                .WithCustomArgument("-c:v svg"))  // Forcer le lecteur SVG
                            .OutputToFile(destinationPath, true, options => options
                                .WithCustomArgument($"-vf \"scale={width}:{height}:force_original_aspect_ratio=decrease\"")
                                .WithFrameOutputCount(1)
                                .WithVideoCodec("mjpeg")
                                .WithCustomArgument("-q:v 1"))    // Meilleure qualité pour SVG
                            .ProcessSynchronously(true);
                            
                        if (svgSuccess && File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                        {
                            result.GenerationMethod = "FFmpeg-SVG-LastResort";
                            _logger.LogDebug("Dernier recours SVG réussi");
                            
                            stopwatch.Stop();
                            result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Échec du dernier recours SVG: {ex.Message}");
                    }
                }
                
                _logger.LogWarning($"Tous les essais FFmpeg ont échoué pour: {sourcePath}");
                stopwatch.Stop();
                _logger.LogInformation($"=== FIN TRAITEMENT GÉNÉRIQUE FFMPEG (ÉCHEC TOTAL): {stopwatch.ElapsedMilliseconds}ms ===");
                return false;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _logger.LogError(ex, $"EXCEPTION CRITIQUE FFMPEG GÉNÉRIQUE: {ex.GetType().Name}: {ex.Message}");
                
                if (ex.InnerException != null)
                {
                    _logger.LogError($"Exception interne: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                }
                
                _logger.LogError($"StackTrace: {ex.StackTrace}");
                _logger.LogInformation($"=== FIN TRAITEMENT GÉNÉRIQUE FFMPEG (EXCEPTION): {stopwatch.ElapsedMilliseconds}ms ===");
                return false;
            }
        }

        /// <summary>
        /// Moves the whole blocking cascade onto a thread-pool thread, so the caller is not blocked
        /// while FFmpeg processes run. The work and the result are the same as calling
        /// GenerateThumbnail directly.
        /// </summary>
        public async Task<ThumbnailResult> GenerateThumbnailAsync(string sourcePath, string destinationPath, int width = 200, int height = 200)
        {
            // Version asynchrone qui appelle simplement la méthode synchrone
            return await Task.Run(() => GenerateThumbnail(sourcePath, destinationPath, width, height));
        }

        /// <summary>
        /// Turns an in-memory upload into thumbnail bytes. The stream is copied to a temporary file
        /// named with the extension mapped from the content type, and GenerateThumbnail runs on
        /// that file. The JPEG is read back into memory before both temporary files are deleted.
        /// Null bytes come back with the result whenever no thumbnail file is available. Unlike
        /// GenerateThumbnailAsync, generation runs synchronously on the calling thread; only the
        /// copy and the read-back are awaited.
        /// </summary>
        public async Task<(byte[] thumbnailBytes, ThumbnailResult result)> GenerateThumbnailFromStreamAsync(
            Stream mediaStream, string contentType, int width = 200, int height = 200)
        {
            // Reading Length and later resetting Position require a seekable stream. A null or
            // zero-length stream returns at once with method Error, and no temporary file is
            // created.
            if (mediaStream == null || mediaStream.Length == 0)
            {
                _logger.LogError("Stream vide ou null");
                return (null, new ThumbnailResult { Success = false, ProcessingTimeMs = 0, GenerationMethod = "Error" });
            }

            try
            {
                // Déterminer l'extension de fichier à partir du content-type
                string extension = GetExtensionFromContentType(contentType);
                
                // Créer un dossier temporaire pour stocker les fichiers
                string tempDir = Path.Combine(Path.GetTempPath(), "TVTools_Thumbnails");
                // CreateDirectory does nothing when the folder already exists, so repeated and
                // concurrent calls share it. The GUID file names keep their files apart.
                Directory.CreateDirectory(tempDir);
                
                // Générer un nom de fichier unique pour éviter les conflits
                string tempSourcePath = Path.Combine(tempDir, $"{Guid.NewGuid()}{extension}");
                // Source and output get separate GUIDs. The source keeps the mapped extension
                // because GenerateThumbnail chooses its path by extension. Content type video/mp4
                // sends the copy through the video branch, while an unknown type becomes .bin and
                // ends in the placeholder unless the shell produces a thumbnail.
                string tempDestPath = Path.Combine(tempDir, $"{Guid.NewGuid()}.jpg");
                
                try
                {
                    // Écrire le stream dans un fichier temporaire
                    mediaStream.Position = 0;
                    // The using block closes the copy before GenerateThumbnail opens the file, so
                    // the complete content is on disk and the write handle is released.
                    using (var fileStream = new FileStream(tempSourcePath, FileMode.Create))
                    {
                        await mediaStream.CopyToAsync(fileStream);
                    }
                    
                    // Générer le thumbnail
                    var result = GenerateThumbnail(tempSourcePath, tempDestPath, width, height);
                    
                    // Si le thumbnail a été généré avec succès, lire le fichier en mémoire
                    if (result.Success && File.Exists(tempDestPath))
                    {
                        // The bytes are read before the finally block deletes the file. A
                        // placeholder card counts as success here, so its bytes are returned like
                        // a real thumbnail.
                        byte[] thumbnailBytes = await File.ReadAllBytesAsync(tempDestPath);
                        return (thumbnailBytes, result);
                    }
                    
                    _logger.LogWarning($"Échec de génération du thumbnail pour le stream de type {contentType}");
                    return (null, result);
                }
                finally
                {
                    // Nettoyer les fichiers temporaires
                    try
                    {
                        // Deletion runs on every exit from the inner try, including success. A
                        // cleanup error is only logged, so it never replaces the return value.
                        if (File.Exists(tempSourcePath)) File.Delete(tempSourcePath);
                        if (File.Exists(tempDestPath)) File.Delete(tempDestPath);
                    }
                    catch (Exception cleanupEx)
                    {
                        _logger.LogWarning(cleanupEx, "Erreur lors du nettoyage des fichiers temporaires");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures while setting up the temporary files or copying the stream. It
                // returns a failed result with method Exception and the requested box as size.
                _logger.LogError(ex, "Erreur lors de la génération du thumbnail à partir du stream");
                return (null, new ThumbnailResult { 
                    Success = false, 
                    ProcessingTimeMs = 0, 
                    GenerationMethod = "Exception",
                    ThumbnailWidth = width,
                    ThumbnailHeight = height
                });
            }
        }

        /// <summary>
        /// Accepts an extension with or without its leading dot and in any case, so mp4, .MP4 and
        /// .mp4 give the same answer; null or empty gives false. Answers come from the union of all
        /// four extension lists and are stored in the static cache under the normalised key. The
        /// lists never change, so a cached answer never goes out of date, and two threads racing on
        /// the same key write the same value.
        /// </summary>
        public bool IsSupportedMediaType(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension))
                return false;
                
            // Normaliser l'extension (avec ou sans point)
            if (!fileExtension.StartsWith("."))
                fileExtension = "." + fileExtension;
                
            fileExtension = fileExtension.ToLowerInvariant();
            
            // Vérifier dans le cache d'abord pour les performances
            if (_supportedTypeCache.TryGetValue(fileExtension, out bool cachedResult))
            {
                return cachedResult;
            }
            
            // Utiliser collections optimisées pour les recherches
            bool result = 
                _supportedImageExtensions.Contains(fileExtension) ||
                _supportedVideoExtensions.Contains(fileExtension) ||
                _supportedVectorExtensions.Contains(fileExtension) ||
                _supportedFFmpegVideoExtensions.Contains(fileExtension);
            
            // Mettre en cache le résultat pour les futures recherches
            _supportedTypeCache[fileExtension] = result;
            _logger.LogDebug($"Type de fichier {fileExtension} supporté: {result}");
            
            return result;
        }

        /// <summary>
        /// Draws a grey card of width by height and saves it as JPEG over destinationPath. The file
        /// name appears in bold at the top-left and is left out when null or empty; the message
        /// appears halfway down. Returns true once saved. Any exception from drawing or saving is
        /// logged and gives false, which GenerateThumbnail passes on as Success.
        /// </summary>
        private bool GenerateDefaultThumbnail(string destinationPath, int width, int height, string message, string filename = null)
        {
            _logger.LogWarning($"=== GÉNÉRATION THUMBNAIL PAR DÉFAUT: {destinationPath}, Message: {message}, Filename: {filename} ===");
            
            try
            {
                using (var thumb = new System.Drawing.Bitmap(width, height))
                using (var graphics = System.Drawing.Graphics.FromImage(thumb))
                {
                    graphics.Clear(System.Drawing.Color.Gray);
                    using (var font = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Bold))
                    using (var smallFont = new System.Drawing.Font("Arial", 8))
                    {
                        if (!string.IsNullOrEmpty(filename))
                        {
                            graphics.DrawString(filename, font, System.Drawing.Brushes.White, 10, 10);
                        }
                        // The message starts at y = height / 2, which is 100 pixels down in the
                        // default box. Text drawn at a point is not wrapped, so a line longer than
                        // the card is cut off at the right edge.
                        graphics.DrawString(message, smallFont, System.Drawing.Brushes.White, 10, height / 2);
                        thumb.Save(destinationPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        
                        var fileInfo = new FileInfo(destinationPath);
                        _logger.LogWarning($"=== THUMBNAIL PAR DÉFAUT CRÉÉ: {destinationPath}, Taille: {fileInfo.Length} octets ===");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Échec de génération de l'image par défaut");
                return false;
            }
        }

        /// <summary>
        /// Maps a MIME type to the extension given to the temporary source file, which in turn
        /// decides the branch GenerateThumbnail takes. Input is lower-cased and trimmed, so '
        /// Image/PNG ' gives .png. Null, empty and unrecognised types give .bin, which is in no
        /// extension list, so such uploads get the placeholder unless the shell produces a
        /// thumbnail.
        /// </summary>
        private string GetExtensionFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                _logger.LogWarning("Type MIME vide détecté, utilisation de l'extension par défaut .bin");
                return ".bin";
            }
            
            // Normaliser le type MIME (tout en minuscules et sans espaces)
            contentType = contentType.ToLowerInvariant().Trim();
            
            _logger.LogDebug($"Conversion du type MIME: {contentType} en extension de fichier");
            
            // Cas spécial pour SVG - très important de traiter ce cas en priorité
            if (contentType.Contains("svg") || contentType == "image/svg+xml" || contentType == "application/svg+xml")
            {
                // The substring test catches every type that mentions svg anywhere, so this branch
                // answers first for all of them.
                _logger.LogDebug($"Type MIME SVG détecté: {contentType} -> .svg");
                return ".svg";
            }
            
            // Cas spécial pour SVGZ (svg compressé)
            if (contentType == "image/svg+xml-compressed" || contentType == "application/svg+xml-compressed")
            {
                _logger.LogDebug($"Type MIME SVG compressé détecté: {contentType} -> .svgz");
                return ".svgz";
            }
            
            // Arms match the whole string exactly, so a type with parameters such as 'video/mp4;
            // codecs=avc1' misses every arm and gives .bin. The .pdf result is in no extension
            // list, so PDFs rely on the Shell32 step or end with the placeholder.
            string extension = contentType switch
            {
                // Images
                "image/jpeg" or "image/jpg" or "image/pjpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "image/bmp" => ".bmp",
                "image/webp" => ".webp",
                "image/tiff" or "image/x-tiff" => ".tiff",
                
                // Vidéos
                "video/mp4" => ".mp4",
                "video/x-msvideo" => ".avi",
                "video/quicktime" => ".mov",
                "video/x-ms-wmv" => ".wmv",
                "video/x-matroska" => ".mkv",
                "video/x-flv" => ".flv",
                "video/mpeg" => ".mpg",
                // SVG est déjà traité ci-dessus, on le laisse tomber dans le default pour éviter la duplication
                
                // Autres types connus
                "application/pdf" => ".pdf",
                
                // Type inconnu - extension par défaut
                _ => ".bin"
            };
            
            _logger.LogDebug($"Type MIME {contentType} converti en extension {extension}");
            return extension;
        }
    }
}
