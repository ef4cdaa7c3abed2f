namespace NorraRia.Datas.Common.Services
{
    /// <summary>
    /// Téléchargement sécurisé des flux et des médias
    /// </summary>
    public interface ISecureDownloadService
    {
        Task<DownloadResult> DownloadRssAsync(string url, CancellationToken cancellationToken = default);

        Task<DownloadResult> DownloadMediaAsync(string url, string localPath);
    }

    /// <summary>
    /// Résultat d'un téléchargement
    /// </summary>
    public class DownloadResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

        public string Url { get; set; }

        public int StatusCode { get; set; }

        /// <summary>
        /// Texte décodé (flux) ; vide pour un média écrit sur disque.
        /// </summary>
        public string? Content { get; set; }

        public string? Encoding { get; set; }

        public string? ContentType { get; set; }

        public long ContentLength { get; set; }

        public string? LocalPath { get; set; }

        public TimeSpan Duration { get; set; }

        public static DownloadResult CreateSuccess(string localPath, string? contentType, long size, TimeSpan duration, string url) =>
            new DownloadResult
            {
                Success = true,
                LocalPath = localPath,
                ContentType = contentType,
                ContentLength = size,
                Duration = duration,
                Url = url,
                StatusCode = 200
            };

        public static DownloadResult CreateFailure(string errorMessage, string url, int statusCode) =>
            new DownloadResult { Success = false, ErrorMessage = errorMessage, Url = url, StatusCode = statusCode };
    }
}
