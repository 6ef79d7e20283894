/*
 * Fetches the calendar items in a time range over Exchange Web Services in one blocking SOAP
 * request. A FindItem body with a CalendarView is posted with basic authentication, and every
 * CalendarItem element of the reply is mapped to a CalendarItemType.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads a mailbox's calendar over Exchange Web Services (FindItem with a CalendarView) with basic
    /// authentication. EWS_URL points it at another server.
    /// </summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// One client shared by all calls, so connections are reused.
        /// </summary>
        private static readonly HttpClient HttpClient = new();
        /// <summary>
        /// Serves both as the t: prefix in the request and as the namespace for finding elements in
        /// the reply.
        /// </summary>
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        /// <summary>
        /// Read on every call, so a changed EWS_URL applies to the next request.
        /// </summary>
        private static string Url =>
            Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        /// <summary>
        /// Blocks until the reply is read. A non-success status throws HttpRequestException.
        /// </summary>
        public static CalendarItemType[] GetCalendarItems(string user, string password, DateTime from, DateTime to)
        {
            // In EWS, a CalendarView returns single occurrences of recurring items that fall
            // between StartDate and EndDate.
            var body = $"""
                <?xml version="1.0" encoding="utf-8"?>
                <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" xmlns:t="{Types}" xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages">
                  <soap:Body>
                    <m:FindItem Traversal="Shallow">
                      <m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>
                      <m:CalendarView StartDate="{Format(from)}" EndDate="{Format(to)}" />
                      <m:ParentFolderIds><t:DistinguishedFolderId Id="calendar" /></m:ParentFolderIds>
                    </m:FindItem>
                  </soap:Body>
                </soap:Envelope>
                """;
            using var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
            // Basic credentials are "user:password" in UTF-8, base64-encoded.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
            // Sent synchronously with HttpClient.Send.
            using var response = HttpClient.Send(request);
            response.EnsureSuccessStatusCode();

            // Descendants finds CalendarItem elements at any depth. An item with no Start or End
            // element throws on the explicit DateTime cast. A missing IsAllDayEvent becomes false,
            // and a missing Categories becomes null, not empty.
            return XDocument.Load(response.Content.ReadAsStream())
                .Descendants(Types + "CalendarItem")
                .Select(item => new CalendarItemType
                {
                    ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                    Subject = (string)item.Element(Types + "Subject"),
                    Location = (string)item.Element(Types + "Location"),
                    Start = (DateTime)item.Element(Types + "Start"),
                    End = (DateTime)item.Element(Types + "End"),
                    IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
                    Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// An Unspecified or Local time is converted to UTC and written with Z. For example, local
        /// 09:00 at UTC+2 is sent as 07:00Z.
        /// </summary>
        private static string Format(DateTime time) => XmlConvert.ToString(time.ToUniversalTime(), XmlDateTimeSerializationMode.Utc);
    }
}
