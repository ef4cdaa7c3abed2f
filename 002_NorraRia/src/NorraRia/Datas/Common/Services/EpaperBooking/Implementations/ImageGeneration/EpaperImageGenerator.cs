using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PuppeteerSharp;
using SkiaSharp;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Interfaces;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Implementations.ImageGeneration
{
    /// <summary>
    /// Génère des images ePaper à partir de templates HTML via Puppeteer
    /// </summary>
    public class EpaperImageGenerator : IEpaperImageGenerator
    {
        private readonly ITVToolsConfiguration _config;
        private readonly ILogger<EpaperImageGenerator> _logger;
        private readonly string _templatesBasePath;

        public EpaperImageGenerator(
            ITVToolsConfiguration config,
            ILogger<EpaperImageGenerator> logger)
        {
            _config = config;
            _logger = logger;
            _templatesBasePath = Path.Combine(config.MediasDir, "misc", "ePaperTemplates");
        }

        /// <summary>
        /// Génère une image PNG à partir d'un état ePaper
        /// </summary>
        public async Task<byte[]> GenerateImageAsync(EpaperState state, int screenId)
        {
            // Déterminer le template à utiliser
            string templatePath;
            int width, height;

            // Any ScreenType other than "single_room" gets the floor template and size here,
            // including null or unknown values. RenderTemplateAsync, however, only fills
            // placeholders for the two exact names.
            if (state.ScreenType == "single_room")
            {
                // Single room: écran 800x600
                templatePath = "single_room/door_800x600_color.html";
                width = 800;
                height = 600;
            }
            else // floor_summary
            {
                // Floor summary: écran 1920x1080
                templatePath = "floor_summary/floor_1920x1080_2rooms.html";
                width = 1920;
                height = 1080;
            }

            // Rendre le template avec les données
            var html = await RenderTemplateAsync(templatePath, state);

            // Générer l'image à partir du HTML
            var imageData = await GenerateImageFromHtmlAsync(html, width, height);

            return imageData;
        }

        /// <summary>
        /// Génère une image PNG à partir d'une chaîne HTML via Puppeteer
        /// </summary>
        public async Task<byte[]> GenerateImageFromHtmlAsync(string html, int width, int height)
        {
            _logger.LogInformation("Generating ePaper image {Width}x{Height}", width, height);

            // Télécharger et lancer Chromium
            var browserFetcher = new BrowserFetcher();
            // The browser download is awaited on every image generation, before each launch.
            // PUPPETEER_EXECUTABLE_PATH names an installed browser that the launch below uses
            // instead, and then nothing is downloaded.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH")))
                await browserFetcher.DownloadAsync();

            // A new browser is launched for every image, and `await using` disposes it on exit.
            // Generating current and next images therefore starts two browsers one after the
            // other.
            await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                Args = new[] { "--no-sandbox", "--disable-setuid-sandbox", "--disable-dev-shm-usage" }
            });

            await using var page = await browser.NewPageAsync();

            // Configurer le viewport
            await page.SetViewportAsync(new ViewPortOptions
            {
                Width = width,
                Height = height,
                DeviceScaleFactor = 1
            });

            // Charger le HTML
            await page.SetContentAsync(html, new NavigationOptions
            {
                WaitUntil = new[] { WaitUntilNavigation.Networkidle0 },
                Timeout = 30000
            });

            // Attendre que toutes les images/ressources soient chargées
            await Task.Delay(500); // 500ms supplémentaire pour être sûr

            // Capturer l'image en PNG
            var imageData = await page.ScreenshotDataAsync(new ScreenshotOptions
            {
                Type = ScreenshotType.Png,
                FullPage = false,
                OmitBackground = false
            });

            _logger.LogInformation("ePaper image generated successfully ({Size} bytes)", imageData.Length);

            return imageData;
        }

        /// <summary>
        /// Convertit une image PNG en JPEG
        /// </summary>
        public byte[] ConvertPngToJpeg(byte[] pngData, int quality = 90)
        {
            _logger.LogInformation("Converting PNG to JPEG (quality: {Quality}%)", quality);

            try
            {
                // Décoder le PNG
                using var pngStream = new MemoryStream(pngData);
                using var bitmap = SKBitmap.Decode(pngStream);
                
                // SKBitmap.Decode returns null rather than throwing on unreadable data. This check
                // turns that into an exception, which the catch logs and rethrows.
                if (bitmap == null)
                {
                    throw new InvalidOperationException("Failed to decode PNG image");
                }

                _logger.LogInformation("PNG decoded: {Width}x{Height}", bitmap.Width, bitmap.Height);

                // Créer une surface pour encoder en JPEG
                using var surface = SKSurface.Create(new SKImageInfo(bitmap.Width, bitmap.Height));
                
                var canvas = surface.Canvas;
                
                // Remplir avec blanc (fond de l'image ePaper)
                canvas.Clear(SKColors.White);
                
                // Dessiner l'image source
                canvas.DrawBitmap(bitmap, 0, 0);

                // Sauvegarder la surface en JPEG
                using var image = surface.Snapshot();
                // Quality follows the SkiaSharp scale of 0 to 100. The default of 90 gives a file
                // smaller than lossless, with light artefacts.
                using var jpegData = image.Encode(SKEncodedImageFormat.Jpeg, quality);
                
                var result = jpegData.ToArray();
                
                _logger.LogInformation("JPEG encoded successfully ({Size} bytes, {Ratio:F2}% of original)", 
                    result.Length, 
                    (result.Length / (double)pngData.Length) * 100);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to convert PNG to JPEG");
                throw;
            }
        }

        /// <summary>
        /// Rend un template HTML avec les données d'état
        /// </summary>
        public async Task<string> RenderTemplateAsync(string templatePath, EpaperState state)
        {
            // templatePath is joined to the template root as given. Callers pass fixed relative
            // names.
            var fullTemplatePath = Path.Combine(_templatesBasePath, templatePath);
            
            if (!File.Exists(fullTemplatePath))
            {
                throw new FileNotFoundException($"Template not found: {templatePath}", fullTemplatePath);
            }

            // Lire le template
            var html = await File.ReadAllTextAsync(fullTemplatePath);

            // Remplacer les placeholders selon le type d'écran
            if (state.ScreenType == "single_room")
            {
                html = RenderSingleRoomTemplate(html, state);
            }
            else if (state.ScreenType == "floor_summary")
            {
                html = RenderFloorSummaryTemplate(html, state);
            }

            return html;
        }

        /// <summary>
        /// Rend un template single room
        /// </summary>
        private string RenderSingleRoomTemplate(string html, EpaperState state)
        {
            // Any status other than exactly "free" is shown as occupied, including a null
            // CurrentState.
            var isFree = state.CurrentState?.Status == "free";
            
            // Remplacer les placeholders généraux
            html = html
                .Replace("{{roomName}}", WebUtility.HtmlEncode(state.RoomName ?? ""))
                .Replace("{{statusText}}", isFree ? "LIBRE" : "OCCUPÉ")
                .Replace("{{statusColor}}", isFree ? "#4CAF50" : "#F44336")
                .Replace("{{bgColor}}", isFree ? "#E8F5E9" : "#FFEBEE")
                .Replace("{{statusClass}}", isFree ? "free" : "occupied")
                .Replace("{{eventTitle}}", WebUtility.HtmlEncode(GetEventTitle(state.CurrentState)))
                .Replace("{{timeRange}}", FormatTimeRange(state.CurrentState))
                .Replace("{{nextEvent}}", FormatNextEvent(state.NextState));

            return html;
        }

        /// <summary>
        /// Rend un template floor summary (4 rooms au maximum)
        /// </summary>
        private string RenderFloorSummaryTemplate(string html, EpaperState state)
        {
            // An empty room list fails fast. Otherwise the template would render with every room
            // placeholder unfilled.
            if (state.Rooms == null || state.Rooms.Count == 0)
            {
                throw new InvalidOperationException("Floor summary requires at least one room");
            }

            // Only the first four rooms are filled. Extra rooms are dropped silently, and a
            // template with more slots keeps the unused placeholders as literal text.
            for (int i = 0; i < Math.Min(state.Rooms.Count, 4); i++)
            {
                var room = state.Rooms[i];
                var roomNum = i + 1;
                var isFree = room.CurrentState?.Status == "free";

                html = html
                    .Replace($"{{{{room{roomNum}_name}}}}", WebUtility.HtmlEncode(room.DisplayName ?? room.RoomName))
                    .Replace($"{{{{room{roomNum}_statusText}}}}", isFree ? "LIBRE" : "OCCUPÉ")
                    .Replace($"{{{{room{roomNum}_statusClass}}}}", isFree ? "free" : "occupied")
                    .Replace($"{{{{room{roomNum}_eventTitle}}}}", WebUtility.HtmlEncode(GetEventTitleOrDefault(room.CurrentState, isFree)))
                    .Replace($"{{{{room{roomNum}_timeRange}}}}", FormatTimeRange(room.CurrentState))
                    .Replace($"{{{{room{roomNum}_nextEvent}}}}", FormatNextEvent(room.NextState));
            }

            return html;
        }

        /// <summary>
        /// Obtient le titre de l'événement
        /// </summary>
        private string GetEventTitle(EpaperStateInfo? state)
        {
            if (state == null || state.Status == "free")
                return "";

            return state.Image?.Title ?? "";
        }

        /// <summary>
        /// Obtient le titre de l'événement ou un champ par défaut
        /// </summary>
        private string GetEventTitleOrDefault(EpaperStateInfo? state, bool isFree)
        {
            if (isFree)
                return "Aucune réservation";

            // An occupied room without a title shows a generic label, not blank. This differs from
            // the single-room template.
            return state?.Image?.Title ?? "Réunion en cours";
        }

        /// <summary>
        /// Formate la plage horaire
        /// </summary>
        private string FormatTimeRange(EpaperStateInfo? state)
        {
            // Both ends must be present. A half-known range shows nothing rather than a dangling
            // dash.
            if (state?.StartTime == null || state?.EndTime == null)
                return "";

            return $"{state.StartTime:HH:mm} - {state.EndTime:HH:mm}";
        }

        /// <summary>
        /// Formate l'affichage de la prochaine réservation
        /// </summary>
        private string FormatNextEvent(EpaperStateInfo? nextState)
        {
            if (nextState?.StartTime == null)
                return "";

            // Day labels compare against the server's local date, not the screen's. For example,
            // an event tomorrow at 09:00 shows "Demain 09:00", and one three days out shows "dd/MM
            // HH:mm".
            var today = DateTime.Today;
            var nextDate = nextState.StartTime.Value.Date;

            if (nextDate == today)
            {
                return $"Prochaine réservation : {nextState.StartTime:HH:mm}";
            }
            else if (nextDate == today.AddDays(1))
            {
                return $"Prochaine réservation : Demain {nextState.StartTime:HH:mm}";
            }
            else
            {
                return $"Prochaine réservation : {nextState.StartTime:dd/MM HH:mm}";
            }
        }

        /// <summary>
        /// Génère et sauvegarde l'image pour un écran
        /// </summary>
        public async Task<string> GenerateAndSaveImageAsync(EpaperState state, int screenId)
        {
            _logger.LogInformation("Generating and saving image for screen {ScreenId}", screenId);

            // Générer l'image
            var imageData = await GenerateImageAsync(state, screenId);

            // Définir le chemin de destination
            var imagesDir = Path.Combine(_config.MediasDir, "misc", "booking", "ePaper", "images");
            
            if (!Directory.Exists(imagesDir))
            {
                Directory.CreateDirectory(imagesDir);
                _logger.LogInformation("Created images directory: {Path}", imagesDir);
            }

            // This writes "{id}.png", which is a different file from the "_current" and "_next"
            // files written below. The two methods do not overwrite each other.
            var outputPath = Path.Combine(imagesDir, $"{screenId}.png");

            // Sauvegarder
            await File.WriteAllBytesAsync(outputPath, imageData);

            _logger.LogInformation("Image saved successfully: {Path} ({Size} bytes)", outputPath, imageData.Length);

            return outputPath;
        }

        /// <summary>
        /// Génère et sauvegarde les images current et next pour un écran
        /// </summary>
        /// <param name="state">L'état à afficher (current)</param>
        /// <param name="screenId">ID de l'écran</param>
        /// <returns>Tuple contenant les chemins des images generees (current, next)</returns>
        public async Task<(string currentPath, string? nextPath)> GenerateCurrentAndNextImagesAsync(
            EpaperState state, 
            int screenId)
        {
            _logger.LogInformation("Generating current and next images for screen {ScreenId}", screenId);

            var imagesDir = Path.Combine(_config.MediasDir, "misc", "booking", "ePaper", "images");
            
            if (!Directory.Exists(imagesDir))
            {
                Directory.CreateDirectory(imagesDir);
                _logger.LogInformation("Created images directory: {Path}", imagesDir);
            }

            // Generer l'image defaut (current)
            _logger.LogInformation("Generating CURRENT image for screen {ScreenId}", screenId);
            var currentImageData = await GenerateImageAsync(state, screenId);
            var currentPath = Path.Combine(imagesDir, $"{screenId}_current.png");
            // The current image is written before the next one is rendered. If the next rendering
            // fails, the new current file is already saved while an earlier "_next" file stays in
            // place.
            await File.WriteAllBytesAsync(currentPath, currentImageData);
            _logger.LogInformation("Current image saved: {Path} ({Size} bytes)", currentPath, currentImageData.Length);

            string? nextPath = null;

            // Generer l'image next si un etat suivant existe
            if (state.NextState != null)
            {
                _logger.LogInformation("Generating NEXT image for screen {ScreenId}", screenId);

                // L'etat suivant devient l'etat courant de l'image next
                var nextDisplayState = new EpaperState
                {
                    ScreenId = state.ScreenId,
                    ScreenType = state.ScreenType,
                    RoomName = state.RoomName,
                    CurrentState = state.NextState,
                    NextState = null,
                    Rooms = state.Rooms
                };

                var nextImageData = await GenerateImageAsync(nextDisplayState, screenId);
                nextPath = Path.Combine(imagesDir, $"{screenId}_next.png");
                await File.WriteAllBytesAsync(nextPath, nextImageData);
                _logger.LogInformation("Next image saved: {Path} ({Size} bytes)", nextPath, nextImageData.Length);
            }
            else
            {
                _logger.LogInformation("No next state for screen {ScreenId}, skipping next image generation", screenId);
            }

            return (currentPath, nextPath);
        }
    }
}
