/*
 * Loads calendar activities for a day view on a worker thread and reports them through a callback.
 * BeginLoad returns at once. The queued delegate keeps only timelines whose plugin name matches
 * the Exchange calendar plugin and converts the local time bounds with ToCreatedByTime. It then
 * gets each timeline's activities from EnumerateActivities, adds them to a root group created for
 * that timeline, and records a DayViewLoadResult with no folders. Errors are logged and handed to
 * onLoadComplete together with whatever results succeeded.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Finkit.ManicTime.Client.Views.DayView;
	using Finkit.ManicTime.Common.Logging;
	using Finkit.ManicTime.Common.Servers.Repositories;
	using Finkit.ManicTime.Plugins;
	using Finkit.ManicTime.Plugins.Activities;
	using Finkit.ManicTime.Plugins.Folders;
	using Finkit.ManicTime.Plugins.Groups;
	using Finkit.ManicTime.Plugins.Timelines;
	using Finkit.ManicTime.Shared.AppSettings;
	using Finkit.ManicTime.Shared.Helpers;


	public partial class ExchangeCalendarDayViewLoader: IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365CalendarService;

		private readonly IPE ipe;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarDayViewLoader(
			ITimelineEntityFactory timelineEntityFactory,
			Office365Credentials credentials,
			Office365CalendarService office365CalendarService,
			IPE ipe,
			GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
			this.ipe = ipe;
			this.credentials = credentials;
			this.office365CalendarService = office365CalendarService;
		}

		public void BeginLoad(
			Dictionary<Timeline, object> timelinesWithTimestamps,
			DateTime fromLocalTime,
			DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// onLoadComplete runs on the worker thread rather than the caller's thread. It sits
			// after both catch blocks, so it is called even when loading fails.
			ThreadHelper.QueueUserWorkItem(
				delegate
					{
						Exception exception = null;
						Dictionary<Timeline, DayViewLoadResult> result = new Dictionary<Timeline, DayViewLoadResult>();

						try
						{
							// Timelines belonging to other plugins are skipped and get no entry in
							// the result dictionary.
							foreach (Timeline timeline in timelinesWithTimestamps.Keys.Where(a => a.PluginName == ExchangeCalendarTimeline.ExchangeCalendarTimelinePluginName))
							{
								// The per-timeline try lets the other timelines keep loading when
								// one fails. A failed timeline gets no result entry, and its
								// exception overwrites any earlier one, so only the last failure
								// reaches the callback.
								try
								{
									Group rootGroup = timelineEntityFactory.Create<Group>(timeline);

									// ToArray materializes the activities once, so the same set is
									// added to the group and returned in the result.
									Activity[] activities =
										this
										.EnumerateActivities(timeline, fromLocalTime.ToCreatedByTime(), toLocalTime.ToCreatedByTime())
										.ToArray();

									foreach (var activity in activities)
									{
										rootGroup.Add(activity);
									}

									result.Add(timeline, new DayViewLoadResult(activities, new Folder[0], null));
								}
								catch (Exception ex)
								{
									exception = ex;
									Logger.Error(exception);
								}
							}
						}
						catch (Exception ex)
						{
							// Catches errors raised outside a single timeline's load, such as
							// while filtering the keys; entries already added to the result are
							// still passed on.
							exception = ex;
							Logger.Error(exception);
						}

						onLoadComplete(result, exception);
					});
		}
	}
}
