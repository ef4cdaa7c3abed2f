/*
 * Options for transforming a feed. MaxItems defaults to 10, content is excluded, and media
 * transforms and plugins are enabled.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Opções para transformação RSS
    /// </summary>
    public class RssTransformOptions
    {
        public int MaxItems { get; set; } = 10;

        public bool IncludeContent { get; set; }

        public bool MediaTransform { get; set; } = true;

        public bool ApplyPlugins { get; set; } = true;
    }
}
