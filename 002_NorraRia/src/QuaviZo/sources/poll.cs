using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Answers of a survey, one session each.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class poll
    {
        public List<session> sessions = new List<session>();
    }
}
