/*
 * Pairs an event ID string with an int duree.
 */
namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class addEventClass
    {
        public string ID = "";
        public int duree = 0;
    }
}
