/*
 * Turns events fetched from the calendar service into day-view activities. It blocks on the
 * service task, then builds one group per calendar from its title, colour and id. Each kept event
 * of that calendar becomes an activity attached to that group. All-day events cover the whole
 * requested range and are marked inactive, while timed events are clipped to the range.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds,
        DateTime from, DateTime to)
    {
        // Reading Result blocks the calling thread until the fetch finishes, and a failed task
        // surfaces here as an exception.
        return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result.SelectMany(calendar =>
            {
                var group = createGroup();
                group.DisplayName = calendar.Title;
                group.DisplayKey = group.DisplayName;
                // The day start shift is read again for each calendar, so a settings change
                // mid-load could affect later calendars.
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                group.Color = calendar.Color;
                group.SourceId = calendar.Id;
                
                // All-day events always pass. A timed event passes only if its unshifted start is
                // at or before from.AsStartDate and its unshifted end is at or after
                // to.AsStartDate, both under the current shift.
                return calendar.CalendarEvents
                    .Where(calendarEvent => calendarEvent.IsAllDay || 
                                            DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime.DateTime) <=
                                            from.AsStartDate(dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime.DateTime) >=
                                            to.AsStartDate(dayStartShift))
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // The pipe-joined source id keeps the same event id in different calendars
                        // distinct.
                        activity.SourceId = $"{group.GroupId}|{calendarEvent.Id}";
                        // For example, summary "Standup" with location "Room 2" gives "Standup
                        // [Room 2]", and a null or empty location gives just "Standup".
                        activity.DisplayName = $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" :$" [{calendarEvent.Location}]")}";
                        var description = calendarEvent.Description;
                        if (calendarEvent.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // The event is clipped to the range: from 09:00 and to 17:00 with an
                            // event from 08:30 to 10:00 gives 09:00 to 10:00.
                            activity.StartTime = from > calendarEvent.StartTime.DateTime
                                ? from
                                : calendarEvent.StartTime.DateTime;

                            activity.EndTime = to < calendarEvent.EndTime.DateTime
                                ? to
                                : calendarEvent.EndTime.DateTime;
                        }

                        activity.Group = group;
                        // Both descriptions use the final display name, so they include the
                        // location suffix.
                        activity.DetailsDescription =
                            ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName,
                                description);
                        activity.TooltipDescription =
                            ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName,
                                description);

                        return activity;
                    });
            })
            .ToArray();
    }
}
