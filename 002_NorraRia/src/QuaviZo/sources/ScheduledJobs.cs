using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Scheduled job of a level; only referenced by the settings and messages so far.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ScheduledJobs
    {
    }
}
