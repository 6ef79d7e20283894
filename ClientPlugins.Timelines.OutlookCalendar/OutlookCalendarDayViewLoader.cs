/*
 * Loads Outlook calendar events for a day view on a worker thread and reports them through a
 * callback. Each timeline is queried separately with the requested local time window and the
 * current day-start shift. Its result arrives in its own single-entry dictionary, so the callback
 * runs once per timeline rather than once overall. Failures are logged and reported as a null
 * result together with the exception.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>?, Exception?> onLoadComplete)
        {
            // The work runs off the calling thread, so onLoadComplete is invoked from the worker
            // rather than from the caller.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // This try isolates each timeline: a failed cast or import is logged and
                        // reported for that timeline only, and the loop goes on to the rest.
                        try
                        {
                            var calendarTimeline = (OutlookCalendarTimeline)timeline;
                            // The result carries the imported events, an empty folder array and a
                            // null third argument, and the exception argument is null on success.
                            onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>()
                            {
                                [timeline] = new DayViewLoadResult(
                                    OutlookCalendarImporter.GetEvents(
                                        calendarTimeline.OutlookCalendars,
                                        calendarTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Group>(calendarTimeline),
                                        () => _timelineEntityFactory.Create<Activity>(calendarTimeline),
                                        fromLocalTime,
                                        toLocalTime,
                                        _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                    new Folder[0],
                                    null)
                            }, null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>() { [timeline] = null }, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reached only for errors outside the per-timeline handler; every timeline is
                    // then reported with a null result and the same exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
