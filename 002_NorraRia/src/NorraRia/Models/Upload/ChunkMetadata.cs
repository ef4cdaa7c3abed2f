namespace NorraRia.Models.Upload
{
    /// <summary>
    /// Sent with each chunk: the upload it belongs to, its place (from 0) and the number of chunks.
    /// </summary>
    public class ChunkMetadata
    {
        public string FileGuid { get; set; } = "";
        public string FileName { get; set; } = "";
        public int Index { get; set; }
        public int TotalCount { get; set; }
    }
}
