/*
 * Loads plug-in assemblies the way the host application does and lets callers run their timelines
 * and trackers directly. For each assembly, Load builds a service collection with host services,
 * lets the assembly's configurators add theirs, and creates every [Plugin] class, which installs
 * timeline types into the shared Registry. Day view loaders and activity fetchers are then
 * attached to the source types that the assembly added. Document retrievers and status providers
 * are collected for direct use. LoadTimeline, DayView, Fetch, GetDocuments and GetStatus all work
 * on what was registered, so they need the assemblies loaded first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example;

/// <summary>
/// Does the host's part: loads each plug-in assembly as the host does (its services, configurators and
/// [Plugin] classes) and runs typed commands against what the plug-ins registered.
/// </summary>
public sealed class PluginHost : IDisposable
{
    /// <summary>
    /// The plug-in assemblies that the example loads.
    /// </summary>
    public static readonly string[] PluginAssemblies =
    [
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.BluebeamRevu", "Plugins.CustomTitle", "Plugins.Socket"
    ];

    /// <summary>
    /// Each assembly's service provider and its disposable plug-ins, in creation order.
    /// </summary>
    private readonly List<IDisposable> _disposables = new();

    /// <summary>
    /// Assemblies load in the given order, and one that fails to load throws from the constructor.
    /// </summary>
    public PluginHost(string dataDir, IEnumerable<string> pluginAssemblies)
    {
        Settings = new GlobalAppSettings(dataDir);
        foreach (var name in pluginAssemblies)
            Load(Assembly.Load(name));
    }

    public GlobalAppSettings Settings { get; }
    public PluginRegistry Registry { get; } = new();
    public List<IDocumentRetreiver> DocumentRetreivers { get; } = new();
    public List<IApplicationStatusProvider> StatusProviders { get; } = new();

    private void Load(Assembly assembly)
    {
        // Each assembly gets its own content directory under the data directory, created if
        // missing.
        var context = new PluginContext
        {
            Spec = new PluginSpec { Name = assembly.GetName().Name },
            ContentDir = Directory.CreateDirectory(Path.Combine(Settings.GetSnapshot().DataDir(), assembly.GetName().Name!)).FullName,
            AssemblyDir = Path.GetDirectoryName(assembly.Location)
        };
        // Registry serves as the timeline type registry, the source type registry and the entity
        // factory, so every plug-in shares one set of registrations.
        var services = new ServiceCollection()
            .AddSingleton(Settings).AddSingleton(context).AddSingleton<IPE>().AddSingleton<TimelinesMessageClient>()
            .AddSingleton<ITranslator>(Translation.Current).AddSingleton<ITimelineTypeRegistry>(Registry)
            .AddSingleton<ISourceTypeRegistry>(Registry).AddSingleton<ITimelineEntityFactory>(Registry);

        var types = LoadableTypes(assembly);
        // Configurators are created from a provider of the host services only, so their
        // constructors can take host services but not services that other configurators add. That
        // provider is disposed once they have run.
        using (var hostServices = services.BuildServiceProvider())
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                ((IServiceConfigurator)ActivatorUtilities.CreateInstance(hostServices, type)).ConfigureServices(services);
        // For every closed service type T, a Func<T> is registered that resolves T on each call.
        // ToList snapshots the descriptors, since the loop adds to the same collection.
        foreach (var descriptor in services.Where(d => !d.ServiceType.IsGenericTypeDefinition).ToList())
            services.AddTransient(typeof(Func<>).MakeGenericType(descriptor.ServiceType), provider => CreateFactory(provider, descriptor.ServiceType));

        var serviceProvider = services.BuildServiceProvider();
        _disposables.Add(serviceProvider);
        // The installer writes into the shared Registry, and the snapshot lets the assembly's new
        // source types be found afterwards.
        var installer = new PluginInstaller(Registry, context);
        var sourceTypesBefore = Registry.TimelineFactories.Keys.ToHashSet();
        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            var plugin = ActivatorUtilities.CreateInstance(serviceProvider, type);
            // Install is found by reflection, and a plug-in without Install(IPluginInstaller) is
            // still created.
            type.GetMethod("Install", [typeof(IPluginInstaller)])?.Invoke(plugin, [installer]);
            if (plugin is IDisposable disposable)
                _disposables.Add(disposable);
        }

        // Every loader and fetcher that this assembly registered is attached to each source type
        // it added; source types from earlier assemblies are left out.
        foreach (var sourceTypeName in Registry.TimelineFactories.Keys.Except(sourceTypesBefore))
            foreach (var descriptor in services)
            {
                if (typeof(IDayViewLoader).IsAssignableFrom(descriptor.ServiceType))
                    Registry.RegisterDayViewLoader(sourceTypeName, (IDayViewLoader)serviceProvider.GetRequiredService(descriptor.ServiceType));
                if (typeof(IActivityFetcher).IsAssignableFrom(descriptor.ServiceType))
                    Registry.RegisterActivityFetcher(sourceTypeName, (IActivityFetcher)serviceProvider.GetRequiredService(descriptor.ServiceType));
            }

        // All registrations of these interfaces are resolved, in registration order.
        DocumentRetreivers.AddRange(serviceProvider.GetServices<IDocumentRetreiver>());
        StatusProviders.AddRange(serviceProvider.GetServices<IApplicationStatusProvider>());
        Console.Error.WriteLine($"loaded {assembly.GetName().Name}");
    }

    /// <summary>
    /// If some types fail to load, the types that did load are kept and the failed entries, which
    /// are null, are dropped.
    /// </summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // WPF views cannot load here; everything else can.
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    /// <summary>
    /// Func&lt;T&gt; must be strongly typed, so Factory&lt;T&gt; is closed over the runtime type by
    /// reflection.
    /// </summary>
    private static object CreateFactory(IServiceProvider provider, Type type) =>
        typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type).Invoke(null, [provider]);

    /// <summary>
    /// The returned delegate resolves T on each call, so scoping and lifetime follow the
    /// registration.
    /// </summary>
    private static Func<T> Factory<T>(IServiceProvider provider) => provider.GetRequiredService<T>;

    /// <summary>Makes a timeline with the factory its plug-in registered for the file's source type, then fills it from the file.</summary>
    public Timeline LoadTimeline(string path)
    {
        var file = JObject.Parse(File.ReadAllText(path));
        var sourceTypeName = (string)file["SourceTypeName"];
        // Auto type-name handling uses the "$type" property to build the source-parameter class.
        // Without it, the value stays a JSON token.
        var parameters = file["SourceParameters"]?.ToObject<object>(JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }));
        // An unknown source type throws KeyNotFoundException.
        var timeline = Registry.TimelineFactories[sourceTypeName](new TimelineSourceArgs { SourceId = (string)file["SourceId"], SourceParameters = parameters });
        timeline.SourceTypeName = sourceTypeName;
        // Top-level properties fill matching writable properties, matched by exact case. Any other
        // property goes into Properties, except the three source keys, and a plain JSON value is
        // stored as its raw value.
        foreach (var (name, value) in file)
        {
            var property = timeline.GetType().GetProperty(name);
            if (property?.CanWrite == true)
                property.SetValue(timeline, value!.ToObject(property.PropertyType));
            else if (name is not ("SourceTypeName" or "SourceParameters" or "SourceId"))
                timeline.Properties[name] = value is JValue plain ? plain.Value : value;
        }
        return timeline;
    }

    /// <summary>
    /// Runs the registered day view loader for this one timeline and blocks until its callback
    /// answers. A missing result or a loader error rethrows here.
    /// </summary>
    public Activity[] DayView(Timeline timeline, int startDay, int endDay)
    {
        var shift = Settings.GetSnapshot().GetDayStartShift();
        var loaded = new TaskCompletionSource<Activity[]>();
        Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            startDay.AsStartDateTime(shift), endDay.AsEndDateTime(shift),
            (results, exception) =>
            {
                // TrySet makes any callback after the first harmless.
                if (results.TryGetValue(timeline, out var result) && result != null)
                    loaded.TrySetResult(result.Activities);
                else
                    loaded.TrySetException(exception ?? new Exception("The day view loader returned nothing for the timeline."));
            });
        // After 100 seconds with no callback, a TimeoutException is thrown.
        return loaded.Task.WaitAsync(TimeSpan.FromSeconds(100)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// ToArray drives the fetcher's lazy enumeration, so every request runs here.
    /// </summary>
    public Activity[] Fetch(Timeline timeline, int startDay, int endDay) =>
        Registry.ActivityFetchers[timeline.SourceTypeName].Enumerate(timeline, startDay, endDay, null, DefaultNodeBehavior.Include).ToArray();

    /// <summary>
    /// Returns the non-null answers of all retrievers, in load order.
    /// </summary>
    public DocumentInfo[] GetDocuments(ApplicationInfo application) =>
        DocumentRetreivers.Select(retreiver => retreiver.GetDocument(application)).Where(document => document != null).ToArray();

    /// <summary>
    /// The first provider with a non-null status wins, and each provider is passed IntPtr.Zero.
    /// </summary>
    public ApplicationStatus? GetStatus(ActiveProcess process) =>
        StatusProviders.Select(provider => provider.GetApplicationStatus(process, IntPtr.Zero)).FirstOrDefault(status => status != null);

    public void Dispose()
    {
        // Reverse order disposes each assembly's plug-ins before its service provider, and later
        // assemblies before earlier ones.
        foreach (var disposable in Enumerable.Reverse(_disposables))
            disposable.Dispose();
    }
}
