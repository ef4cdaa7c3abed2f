/*
 * Plain property containers for synchronization data: synchroInfoMaster holds a list of
 * synchroInfo, each holding a list of synchroInfoOne entries, while synchronizeClass stands alone
 * with a name, start time, count and id list. Constructors set strings to empty, counts to 0 and
 * lists to new empty lists, so fresh instances have no null strings or lists; the DateTime
 * properties keep their default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace QuaviZo.sources
{
    public class synchronizeClass
    {
        public synchronizeClass()
        {
            name = string.Empty;
            count = 0;
            ids = new List<int>();
        }

        public string name { get; set; }

        public DateTime start { get; set; }

        public int count { get; set; }

        /// <summary>
        /// ids is a list here but a single int in synchroInfoOne.
        /// </summary>
        public List<int> ids { get; set; }
    }

    public class synchroInfoOne
    {
        public synchroInfoOne()
        {
            name = string.Empty;
            file = string.Empty;
            ids = 0;
        }

        public string name { get; set; }

        public DateTime dts { get; set; }
        public string file { get; set; }

        public int ids { get; set; }
    }

    public class synchroInfo
    {
        public synchroInfo()
        {
            name = string.Empty;
            fois = 0;
            sol = new List<synchroInfoOne>();
        }

        public string name { get; set; }
        public Int32 fois { get; set; }
        public List<synchroInfoOne> sol { get; set; }
    }



    [Obfuscation(Feature = "encrypt symbol names", Exclude = true)]
    [Obfuscation(Exclude = true)]
    public class synchroInfoMaster
    {
        public synchroInfoMaster()
        {
            syncl = new List<synchroInfo>();
            sessionID = 0;
            mes = "";
        }

        public List<synchroInfo> syncl { get; set; }

        public Int32 sessionID { get; set; }
        public string mes { get; set; }
    }

}
