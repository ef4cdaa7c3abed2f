using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One audit entry of the logs table: what was done (type) to which element by which user.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class logs
    {
        public int compteur;
        public int type;
        public int idElt;
        public int idUser;
        public DateTime dt;
        public string Param1 = "";
        public string Param2 = "";
    }
}
