/*
 * Timeline subclass that keeps its settings in the base Properties dictionary, so the chosen
 * calendars and the category flag are stored with the timeline's other properties.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar;
public class OutlookCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
{
	public List<OutlookCalendar> OutlookCalendars
	{
		get
		{
			List<OutlookCalendar> result;
			// When no list is stored, a new empty list is written back before it is returned, so
			// items added to the returned list are kept.
			if ((result = this.GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars")) == null)
			{
				result = (this.OutlookCalendars = new List<OutlookCalendar>());
			}
			return result;
		}
		set
		{
			this.Properties["OutlookCalendars"] = value;
		}
	}

	public bool UseCategories
	{
		get
		{
			bool? useCategories = this.GetPropertyValueOrDefault<bool?>("UseCategories");
			// A missing value defaults to true and is written back, so later reads find it stored.
			if (useCategories == null)
			{
				this.UseCategories = true;
				return true;
			}
			return useCategories.GetValueOrDefault();
		}
		set
		{
			this.Properties["UseCategories"] = value;
		}
	}

	public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
