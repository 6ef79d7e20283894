/*
 * Gives timelines read-only access to Google Calendar. Each public call first authorizes with
 * OAuth under the given timeline key, then builds a short-lived CalendarService and hands it to
 * GoogleApiService. Tokens are stored per timeline key in a FileDataStore, so later calls reuse
 * them. Calendar colors are fetched on the first event request and cached in CalendarColors for
 * later calls.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    private readonly FileDataStore _fileDataStore;

    private readonly string _clientSecret = "YOUR_CLIENT_SECRET";
    private readonly string _clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";

    public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

    public GoogleCalendarService(string keyPath)
    {
        // The true flag makes keyPath a full folder path instead of one relative to the
        // application data folder.
        _fileDataStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey,CancellationToken cancellationToken)
    {
        try
        {
            var clientSecrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            };

            // timelineKey is the user key for the stored token, so each timeline keeps its own
            // authorization; without a stored token the broker asks the user for consent.
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                clientSecrets,
                new[] { CalendarService.Scope.CalendarReadonly },
                timelineKey,
                cancellationToken,
                _fileDataStore
            ).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // Only ArgumentException is replaced, and the original exception is not kept as an
            // inner exception; other failures propagate unchanged.
            throw new Exception("Calendar setup has failed. Please remove and set data source again please.");
        }
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        // Colors load lazily; if the fetch returns null, the next call tries again.
        if (CalendarColors == null)
            await GetCalendarColors(timelineKey);

        // The service is disposed when the method returns, after the awaited fetch has finished.
        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

        return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors)
            .ConfigureAwait(false);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

        // Every returned entry becomes one list item, in the order the API returned them.
        return (await GoogleApiService.GetCalendarListAsync(service)).Items.Select(GetGoogleCalendarListItem).ToArray();
    }

    private async Task GetCalendarColors(string timelineKey)
    {
        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
        CalendarColors = await GoogleApiService.GetColorsAsync(service);
    }

    private Color GetColor(int argb)
    {
        // The packed ARGB int is split into channels, e.g. 0xFF3366CC gives A=255, R=0x33, G=0x66,
        // B=0xCC, which then build the WPF color.
        var drawingColors = System.Drawing.Color.FromArgb(argb);
        return Color.FromArgb(drawingColors.A, drawingColors.R, drawingColors.G, drawingColors.B);
    }

    private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
    {
        // Runs authorization on every call, without cancellation; a stored token avoids prompting
        // again.
        var credentials = await GetCredentialsAsync(timelineKey,CancellationToken.None);

        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = "ManicTime client calendar plugin"
        });
    }

    private GoogleCalendarListItem GetGoogleCalendarListItem(CalendarListEntry calendarListEntry) =>
        new()
        {
            IsChecked = false,
            Summary = calendarListEntry.Summary,
            Id = calendarListEntry.Id,
            Description = calendarListEntry.Description,
            BackgroundColor = new SolidColorBrush(GetColor(ColorHelper.ToArgb(calendarListEntry.BackgroundColor)))
        };
}
