/*
 * Holds the groups made from Outlook categories together with one replaceable default group, and
 * resolves an appointment's category string to a group. The importer fills the list with category
 * groups, calls SetDefaultGroup for each calendar before reading its items, then calls GetGroup
 * per item. GetGroup throws if no default group has been set. MapOutlookColorToColor turns a
 * category color index into a packed color for those groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The default group is stored in the list itself, so GetGroup can also match it by
    /// DisplayName.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group _defaultGroup;

        /// <summary>
        /// Returns default group
        /// </summary>
        public Group DefaultGroup => _defaultGroup;

        /// <summary>
        /// Sets default group
        /// </summary>
        /// <param name="defaultGroup">default group</param>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // Removing the previous default first keeps a single default in the list across calls;
            // Remove drops only the first occurrence.
            if (Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Maps Outlook color to standard color
        /// </summary>
        /// <param name="outlookColor">Outlook color</param>
        /// <returns>Standard color</returns>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Indices 0 to 25 map to fixed RGB values; for example, 2 gives (255, 0, 0) and 19
            // gives (255, 216, 216).
            switch (outlookColor)
            {
                case 0: //xlColorNone
                    return ColorHelper.RgbValuesToColor(240, 240, 240);
                case 1: //xlColorBlack
                    return ColorHelper.RgbValuesToColor(0, 0, 0);
                case 2: //xlColorRed
                    return ColorHelper.RgbValuesToColor(255, 0, 0);
                case 3: //xlColorOrange
                    return ColorHelper.RgbValuesToColor(255, 128, 0);
                case 4: //xlColorOlive
                    return ColorHelper.RgbValuesToColor(128, 128, 128);
                case 5: //xlColorPurple
                    return ColorHelper.RgbValuesToColor(128, 0, 128);
                case 6: //xlColorYellow
                    return ColorHelper.RgbValuesToColor(255, 255, 0);
                case 7: //xlColorLime
                    return ColorHelper.RgbValuesToColor(0, 255, 0);
                case 8: //xlColorGreen
                    return ColorHelper.RgbValuesToColor(0, 128, 0);
                case 9: //xlColorTeal
                    return ColorHelper.RgbValuesToColor(0, 128, 128);
                case 10: //xlColorAqua
                    return ColorHelper.RgbValuesToColor(0, 128, 192);
                case 11: //xlColorBlue
                    return ColorHelper.RgbValuesToColor(0, 0, 255);
                case 12: //xlColorNavy
                    return ColorHelper.RgbValuesToColor(0, 0, 128);
                case 13: //olLabelNone
                    return ColorHelper.RgbValuesToColor(64, 64, 64);
                case 14: //olLabelImportant
                    return ColorHelper.RgbValuesToColor(96, 96, 96);
                case 15: //olLabelBusiness
                    return ColorHelper.RgbValuesToColor(128, 128, 128);
                case 16: //olLabelPersonal
                    return ColorHelper.RgbValuesToColor(160, 160, 160);
                case 17: //olLabelVacation
                    return ColorHelper.RgbValuesToColor(192, 192, 192);
                case 18: //olLabelMustAttend
                    return ColorHelper.RgbValuesToColor(224, 224, 224);
                case 19: //olLabelTravelRequired
                    return ColorHelper.RgbValuesToColor(255, 216, 216);
                case 20: //olLabelNeedsPreparation
                    return ColorHelper.RgbValuesToColor(255, 255, 216);
                case 21: //olLabelBirthday
                    return ColorHelper.RgbValuesToColor(216, 232, 255);
                case 22: //olLabelAnniversary
                    return ColorHelper.RgbValuesToColor(255, 224, 192);
                case 23: //olLabelPhoneCall
                    return ColorHelper.RgbValuesToColor(240, 240, 64);
                case 24: //olLabelOrange
                    return ColorHelper.RgbValuesToColor(255, 128, 64);
                case 25: //olLabelTriplicate
                    return ColorHelper.RgbValuesToColor(255, 128, 0);
                default:
                    // Any other index throws instead of falling back to a color. The importer's
                    // category loop catches only COMException, so this exception leaves GetEvents.
                    throw new ArgumentOutOfRangeException(nameof(outlookColor), outlookColor, null);
            }
        }

        /// <summary>
        /// Returns group by key
        /// </summary>
        /// <param name="categories">Categories of the item (activities of event)</param>
        /// <returns>Group</returns>
        public Group GetGroup(string categories)
        {
            // Requires SetDefaultGroup to have been called; the importer does this per calendar
            // before looking up items.
            if (DefaultGroup == null)
            {
                throw new Exception( "Default group is not set.");
            }

            // Null and empty strings both resolve to the default group.
            if (string.IsNullOrEmpty(categories))
            {
                // Default value
                return DefaultGroup;
            }

            // Only the first semicolon-separated category is used, trimmed. For example, "Work;
            // Travel" looks up Work, matched by exact, case-sensitive DisplayName, and the first
            // match wins.
            var singleCategory = categories.Split(';').First().Trim();
            var userGroup = this.FirstOrDefault(x => x.DisplayName == singleCategory);

            // If group is not found, return default group
            return userGroup ?? DefaultGroup;
        }
    }
}
