using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Resource of a room or a building (table ressourcesTVT); modifs marks unsaved changes.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ressource
    {
        public int id;
        public int ownerId;
        public int ownerType;
        public int Type;
        public string Name = "";
        public int Flags;
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public bool modifs = false;
    }
}
