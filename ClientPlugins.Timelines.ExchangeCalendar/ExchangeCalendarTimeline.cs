/*
 * Describes an Exchange calendar timeline whose settings are stored in the base Timeline's
 * Properties dictionary, each under its own property name: display color, access token, serialized
 * token cache and its format label, expiry text and calendar id. Every getter reads the entry back
 * through GetPropertyValueOrDefault with the matching type, and every setter overwrites it.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public const string ExchangeCalendarTimelinePluginName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    public int Color
    {
        get => this.GetPropertyValueOrDefault<int>(nameof(this.Color));
        set => this.Properties[nameof(this.Color)] = value;
    }

    public string AccessToken
    {
        get => this.GetPropertyValueOrDefault<string>(nameof(this.AccessToken));
        set => this.Properties[nameof(this.AccessToken)] = value;
    }

    /// <summary>
    /// The token cache is held as an int array rather than bytes, and its format is named
    /// separately by SerializedTokenCacheFormat.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => this.GetPropertyValueOrDefault<int[]>(nameof(this.SerializedTokenCache));
        set => this.Properties[nameof(this.SerializedTokenCache)] = value;
    }

    /// <summary>
    /// The expiry is kept as plain text, so nothing here parses it or checks that it is UTC.
    /// </summary>
    public string ValidUntilUtc
    {
        get => this.GetPropertyValueOrDefault<string>(nameof(this.ValidUntilUtc));
        set => this.Properties[nameof(this.ValidUntilUtc)] = value;
    }


    public string SerializedTokenCacheFormat
    {
        get => this.GetPropertyValueOrDefault<string>(nameof(this.SerializedTokenCacheFormat));
        set => this.Properties[nameof(this.SerializedTokenCacheFormat)] = value;
    }

    public string ExchangeCalendarId
    {
        get => this.GetPropertyValueOrDefault<string>(nameof(this.ExchangeCalendarId));
        set => this.Properties[nameof(this.ExchangeCalendarId)] = value;
    }


    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
