using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// A row of PPCCommands. EndFlag is 0 while a target is still pending (state 0), else 1.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class PPCCommand
    {
        public int PPCID { get; set; }
        public int EndFlag { get; set; }
        public PPCCommandExtra Extra { get; set; } = new PPCCommandExtra();

        /// <summary>
        /// Gives every target a state and a message, then sets EndFlag from the states.
        /// </summary>
        public void UpdateExtraState()
        {
            Extra ??= new PPCCommandExtra();
            while (Extra.DeviceStates.Count < Extra.DeviceIds.Count) Extra.DeviceStates.Add(0);
            while (Extra.DeviceMessages.Count < Extra.DeviceIds.Count) Extra.DeviceMessages.Add("");
            EndFlag = Extra.DeviceStates.Take(Extra.DeviceIds.Count).Any(s => s == 0) ? 0 : 1;
        }

        public PPCState ToPPCState()
        {
            var extra = Extra ?? new PPCCommandExtra();
            return new PPCState
            {
                id = PPCID,
                ids = new List<int>(extra.DeviceIds),
                idsEtat = new List<int>(extra.DeviceStates),
                idsMess = new List<string>(extra.DeviceMessages)
            };
        }
    }

    /// <summary>
    /// Targets of a command, stored as XML in PPCCommands.StateData.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class PPCCommandExtra
    {
        public List<int> DeviceIds { get; set; } = new List<int>();
        public List<int> DeviceStates { get; set; } = new List<int>();
        public List<string> DeviceMessages { get; set; } = new List<string>();
    }
}
