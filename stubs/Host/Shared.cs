// Stand-in for the host program's API (settings, logging, translations, helpers):
// only the types and members that the plug-ins and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        TimeSpan GetDayStartShift();
    }

    /// <summary>The host's settings: a snapshot of the values, and a call back on every change.</summary>
    public class GlobalAppSettings
    {
        private readonly object _lock = new();
        private Snapshot _snapshot;
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir) => _snapshot = new Snapshot(dataDir, new Dictionary<string, string>());

        public IGlobalAppSettingsSnapshot GetSnapshot() => _snapshot;

        public void Set(string key, string value)
        {
            lock (_lock)
                _snapshot = new Snapshot(_snapshot.DataDir(), new Dictionary<string, string>(_snapshot.Values) { [key] = value });
            Changed?.Invoke(_snapshot);
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Changed += onChanged;
            return new Subscription(() => Changed -= onChanged);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public Dictionary<string, string> Values => values;

            public string DataDir() => dataDir;

            public TimeSpan GetDayStartShift() => Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero;

            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var value))
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(type == typeof(TimeSpan) ? TimeSpan.Parse(value, CultureInfo.InvariantCulture) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"log error: {exception}");
        public static void WriteError(string message, params object[] args) => Console.Error.WriteLine($"log error: {message} {string.Join(" ", args)}");
        public static void WriteInfo(string message, params object[] args) => Console.Error.WriteLine($"log info: {message} {string.Join(" ", args)}");
    }
}

namespace Finkit.ManicTime.Common.Logging
{
    public static class Logger
    {
        public static void Error(Exception exception) => Shared.Logging.ApplicationLog.WriteError(exception);
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime dateTime) => dateTime.Date;
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translation tables are its data: here every key translates to itself.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Plain stand-in for the host's password protection: stored passwords are kept as they are.</summary>
    public class IPE
    {
        public string Decrypt(string protectedPassword) => protectedPassword;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    /// <summary>Plain stand-in: there is no running COM object on these machines.</summary>
    public static class MarshalEx
    {
        public static object GetActiveObject(string progId) =>
            throw new System.Runtime.InteropServices.COMException($"No running object for {progId}", unchecked((int)0x800401E3));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Days are DateOnly day numbers; a day starts at midnight plus the day-start shift.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) =>
            AsStartDateTime(day + 1, dayStartShift).AddTicks(-1);

        public static DateTime AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) => (dateTime - dayStartShift).Date;

        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift) => dateTime - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : $"{displayName}{Environment.NewLine}{description}";

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            GetPluginDetailsDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A cache whose entries read as default once older than expiry. Every caller passes no capacity
    /// (no limit), so nothing is evicted for room.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, (TValue Value, DateTime Written)> _entries = new();
        private readonly TimeSpan? _expiry;

        public LruCache(int? capacity, TimeSpan? expiry) => _expiry = expiry;

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                    _entries[key] = (value, DateTime.UtcNow);
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (_entries)
            {
                return _entries.TryGetValue(key, out var entry) && !IsExpired(entry.Written) ? entry.Value : default;
            }
        }

        public void RemoveExpired()
        {
            lock (_entries)
                foreach (var pair in System.Linq.Enumerable.ToList(_entries))
                    if (IsExpired(pair.Value.Written))
                        _entries.Remove(pair.Key);
        }

        private bool IsExpired(DateTime written) => DateTime.UtcNow - written > _expiry;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>"#rrggbb" to an opaque packed ARGB value.</summary>
        public static int ToArgb(string hex) => unchecked((int)0xFF000000) | int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same name always gets the same colour.</summary>
        public static int GetRandomColor(string name)
        {
            var hash = 17;
            foreach (var c in name)
                hash = unchecked(hash * 31 + c);
            return ColorHelper.RgbValuesToColor(hash & 0xFF, hash >> 8 & 0xFF, hash >> 16 & 0xFF);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset dateTime) => dateTime.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>The day number of that time.</summary>
        public static int ToCreatedByTime(this DateTime dateTime) => DateOnly.FromDateTime(dateTime).DayNumber;
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsAnyOfIgnoringCase(this string text, params string[] values) =>
            Array.Exists(values, v => string.Equals(text, v, StringComparison.OrdinalIgnoreCase));
    }
}
