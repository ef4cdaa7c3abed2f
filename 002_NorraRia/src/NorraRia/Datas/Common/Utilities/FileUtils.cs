namespace NorraRia.Datas.Common.Utilities
{
    /// <summary>
    /// Outils sur les noms de fichiers
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Remplace par '_' les caractères interdits du nom de fichier ; le dossier est gardé tel quel.
        /// </summary>
        public static string SanitizeFilename(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path);
            var invalid = Path.GetInvalidFileNameChars();
            var name = new string(Path.GetFileName(path).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
        }
    }
}
