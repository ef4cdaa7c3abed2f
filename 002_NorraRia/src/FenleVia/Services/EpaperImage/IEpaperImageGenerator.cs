using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;

namespace FenleVia.Services.EpaperImage
{
    /// <summary>
    /// Interface for e-paper image generation
    /// </summary>
    public interface IEpaperImageGenerator
    {
        /// <summary>
        /// Generate image for current state
        /// </summary>
        /// <param name="state">Current e-paper state</param>
        /// <param name="screenId">Screen ID (for config lookup)</param>
        /// <returns>PNG image as byte array</returns>
        Task<byte[]> GenerateImageAsync(EpaperState state, int screenId);

        /// <summary>
        /// Generate image from HTML string
        /// </summary>
        /// <param name="html">HTML to render</param>
        /// <param name="width">Viewport width</param>
        /// <param name="height">Viewport height</param>
        /// <returns>PNG image as byte array</returns>
        Task<byte[]> GenerateImageFromHtmlAsync(string html, int width, int height);

        /// <summary>
        /// Render template with state data
        /// </summary>
        /// <param name="templatePath">Path to HTML template</param>
        /// <param name="state">State data for template variables</param>
        /// <returns>Rendered HTML string</returns>
        Task<string> RenderTemplateAsync(string templatePath, EpaperState state);

        /// <summary>
        /// Generate and save image for current state
        /// </summary>
        /// <param name="state">Current e-paper state</param>
        /// <param name="screenId">Screen ID (for config lookup)</param>
        /// <returns>File path where image was saved</returns>
        Task<string> GenerateAndSaveImageAsync(EpaperState state, int screenId);

        /// <summary>
        /// Generate and save both current and next images
        /// </summary>
        /// <param name="state">Current e-paper state</param>
        /// <param name="screenId">Screen ID (for config lookup)</param>
        /// <returns>Tuple with (currentPath, nextPath), next may be null</returns>
        Task<(string currentPath, string nextPath)> GenerateCurrentAndNextImagesAsync(EpaperState state, int screenId);
    }
}
