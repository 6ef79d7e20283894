/*
 * Produces a timeline's Outlook calendar activities for a range of day numbers, newest first. Each
 * day number becomes a start and end time through the day-start shift helper. The importer then
 * builds groups and activities for that window, using factories bound to the timeline. Results are
 * yielded lazily, one day at a time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Counting down from endDate makes the output run newest day first: with startDate 5
            // and endDate 7 the days are 7, 6, 5, and if startDate exceeds endDate nothing is
            // yielded.
            for (int day = endDate; day >= startDate; day--)
            {
                var calendarTimeline = (OutlookCalendarTimeline)timeline;
                var activities = OutlookCalendarImporter.GetEvents(
                    calendarTimeline.OutlookCalendars,
                    calendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(calendarTimeline),
                    () => _timelineEntityFactory.Create<Activity>(calendarTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                    dayStartShift);

                // Sorting each day by descending end time keeps the whole sequence newest first
                // across day boundaries.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
