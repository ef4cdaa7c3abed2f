/*
 * Gives each of the four kinds (media, playlist, widget and command) three separate shapes. The
 * basic shapes hang off MediaBasicDto, the folder shapes off MediaFolderInfo, and the item shapes
 * off MediaItemInfo. The shapes share no base type. A field found in two shapes, such as Width or
 * TotalDuration, is therefore a separate property and must be copied by whoever builds the
 * objects.
 */
namespace NorraRia.Models.Medias.DTOs
{
    // The properties blocks of each media type, for an item in general, a folder and a file.

    public class MediaBasicProperties
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }
    }

    public class MediaFolderProperties
    {
        /// <summary>
        /// Folder shapes hold maxima rather than a single size, which is why they differ from the
        /// item shape.
        /// </summary>
        public int MaxWidth { get; set; }
        public int MaxHeight { get; set; }
    }

    public class MediaItemProperties
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }
        /// <summary>
        /// Only the file-level media shape carries ThumbnailAvailable; the basic shape has no such
        /// flag.
        /// </summary>
        public bool ThumbnailAvailable { get; set; }
    }

    public class PlaylistBasicProperties
    {
        public int TotalDuration { get; set; }
        public int ElementCount { get; set; }
    }

    public class PlaylistFolderProperties
    {
        public bool AllowsScheduling { get; set; }
    }

    public class PlaylistItemProperties
    {
        public int TotalDuration { get; set; }
        public int ElementCount { get; set; }
        /// <summary>
        /// IsLooping exists only on the file-level playlist shape; the basic and folder shapes
        /// cannot carry it.
        /// </summary>
        public bool IsLooping { get; set; }
    }

    public class WidgetBasicProperties
    {
        public string Category { get; set; } = "";
        public string DataSource { get; set; } = "";
    }

    public class WidgetFolderProperties
    {
        public string Category { get; set; } = "";
    }

    public class WidgetItemProperties
    {
        public string WidgetType { get; set; } = "";
        public int RefreshInterval { get; set; }
    }

    public class CommandBasicProperties
    {
        public string Target { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public class CommandFolderProperties
    {
        public string TargetType { get; set; } = "";
    }

    public class CommandItemProperties
    {
        public string Target { get; set; } = "";
        /// <summary>
        /// This is the only nullable field among these shapes, so null and "" are distinct states
        /// here.
        /// </summary>
        public string? XmlContent { get; set; }
    }

    public class MediaSpecificMetadata
    {
        /// <summary>
        /// Values are typed object, so each reader must check or cast an entry's runtime type
        /// before using it.
        /// </summary>
        public Dictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    public class PlaylistSpecificMetadata
    {
        public string Configuration { get; set; } = "";
    }
}
