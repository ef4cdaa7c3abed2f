using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One row of MediasDatabases: a media item used by a database (playlist).
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTMediasDatabase
    {
        public int compteur;
        public int mediaId;
        public int dataBaseId;
        public int recordId;
    }
}
