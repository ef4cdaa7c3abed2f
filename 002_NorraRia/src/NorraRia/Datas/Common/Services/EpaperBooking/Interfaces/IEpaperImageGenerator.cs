using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Interfaces
{
    /// <summary>
    /// Génération des images ePaper à partir des templates HTML
    /// </summary>
    public interface IEpaperImageGenerator
    {
        Task<byte[]> GenerateImageAsync(EpaperState state, int screenId);
        Task<byte[]> GenerateImageFromHtmlAsync(string html, int width, int height);
        byte[] ConvertPngToJpeg(byte[] pngData, int quality = 90);
        Task<string> RenderTemplateAsync(string templatePath, EpaperState state);
        Task<string> GenerateAndSaveImageAsync(EpaperState state, int screenId);
        Task<(string currentPath, string? nextPath)> GenerateCurrentAndNextImagesAsync(EpaperState state, int screenId);
    }
}
