using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Plugins.Activities;
using Google.Apis.Calendar.v3.Data;
using ManicTime.GoogleCalendar;
using Xunit;

namespace Tests;

[Collection("calendar server")]
public class GoogleCalendarTests
{
    /// <summary>
    /// The TimelineKey key-1 matches the suffix of the token file name written in Run. The $type
    /// names the class that the source parameters are read into.
    /// </summary>
    private const string Timeline = """
        { "SourceTypeName": "ManicTime/GoogleCalendar", "TimelineKey": "key-1", "SourceParameters": {
          "$type": "ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarSourceParameters, ClientPlugins.Timelines.GoogleCalendar",
          "CalendarsToShow": ["work@example.org", "home@example.org"] } }
        """;

    private static readonly string[] Day14 =
    [
        "12-14 09:00-12-14 09:15 Work: Standup [Room 2]",
        "12-14 13:00-12-14 14:00 Work: Planning",
        "12-14 22:00-12-14 23:59 Work: Late deploy",
        "12-14 18:00-12-14 19:00 Home: Gym",
        "12-14 00:00-12-14 23:59 Home: Birthday (inactive)"
    ];

    private static Activity[] Run(string accessToken, bool dayView, int startDay, int endDay)
    {
        using var host = TestHost.Load("ClientPlugins.Timelines.GoogleCalendar");
        // The file name follows the Google library's file data store key for a TokenResponse
        // stored under key-1. An expires_in of 3153600000 seconds is 100 years of 365 days, so the
        // token stays valid on every test day.
        TestHost.Write(Path.Combine(host.Settings.GetSnapshot().DataDir(), "ClientPlugins.Timelines.GoogleCalendar"),
            "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key-1",
            $$"""{ "access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 3153600000, "IssuedUtc": "2026-01-01T00:00:00Z" }""");
        var timeline = host.LoadTimeline(TestHost.Write(TestHost.NewFolder(), "timeline.json", Timeline));
        return dayView ? host.DayView(timeline, startDay, endDay) : host.Fetch(timeline, startDay, endDay);
    }

    [Fact]
    public void DayViewShowsTheChosenCalendarsInTheirOwnColouredGroups()
    {
        var activities = Run("sample-token", true, TestHost.Day(2026, 12, 14), TestHost.Day(2026, 12, 14));

        Assert.Equal(Day14, ExchangeCalendarTests.Describe(activities));
        // Each calendar gets its own group with its own colour: index 0 is a Work activity and
        // index 3 a Home one.
        Assert.Equal(unchecked((int)0xFFAC725E), activities[0].Group.Color);
        Assert.Equal(unchecked((int)0xFFD06B64), activities[3].Group.Color);
        Assert.NotEqual(activities[0].Group.GroupId, activities[3].Group.GroupId);
    }

    [Fact]
    public void FetchGivesEveryDayNewestFirst()
    {
        // The expected order runs by end time, latest first. The 22:00 deploy and Birthday both
        // end at 23:59 and come ahead of Gym, which ends at 19:00, even though Birthday starts at
        // 00:00.
        Assert.Equal(["12-15 10:00-12-15 11:00 Work: Retro", "12-15 00:00-12-15 01:00 Work: Late deploy", Day14[2], Day14[4], Day14[3], Day14[1], Day14[0]],
            ExchangeCalendarTests.Describe(Run("sample-token", false, TestHost.Day(2026, 12, 14), TestHost.Day(2026, 12, 15))));
    }

    [Fact]
    public void RefusedTokenIsAnError()
    {
        var day = TestHost.Day(2026, 12, 14);
        // ThrowsAny accepts any exception type, and only the word Unauthorized in its message is
        // checked.
        Assert.Contains("Unauthorized", Assert.ThrowsAny<Exception>(() => Run("wrong", true, day, day)).Message);
    }

    [Fact]
    public void CalendarColourComesFromTheColorsResourceElseItsOwnBackground()
    {
        var colors = new Dictionary<string, ColorDefinition> { ["7"] = new() { Background = "#336699" } };

        // Colour id 7 is in the colours resource, so its background #336699 is used with full
        // alpha rather than the entry's own #000000.
        Assert.Equal(unchecked((int)0xFF336699), GoogleApiService.GetColor(new CalendarListEntry { ColorId = "7", BackgroundColor = "#000000" }, colors));
        // Colour id 8 is missing from the resource, so the entry's own BackgroundColor #102030 is
        // used.
        Assert.Equal(unchecked((int)0xFF102030), GoogleApiService.GetColor(new CalendarListEntry { ColorId = "8", BackgroundColor = "#102030" }, colors));
    }

    [Fact]
    public void EventsAreReadAsAllDayOrInLocalTime()
    {
        // An event with only Date values is all-day and starts at midnight of its date.
        var allDay = GoogleApiService.ToCalendarEvent(new Event { Start = new() { Date = "2026-12-14" }, End = new() { Date = "2026-12-15" } });
        var timed = GoogleApiService.ToCalendarEvent(new Event { Start = new() { DateTimeRaw = "2026-12-14T09:00:00+02:00" }, End = new() { DateTimeRaw = "2026-12-14T10:00:00+02:00" } });

        Assert.True(allDay.IsAllDay);
        Assert.Equal(new DateTime(2026, 12, 14), allDay.StartTime.DateTime);
        Assert.False(timed.IsAllDay);
        // 09:00+02:00 is 07:00 UTC, and the test process runs with TZ set to UTC, so the local
        // start is 07:00.
        Assert.Equal(new DateTime(2026, 12, 14, 7, 0, 0), timed.StartTime.DateTime);
    }
}
