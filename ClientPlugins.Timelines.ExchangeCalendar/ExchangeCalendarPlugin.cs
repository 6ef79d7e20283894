/*
 * Registers the Exchange calendar timeline and its source type with ManicTime when the plugin is
 * constructed. All of the work happens in the constructor, which receives its registries, loader,
 * fetcher and wizard view model factory through dependency injection. It ties each of these to the
 * shared type name constant. As a result, the timeline, its entities, the add-timeline wizard, day
 * view loading and activity fetching are all found under the same key.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string DisplayNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            Finkit.ManicTime.Client.ActivityTimelines.ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so several Exchange calendar timelines can exist
            // side by side. The display name is translated each time the delegate runs.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(DisplayNameKey)).WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline gets the type above plus its name and description translation
            // keys. Its default display name comes from the timeline type.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, "ManicTime.Plugin.ExchangeCalendar.Name", "ManicTime.Plugin.ExchangeCalendar.Description", x => x.TimelineType.GetDefaultDisplayName() ));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            // The source type is flagged as an online source and carries a help topic, a 32-pixel
            // icon and a translated description.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Help.HelpTopicText")) { IsOnlineSource = true }.WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("TimelineIcons/exchange_icon_32.ico").WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name.Description")));
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
