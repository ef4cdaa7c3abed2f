/*
 * Carries the outcome of one thumbnail generation as settable properties: success, original and
 * thumbnail width and height, an optional duration, the generation method used and elapsed
 * milliseconds.
 */
using IOPath = System.IO.Path;
using NorraRia.Datas.Databases.Medias.Interfaces;
using NorraRia.Datas.Common.Middleware.Medias.Interfaces;
namespace NorraRia.Datas.Common.Middleware.Medias.Implementations;

public class ThumbnailResult
{
    public bool Success { get; set; }
    public int OriginalWidth { get; set; }
    public int OriginalHeight { get; set; }
    public int ThumbnailWidth { get; set; }
    public int ThumbnailHeight { get; set; }
    public double? DurationInSeconds { get; set; }
    public string GenerationMethod { get; set; }
    public long ProcessingTimeMs { get; set; }
}
