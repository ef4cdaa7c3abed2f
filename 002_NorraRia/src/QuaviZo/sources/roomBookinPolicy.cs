/*
 * Holds a room's booking policy settings; Room.copieRI joins groups with commas into
 * bookinPolicyGroupList when the list is not empty.
 */
using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class roomBookinPolicy
    {

        public int MaximumDurationInMinutes;
        public int BookingWindowInDays;
        public bool ForwardRequestsToDelegates;
        public int AutomateProcessing;
        public bool AllBookInPolicy;
        public List<string> groups = new List<string>();

    }
}
