using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Publication element.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTPublishElt
    {
    }
}
