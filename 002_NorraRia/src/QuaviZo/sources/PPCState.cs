using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// A command sent by an admin session (id) to several players: for each target id its state
    /// (see PPCCommandState) and its answer.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class PPCState
    {
        public int id;
        public List<int> ids = new List<int>();
        public List<int> idsEtat = new List<int>();
        public List<string> idsMess = new List<string>();

        public PPCCommand ToPPCCommand()
        {
            var command = new PPCCommand
            {
                PPCID = id,
                Extra = new PPCCommandExtra
                {
                    DeviceIds = new List<int>(ids),
                    DeviceStates = new List<int>(idsEtat),
                    DeviceMessages = new List<string>(idsMess)
                }
            };
            command.UpdateExtraState();
            return command;
        }
    }
}
