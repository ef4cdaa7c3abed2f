/*
 * Lists library entries in the normal format, with folders and files in two separate lists. Both
 * lists start empty rather than null, so callers can add to them or iterate them at once. Each
 * folder and file carries four type-specific blocks, using the folder shapes and the item shapes
 * respectively. All of these blocks default to null.
 */
namespace NorraRia.Models.Medias.DTOs
{
    /// <summary>
    /// A listing in the "normal" format: folders and files apart.
    /// </summary>
    public class MediaStructure
    {
        public List<MediaFolderInfo> Directories { get; set; } = new List<MediaFolderInfo>();
        public List<MediaItemInfo> Files { get; set; } = new List<MediaItemInfo>();
    }

    public class MediaFolderInfo
    {
        /// <summary>
        /// The identifier is named DirectoryId here and FileId on files, rather than the single Id
        /// of MediaBasicDto, so mapping between the two formats must rename it.
        /// </summary>
        public int DirectoryId { get; set; }
        public string Name { get; set; } = "";
        public string DisplayTitle { get; set; } = "";
        public int ParentId { get; set; }
        public string RootName { get; set; } = "";
        public bool HasChildren { get; set; }
        public string Path { get; set; } = "";
        public bool IsAttached { get; set; }
        /// <summary>
        /// A plain string with an empty default, so an unset kind cannot be told apart from an
        /// empty one.
        /// </summary>
        public string FolderType { get; set; } = "";
        public MediaFolderProperties? MediaProperties { get; set; }
        public PlaylistFolderProperties? PlaylistProperties { get; set; }
        public WidgetFolderProperties? WidgetProperties { get; set; }
        public CommandFolderProperties? CommandProperties { get; set; }
    }

    public class MediaItemInfo
    {
        public int FileId { get; set; }
        public string Name { get; set; } = "";
        public string DisplayTitle { get; set; } = "";
        /// <summary>
        /// ParentDirectoryId is the file-side counterpart of ParentId on folders; the two
        /// properties are separate and are not linked by this code.
        /// </summary>
        public int ParentDirectoryId { get; set; }
        public string FileUrl { get; set; } = "";
        public string Description { get; set; } = "";
        public string ItemType { get; set; } = "";
        public MediaItemProperties? MediaProperties { get; set; }
        public PlaylistItemProperties? PlaylistProperties { get; set; }
        public WidgetItemProperties? WidgetProperties { get; set; }
        public CommandItemProperties? CommandProperties { get; set; }
    }
}
