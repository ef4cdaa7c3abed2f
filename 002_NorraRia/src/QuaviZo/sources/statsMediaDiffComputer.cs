using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Per-computer entry of a media difference report.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class statsMediaDiffComputer
    {
    }
}
