/*
 * Integration tests drive the socket plug-in end to end. One fixture-loaded host is shared by
 * every test in the class, Send pushes JSON messages to it over a WebSocket, and Document polls
 * the host until the resulting document appears. Describe flattens a document into a
 * type|group|name string so one assertion checks all three parts. The cache test swaps the
 * server's static cache by reflection and restores it afterwards, because that static state
 * outlives any single test.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Example;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests;

/// <summary>The socket plug-in, loaded once: its server listens on the fixed port 2048.</summary>
public sealed class SocketPluginFixture : IDisposable
{
    /// <summary>
    /// IClassFixture creates this once per test class, so every test sends to the same running
    /// server and sees its accumulated state.
    /// </summary>
    public PluginHost Host { get; } = TestHost.Load("Plugins.Socket");

    public void Dispose() => Host.Dispose();
}

public class SocketTests(SocketPluginFixture fixture) : IClassFixture<SocketPluginFixture>
{
    private static void Send(params string[] messages)
    {
        // Each call opens and disposes its own connection, and its messages go out in argument
        // order.
        using var client = new WebSocket("ws://localhost:2048/");
        client.Connect();
        Assert.Equal(WebSocketState.Open, client.ReadyState);
        Thread.Sleep(300); // the served WebSocketSharp cannot take a message while it still opens the connection on .NET
        foreach (var message in messages)
            client.Send(message);
        Thread.Sleep(300); // nor does it handle the messages that are still queued once the connection closes
    }

    private DocumentInfo Document(string process, int id)
    {
        // Polls up to 50 times, 100 ms apart, giving the server about five seconds before null is
        // returned. SingleOrDefault makes two matching documents throw rather than pass.
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (fixture.Host.GetDocuments(new ApplicationInfo { ProcessName = process, ProcessId = id }).SingleOrDefault() is { } document)
                return document;
        return null;
    }

    /// <summary>
    /// The null-conditional access turns a missing document into "||", so a failed Equal shows the
    /// mismatch instead of throwing a NullReferenceException.
    /// </summary>
    private static string Describe(DocumentInfo document) => $"{document?.DocumentType}|{document?.DocumentGroupName}|{document?.DocumentName}";

    [Fact]
    public void BrowserReportsThePageAndAPrivateWindow()
    {
        Send("""{"ProcessId":4242,"ProcessName":"chrome","Title":"News","Url":"https://news.example.org/a/b","IsPrivate":true}""");

        Assert.Equal("Url|news.example.org|https://news.example.org/a/b", Describe(Document("chrome", 4242)));
        Assert.Equal(ApplicationStatus.Private, fixture.Host.GetStatus(new ActiveProcess { ProcessName = "chrome", ProcessId = 4242 }));
        // Only the id differs from the sent message, and the status is null, so status lookup
        // depends on the id and not on the name alone.
        Assert.Null(fixture.Host.GetStatus(new ActiveProcess { ProcessName = "chrome", ProcessId = 4243 }));
    }

    [Fact]
    public void DocumentsAreFileGivenOrFoundByTheMappedProcessName()
    {
        Send("""{"ProcessId":5,"ProcessName":"firefox","DocumentType":"File","Document":"file:///home/a/report.pdf","IsPrivate":false}""",
            """{"ProcessId":6,"ProcessName":"firefox","DocumentType":"Custom","Document":"x","DocumentName":"My name","DocumentGroup":"My group"}""",
            """{"ProcessName":"msedge","Url":"https://edge.example.com/p"}""");

        // For a File document, both the group and the name are the whole file URI, not a host.
        Assert.Equal("File|file:///home/a/report.pdf|file:///home/a/report.pdf", Describe(Document("firefox", 5)));
        Assert.Equal(ApplicationStatus.Public, fixture.Host.GetStatus(new ActiveProcess { ProcessName = "firefox", ProcessId = 5 }));
        Assert.Equal("Custom|My group|My name", Describe(Document("firefox", 6)));
        // The msedge message carries no ProcessId, yet the test expects a query for Brave with an
        // arbitrary id to find its page through the plug-in's process-name mapping.
        Assert.Equal("Url|edge.example.com|https://edge.example.com/p", Describe(Document("Brave", 77)));
        // A firefox id that no message used finds nothing, so firefox documents are not found by
        // name alone.
        Assert.Null(fixture.Host.GetDocuments(new ApplicationInfo { ProcessName = "firefox", ProcessId = 77 }).SingleOrDefault());
    }

    [Fact]
    public void CleanCacheDropsExpiredEntries()
    {
        var cache = typeof(DocumentSocketServer).GetProperty(nameof(DocumentSocketServer.DocumentCacheByProcessName))!;
        var served = cache.GetValue(null);
        try
        {
            // The 50 ms lifetime, together with the 100 ms sleep below, ensures the entry has
            // expired before CleanCache runs.
            var byName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMilliseconds(50));
            cache.SetValue(null, byName);
            byName["vivaldi"] = new BrowserMessage { Url = "https://a.example.org/" };
            Assert.NotNull(DocumentSocketServer.GetDocument("vivaldi", null));

            Thread.Sleep(100);
            typeof(DocumentSocketServer).GetMethod("CleanCache", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

            Assert.Null(DocumentSocketServer.GetDocument("vivaldi", null));
        }
        finally
        {
            // Putting the served cache back keeps the shared server's lookups working for the
            // other tests.
            cache.SetValue(null, served);
        }
    }
}
