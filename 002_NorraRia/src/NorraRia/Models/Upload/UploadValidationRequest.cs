namespace NorraRia.Models.Upload
{
    /// <summary>
    /// The files a client means to upload into a folder.
    /// </summary>
    public class UploadValidationRequest
    {
        public int TargetDirectoryId { get; set; }
        public List<FileInfo> Files { get; set; } = new List<FileInfo>();

        public class FileInfo
        {
            public string FileName { get; set; } = "";
        }
    }

    /// <summary>
    /// The verdict on each file, and the chunk size to upload with.
    /// </summary>
    public class UploadValidationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int MaxChunkSize { get; set; }
        public List<FileValidationResult> Results { get; set; } = new List<FileValidationResult>();

        /// <summary>
        /// ResultCode: 0 new name, 1 the name exists, 2 the name exists as a title.
        /// </summary>
        public class FileValidationResult
        {
            public string FileName { get; set; } = "";
            public bool IsAllowed { get; set; }
            public int ResultCode { get; set; }
            public string? ReasonForRejection { get; set; }
            public string? SuggestedFileName { get; set; }
            public int MediaItemId { get; set; }
            public string CanvaId { get; set; } = "";
            public int RenameAttempt { get; set; }
        }
    }

    /// <summary>
    /// Ends an upload: the temporary upload id, the file name, where it goes, and for a
    /// replacement the item it replaces. SourceType carries the Canva id, if any.
    /// </summary>
    public class UploadFinalizationRequest
    {
        public string UploadId { get; set; } = "";
        public string FileName { get; set; } = "";
        public int TargetDirectoryId { get; set; }
        public int? DatabaseId { get; set; }
        public string SourceType { get; set; } = "";
    }

    public class UploadStatusResponse
    {
    }
}
