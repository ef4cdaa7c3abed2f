using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Field name of the information lists.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Champs
    {
    }
}
