using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Example;
using Xunit;

namespace Tests;

public static class TestHost
{
    [ModuleInitializer]
    public static void UseUtc()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
        // The plug-ins wait on asynchronous calls inside thread-pool work, as the host lets them.
        System.Threading.ThreadPool.SetMinThreads(32, 32);
    }

    /// <summary>Loads the given plug-ins as the example host does, on a new data folder.</summary>
    public static PluginHost Load(params string[] plugins) => new(NewFolder(), plugins);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static int Day(int year, int month, int day) => new DateOnly(year, month, day).DayNumber;
}

/// <summary>The calendar stand-in server on a free port, serving the sample data, with the plug-ins pointed at it.</summary>
public sealed class CalendarServerFixture : IDisposable
{
    private readonly CalendarServer.CalendarServer _server;

    public CalendarServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = new CalendarServer.CalendarServer(Path.Combine(AppContext.BaseDirectory, "sample.json"), port);
        Environment.SetEnvironmentVariable("GRAPH_URL", _server.Url);
        Environment.SetEnvironmentVariable("EWS_URL", _server.Url + "EWS/Exchange.asmx");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", _server.Url);
    }

    public void Dispose() => _server.Dispose();
}

[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>;
