namespace FenleVia.Models.DTOs.TvtDatabase
{
    /// <summary>
    /// Body of POST /Playlist: the playlist is created under ParentId; Title defaults to Name.
    /// </summary>
    public class TvtPlaylistCreateDto
    {
        public int ParentId { get; set; }
        public string Name { get; set; } = "";
        public string? Title { get; set; }
    }

    /// <summary>
    /// PlaylistLevelId identifies the playlist in the API; MasterDbId is its masterDb.xml item.
    /// </summary>
    public class TvtPlaylistCreateResultDto
    {
        public bool Success { get; set; }
        public int PlaylistLevelId { get; set; }
        public int MasterDbId { get; set; }
        public string Name { get; set; } = "";
        public string? Title { get; set; }
    }
}
