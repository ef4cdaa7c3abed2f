/*
 * Three public fields with no behaviour; received starts false.
 */
using System;

namespace QuaviZo.sources
{
    public class IPTVMLItem
    {
        public int num;
        public Boolean received;
        public int answer;
    }
}
