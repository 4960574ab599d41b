/*
 * Loads the day view's activities for Outlook calendar timelines on a worker thread and reports
 * them through the callback. Each timeline's activities come from the importer for the requested
 * window, with an empty folder list; the timestamps passed in are not read. If any timeline fails,
 * the callback receives every timeline mapped to null together with the exception, so results
 * already loaded are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once; onLoadComplete later runs on the worker thread, not on
            // the caller's.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var results = new Dictionary<Timeline, DayViewLoadResult>();
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        var outlookTimeline = (OutlookCalendarTimeline)timeline;
                        // The day start shift is read from the current settings snapshot for each
                        // timeline and decides which all-day items are kept.
                        var activities = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                            () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());
                        results[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                    }

                    onLoadComplete(results, null);
                }
                catch (Exception ex)
                {
                    // Even on failure the callback gets one entry per timeline, each null.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
