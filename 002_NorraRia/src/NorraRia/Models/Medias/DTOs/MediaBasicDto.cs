/*
 * Defines the modern-format item and an extended form that adds descriptive, colour, Excel and
 * web-access settings by inheritance, so a MediaMetadataDto can be used wherever a MediaBasicDto
 * is expected. Strings default to "" and the type-specific blocks default to null. A consumer
 * should therefore judge the item's kind from the non-null block or from MediaType, not from an
 * empty string.
 */
namespace NorraRia.Models.Medias.DTOs
{
    /// <summary>
    /// A library item in the "modern" format. Only the properties block of its media type is set.
    /// </summary>
    public class MediaBasicDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public int ParentId { get; set; }
        public bool IsDirectory { get; set; }
        public string FileType { get; set; } = "";
        public string SubType { get; set; } = "";
        /// <summary>
        /// Held as a string rather than a DateTime, so its format is whatever the producer writes,
        /// and no parsing happens here.
        /// </summary>
        public string LastModified { get; set; } = "";
        public string Path { get; set; } = "";
        public bool HasChildren { get; set; }
        public string RootName { get; set; } = "";
        public string MediaType { get; set; } = "";
        /// <summary>
        /// The four blocks are alternatives. The other three stay null, and any reader must check
        /// for null before reading a block.
        /// </summary>
        public MediaBasicProperties? MediaProperties { get; set; }
        public PlaylistBasicProperties? PlaylistProperties { get; set; }
        public WidgetBasicProperties? WidgetProperties { get; set; }
        public CommandBasicProperties? CommandProperties { get; set; }
    }

    /// <summary>
    /// A library item with its descriptive, colour, Excel and web-access settings.
    /// </summary>
    public class MediaMetadataDto : MediaBasicDto
    {
        public string Description { get; set; } = "";
        public bool LegalDoc { get; set; }
        public bool License { get; set; }
        public string Color1 { get; set; } = "";
        public string Color2 { get; set; } = "";
        public string Color3 { get; set; } = "";
        public bool AllowAll { get; set; }
        public bool DoNotCopy { get; set; }
        public bool DoNotRename { get; set; }
        public bool GoogleSync { get; set; }
        public bool HasThumbnail { get; set; }
        public int ThumbnailType { get; set; }
        public string ExcelSheet { get; set; } = "";
        public string ExcelName { get; set; } = "";
        public string MediaAccess { get; set; } = "";
        public bool CopyWebAccess { get; set; }
        public bool AllowAttachedWebAccess { get; set; }
        public bool VisibleWebAccess { get; set; }
        /// <summary>
        /// Only the media and playlist kinds have a metadata block; widget and command items carry
        /// nothing beyond the inherited properties blocks.
        /// </summary>
        public MediaSpecificMetadata? MediaMetadata { get; set; }
        public PlaylistSpecificMetadata? PlaylistMetadata { get; set; }
    }
}
