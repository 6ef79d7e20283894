using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timelineWithTimestamp in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        var events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timelineWithTimestamp).TimelineKey, 
                                () => _timelineEntityFactory.Create<Group>(timelineWithTimestamp), 
                                () => _timelineEntityFactory.Create<Activity>(timelineWithTimestamp), 
                                ((GoogleCalendarTimeline)timelineWithTimestamp).CalendarsToShow, 
                                fromLocalTime, toLocalTime);

                        onLoadComplete(new[] { timelineWithTimestamp }.ToDictionary(
                            a => a, a => new DayViewLoadResult(events, Array.Empty<Folder>(), null)), null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new[] { timelineWithTimestamp }.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
                    }
                }

            }
            catch (Exception ex)
            {
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult?)null), ex);
            }
        });
    }
}
