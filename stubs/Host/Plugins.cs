// Stand-in for the host program's API (plug-in loading, timelines, activities and groups):
// only the types and members that the plug-ins and the example call.
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute { }

    public class TimelineSourceArgs
    {
        public string SourceId { get; set; }
        public object SourceParameters { get; set; }
    }

    public interface ITimelineSourceInstaller
    {
        void InstallEntityType(Func<Activity> createActivity);
    }

    public interface IPluginInstaller
    {
        TimelineType InstallTimelineType<T>() where T : Timeline;
        ITimelineSourceInstaller InstallTimelineSource(string sourceTypeName, Func<TimelineSourceArgs, Timeline> createTimeline);
        ITranslator GetTranslator();
        void InstallWebPluginDescription(string name, string description, string company);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginSpec
    {
        public string Name { get; set; }
    }

    public class PluginContext
    {
        public PluginSpec Spec { get; set; }
        public string ContentDir { get; set; }
        public string AssemblyDir { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Name = name;
            _getDisplayName = getDisplayName;
        }

        public string Name { get; }

        public TimelineType WithAllowMultipleInstances(bool allow) => this;

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) =>
            TimelineType = timelineType;

        public TimelineType TimelineType { get; }
        public string PluginName => TimelineType.Name;
        public Dictionary<string, object> Properties { get; } = new();
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : Activity;
    }

    /// <summary>Wizard-only: makes a new timeline of a source type.</summary>
    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string typeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity { }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        private readonly List<Activity> _activities = new();

        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }

        public void Add(Activity activity) => _activities.Add(activity);
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder { }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp) => Activities = activities;

        public Activity[] Activities { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Activities
{
    /// <summary>What the host's lists and help show of a source type: nothing of it is shown here.</summary>
    public class SourceType
    {
        public SourceType(string name, Func<string> getHelpText) { }

        public bool IsOnlineSource { get; set; }

        public SourceType WithHelpTopic(string helpTopic) => this;
        public SourceType WithIcon32Path(string path) => this;
        public SourceType WithGetDescription(Func<string> getDescription) => this;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> create);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
    }

    /// <summary>
    /// What the host keeps of its plug-ins: timeline types and factories, source types with their
    /// day view loaders and activity fetchers, and the entity factories that make groups and activities.
    /// </summary>
    public class PluginRegistry : ISourceTypeRegistry, ITimelineTypeRegistry, ITimelineEntityFactory
    {
        public Dictionary<string, Func<TimelineSourceArgs, Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        // Timeline types, source types and wizards are for the host's views and the WPF wizard, which do not run here.
        public void RegisterSourceType(SourceType sourceType) { }
        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> create) { }
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
        public void RegisterTimeline(TimelineType timelineType) { }
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline => TimelineFactories[timelineTypeName] = _ => create();
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : Activity => EntityFactories[timelineTypeName] = create;

        public T Create<T>(Timeline timeline) where T : class =>
            typeof(T) == typeof(Group) ? new Group() as T
            : (EntityFactories.TryGetValue(timeline.SourceTypeName ?? timeline.PluginName, out var create) ? create() : new Activity()) as T;
    }

    /// <summary>The host's installer for plug-ins that install themselves: fills the same registry.</summary>
    public class PluginInstaller : IPluginInstaller
    {
        private readonly PluginRegistry _registry;
        private readonly PluginContext _context;

        public PluginInstaller(PluginRegistry registry, PluginContext context)
        {
            _registry = registry;
            _context = context;
        }

        public TimelineType InstallTimelineType<T>() where T : Timeline
        {
            var timelineType = new TimelineType(_context.Spec, typeof(T).Name, () => typeof(T).Name);
            _registry.RegisterTimeline(timelineType);
            return timelineType;
        }

        public ITimelineSourceInstaller InstallTimelineSource(string sourceTypeName, Func<TimelineSourceArgs, Timeline> createTimeline)
        {
            _registry.TimelineFactories[sourceTypeName] = createTimeline;
            return new SourceInstaller(_registry, sourceTypeName);
        }

        public ITranslator GetTranslator() => Translation.Current;

        /// <summary>The description is for the host's web pages, which are not here.</summary>
        public void InstallWebPluginDescription(string name, string description, string company) { }

        private class SourceInstaller(PluginRegistry registry, string sourceTypeName) : ITimelineSourceInstaller
        {
            public void InstallEntityType(Func<Activity> createActivity) => registry.EntityFactories[sourceTypeName] = createActivity;
        }
    }
}
