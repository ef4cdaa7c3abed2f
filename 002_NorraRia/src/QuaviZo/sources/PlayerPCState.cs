using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Short state of a player: seconds since its start (delay) and its state texts.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class PlayerPCState
    {
        public int id;
        public int delay;
        public string state = "";
        public string stateE = "";
        public string stateD = "";
        public string mess = "";
    }
}
