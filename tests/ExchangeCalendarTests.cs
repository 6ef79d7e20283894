using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Xunit;

namespace Tests;

/// <summary>
/// Tests in one xUnit collection share the single server fixture and do not run in parallel with
/// one another.
/// </summary>
[Collection("calendar server")]
public class ExchangeCalendarTests
{
    private const string Modern = """{ "SourceTypeName": "ManicTime/ExchangeCalendar", "AccessToken": "sample-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] }""";
    private const string Legacy = """{ "SourceTypeName": "ManicTime/ExchangeCalendar", "IsLegacy": "true", "UserName": "alice@example.org", "Password": "sample-password" }""";

    /// <summary>
    /// A day's piece of an event ends at 23:59 at most. The company holiday covers the whole day,
    /// 00:00 to 23:59, and is expected to be inactive.
    /// </summary>
    private static readonly string[] Day14 =
    [
        "12-14 09:00-12-14 10:30 Exchange Calendar: Design review (location: Room 4; categories: Work)",
        "12-14 00:00-12-14 23:59 Exchange Calendar: Company holiday (inactive)",
        "12-14 23:30-12-14 23:59 Exchange Calendar: Late call"
    ];

    /// <summary>
    /// Formats each activity as its start and end to the minute, its group's name and its own name,
    /// adding " (inactive)" when IsActive is false. The Google tests use the same format.
    /// </summary>
    internal static string[] Describe(Activity[] activities) => activities
        .Select(a => $"{a.StartTime:MM-dd HH:mm}-{a.EndTime:MM-dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}")
        .ToArray();

    private static Activity[] Run(string timelineJson, bool dayView, int startDay, int endDay)
    {
        using var host = TestHost.Load("ClientPlugins.Timelines.ExchangeCalendar");
        var timeline = host.LoadTimeline(TestHost.Write(TestHost.NewFolder(), "timeline.json", timelineJson));
        return dayView ? host.DayView(timeline, startDay, endDay) : host.Fetch(timeline, startDay, endDay);
    }

    [Fact]
    public void DayViewShowsTheDaysEventsFromGraph()
    {
        Assert.Equal(Day14, Describe(Run(Modern, true, TestHost.Day(2026, 12, 14), TestHost.Day(2026, 12, 14))));
    }

    [Fact]
    public void FetchGivesEveryDayOfTheRange()
    {
        // Late call crosses midnight, so it comes back in two pieces: 23:30-23:59 on the 14th and
        // 00:00-00:30 on the 15th.
        Assert.Equal(Day14.Concat(["12-15 00:00-12-15 00:30 Exchange Calendar: Late call", "12-15 08:00-12-15 09:00 Exchange Calendar: Dentist"]),
            Describe(Run(Modern, false, TestHost.Day(2026, 12, 14), TestHost.Day(2026, 12, 15))));
    }

    [Fact]
    public void LegacyTimelineReadsTheSameDayThroughEws()
    {
        Assert.Equal(Day14, Describe(Run(Legacy, true, TestHost.Day(2026, 12, 14), TestHost.Day(2026, 12, 14))));
    }

    [Fact]
    public void TimelineWithoutCredentialsOrWrongTokenFails()
    {
        var day = TestHost.Day(2026, 12, 14);
        // Assert.Throws needs exactly Exception, not a subtype, and this message when the timeline
        // has no credentials at all.
        Assert.Equal("Timeline is configured incorrectly.",
            Assert.Throws<Exception>(() => Run("""{ "SourceTypeName": "ManicTime/ExchangeCalendar" }""", false, day, day)).Message);
        foreach (var dayView in new[] { false, true })
        {
            // The server refuses a changed token. On both the fetch path and the day-view path the
            // 401 arrives wrapped in an AggregateException.
            var refused = Assert.Throws<AggregateException>(() => Run(Modern.Replace("sample-token", "wrong"), dayView, day, day));
            Assert.Contains("401", refused.InnerException!.Message);
        }
    }

    [Fact]
    public void GetTimesConvertsToTheMailboxZoneAndClipsToTheRange()
    {
        // The mailbox zone is a fixed two hours ahead, so every item time below moves by +2 hours
        // before it is clipped to 12:00-18:00.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus two", TimeSpan.FromHours(2), "plus two", "plus two");
        CalendarItem Item(int startHour, int endHour) => new()
        {
            Start = new DateTimeTimeZone { DateTime = new DateTime(2026, 12, 14, startHour, 0, 0) },
            End = new DateTimeTimeZone { DateTime = new DateTime(2026, 12, 14, endHour, 0, 0) }
        };
        var from = new DateTime(2026, 12, 14, 12, 0, 0);
        var to = new DateTime(2026, 12, 14, 18, 0, 0);

        // 11-12 becomes 13-14, wholly inside the range, so it is kept as is.
        var inside = CalendarItemService.GetTimes(Item(11, 12), zone, from, to);
        Assert.Equal((new DateTime(2026, 12, 14, 13, 0, 0), new DateTime(2026, 12, 14, 14, 0, 0)), (inside.StartTime, inside.EndTime));
        // 9-17 becomes 11-19 and is cut down to the range, 12-18.
        var across = CalendarItemService.GetTimes(Item(9, 17), zone, from, to);
        Assert.Equal((from, to), (across.StartTime, across.EndTime));
        // 8-10 becomes 10-12, ending exactly where the range starts, and 16-17 becomes 18-19,
        // starting exactly where it ends; both give null.
        Assert.Null(CalendarItemService.GetTimes(Item(8, 10), zone, from, to));
        Assert.Null(CalendarItemService.GetTimes(Item(16, 17), zone, from, to));
    }
}
