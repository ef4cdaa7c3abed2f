// Stand-in for the Windows API Code Pack's ShellFile. The Windows shell is not on these machines,
// so a file has no shell thumbnail and no shell property: callers go on to their own readers.
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile
    {
        private ShellFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public ShellThumbnail Thumbnail { get; } = new ShellThumbnail();
        public ShellProperties Properties { get; } = new ShellProperties();

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);
            return new ShellFile(path);
        }
    }

    public class ShellThumbnail
    {
        /// <summary>
        /// Null: no shell thumbnail handler exists here.
        /// </summary>
        public System.Drawing.Bitmap? ExtraLargeBitmap => null;
    }
}
