/*
 * Keeps a named tally with 32 slot counts, a grand total, and a list of nested tallies of the same
 * type.
 */
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class PlaylistHistoryEltStat
    {
        public string name="";
        public int[] total = new int[32];
        public int totalGeneral = 0;
        public List<PlaylistHistoryEltStat> stats = new List<PlaylistHistoryEltStat>();

        /// <summary>
        /// Sets all 32 slots to zero; new arrays already hold zeros, so every new instance starts
        /// with an all-zero tally.
        /// </summary>
        public PlaylistHistoryEltStat()
        {
            for (int i = 0; i < 32; i++)
            {
                total[i]= 0;
            }

        }
    
    }
}
