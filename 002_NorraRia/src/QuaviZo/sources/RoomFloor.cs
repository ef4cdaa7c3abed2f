/*
 * Pairs a floor id with its order; Room stores these as "id-order" text.
 */
using System.Reflection;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class RoomFloor
    {
        public int id;
        public int order;
    }
}
