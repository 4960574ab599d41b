/*
 * Tests the Outlook calendar plugin through the shared CalendarFixture: its registrations, day
 * view naming with optional categories, all-day handling, fetch order, the error without calendar
 * data, and which calendars the wizard page checks. Before each test the constructor points
 * CALENDAR_EVENTS at the fixture's events file. The plugin's appointments come from that file, and
 * clearing the variable makes day loading fail with a "not running" message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Xunit;

namespace Tests
{
    public class OutlookCalendarTests : IClassFixture<CalendarFixture>
    {
        private const string TypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
        private readonly CalendarFixture fixture;

        public OutlookCalendarTests(CalendarFixture fixture)
        {
            this.fixture = fixture;
            // Reset before every test, because two tests clear the variable or point it at another
            // file.
            Environment.SetEnvironmentVariable("CALENDAR_EVENTS", fixture.EventsFile);
        }

        private OutlookCalendarTimeline Timeline(bool useCategories, params string[] calendars)
        {
            var timeline = fixture.NewTimeline<OutlookCalendarTimeline>(TypeName);
            timeline.UseCategories = useCategories;
            // Names are upper-cased ids, so the day output shows each timeline's stored name
            // ("WORK") rather than the folder id.
            timeline.OutlookCalendars = calendars.Select(c => new OutlookCalendar { OutlookCalendarId = c, Name = c.ToUpperInvariant() }).ToList();
            return timeline;
        }

        [Fact]
        public void PluginRegistersSourceTimelineFetcherWizardAndDayView()
        {
            var registries = fixture.Host.Host.Timelines;

            // Unlike the source and loaders, the timeline type is registered under its own
            // TimelineTypeName.
            Assert.True(registries.TimelineTypes.ContainsKey(OutlookCalendarLoaderPlugin.TimelineTypeName));
            Assert.True(registries.SourceTypes.ContainsKey(TypeName));
            Assert.IsType<OutlookCalendarDayViewLoader>(registries.DayViewLoaders[TypeName]);
            Assert.IsType<OutlookCalendarActivityFetcher>(registries.ActivityFetchers[TypeName]);
            Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registries.WizardFactories[TypeName]());
        }

        [Fact]
        public void DayViewNamesCategoriesOnlyWithUseCategoriesAndClipsToTheDay()
        {
            // Location appears in square brackets. With UseCategories, the categories are added in
            // angle brackets, joined by commas.
            Assert.Equal(new[]
            {
                "WORK|17 09:00-17 09:30|Standup [Room 1] <Team>",
                "WORK|17 22:00-18 00:00|Release night <Ops,Late>"
            }, fixture.Day(Timeline(true, "work"), CalendarFixture.Day1));
            Assert.Equal(new[]
            {
                "WORK|17 09:00-17 09:30|Standup [Room 1]",
                "WORK|17 22:00-18 00:00|Release night"
            }, fixture.Day(Timeline(false, "work"), CalendarFixture.Day1));
        }

        [Fact]
        public void AllDayAppointmentFillsItsOwnDayOnly()
        {
            // Loads the day directly rather than through Describe strings, so the activity's
            // IsActive flag can be checked too.
            var activities = fixture.Host.Host.LoadDay(Timeline(false, "home"), CalendarFixture.Day2);

            Assert.Equal(new[] { "HOME|18 00:00-19 00:00|Holiday" }, activities.Select(CalendarFixture.Describe));
            Assert.False(activities[0].IsActive);
            Assert.Empty(fixture.Day(Timeline(false, "home"), CalendarFixture.Day1));
        }

        [Fact]
        public void FetcherAnswersNewestFirstAndWithoutOutlookIsAnError()
        {
            var activities = fixture.Host.Host.Fetch(Timeline(false, "work", "home"), CalendarFixture.Day1, CalendarFixture.Day2);
            Assert.Equal(new[] { "e3", "e2", "e2", "e1" }, activities.Select(a => a.SourceId));

            Environment.SetEnvironmentVariable("CALENDAR_EVENTS", null);
            var error = Assert.ThrowsAny<Exception>(() => fixture.Day(Timeline(false, "work"), CalendarFixture.Day1));
            // GetBaseException walks to the innermost exception, so its message is checked
            // whatever wraps it.
            Assert.Contains("not running", error.GetBaseException().Message);
        }

        [Fact]
        public void WizardPageChecksTheOnlyFolderOrTheEditedTimelinesCalendars()
        {
            var page = (AddOutlookCalendarSourceTimelineViewModel)fixture.Host.Host.Timelines.WizardFactories[TypeName]();
            var edited = Timeline(false, "home");
            edited.DisplayName = "Mine";
            page.State.EditedTimeline = edited;
            // Assertions follow at once with no polling, so this page loads its calendars during
            // OnViewLoaded.
            page.OnViewLoaded(false);

            Assert.Equal(new[] { "work:False", "home:True" }, page.OutlookCalendars.Select(c => $"{c.OutlookCalendarFolder.Name}:{c.IsChecked}"));
            Assert.True(page.MultipleCalendars);
            // The title and the UseCategories flag come from the edited timeline.
            Assert.Equal("Mine", page.Title);
            Assert.False(page.UseCategories);

            var oneCalendar = Path.GetTempFileName();
            // Renaming every "home" to "work" leaves the events file with a single calendar
            // folder.
            File.WriteAllText(oneCalendar, File.ReadAllText(fixture.EventsFile).Replace("\"home\"", "\"work\""));
            Environment.SetEnvironmentVariable("CALENDAR_EVENTS", oneCalendar);
            var newPage = (AddOutlookCalendarSourceTimelineViewModel)fixture.Host.Host.Timelines.WizardFactories[TypeName]();
            newPage.OnViewLoaded(false);
            // The page has already read the file. CALENDAR_EVENTS still names the deleted file,
            // and the constructor resets it before the next test.
            File.Delete(oneCalendar);

            // With no edited timeline, a lone folder is checked by default, and the page reports a
            // single calendar.
            Assert.Equal(new[] { "work:True" }, newPage.OutlookCalendars.Select(c => $"{c.OutlookCalendarFolder.Name}:{c.IsChecked}"));
            Assert.False(newPage.MultipleCalendars);
        }
    }
}
