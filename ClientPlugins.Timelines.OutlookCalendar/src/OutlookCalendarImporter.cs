/*
 * Reads calendars from the Outlook instance that is already running, through COM late binding
 * wrapped in dynamic objects. GetAllCalendarFolders walks every store's folder tree recursively
 * and keeps the folders whose default item type is appointments. GetEvents opens each configured
 * calendar by its entry id, restricts its items to the requested window with recurrences expanded,
 * and turns each appointment into an activity, with one group per calendar. The session is taken
 * from the active Outlook object, so Outlook must be running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Reads the calendar folders and appointments of the running Outlook.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Compared with a folder's DefaultItemType to recognise appointment folders.
        /// </summary>
        private const int OlAppointmentItem = 1;

        private static dynamic GetSession()
        {
            object outlook = MarshalEx.GetActiveObject("Outlook.Application");
            return ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(
                ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(outlook).Session);
        }

        /// <summary>
        /// COM collections count from 1, so items run from 1 to Count; Count is read once, before
        /// the loop.
        /// </summary>
        private static IEnumerable<dynamic> Elements(object collection)
        {
            dynamic items = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(collection);
            int count = items.Count;
            for (int i = 1; i <= count; i++)
                yield return ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(items.Item(i));
        }

        /// <summary>
        /// Every folder of every store that holds appointments.
        /// </summary>
        public static OutlookCalendarFolder[] GetAllCalendarFolders()
        {
            var result = new List<OutlookCalendarFolder>();
            foreach (var store in Elements(GetSession().Stores))
                AddCalendarFolders(ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(store.GetRootFolder()), result);
            return result.ToArray();
        }

        private static void AddCalendarFolders(dynamic folder, List<OutlookCalendarFolder> result)
        {
            // Only the folder itself is tested; its subfolders are walked whatever its type, so a
            // calendar under a mail folder is still found.
            if ((int)folder.DefaultItemType == OlAppointmentItem)
                result.Add(new OutlookCalendarFolder { Id = folder.EntryID, Name = folder.Name });
            foreach (var child in Elements(folder.Folders))
                AddCalendarFolders(child, result);
        }

        /// <summary>
        /// The activities of each calendar's appointments from..to, recurrences included, one group per calendar.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> calendars, bool useCategories,
            Func<Group> createGroup, Func<Activity> createActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var session = GetSession();
            var result = new List<Activity>();
            foreach (var calendar in calendars)
            {
                var group = createGroup();
                group.DisplayName = calendar.Name;
                group.DisplayKey = group.DisplayName;
                group.Color = calendar.Color;
                group.SourceId = calendar.OutlookCalendarId;

                dynamic folder = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(session.GetFolderFromID(calendar.OutlookCalendarId));
                dynamic items = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(folder.Items);
                // Outlook expands recurring occurrences only when the items are sorted by Start
                // before IncludeRecurrences is set, so this order must stay.
                items.Sort("[Start]");
                items.IncludeRecurrences = true;
                // An overlap test: an item is kept if it starts before to and ends after from.
                // With a window of 08:00 to 17:00, an item from 07:00 to 09:00 is kept and one
                // from 17:00 to 18:00 is not. Times are written in invariant culture to the
                // minute.
                string filter = string.Format(CultureInfo.InvariantCulture, "[Start] < '{0:MM/dd/yyyy HH:mm}' AND [End] > '{1:MM/dd/yyyy HH:mm}'", to, from);

                foreach (var appointment in Elements(items.Restrict(filter)))
                {
                    DateTime start = appointment.Start;
                    DateTime end = appointment.End;
                    bool isAllDay = appointment.AllDayEvent;
                    // An all-day item is kept only when its start equals the window start after
                    // the day start shift is applied; any other all-day item in the window is
                    // skipped.
                    if (isAllDay && from.GetShiftedTime(dayStartShift) != start)
                        continue;
                    string location = appointment.Location;
                    // Categories are read only when the timeline uses them.
                    string categories = useCategories ? appointment.Categories : null;

                    var activity = createActivity();
                    activity.SourceId = appointment.EntryID;
                    // Subject, then " [location]" when a location is set, then the categories
                    // trimmed and rejoined. For example, subject "Standup", location "Room 1" and
                    // categories "Red, Work" give "Standup [Room 1] <Red,Work>".
                    activity.DisplayName = appointment.Subject +
                                           (string.IsNullOrEmpty(location) ? "" : $" [{location}]") +
                                           (string.IsNullOrEmpty(categories)
                                               ? ""
                                               : $" <{string.Join(",", categories.Split(',').Select(c => c.Trim()))}>");
                    activity.Group = group;
                    // AdditionalData holds the subject alone, without location or categories.
                    activity.AdditionalData = appointment.Subject;
                    if (isAllDay)
                    {
                        // All-day items fill the whole window and are marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        // Timed items are clipped to the window: an item from 07:00 to 09:00 in a
                        // window from 08:00 to 17:00 becomes 08:00 to 09:00.
                        activity.StartTime = from > start ? from : start;
                        activity.EndTime = to < end ? to : end;
                    }

                    result.Add(activity);
                }
            }

            return result.ToArray();
        }
    }
}
