/*
 * Registers the Outlook calendar timeline with the host when the plugin is installed. It installs
 * the timeline type, then a timeline source whose factory builds an OutlookCalendarTimeline for
 * each source, then the activity entity type on the item types that the source returns, and last a
 * translated plugin description.
 */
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

	private const string DisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

	public void Install(IPluginInstaller pluginInstaller)
	{
		var timelineType = pluginInstaller.InstallTimelineType<OutlookCalendarTimeline>();
		// The factory copies the requested SourceId onto each new timeline and takes its display
		// name from the timeline type's default.
		var itemTypes = pluginInstaller.InstallTimelineSource(SourceTypeName, a =>
			new OutlookCalendarTimeline(timelineType, SourceTypeName, "OutlookCalendar", b => b.TimelineType.GetDefaultDisplayName())
			{
				DisplayKey = "OutlookCalendar",
				SourceId = a.SourceId
			});

		itemTypes.InstallEntityType(() => new SingleGroupActivity());

		var translator = pluginInstaller.GetTranslator();
		pluginInstaller.InstallWebPluginDescription(translator.GetTranslation(DisplayNameKey),
			translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Description"),
			translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Company"));
	}
}
