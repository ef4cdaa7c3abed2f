/*
 * Reads media file patterns and preview settings from IConfiguration once, at construction, and
 * exposes them as get-only properties. Each list comes from a child of
 * "RecordSetCache:MediaPatterns" and each preview value from "RecordSetCache:Preview". Missing
 * keys fall back to the built-in defaults, and the values are not re-read afterwards.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace NorraRia.Datas.Common.Services.Shared
{
    public class MediaConfiguration : IMediaConfiguration
    {
        private readonly IConfiguration _configuration;

        // Default values as fallbacks
        private static readonly List<string> DefaultImageExtensions = new()
        {
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"
        };

        private static readonly List<string> DefaultVideoExtensions = new()
        {
            ".mp4", ".avi", ".mov", ".wmv", ".flv"
        };

        private static readonly List<string> DefaultAudioExtensions = new()
        {
            ".mp3", ".wav", ".ogg", ".m4a"
        };

        /// <summary>
        /// Each pattern holds an {index} placeholder for a 1-based item position and an {ext}
        /// placeholder for a file extension.
        /// </summary>
        private static readonly List<string> DefaultFileNamePatterns = new()
        {
            "dcfile{index}.{ext}",
            "image{index}.{ext}",
            "thumb{index}.{ext}",
            "media{index}.{ext}"
        };

        private static readonly List<string> DefaultMediaFieldNames = new()
        {
            "enclosure", "dcenclosure", "image", "thumbnail", "media",
            "photo", "picture", "video", "audio", "attachment"
        };

        public MediaConfiguration(IConfiguration configuration)
        {
            _configuration = configuration;

            // Get all media pattern configurations
            var mediaSection = _configuration.GetSection("RecordSetCache:MediaPatterns");
            // A configured list replaces its default entirely rather than adding to it. A missing
            // section makes Get return null, and the default is used. The defaults are shared
            // static lists, exposed only through IReadOnlyList.
            ImageExtensions = mediaSection.GetSection("ImageExtensions").Get<List<string>>() ?? DefaultImageExtensions;
            VideoExtensions = mediaSection.GetSection("VideoExtensions").Get<List<string>>() ?? DefaultVideoExtensions;
            AudioExtensions = mediaSection.GetSection("AudioExtensions").Get<List<string>>() ?? DefaultAudioExtensions;
            FileNamePatterns = mediaSection.GetSection("FileNamePatterns").Get<List<string>>() ?? DefaultFileNamePatterns;
            MediaFieldNames = mediaSection.GetSection("MediaFieldNames").Get<List<string>>() ?? DefaultMediaFieldNames;

            // Get preview configuration
            var previewSection = _configuration.GetSection("RecordSetCache:Preview");
            // GetValue falls back to the given number when the key is missing, for example 5 items
            // by default and 20 when extended.
            MaxPreviewItemsDefault = previewSection.GetValue<int>("MaxItemsDefault", 5);
            MaxPreviewItemsExtended = previewSection.GetValue<int>("MaxItemsExtended", 20);
            PreviewImageWidth = previewSection.GetValue<int>("ImageWidth", 80);
            PreviewImageHeight = previewSection.GetValue<int>("ImageHeight", 60);
            // The fallback markup is the same as the NoImagePlaceholder default in
            // PreviewRenderOptions.
            NoImagePlaceholder = previewSection.GetValue<string>("NoImagePlaceholder") ?? "<i class='fas fa-image'></i>";
        }

        public IReadOnlyList<string> ImageExtensions { get; }
        public IReadOnlyList<string> VideoExtensions { get; }
        public IReadOnlyList<string> AudioExtensions { get; }
        public IReadOnlyList<string> FileNamePatterns { get; }
        public IReadOnlyList<string> MediaFieldNames { get; }

        // Preview configuration
        public int MaxPreviewItemsDefault { get; }
        public int MaxPreviewItemsExtended { get; }
        public int PreviewImageWidth { get; }
        public int PreviewImageHeight { get; }
        public string NoImagePlaceholder { get; }
    }
}
