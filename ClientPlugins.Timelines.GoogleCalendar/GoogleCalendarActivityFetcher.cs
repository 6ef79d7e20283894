/*
 * Streams calendar events as timeline activities, one day at a time from the newest day back to
 * the oldest. For each day it asks the importer for events between that day's shifted start and
 * end, passing factories that create groups and activities bound to the timeline, then yields them
 * newest end time first. Because this is an iterator, no settings are read and no import happens
 * until the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;


        public GoogleCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once per enumeration, so every day in this range uses the same day start shift.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // A timeline of any other type throws here at first enumeration.
            var googleTimeline = (GoogleCalendarTimeline)timeline;

            // Counting down keeps the output newest first; if startDate exceeds endDate nothing is
            // yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                var activities = _googleCalendarImporter.GetEvents(googleTimeline.TimelineKey,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    googleTimeline.CalendarsToShow,
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift));

                // Sorting happens only within a day; the loop already returns the days themselves
                // in descending order.
                foreach (var a in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return a;
                }
            }
        }
    }
}
