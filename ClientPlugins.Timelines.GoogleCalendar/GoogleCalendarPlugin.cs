/*
 * Registers the plugin: the timeline type, a timeline source, the entity type used for its items,
 * and a translated web description. The source factory builds a GoogleCalendarTimeline from the
 * source id and the calendars listed in the source parameters.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source and timeline type names share the same string.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public void Install(IPluginInstaller pluginInstaller)
    {
        var timelineType = pluginInstaller.InstallTimelineType<GoogleCalendarTimeline>();
        var itemTypes = pluginInstaller.InstallTimelineSource(SourceTypeName, a =>
        {
            var googleCalendarTimeline = new GoogleCalendarTimeline(
                timelineType, SourceTypeName, "GoogleCalendar", 
                b => b.TimelineType.GetDefaultDisplayName());

            googleCalendarTimeline.DisplayKey = "GoogleCalendar";
            googleCalendarTimeline.SourceId = a.SourceId;
            // The parameters must be GoogleCalendarSourceParameters, or the cast throws.
            googleCalendarTimeline.CalendarsToShow = ((GoogleCalendarSourceParameters)a.SourceParameters).CalendarsToShow;
            return googleCalendarTimeline;
        });

        // Items on this timeline are created as SingleGroupActivity instances.
        itemTypes.InstallEntityType(() => new SingleGroupActivity());

        var translator = pluginInstaller.GetTranslator();
        pluginInstaller.InstallWebPluginDescription(translator.GetTranslation(DisplayNameKey),
            translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"),
            translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Company"));
    }
}
