/*
 * After a successful sign-in, writes the wizard's title, interval, colour and the current
 * credentials into the edited Exchange timeline, or into a new one. It then hands the timeline to
 * the wizard state to add or update.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineViewModel
	{
		/// <summary>After a successful sign-in, makes or updates the timeline with the signed-in credentials.</summary>
		private bool doTestConnection()
		{
			// Without a successful sign-in, nothing is created or changed.
			if (!IsAuthSuccess)
				return false;

			// An edited timeline is changed in place. Otherwise the factory creates a new one for
			// the Exchange source and timeline types.
			var timeline = (ExchangeCalendarTimeline)State.EditedTimeline
				?? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
			timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Exchange; timeline default name"] : Title;
			// UpdateInterval is whole seconds as text. Non-integer text makes int.Parse throw.
			timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
			timeline.Color = GetColor();
			timeline.AccessToken = _credentials.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
			// Each element is cast to int. A null cache stays null.
			timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(a => (int)a).ToArray();
			timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

			// A new timeline is added to the state, and an edited one is updated.
			if (State.EditedTimeline == null)
				State.AddTimeline(timeline);
			else
				State.UpdateTimeline(timeline);
			return true;
		}
	}
}
