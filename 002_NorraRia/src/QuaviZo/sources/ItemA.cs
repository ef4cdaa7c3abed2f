/*
 * Flat copy of most Item fields, without XML element names. cond, par1, par2, title, comment and
 * Next start null here, unlike in Item.
 */
namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ItemA
    {
        public string name = "";
        public int Id;
        public int cycle;
        public int inPoint;
        public int outPoint;
        public int duration;
        public int totalDuration;
        public string cond;
        public string par1;
        public string par2;
        public string title;
        public string comment;
        public string Next;
        public int Flag;
    }
}
