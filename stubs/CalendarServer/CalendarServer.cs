// Local stand-in for the three web services the calendar plug-ins call: Microsoft Graph (calendarView,
// mailboxSettings), Exchange Web Services (FindItem with a CalendarView) and Google Calendar v3
// (calendarList, colors, events). It serves the events of the JSON data file it is given, filtered by the
// asked range, two to a page, and answers 401 to a request without the file's credentials.
// Usage: dotnet run --project stubs/CalendarServer -- <data.json> <port>
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    /// <summary>
    /// Graph and Google event lists come two items a page here. Both services put far more items in
    /// a page by default.
    /// </summary>
    private const int PageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly JsonNode _data;
    private readonly HttpListener _listener = new();

    public CalendarServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Serve);
    }

    public string Url { get; }

    public static async Task Main(string[] args)
    {
        using var server = new CalendarServer(args[0], int.Parse(args[1]));
        Console.WriteLine($"serving {args[0]} at {server.Url}");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, contentType, body) = Route(context.Request);
            response.StatusCode = status;
            response.ContentType = contentType;
            var bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes);
        }
        catch (Exception e)
        {
            response.StatusCode = 400;
            Console.Error.WriteLine(e);
        }
        response.Close();
    }

    private (int, string, string) Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        var authorization = request.Headers["Authorization"] ?? "";
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_data["UserName"]}:{_data["Password"]}"));
        // Either credential opens every path. Graph and Google do not accept Basic credentials.
        if (authorization != $"Bearer {_data["AccessToken"]}" && authorization != $"Basic {basic}")
            return (401, "text/plain", "unauthorized");

        if (path == "/v1.0/me/mailboxSettings")
            return Json(new JsonObject { ["timeZone"] = (string?)_data["TimeZone"] });
        if (path == "/v1.0/me/calendarView")
        {
            var items = Page(ExchangeEvents(query["startDateTime"]!, query["endDateTime"]!), query["$skip"], out var next);
            var page = new JsonObject { ["value"] = new JsonArray(items.Select(GraphItem).ToArray()) };
            if (next != null)
                page["@odata.nextLink"] = $"{Url}v1.0/me/calendarView?startDateTime={Uri.EscapeDataString(query["startDateTime"]!)}&endDateTime={Uri.EscapeDataString(query["endDateTime"]!)}&$skip={next}";
            return Json(page);
        }
        if (path == "/EWS/Exchange.asmx")
            return FindItem(XDocument.Load(request.InputStream));
        if (path == "/calendar/v3/users/me/calendarList")
            return Json(new JsonObject { ["items"] = new JsonArray(Calendars().Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c["id"]!.DeepClone(), ["summary"] = c["summary"]?.DeepClone(), ["description"] = c["description"]?.DeepClone(),
                ["colorId"] = c["colorId"]?.DeepClone(), ["backgroundColor"] = c["backgroundColor"]?.DeepClone()
            }).ToArray()) });
        if (path == "/calendar/v3/colors")
            return Json(new JsonObject { ["calendar"] = _data["Google"]!["Colors"]!.DeepClone() });
        var events = Regex.Match(path, "^/calendar/v3/calendars/([^/]+)/events$");
        if (events.Success)
        {
            var calendar = Calendars().Single(c => (string?)c["id"] == Uri.UnescapeDataString(events.Groups[1].Value));
            var from = DateTimeOffset.Parse(query["timeMin"]!, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(query["timeMax"]!, CultureInfo.InvariantCulture);
            // singleEvents and any other query parameters are ignored, and stored events come back
            // as they are. Google, given singleEvents=true, expands recurring events into their
            // instances.
            var items = Page(calendar["events"]!.AsArray().Where(e => GoogleTime(e!["start"]!) < to && GoogleTime(e!["end"]!) > from).ToList(), query["pageToken"], out var next);
            var page = new JsonObject { ["items"] = new JsonArray(items.Select(e => e!.DeepClone()).ToArray()) };
            // The page token is a plain item offset. Google's page tokens are opaque strings.
            if (next != null)
                page["nextPageToken"] = next;
            return Json(page);
        }
        return (404, "text/plain", "not found");
    }

    private IEnumerable<JsonNode> Calendars() => _data["Google"]!["Calendars"]!.AsArray()!;

    private List<JsonNode?> ExchangeEvents(string from, string to) =>
        _data["Events"]!.AsArray().Where(e => Time(e!["Start"]) < Parse(to) && Time(e!["End"]) > Parse(from)).ToList();

    private static List<JsonNode?> Page(List<JsonNode?> items, string? skip, out string? next)
    {
        var start = skip == null ? 0 : int.Parse(skip);
        next = start + PageSize < items.Count ? (start + PageSize).ToString() : null;
        return items.Skip(start).Take(PageSize).ToList();
    }

    /// <summary>
    /// Start and end are always given in UTC, and a Prefer: outlook.timezone header is ignored.
    /// Graph returns them in the asked time zone when that header is sent.
    /// </summary>
    private static JsonNode GraphItem(JsonNode? item) => new JsonObject
    {
        ["id"] = item!["Id"]!.DeepClone(),
        ["subject"] = item["Subject"]?.DeepClone(),
        ["location"] = new JsonObject { ["displayName"] = item["Location"]?.DeepClone() },
        ["categories"] = item["Categories"]?.DeepClone() ?? new JsonArray(),
        ["isAllDay"] = item["IsAllDay"]?.DeepClone() ?? false,
        ["start"] = new JsonObject { ["dateTime"] = Time(item["Start"]).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
        ["end"] = new JsonObject { ["dateTime"] = Time(item["End"]).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" }
    };

    private (int, string, string) FindItem(XDocument request)
    {
        var view = request.Descendants(Messages + "CalendarView").Single();
        var items = ExchangeEvents((string)view.Attribute("StartDate")!, (string)view.Attribute("EndDate")!).Select(e => new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", (string)e!["Id"]!)),
            new XElement(Types + "Subject", (string?)e["Subject"]),
            new XElement(Types + "Start", XmlConvert.ToString(Time(e["Start"]), XmlDateTimeSerializationMode.Utc)),
            new XElement(Types + "End", XmlConvert.ToString(Time(e["End"]), XmlDateTimeSerializationMode.Utc)),
            new XElement(Types + "IsAllDayEvent", (bool?)e["IsAllDay"] ?? false),
            new XElement(Types + "Location", (string?)e["Location"]),
            new XElement(Types + "Categories", e["Categories"]?.AsArray().Select(c => new XElement(Types + "String", (string?)c)))));
        var response = new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "RootFolder", new XElement(Types + "Items", items))))))));
        return (200, "text/xml", response.ToString());
    }

    private static DateTime Time(JsonNode? time) => Parse((string)time!);

    private static DateTime Parse(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static DateTimeOffset GoogleTime(JsonNode time) => time["date"] != null
        ? new DateTimeOffset(DateTime.ParseExact((string)time["date"]!, "yyyy-MM-dd", CultureInfo.InvariantCulture), TimeSpan.Zero)
        : DateTimeOffset.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture);

    private static (int, string, string) Json(JsonNode node) => (200, "application/json", node.ToJsonString());

    public void Dispose() => _listener.Close();
}
