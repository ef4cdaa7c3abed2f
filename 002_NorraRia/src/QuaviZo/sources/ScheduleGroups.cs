using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Schedule group of the settings.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ScheduleGroups
    {
    }
}
