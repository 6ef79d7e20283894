// Replacement for the Google.Apis.Calendar.v3 package, which NuGet does not serve here: the Calendar v3
// service with the CalendarList, Events and Colors requests and data types that the plug-in calls, on the
// served Google.Apis request machinery. GOOGLE_CALENDAR_URL points it at another server.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public override IList<string> Features => Array.Empty<string>();
        public override string Name => "calendar";
        public override string BaseUri =>
            (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com").TrimEnd('/') + "/calendar/v3/";
        public override string BasePath => "calendar/v3/";

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    public abstract class CalendarRequest<TResponse>(IClientService service, string restPath) : ClientServiceRequest<TResponse>(service)
    {
        public override string MethodName => restPath;
        public override string HttpMethod => "GET";
        public override string RestPath => restPath;

        protected void AddParameter(string name, string type)
        {
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = type == "path" });
        }
    }

    public class CalendarListResource(IClientService service)
    {
        public ListRequest List() => new(service);

        public class ListRequest : CalendarRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "users/me/calendarList") => InitParameters();
        }
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarRequest<Data.Events>
        {
            /// <summary>
            /// Only calendarId, timeMin, timeMax, singleEvents and pageToken are declared. The
            /// library's events list request also offers maxResults, orderBy, q and other
            /// parameters.
            /// </summary>
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
                InitParameters();
                AddParameter("calendarId", "path");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
                AddParameter("pageToken", "query");
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            /// <summary>RFC 3339 time: events ending after it.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMin { get; set; }

            /// <summary>RFC 3339 time: events starting before it.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }
    }

    public class ColorsResource(IClientService service)
    {
        public GetRequest Get() => new(service);

        public class GetRequest : CalendarRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service, "colors") => InitParameters();
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        /// <summary>
        /// The library's CalendarList also carries NextPageToken. It is absent here, so only the
        /// first page of a calendar list can be read.
        /// </summary>
        [JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("colorId")] public string ColorId { get; set; }
        [JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("start")] public EventDateTime Start { get; set; }
        [JsonProperty("end")] public EventDateTime End { get; set; }
    }

    /// <summary>An all-day event has a date ("yyyy-MM-dd"), a timed one an RFC 3339 dateTime.</summary>
    public class EventDateTime
    {
        [JsonProperty("date")] public string Date { get; set; }
        /// <summary>
        /// Only the raw dateTime text is kept. The library's EventDateTime also has TimeZone and
        /// parsed date-time properties.
        /// </summary>
        [JsonProperty("dateTime")] public string DateTimeRaw { get; set; }
    }

    public class Colors
    {
        [JsonProperty("calendar")] public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        /// <summary>
        /// The library's ColorDefinition also has Foreground, which this stub drops.
        /// </summary>
        [JsonProperty("background")] public string Background { get; set; }
    }
}
