// Stand-in for the Windows API Code Pack's shell property system. No shell property store exists
// on these machines, so every lookup finds nothing.
namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public readonly record struct PropertyKey(string Name);

    public interface IShellProperty
    {
        object? ValueAsObject { get; }
    }

    public class ShellProperties
    {
        public IShellProperty? GetProperty(PropertyKey key) => null;
    }

    public static class SystemProperties
    {
        public static class System
        {
            public static class Image
            {
                public static PropertyKey HorizontalSize { get; } = new("System.Image.HorizontalSize");
                public static PropertyKey VerticalSize { get; } = new("System.Image.VerticalSize");
            }

            public static class Media
            {
                public static PropertyKey Duration { get; } = new("System.Media.Duration");
            }

            public static class Video
            {
                public static PropertyKey TotalBitrate { get; } = new("System.Video.TotalBitrate");
                public static PropertyKey FrameRate { get; } = new("System.Video.FrameRate");
            }
        }
    }
}
