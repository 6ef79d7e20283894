using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end (UTC) in the mailbox's time zone, clipped to [from, to];
        /// null when the item lies outside.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZoneInfo, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Utc), timeZoneInfo);
            var end = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Utc), timeZoneInfo);
            if (start >= to || end <= from)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }
}
