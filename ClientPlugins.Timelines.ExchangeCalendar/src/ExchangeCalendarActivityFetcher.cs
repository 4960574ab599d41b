/*
 * Serves events from an Exchange calendar timeline as activities, one day at a time from the
 * latest date back to the earliest. For each day, Enumerate asks ExchangeCalendarImporter for the
 * events from that day's start to the next day's start, both moved by the global day start shift.
 * It yields each day's events newest end time first. Groups and activities are created through the
 * timeline entity factory for the requested timeline, and the decryption step is handed over as
 * m_ipe.Decrypt.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher
        : IActivityFetcher
    {
        #region Main

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE ipe, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_credentials = credentials;
            m_calendarService = office365CalendarService;
            m_ipe = ipe;
            m_globalAppSettings = globalAppSettings;
        }

        #endregion

        #region Fields

        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly Office365Credentials m_credentials;
        private readonly Office365CalendarService m_calendarService;
        private readonly IPE m_ipe;
        private readonly GlobalAppSettings m_globalAppSettings;

        #endregion

        #region IActivityFetcher Members

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            Func<Group> groupCreator = () => m_timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityCreator = () => m_timelineEntityFactory.Create<Activity>(timeline);

            // The shift is read once, so every day in one enumeration uses the same snapshot
            // value.
            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();

            // Dates are walked downward: for startDate 10 and endDate 12 the days come as 12, 11,
            // 10. If startDate is greater than endDate, nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                foreach (var activity in ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, groupCreator, activityCreator,
                    date.AsStartDateTime(dayStartShift), (date + 1).AsStartDateTime(dayStartShift), m_calendarService, m_ipe.Decrypt, dayStartShift
                ).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }

        #endregion
    }
}
