/*
 * Holds a name and two text strings as auto-properties.
 */
using System.Reflection;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class Sign2
    {
        public string name { get; set; }
        public string text { get; set; }
        public string text1 { get; set; }
    }
}
