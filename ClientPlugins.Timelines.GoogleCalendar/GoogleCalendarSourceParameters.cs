namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>What a new Google calendar timeline source is made with: the ids of the calendars it shows.</summary>
public class GoogleCalendarSourceParameters
{
    public string[] CalendarsToShow { get; set; } = [];
}

/// <summary>Names the visualizer of Google calendar timelines; the host draws them as any activity timeline.</summary>
public class GoogleCalendarActivityVisualizer
{
}
