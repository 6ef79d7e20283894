using Finkit.ManicTime.Conditions;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;
[Plugin]
public class OutlookCalendarPlugin
{
	public const string SourceTypeName = "ManicTime/OutlookCalendar";

	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	private const string displayName = "ManicTime.Plugin.OutlookCalendar.Name";
}
