/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects for a date window. It also walks Outlook's folder tree to list calendar folders.
 * GetEvents first builds an OutlookGroups list from the MAPI namespace's categories. It then
 * searches each requested calendar with a date filter, skips items outside the window, and gives
 * each activity a group, either by category or by a group generated from its subject.
 * GetAllCalendarFolders passes the root folders to the recursive AddChildFolders. COM references
 * are released with Marshal.ReleaseComObject after use, and the application object is released in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Holds no state; each public call obtains its own Outlook application object.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one Activity per kept appointment across all given calendars, clipped to from
        /// and to. getNewGroup and getNewActivity supply the instances that are filled in, and
        /// dayStartShift is used only in the all-day test.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally can release whichever instance was obtained,
            // including one created by the fallback.
            object outlookCom = null;
            try
            {
                try
                {
                    try
                    {
                        // First tries to attach to an already running Outlook.
                        outlookCom = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException fnfe)
                    {
                        // A FileNotFoundException whose message does not mention Outlook.exe is
                        // rethrown; one that does is logged and the lookup is retried once.
                        if (!fnfe.Message.Contains( "Outlook.exe"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(fnfe);
                        outlookCom = MarshalEx.GetActiveObject("Outlook.Application");

                    }
                }
                catch (System.Runtime.InteropServices.COMException exception)
                {
                    ApplicationLog.WriteError(exception);
                    // A COMException from either lookup falls through to here, where a new Outlook
                    // application is created from the ProgID.
                    outlookCom = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }


                // Every Outlook lookup below goes through this MAPI namespace.
                var ns = InvokeMember(outlookCom, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");

                var activities = new List<Activity>();

                // Gets one group per Outlook category, plus the current calendar's default group
                // later on; it is built even when useCategories is false.
                var colorGroups = new OutlookGroups();
                // A COMException while reading categories is swallowed, leaving whatever groups
                // were added before the failure; items then resolve to the default group.
                try
                {
                    var categoryComs = (System.Collections.IEnumerable)InvokeMember(ns, "Categories", System.Reflection.BindingFlags.GetProperty);
                    foreach (var categoryCom in categoryComs)
                    {
                        var group = getNewGroup();
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(categoryCom, "Color", System.Reflection.BindingFlags.GetProperty));
                        group.DisplayName = InvokeMember(categoryCom, "Name", System.Reflection.BindingFlags.GetProperty).ToString();
                        // Name is used as SourceId and DisplayKey, and GetGroup matches these
                        // groups by DisplayName.
                        group.SourceId = group.DisplayName;
                        group.DisplayKey = group.DisplayName;
                        colorGroups.Add(group);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(categoryComs);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }


                // Built with the current culture's short date format, so matching is by date only.
                // For example, an item starting later on the same day as to still passes, which is
                // why the loop rechecks exact times.
                var filterString = "[Start] <= \"" + to.ToString("d") + "\" AND [End] >= \"" + from.ToString("d") + "\"";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null OutlookCalendarId uses GetDefaultFolder with 9; otherwise the folder
                    // is looked up by its entry ID.
                    var outlookCalendarObject =
                        outlookCalendar.OutlookCalendarId == null
                            ? InvokeMember(ns, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9)
                            : InvokeMember(ns, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

                    var items = InvokeMember(outlookCalendarObject, "Items", System.Reflection.BindingFlags.GetProperty);
                    // Per-calendar group that becomes the fallback for category lookups.
                    var group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    group.Color = outlookCalendar.Color;
                    group.DisplayKey = group.DisplayName;
                    // Sort is called before IncludeRecurrences is set, so recurring appointments
                    // come back from Find/FindNext as individual occurrences.
                    InvokeMember(items, "Sort", System.Reflection.BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeMember(items, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);
                    // Replaces the previous calendar's default group, so items with unknown or no
                    // categories fall back to this calendar's group.
                    colorGroups.SetDefaultGroup(group);

                    var item = InvokeMember(items, "Find", System.Reflection.BindingFlags.InvokeMethod, filterString);
                    // Subject groups are shared only within this calendar and keyed by lower-cased
                    // subject.
                    var generatedGroups = new Dictionary<string, Group>();

                    // Find and FindNext return null when no more items match, which ends the loop.
                    while (item != null)
                    {
                        var start = (DateTime)InvokeMember(item, "Start", System.Reflection.BindingFlags.GetProperty);
                        var end = (DateTime)InvokeMember(item, "End", System.Reflection.BindingFlags.GetProperty);
                        var isAllDayEvent = (bool)InvokeMember(item, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);

                        // Skips timed items lying wholly outside from and to, or with start >= end
                        // (for example 10:00 to 10:00). It also skips all-day items whose
                        // converted start is later than from.AsStartDate(dayStartShift).
                        if (!isAllDayEvent && (start > to || end < from || start >= end) ||
                            isAllDayEvent && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift))
                        {
                            // The item is released before the next is fetched, on both the skip
                            // and the keep path.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                            item = InvokeMember(items, "FindNext", System.Reflection.BindingFlags.InvokeMethod);
                            continue;
                        }

                        var subject = InvokeMember(item, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();
                        var location = InvokeMember(item, "Location", System.Reflection.BindingFlags.GetProperty).ToString();
                        var body = InvokeMember(item, "Body", System.Reflection.BindingFlags.GetProperty).ToString();
                        var categories = InvokeMember(item, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();
                        
                        var activity = getNewActivity();
                        
                        // For example, subject Standup with location Room 2 gives Standup (Room
                        // 2); an empty location adds nothing.
                        activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

                        if (useCategories)
                        {
                            // Only the first listed category is used; see OutlookGroups.GetGroup.
                            activity.Group = colorGroups.GetGroup(categories);
                        }
                        else
                        {
                            var groupDisplayName = subject;

                            // Case-insensitive, so Standup and standup share one group, which
                            // keeps the spelling seen first as its DisplayName.
                            if (!generatedGroups.ContainsKey(groupDisplayName.ToLower()))
                            {
                                var newGroup = getNewGroup();
                                newGroup.DisplayName = groupDisplayName;
                                newGroup.DisplayKey = newGroup.DisplayName;
                                newGroup.Color = RandomColorGenerator.GetRandomColor(groupDisplayName);
                                newGroup.SourceId = groupDisplayName;
                                generatedGroups.Add(groupDisplayName.ToLower(), newGroup);
                            }
                            
                            activity.Group = generatedGroups[groupDisplayName.ToLower()];
                        }
                        
                        // A body line, then a categories line, each added only when non-empty.
                        var tooltip = (!string.IsNullOrEmpty(body)
                            ? "Body = " + body + Environment.NewLine
                            : "") +
                            (!string.IsNullOrEmpty(categories) ? "Categories = " + categories : "");
                        activity.TooltipDescription = tooltip;

                        // Both formatters get the raw tooltip; TooltipDescription is then
                        // overwritten with the formatted version.
                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, tooltip);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, tooltip);

                        if (isAllDayEvent)
                        {
                            // All-day events span the whole requested window and are marked
                            // inactive, whatever their own dates.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Clips to the window; for example, an event from 08:00 to 10:00 with
                            // from at 09:00 yields 09:00 to 10:00.
                            activity.StartTime = (from > start ? from : start);
                            activity.EndTime = (to < end ? to : end);
                        }

                        activities.Add(activity);

                        System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                        item = InvokeMember(items, "FindNext", System.Reflection.BindingFlags.InvokeMethod);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCalendarObject);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(items);

                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);

                return activities.ToArray();
            }
            finally
            {
                // Still null if every attempt to obtain Outlook failed.
                if (outlookCom != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCom);
                }
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates the application from its ProgID and does not look
        /// for a running instance first. It lists calendar folders found from every top-level
        /// folder down.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookCom = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                outlookCom = Activator.CreateInstance(outlookType);

                var ns = InvokeMember(outlookCom, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");

                var folders = InvokeMember(ns, "Folders", System.Reflection.BindingFlags.GetProperty);

                var list = new List<OutlookCalendarFolder>();

                // Root folders start at level 1 with an empty parent path.
                AddChildFolders(list, "", folders, 1);

                System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);

                return list;
            }
            finally
            {
                if (outlookCom != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCom);
                }
            }
        }

        /// <summary>
        /// Walks a folder collection with GetFirst/GetNext. Folders whose DefaultItemType is 1 are
        /// added under a dotted path; for example, parent Mailbox and name Calendar give
        /// Mailbox.Calendar.
        /// </summary>
        private static void AddChildFolders(List<OutlookCalendarFolder> list, string parent, object folders, int level)
        {
            var folder = InvokeMember(folders, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
            while (folder != null)
            {
                // A failure on one folder is logged, and iteration moves on to the next folder.
                try
                {
                    var type = (int)InvokeMember(folder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty);
                    var name = (string)InvokeMember(folder, "Name", System.Reflection.BindingFlags.GetProperty);
                    if (type == 1)
                    {
                        var id = (string) InvokeMember(folder, "EntryId", System.Reflection.BindingFlags.GetProperty);

                        list.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(parent) ? name : parent + "." + name, Id = id });
                    }

                    var childFolders = InvokeMember(folder, "Folders", System.Reflection.BindingFlags.GetProperty);
                    // Level 1 folders always have their children searched. Deeper down, the code
                    // recurses only into folders whose type is 1.
                    if (type == 1 || level <= 1)
                    {
                        AddChildFolders(list, string.IsNullOrEmpty(parent) ? name : parent + "." + name, childFolders, level + 1);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(childFolders);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
                finally
                {
                    // Done in finally so a failing folder still advances the loop rather than
                    // being retried forever.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                    folder = InvokeMember(folders, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                }
            }
        }

        private static object InvokeMember(object comObject, string name, System.Reflection.BindingFlags flags, params object[] args)
        {
            // Calls the member by name through reflection on the object's runtime type; args are
            // passed positionally.
            return comObject.GetType().InvokeMember(name, flags, null, comObject, args);
        }
    }
}
