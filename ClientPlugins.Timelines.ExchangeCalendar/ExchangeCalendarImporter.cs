/*
 * Turns Exchange calendar entries for one time window into ManicTime activities that all share a
 * single group. GetEvents picks the data source from the timeline. The legacy path logs in with a
 * stored user name and a decrypted password. The Office 365 path uses the timeline's access token
 * and the mailbox time zone setting. Both paths fetch a window one day wider on each side, then
 * pass the entries to a converter that drops those outside the requested range and sets the
 * activity times.
 */
using System;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Plugins;
using ManicTime.Office365Calendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A utility class for importing events from Exchange into ManicTime.
    /// </summary>
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Chooses the legacy path when both the IsLegacy and Password properties exist, whatever
        /// their values. Otherwise it needs a non-null access token, and it throws when neither
        /// condition holds. The Office 365 calls block on their tasks through Result.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {

            if (timeline.Properties.TryGetValue("IsLegacy", out var isLegacy) && timeline.Properties.TryGetValue("Password", out var secretPassword))
            {
                var calendarItems = ExchangeCalendarService.GetCalendarItems(timeline.GetPropertyValueOrDefault<string>("UserName"), decryptPassword((string)secretPassword), from.AddDays(-1), to.AddDays(1));
                return ConvertLegacyCalendarItemsToActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
            if (timeline.AccessToken is not null)
            {
                // The fetch runs from one day before from to one day after to. The converter then
                // keeps only entries that belong to from..to.
                var items = office365CalendarService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
                var timeZoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
                return ConvertCalendarItemsToActivities(getNewActivity, getNewGroup, items, from, to, dayStartShift, timeZoneSetting);
            }
            throw new Exception("Timeline is configured incorrectly.");
        }

        /// <summary>
        /// Builds one group per call and assigns it to every activity it produces. An all-day entry
        /// is kept only when its start equals from shifted by dayStartShift, and it then covers the
        /// whole from..to range as an inactive activity. A timed entry takes the times that
        /// CalendarItemService.GetTimes returns, or is dropped when that result is null.
        /// </summary>
        private static Activity[] ConvertCalendarItemsToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            ManicTime.Office365Calendar.Models.CalendarItem[] items, DateTime from, DateTime to, TimeSpan dayStartShift,
            ManicTime.Office365Calendar.Models.Office365TimeZone timeZone)
        {
            var activities = new System.Collections.Generic.List<Activity>();

            var group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(201, 101, 47);
            // Looks up the mailbox time zone id among the zones known to this machine.
            // FindSystemTimeZoneById throws if the id is not found there.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange Calendar";
            foreach (var calendarItem in items)
            {
                if (calendarItem.IsAllDay)
                {
                    if (from.GetShiftedTime(dayStartShift) !=
                        calendarItem.Start.DateTime) //We need to make sure we get only corresponding days data, rest is auto-linked
                        continue;
                }

                var calendarItemStartEnd = CalendarItemService.GetTimes(calendarItem, timeZoneInfo,
                    from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                // A null result from GetTimes drops only timed entries. All-day entries have
                // already passed the start check above and never read this result.
                if (!calendarItem.IsAllDay)
                {
                    if (calendarItemStartEnd is null)
                    {
                        continue;
                    }
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;
                // Example: subject Standup, location Room 1 and categories A and B give "Standup
                // (location: Room 1; categories: A, B)". With only the location the name is
                // "Standup (location: Room 1)", with only the categories it is "Standup
                // (categories: A, B)", and with neither it is just "Standup".
                activity.DisplayName = $"{calendarItem.Subject}{(!string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? $" (location: {calendarItem.Location.DisplayName}{(calendarItem.Categories?.Count > 0 ? ";" : ")")}" : "")}" +
                    $"{(calendarItem.Categories is not null && calendarItem.Categories.Count > 0 ? (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? " (" : " ") + "categories: " + string.Join(", ", calendarItem.Categories) + ")" : "")}";

                var activityDisplayName = calendarItem.Subject;
                // Tooltip and details text are built from the full display name together with the
                // bare subject.
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDisplayName);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDisplayName);
                activity.Group = group;

                if (calendarItem.IsAllDay) //Check this first, as all day events might have odd dates
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = calendarItemStartEnd.StartTime;
                    activity.EndTime = calendarItemStartEnd.EndTime;
                }

                activities.Add(activity);
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Applies the same group and display name rules as the Office 365 converter to legacy
        /// items, whose times are converted with ToLocalTime rather than a mailbox time zone. A
        /// timed entry is kept only if it overlaps from..to, compared against the unshifted bounds,
        /// and its times are then clipped to those bounds.
        /// </summary>
        private static Activity[] ConvertLegacyCalendarItemsToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new System.Collections.Generic.List<Activity>();

            var group = getNewGroup();
            group.Color = ColorHelper.RgbValuesToColor(201, 101, 47);
            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange Calendar";

            foreach (var calendarItem in items)
            {
                if (calendarItem.IsAllDayEvent)
                {
                    if (from.GetShiftedTime(dayStartShift) !=
                        calendarItem.Start.ToLocalTime()) //We need to make sure we get only corresponding days data, rest is auto-linked
                        continue;
                }
                else if (calendarItem.Start.ToLocalTime() >= to || calendarItem.End.ToLocalTime() <= from)
                {
                    // The entry starts at or after to, or ends at or before from, so it does not
                    // overlap the range. An entry that ends exactly at from is skipped.
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName = $"{calendarItem.Subject}{(!string.IsNullOrEmpty(calendarItem.Location) ? $" (location: {calendarItem.Location}{(calendarItem.Categories?.Length > 0 ? ";" : ")")}" : "")}" +
                    $"{(calendarItem.Categories is not null && calendarItem.Categories.Length > 0 ? (string.IsNullOrEmpty(calendarItem.Location) ? " (" : " ") + "categories: " + string.Join(", ", calendarItem.Categories) + ")" : "")}";

                var activityDisplayName = calendarItem.Subject;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDisplayName);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDisplayName);
                activity.Group = group;

                if (calendarItem.IsAllDayEvent) //Check this first, as all day events might have odd dates
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clips the entry to the range. For example, with from at 08:00 and to at
                    // 18:00, an entry from 07:30 to 09:00 becomes 08:00 to 09:00.
                    activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                    activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
                }

                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
