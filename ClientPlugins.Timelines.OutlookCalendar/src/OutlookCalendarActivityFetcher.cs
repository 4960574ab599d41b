/*
 * Enumerates the activities of an Outlook calendar timeline for the activity fetcher, one day at a
 * time from endDate back to startDate, so later days come first. Each day's window runs from that
 * day's shifted start to the next day's, and within a day activities are sorted by end time,
 * latest first. Outlook is queried lazily, one day per step, as the caller iterates.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            var outlookTimeline = (OutlookCalendarTimeline)timeline;
            // The day start shift is read once, when enumeration begins.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();

            // Dates are integer day numbers; counting down from endDate returns, for example, day
            // 10 before day 9.
            for (var date = endDate; date >= startDate; date--)
            {
                foreach (var activity in OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                             () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
                             date.AsStartDateTime(dayStartShift), (date + 1).AsStartDateTime(dayStartShift), dayStartShift)
                         .OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
