namespace NorraRia.Models.Medias
{
    /// <summary>
    /// What is known of a media file. Zero means not yet known.
    /// </summary>
    public class MediaInfo
    {
        private static readonly string[] VideoExtensions =
        {
            ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".flv", ".mpg", ".mpeg", ".webm", ".m4v", ".3gp", ".ts"
        };

        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public string Extension { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationInSeconds { get; set; }
        public int Bitrate { get; set; }
        public double FrameRate { get; set; }
        public bool IsSupported { get; set; } = true;
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; } = "";
        public Dictionary<string, string> AdditionalInfo { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Both dimensions are known and, for a video, the duration too.
        /// </summary>
        public bool IsComplete()
        {
            if (Width <= 0 || Height <= 0)
                return false;
            return DurationInSeconds > 0 || !VideoExtensions.Contains(Extension);
        }
    }
}
