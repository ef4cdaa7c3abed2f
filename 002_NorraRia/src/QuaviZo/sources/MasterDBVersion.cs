using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Master database version reported by a player: number of databases and current one.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MasterDBVersion
    {
        public int count;
        public int cur;

        public MasterDBVersion(int count, int cur)
        {
            this.count = count;
            this.cur = cur;
        }
    }
}
