/*
 * Reads calendar events and the mailbox time zone of the signed-in user from Microsoft Graph.
 * Every request goes through one generic Get that sends the bearer token and deserializes the JSON
 * body. GetCalendarItems follows the paging links until the last page and returns all events
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the signed-in user's calendar over the Microsoft Graph REST API with a bearer token.
    /// GRAPH_URL points it at another server.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// One client shared by all instances.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>
        /// The trailing slash is trimmed so "/v1.0/me/" joins without a double slash. The variable
        /// is read on every call.
        /// </summary>
        private static string BaseUrl =>
            (Environment.GetEnvironmentVariable("GRAPH_URL") ?? "https://graph.microsoft.com").TrimEnd('/') + "/v1.0/me/";

        /// <summary>
        /// Requests run in order, one page at a time. Any failing page throws, and no partial
        /// result is returned.
        /// </summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var items = new List<CalendarItem>();
            // A calendarView query returns the occurrences overlapping the range, with recurring
            // events expanded.
            var url = $"{BaseUrl}calendarView?startDateTime={Format(from)}&endDateTime={Format(to)}";
            // Graph's nextLink is a complete URL that already carries the query. The loop ends
            // when a page has none.
            while (url != null)
            {
                var page = await Get<CalendarItemPage>(accessToken, url).ConfigureAwait(false);
                items.AddRange(page.Value);
                url = page.NextLink;
            }
            return items.ToArray();
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, BaseUrl + "mailboxSettings");

        /// <summary>
        /// The time is converted to UTC and written with Z, then percent-encoded, so each ':'
        /// becomes %3A.
        /// </summary>
        private static string Format(DateTime time) =>
            Uri.EscapeDataString(time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

        /// <summary>
        /// A non-success status throws HttpRequestException. Newtonsoft matches property names
        /// case-insensitively by default, so "value" fills Value.
        /// </summary>
        private static async Task<T> Get<T>(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        private class CalendarItemPage
        {
            public CalendarItem[] Value { get; set; }

            /// <summary>
            /// The name holds '@' and '.', so it needs an explicit mapping.
            /// </summary>
            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
