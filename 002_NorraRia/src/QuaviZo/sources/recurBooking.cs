/*
 * Only a data holder: each recurrence setting is an int that defaults to 0, and the start and end
 * dates are kept as strings that default to empty. Nothing here parses, checks or relates these
 * fields, so their meaning comes entirely from the code that fills them.
 */
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Recurrence of a booking event, unpacked from the event's Param1.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class recurBooking
    {
        public int recurrenceType = 0;
        public int dailyEveryMode = 0;
        public int weeklyEvery = 0;
        public int weeklyDays = 0;
        public int monthlyMode = 0;
        public int monthlyDay = 0;
        public int monthlyEveryMonth = 0;
        public int monthlyThe = 0;
        public int monthlyTheDay = 0;
        public int yearlyMode = 0;
        public int yearlyEvery = 0;
        public int yearlyDay = 0;
        public int yearlyMonth = 0;
        public int yearlyWeekDay = 0;
        public int endMode = 0;
        public int endAfter = 0;
        public string startDate = "";
        public string endDate = "";
    }
}
