using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One schedule of the settings lists.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Schedule
    {
    }
}
