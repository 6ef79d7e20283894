/*
 * Fetches calendar items and the calendar time-zone setting through the data access client, each
 * time first making sure the shared credentials hold a token that is not about to expire. When a
 * token is renewed and a timeline is passed in, the renewed credentials are copied onto that
 * timeline and saved through the messaging client.
 */
using ManicTime.Office365Calendar;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService {
    private readonly Office365Authentication auth;

    private readonly Office365Credentials creds;

    private readonly TimelinesMessageClient msgClient;

    private readonly DataAccessApi dataClient;

    public Office365CalendarService(Office365Credentials globalCredentials,
      Office365Authentication authentication,
      TimelinesMessageClient timelinesMessageClient,
      DataAccessApi dataAccessApi) {
        creds = globalCredentials;
        auth = authentication;
        msgClient = timelinesMessageClient;
        dataClient = dataAccessApi;
    }

    /// <summary>
    /// The token check must finish before the call, because the access token is read from the
    /// credentials only after any renewal.
    /// </summary>
    public async Task<ManicTime.Office365Calendar.Models.CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null) {
        await EnsureProperTokenAsync(timeline).ConfigureAwait(false);
        return await dataClient.GetCalendarItems(creds.AccessToken, from, to).ConfigureAwait(false);
    }

    public async Task<ManicTime.Office365Calendar.Models.Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null) {
        await EnsureProperTokenAsync(timeline).ConfigureAwait(false);
        return await dataClient.GetCalendarTimeZoneSetting(creds.AccessToken).ConfigureAwait(false);
    }

    private async Task EnsureProperTokenAsync(ExchangeCalendarTimeline timeline = null, CancellationToken cancellationToken = default) {
        // Renews two minutes before expiry; for example, with validity until 10:00 UTC, a call at
        // 9:58:30 UTC already renews.
        if (creds.ValidUntilUtc - TimeSpan.FromMinutes(2) < DateTime.UtcNow) {
            // With no serialized token cache, full authentication is run; otherwise a silent
            // refresh is tried.
            if (creds.SerializedTokenCache == null) {
                await auth.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else {
                await auth.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken).ConfigureAwait(false);
            }

            // Credentials are saved to the timeline only when a renewal happened.
            if (timeline != null)
                SaveCredentialsToTimeline(timeline);
        }
    }

    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline) {
        timeline.AccessToken = creds.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(creds.ValidUntilUtc);
        // Each element of the cache is cast to int before storing.
        timeline.SerializedTokenCache = creds.SerializedTokenCache.Select(a => (int)a).ToArray();
        timeline.SerializedTokenCacheFormat = creds.SerializedTokenCacheFormat;
        // Blocks on the save, then takes the timestamp from the saved result.
        var savedTimeline = msgClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = savedTimeline.Timestamp;
    }
}
