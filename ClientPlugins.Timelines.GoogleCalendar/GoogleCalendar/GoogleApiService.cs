/*
 * Reads events from the chosen Google calendars and turns them into CalendarEvent values in local
 * time, grouped per calendar with its title and colour. GetCalendarEventsAsync fetches the
 * calendar list once, keeps the entries whose ids were chosen, and reads each one's events page by
 * page. Colours come from the Colors resource that GetColorsAsync returns, which callers pass in.
 * Recurring events come back as single instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>One chosen calendar with its events.</summary>
public class CalendarEventGroup
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public int Color { get; set; }
    /// <summary>
    /// Empty rather than null when no events were set.
    /// </summary>
    public CalendarEvent[] CalendarEvents { get; set; } = [];
}

/// <summary>An event in local time; an all-day one runs from its first day's midnight to its end date's.</summary>
public class CalendarEvent
{
    public string Id { get; set; } = "";
    public string? Summary { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public bool IsAllDay { get; set; }
    /// <summary>
    /// Local time, produced by ToLocalTime.
    /// </summary>
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}

public static class GoogleApiService
{
    /// <summary>The events of the chosen calendars that overlap [from, to], recurring ones expanded, every page read.</summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var groups = new List<CalendarEventGroup>();
        // Groups follow the order of the calendar list, not of calendarIds. A chosen id that is
        // not in the list yields no group.
        foreach (var calendar in (await GetCalendarListAsync(service).ConfigureAwait(false)).Items.Where(c => calendarIds.Contains(c.Id)))
        {
            var events = new List<CalendarEvent>();
            string? pageToken = null;
            // The first request has no page token. The loop repeats while Google returns a
            // NextPageToken.
            do
            {
                var request = service.Events.List(calendar.Id);
                // Every page repeats the same bounds, so only the token changes.
                request.TimeMin = Format(from);
                request.TimeMax = Format(to);
                // SingleEvents expands recurring events into their instances.
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange(page.Items.Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            groups.Add(new CalendarEventGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = GetColor(calendar, colors),
                CalendarEvents = events.ToArray()
            });
        }
        return groups.ToArray();
    }

    /// <summary>
    /// A single request, with no paging.
    /// </summary>
    public static Task<CalendarList> GetCalendarListAsync(CalendarService service) => service.CalendarList.List().ExecuteAsync();

    /// <summary>
    /// Only the Calendar part of the Colors resource, keyed by colour id.
    /// </summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    /// <summary>The calendar's colour from the Colors resource by its colour id, else its own background colour.</summary>
    public static int GetColor(CalendarListEntry calendar, IDictionary<string, ColorDefinition> colors) =>
        ColorHelper.ToArgb(calendar.ColorId != null && colors.TryGetValue(calendar.ColorId, out var color) ? color.Background : calendar.BackgroundColor);

    /// <summary>
    /// An event is all-day when its start has a date and no time.
    /// </summary>
    public static CalendarEvent ToCalendarEvent(Event item) => new()
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start.Date != null,
        StartTime = ToLocalTime(item.Start),
        EndTime = ToLocalTime(item.End)
    };

    /// <summary>
    /// A date-only value becomes local midnight with the machine's offset. A timed value keeps its
    /// own offset and is then moved to local time; "10:00+02:00" on a UTC+1 machine becomes
    /// 09:00+01:00.
    /// </summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time) => time.Date != null
        ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
        : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();

    /// <summary>
    /// An Unspecified or Local time gets the machine's offset and a Utc time gets +00:00. K writes
    /// that offset, for example "+01:00".
    /// </summary>
    private static string Format(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
}
