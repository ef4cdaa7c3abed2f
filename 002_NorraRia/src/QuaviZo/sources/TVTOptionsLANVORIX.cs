using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// The company's row of mainOptions: the local directory, the bufSX/bufVX slots, and the two
    /// memos whose packed arguments fill bufVX1, bufSX1, bufVX2 and bufSX2.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [XmlRoot("TVTOptionsLANVORIX")]
    public class TVTOptionsLANVORIX
    {
        public int optionsNumber = 30;
        public string tvtoolsLocalDir = "";
        public int[] bufVX = new int[30];
        public int[] bufVX1 = new int[30];
        public int[] bufVX2 = new int[30];
        public string[] bufSX = new string[30];
        public string[] bufSX1 = new string[30];
        public string[] bufSX2 = new string[30];
        public string bufMemo1 = "";
        public string bufMemo2 = "";
    }
}
