/*
 * Pairs an answer text with an integer count and sorts entries by the text using culture-sensitive
 * String.Compare.
 */
using System;
using System.Web;

namespace QuaviZo.sources
{
	public class statAnswer: IComparable
	{
        public String ans = "";
        public int fois = 0;

        int IComparable.CompareTo(object obj)
        {
            statAnswer ql = (statAnswer)obj;
            int rslt = System.String.Compare(this.ans, ql.ans);
            return rslt;
        }
	}
}
