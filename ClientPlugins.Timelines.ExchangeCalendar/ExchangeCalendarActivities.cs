/*
 * Reads a range of days from an Exchange/Office 365 calendar timeline as activities. The day view
 * loader and the activity fetcher both delegate to one static Enumerate, so both read identical
 * activities. Enumerate first copies any access token on the timeline into the shared credentials,
 * then asks ExchangeCalendarImporter for one day at a time, each day bounded by the global
 * day-start shift. The result is a lazy iterator, so no work and no request happens until a caller
 * enumerates it.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarActivityFetcher
	{
		/// <summary>
		/// Forwards the fetcher's own dependencies to the shared Enumerate.
		/// </summary>
		private IEnumerable<Activity> EnumerateActivities(Timeline timeline, int startDay, int endDay) =>
			ExchangeCalendarActivities.Enumerate(timelineEntityFactory, credentials, office365CalendarService, ipe, globalAppSettings, timeline, startDay, endDay);
	}

	public partial class ExchangeCalendarDayViewLoader
	{
		/// <summary>
		/// Same forwarding as the fetcher's, so both parts yield the same activities for the same
		/// days.
		/// </summary>
		private IEnumerable<Activity> EnumerateActivities(Timeline timeline, int startDay, int endDay) =>
			ExchangeCalendarActivities.Enumerate(timelineEntityFactory, credentials, office365CalendarService, ipe, globalAppSettings, timeline, startDay, endDay);
	}

	/// <summary>The day view loader's and the activity fetcher's common part: each day's events of an Exchange timeline.</summary>
	internal static class ExchangeCalendarActivities
	{
		/// <summary>
		/// Runs as an iterator: the cast, the credential update and every request wait until the
		/// first MoveNext. Days are inclusive, so startDay equal to endDay makes exactly one
		/// request.
		/// </summary>
		public static IEnumerable<Activity> Enumerate(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
			Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings,
			Timeline timeline, int startDay, int endDay)
		{
			// Any timeline that is not an ExchangeCalendarTimeline throws InvalidCastException
			// here, on first enumeration.
			var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
			// A timeline with no stored token leaves the shared credentials as they are.
			if (exchangeTimeline.AccessToken != null)
				credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

			// One settings snapshot is taken for the whole range, so every day's bounds use the
			// same shift.
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
			// Each day gets its own request, with bounds from that day number and the shift. A
			// range of 3 days makes 3 GetEvents calls in day order.
			for (var day = startDay; day <= endDay; day++)
			{
				// The factories are lambdas bound to this timeline, so the importer creates groups
				// and activities owned by it. ipe.Decrypt is passed for the importer to use.
				var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline,
					() => timelineEntityFactory.Create<Group>(timeline),
					() => timelineEntityFactory.Create<Activity>(timeline),
					day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift),
					office365CalendarService, ipe.Decrypt, dayStartShift);

				// Each day's activities are yielded before the next day is requested.
				foreach (var activity in activities)
					yield return activity;
			}
		}
	}
}
