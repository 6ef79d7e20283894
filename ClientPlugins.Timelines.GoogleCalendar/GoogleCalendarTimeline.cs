/*
 * Defines a ManicTime timeline whose group colour and calendar list are kept in the base
 * timeline's Properties bag by string key, plus a WPF validation rule that rejects empty input.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Controls;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class GoogleCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline {
        public int GroupColor {
            get { return GetPropertyValueOrDefault<int>("GroupColor"); }
            set { Properties["GroupColor"] = value; }
        }

        public string[] CalendarsToShow {
            // Getter and setter must use the same key string, or values set here can't be read
            // back.
            get { return GetPropertyValueOrDefault<string[]>("CalendarsToShow"); }
            set { Properties["CalendarsToShow"] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {
        }
    }

    public class RequiredValidationRule : ValidationRule {
        #region Overrides of ValidationRule

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var result = new ValidationResult(true, null);
            // Null becomes an empty string, so a missing value fails validation instead of
            // throwing on ToString.
            if (value == null)
                value = string.Empty;
            // Only zero length fails: a single space has length 1 and passes.
            if (value.ToString().Length <= 0)
                result = new ValidationResult(false, "This field is required");
            return result;
        }

        #endregion
    }
}
