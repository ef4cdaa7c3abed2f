using Microsoft.AspNetCore.StaticFiles;

namespace NorraRia.Datas.Common.Utilities
{
    /// <summary>
    /// File checks for downloads: the content sniffing and allow-lists of MimeTypeHelper, plus
    /// path cleaning and the type given by the extension.
    /// </summary>
    public class FileUtils : MimeTypeHelper
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();
        private static readonly char[] ForbiddenChars = { '<', '>', '"', '|', '?', '*' };

        /// <summary>
        /// Drops the characters a file name may not hold (control characters and &lt; &gt; " | ? *)
        /// and keeps the separators, so a relative or full path can be passed.
        /// </summary>
        public static string SanitizeFilename(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return new string(path.Where(c => c >= ' ' && !ForbiddenChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// The type that the extension names, "application/octet-stream" for an unknown one.
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            return ContentTypes.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
        }
    }
}
