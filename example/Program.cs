// The example host: loads every plug-in, then runs one typed command a line from standard input
// (see README.md) and prints one line a result, "error: ..." on failure.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// The data directory is the first argument, or "data" under the current directory, made absolute.
// The using declaration disposes the host when the program ends.
using var host = new PluginHost(Path.GetFullPath(args.Length > 0 ? args[0] : "data"), PluginHost.PluginAssemblies);

while (Console.ReadLine() is { } line)
{
    // The line splits into at most five words, and the fifth keeps the rest of the line with its
    // spaces, so a window title or setting value may contain spaces. Runs of spaces between the
    // earlier words collapse.
    var words = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    try
    {
        switch (words[0])
        {
            case "dayview":
            case "fetch":
                var timeline = host.LoadTimeline(words[1]);
                var startDay = Day(words[2]);
                // With one date, the range is that single day. A missing timeline or date word
                // throws, and the failure is printed as an error line.
                var endDay = words.Length > 3 ? Day(words[3]) : startDay;
                var activities = words[0] == "dayview" ? host.DayView(timeline, startDay, endDay) : host.Fetch(timeline, startDay, endDay);
                foreach (var activity in activities)
                    Console.WriteLine(Format(activity));
                if (activities.Length == 0)
                    Console.WriteLine("none");
                break;
            case "document":
                // The arguments are process name, process id, product major version ("-" for none)
                // and an optional window title, which defaults to empty.
                var documents = host.GetDocuments(new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.Parse(words[2]),
                    ProductMajorPart = words[3] == "-" ? null : int.Parse(words[3]),
                    WindowTitle = words.Length > 4 ? words[4] : ""
                });
                foreach (var document in documents)
                    Console.WriteLine($"{document.DocumentType}  {document.DocumentGroupName}  {document.DocumentName}");
                if (documents.Length == 0)
                    Console.WriteLine("none");
                break;
            case "status":
                var status = host.GetStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) });
                Console.WriteLine(status?.ToString() ?? "none");
                break;
            case "set":
                // The value is every word after the key, joined by single spaces.
                host.Settings.Set(words[1], string.Join(' ', words.Skip(2)));
                Console.WriteLine("ok");
                break;
            default:
                Console.WriteLine($"error: unknown command {words[0]}");
                break;
        }
    }
    catch (Exception e)
    {
        // This unwraps AggregateException and TargetInvocationException layers, so the printed
        // message is the innermost cause's.
        while (e is AggregateException or System.Reflection.TargetInvocationException && e.InnerException != null)
            e = e.InnerException;
        Console.WriteLine($"error: {e.Message}");
    }
}

static int Day(string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;

// Color & 0xFFFFFF drops the alpha byte, so 0xFF3366CC prints as #3366CC. With no group, the name
// is empty and only "#" is printed.
static string Format(Activity activity) =>
    $"{activity.StartTime:yyyy-MM-dd HH:mm}  {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.Group?.DisplayName} #{activity.Group?.Color & 0xFFFFFF:X6}" +
    $"{(activity.IsActive ? "" : " (inactive)")}  {activity.DisplayName}";
