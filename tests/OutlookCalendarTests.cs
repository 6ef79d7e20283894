/*
 * Tests the Outlook calendar plug-in. Loading it reads a timeline of its source type and registers
 * a day-view loader and an activity fetcher for that type; OutlookGroups maps Outlook colour
 * numbers and category strings to groups. Fetching is only checked to throw.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void InstallRegistersTheOutlookSourceAndItsLoaders()
    {
        using var host = TestHost.Load("ClientPlugins.Timelines.OutlookCalendar");
        var timeline = host.LoadTimeline(TestHost.Write(TestHost.NewFolder(), "outlook.json",
            """{ "SourceTypeName": "ManicTime/OutlookCalendar", "UseCategories": false, "OutlookCalendars": [ { "Name": "Calendar" } ] }"""));

        // JSON with SourceTypeName ManicTime/OutlookCalendar loads as an OutlookCalendarTimeline
        // with its fields filled in.
        var outlookTimeline = Assert.IsType<OutlookCalendarTimeline>(timeline);
        Assert.False(outlookTimeline.UseCategories);
        Assert.Equal("Calendar", Assert.Single(outlookTimeline.OutlookCalendars).Name);
        Assert.IsType<OutlookCalendarDayViewLoader>(host.Registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(host.Registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        var day = TestHost.Day(2026, 12, 14);
        // There is no COM here: the COM path fails, and the host goes on.
        Assert.ThrowsAny<Exception>(() => host.Fetch(timeline, day, day));
    }

    [Fact]
    public void ColoursMapOrAnUnknownColourThrows()
    {
        // Number 2 maps to pure red and 25 to orange (255, 128, 0), while 26 throws
        // ArgumentOutOfRangeException.
        Assert.Equal(ColorHelper.RgbValuesToColor(255, 0, 0), OutlookGroups.MapOutlookColorToColor(2));
        Assert.Equal(ColorHelper.RgbValuesToColor(255, 128, 0), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GetGroupTakesTheFirstKnownCategoryElseTheDefault()
    {
        var groups = new OutlookGroups();
        // With no groups added and no default set, GetGroup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var red = new Group { DisplayName = "Red" };
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Other calendar" };
        groups.Add(red);
        groups.SetDefaultGroup(first);
        // Setting a default a second time replaces the first, which is not left in the collection.
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        Assert.Same(second, groups.GetGroup(null));
        Assert.Same(red, groups.GetGroup("Red; Blue"));
        // Only the first category counts: "Red; Blue" gives the red group, but "Blue; Red" gives
        // the default even though Red is a known group.
        Assert.Same(second, groups.GetGroup("Blue; Red"));
    }
}
