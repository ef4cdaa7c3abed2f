using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Number of players (nbre) the licence allows for one level.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTServiceLicence
    {
        public int level;
        public int nbre;
    }
}
