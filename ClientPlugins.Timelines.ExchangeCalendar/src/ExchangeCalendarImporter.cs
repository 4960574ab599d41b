/*
 * Turns calendar entries into ManicTime activities for a requested time range. GetEvents chooses
 * the source from the timeline's stored settings. A username and password pair goes to the legacy
 * Exchange web-service client. Otherwise the saved access token drives Office365CalendarService.
 * Each result goes to a matching ToActivities overload. That overload builds one shared group,
 * drops all-day entries that do not start at the shifted day start, and clips the remaining
 * entries to the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Credentials in Properties are checked before the access token, so a timeline holding
        /// both always takes the legacy path.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalendarService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("Password", out var password) &&
                timeline.Properties.TryGetValue("Username", out var username))
            {
                // The stored values are cast to string, and the password is passed through the
                // caller's decrypt delegate right before the request.
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from, to);
                return ToActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }

            // With no credentials the token is the only remaining way to authenticate, so a
            // missing token ends the import with an exception instead of returning an empty array.
            if (timeline.AccessToken == null)
                throw new Exception(
                    "There's no saved settings for this Exchange Calendar timeline. Authenticate again to create new settings.");
            // Result blocks the calling thread until the asynchronous fetch finishes; a failure
            // there surfaces as an AggregateException.
            var office365CalendarItems = office365CalendarService.GetCalendarItems(from, to, timeline).Result;
            return ToActivities(getNewActivity, getNewGroup, office365CalendarItems, from, to, dayStartShift);
        }

        private static Activity[] ToActivities(
            Func<Activity> getActivity,
            Func<Group> getGroup,
            Office365CalendarItem[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            var result = new List<Activity>();
            // One group is created per call and assigned to every activity, so all entries from
            // one fetch share its name, key, colour and SourceId.
            var group = getGroup();
            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(6, 133, 135);
            group.SourceId = "Exchange Calendar";
            foreach (var office365CalendarItem in calendarItems)
            {
                // An all-day entry is kept only when its start equals from shifted by
                // dayStartShift. Here the start is compared as returned, while the legacy overload
                // converts it to local time first.
                if (office365CalendarItem.isAllDay &&
                    from.GetShiftedTime(dayStartShift) != office365CalendarItem.start.dateTime)
                    continue;
                var activity = getActivity();
                activity.SourceId = office365CalendarItem.id;
                // Subject, then location in square brackets, then categories joined by commas in
                // angle brackets, each suffix omitted when empty: subject Standup, location Room 1
                // and categories Red, Blue give "Standup [Room 1] <Red,Blue>".
                activity.DisplayName = office365CalendarItem.subject +
                                       (string.IsNullOrEmpty(office365CalendarItem.location.displayName)
                                           ? ""
                                           : $@" [{office365CalendarItem.location.displayName}]") +
                                       (office365CalendarItem.categories == null ||
                                        office365CalendarItem.categories.Count <= 0
                                           ? ""
                                           : $" <{string.Join(",", office365CalendarItem.categories)}>");
                activity.Group = group;
                // AdditionalData keeps the bare subject without the location and category
                // suffixes.
                activity.AdditionalData = office365CalendarItem.subject;
                if (office365CalendarItem.isAllDay)
                {
                    // A kept all-day entry covers the whole requested range and is marked
                    // inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed entries are converted to local time and clipped to from..to. With from
                    // 09:00 and to 17:00, an entry from 08:30 to 10:00 becomes 09:00 to 10:00, and
                    // one ending at 18:00 ends at 17:00.
                    activity.StartTime = from > office365CalendarItem.start.dateTime.ToLocalTime()
                        ? from
                        : office365CalendarItem.start.dateTime.ToLocalTime();
                    activity.EndTime = to < office365CalendarItem.end.dateTime.ToLocalTime()
                        ? to
                        : office365CalendarItem.end.dateTime.ToLocalTime();
                }

                result.Add(activity);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Same mapping for items from the legacy client, taking the id from ItemId.Id and reading
        /// Start, End, Location and Categories from CalendarItemType.
        /// </summary>
        private static Activity[] ToActivities(
            Func<Activity> getActivity,
            Func<Group> getGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            var result = new List<Activity>();
            var group = getGroup();
            group.DisplayName = "Exchange Calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(6, 133, 135);
            group.SourceId = "Exchange Calendar";
            foreach (var calendarItemType in calendarItems)
            {
                if (calendarItemType.IsAllDayEvent &&
                    from.GetShiftedTime(dayStartShift) != calendarItemType.Start.ToLocalTime())
                    continue;
                var activity = getActivity();
                activity.SourceId = calendarItemType.ItemId.Id;
                activity.DisplayName = calendarItemType.Subject +
                                       (string.IsNullOrEmpty(calendarItemType.Location)
                                           ? ""
                                           : $@" [{calendarItemType.Location}]") +
                                       (calendarItemType.Categories == null || calendarItemType.Categories.Length <= 0
                                           ? ""
                                           : $" <{string.Join(",", calendarItemType.Categories)}>");
                activity.Group = group;
                activity.AdditionalData = calendarItemType.Subject;
                if (calendarItemType.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = from > calendarItemType.Start.ToLocalTime()
                        ? from
                        : calendarItemType.Start.ToLocalTime();
                    activity.EndTime = to < calendarItemType.End.ToLocalTime()
                        ? to
                        : calendarItemType.End.ToLocalTime();
                }

                result.Add(activity);
            }

            return result.ToArray();
        }
    }
}
