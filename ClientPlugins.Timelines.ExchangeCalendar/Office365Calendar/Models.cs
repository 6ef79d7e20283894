using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>An event of the Graph calendarView.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A time as Graph gives it: the clock time, in UTC unless a Prefer header asks otherwise.</summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    /// <summary>The mailbox's time zone (a Windows zone name) from its mailbox settings.</summary>
    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
