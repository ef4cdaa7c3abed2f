using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// A player of a synchronisation group and the file it plays.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ClientSynchro
    {
        public int Id;
        public bool IsMaster;
        public DateTime LastRequestTime;
        public string ip = "";
        public string file = "";
    }

    /// <summary>
    /// A synchronisation group: players that play the same content together.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ClientSynchroHead
    {
        public string GroupName = "";
        public List<ClientSynchro> diffs = new List<ClientSynchro>();

        /// <summary>
        /// Rebuilds the order of the list: the master first, then the players by id.
        /// </summary>
        public void refaitListSynchro()
        {
            diffs.Sort((a, b) => a.IsMaster != b.IsMaster ? (a.IsMaster ? -1 : 1) : a.Id.CompareTo(b.Id));
        }
    }
}
