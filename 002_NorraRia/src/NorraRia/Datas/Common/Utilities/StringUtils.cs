/*
 * Parsing helpers: an integer parse that falls back to a default, and a lookup of a numeric key in
 * a '¤'-separated list of "key,value" entries, which returns an empty string on any failure.
 */
using System;

namespace NorraRia.Datas.Common.Utilities
{
    public static class StringUtils
    {
        /// <summary>
        /// Null, whitespace, non-numeric or out-of-range text gives defaultValue; "12x" returns it,
        /// "42" returns 42.
        /// </summary>
        public static int SafeParseInt(string? value, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            if (int.TryParse(value, out var result))
                return result;

            return defaultValue;
        }

        /// <summary>
        /// Assumes ascending keys and stops empty at the first key above num. For "1,abc¤3,def"
        /// with num 3, key 1 is skipped, key 3 matches, and with no later '¤' the rest "def" is
        /// returned; num 2 meets key 3 first and returns empty.
        /// </summary>
        public static string GetArgument(string source, int num)
        {
            int n = -1;
            int nLastPos = -1;
            int nValue = -1;

            try
            {
                if (string.IsNullOrEmpty(source))
                {
                    return string.Empty;
                }

                do
                {
                    nLastPos = source.IndexOf(',', n + 1);
                    if (nLastPos == -1)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        var temp = source.Substring(n + 1, nLastPos - (n + 1));
                        nValue = int.Parse(temp);
                        if (nValue > num)
                        {
                            return string.Empty;
                        }
                        else if (nValue == num)
                        {
                            n = source.IndexOf('¤', nLastPos + 1);
                            if (n == -1)
                            {
                                return source.Substring(nLastPos + 1);
                            }

                            return source.Substring(nLastPos + 1, n - (nLastPos + 1));
                        }
                    }
                    n = source.IndexOf('¤', nLastPos + 1);
                } while (n != -1);

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
