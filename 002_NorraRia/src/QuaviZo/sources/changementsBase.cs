using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One pending change of the JournalModif table: element id, kind of element and the machine
    /// it concerns.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class changementsBase
    {
        public int id;
        public int type;
        public int IDMachine;
    }
}
