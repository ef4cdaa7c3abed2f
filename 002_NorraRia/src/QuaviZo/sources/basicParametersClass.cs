using System;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Base of the classes that pack their settings into strings like "1,5¤4,plan.png": entries
    /// are separated by ¤, each entry is number,value, and numbers ascend.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class basicParametersClass
    {
        /// <summary>
        /// Returns the value stored under num, or "" when absent. The scan stops at the first
        /// number above num, and a number that is not an integer gives "".
        /// </summary>
        public static string getArgument(string source, int num)
        {
            int curp = -1;
            try
            {
                if (source == null || source == "") return "";
                do
                {
                    int curp1 = source.IndexOf(',', curp + 1);
                    if (curp1 == -1) return "";
                    int curp2 = int.Parse(source.Substring(curp + 1, curp1 - curp - 1));
                    if (curp2 > num) return "";
                    curp = source.IndexOf('¤', curp1 + 1);
                    if (curp2 == num)
                        return curp == -1 ? source.Substring(curp1 + 1) : source.Substring(curp1 + 1, curp - curp1 - 1);
                }
                while (curp != -1);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Appends "num,arg", with ¤ only between entries. An empty or null arg leaves source
        /// unchanged; callers add numbers in ascending order.
        /// </summary>
        public static string addArgument(string source, int num, string arg)
        {
            if (source == null) source = "";
            if (arg == null || arg == "") return source;
            if (source == "") return num + "," + arg;
            return source + "¤" + num + "," + arg;
        }
    }
}
