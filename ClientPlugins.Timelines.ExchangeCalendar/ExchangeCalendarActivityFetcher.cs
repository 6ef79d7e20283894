/*
 * Supplies calendar activities for a timeline and a date range by passing on what
 * EnumerateActivities yields. The constructor only stores the injected entity factory,
 * credentials, calendar service, ipe and global settings.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System.Collections.Generic;
	using Finkit.ManicTime.Client.Plugins;
	using Finkit.ManicTime.Common.Servers.Repositories;
	using Finkit.ManicTime.Plugins;
	using Finkit.ManicTime.Shared.AppSettings;
	using Finkit.ManicTime.Plugins.Activities;
	using Finkit.ManicTime.Plugins.Timelines;
	using Finkit.ManicTime.Shared.ManicTimeGrammar;

	public partial class ExchangeCalendarActivityFetcher: IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365CalendarService;

		private readonly IPE ipe;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarActivityFetcher(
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

		/// <summary>
		/// This is an iterator, so EnumerateActivities is not called until the caller starts
		/// enumerating. Activities then pass through one at a time, in the order
		/// EnumerateActivities produces them.
		/// </summary>
		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			foreach (Activity activity in this.EnumerateActivities(timeline, startDate, endDate))
			{
				yield return activity;
			}
		}
	}
}
