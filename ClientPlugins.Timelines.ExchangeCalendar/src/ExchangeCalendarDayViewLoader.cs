/*
 * Loads Exchange calendar events for the day view on a background work item. For each timeline key
 * in the passed dictionary, it asks ExchangeCalendarImporter for the events between the given
 * local times. It wraps those events in a DayViewLoadResult with no folders. If every timeline
 * loads, the callback receives the full result map and a null exception. If any timeline throws,
 * the callback receives a map with a null result for every timeline, along with that exception.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader
        : IDayViewLoader
    {
        #region Main

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
                                             Office365CalendarService office365CalendarService,
                                             IPE ipe, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_credentials = credentials;
            m_calendarService = office365CalendarService;
            m_ipe = ipe;
            m_globalAppSettings = globalAppSettings;
        }
        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly Office365Credentials m_credentials;
        private readonly Office365CalendarService m_calendarService;
        private readonly IPE m_ipe;
        private readonly GlobalAppSettings m_globalAppSettings;

        #endregion

        #region IDayViewLoader Members

        /// <summary>
        /// Returns at once after queuing the work. onLoadComplete is called from inside the queued
        /// work action rather than before this method returns.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            Action workAction = delegate
                {
                    try
                    {
                        var results = new Dictionary<Timeline, DayViewLoadResult>();
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            Func<Group> groupCreator = () => m_timelineEntityFactory.Create<Group>(timeline);
                            Func<Activity> activityCreator = () => m_timelineEntityFactory.Create<Activity>(timeline);

                            // The day start shift is read from a fresh settings snapshot for each
                            // timeline, so timelines in one load could see different values if the
                            // setting changes meanwhile.
                            var activities = ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, groupCreator, activityCreator,
                                fromLocalTime, toLocalTime, m_calendarService, m_ipe.Decrypt, m_globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());

                            // Keys come from a dictionary, so each timeline gets exactly one
                            // entry.
                            results[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                        }

                        onLoadComplete(results, null);
                    }
                    catch (Exception ex)
                    {
                        // Results already built for earlier timelines are discarded. Every key
                        // maps to null, so the callback sees the same key set as on success.
                        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                    }
                };

            // Run work action
            ThreadHelper.QueueUserWorkItem(workAction);
        }

        #endregion
    }
}
