/*
 * Tests that the Google Calendar plugin, loaded by the shared CalendarFixture host, registers its
 * timeline type, source, day-view loader, activity fetcher and wizard page under one type name.
 * They also check how the day view, fetcher and wizard behave against the fixture's calendar data.
 * Before each test the constructor stores a token under key "k" in the plugin's data folder, and
 * the Timeline helper points every timeline at that key, so loaders find credentials without a
 * sign-in. Wizard tests call OnViewLoaded and then poll for up to ten seconds, because the
 * calendar list arrives asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One CalendarFixture instance is shared by every test in the class, but xUnit builds a new
    /// GoogleCalendarTests for each test, so the constructor runs before every test.
    /// </summary>
    public class GoogleCalendarTests : IClassFixture<CalendarFixture>
    {
        private const string TypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
        private readonly CalendarFixture fixture;

        /// <summary>
        /// The second FileDataStore argument, true, makes the folder a full path rather than one
        /// under the user's app data folder. Wait blocks until the token is on disk, so no test
        /// builds a timeline before it exists. IssuedUtc is now and ExpiresInSeconds is 3600, so
        /// the token is not expired while the tests run.
        /// </summary>
        public GoogleCalendarTests(CalendarFixture fixture)
        {
            this.fixture = fixture;
            // a token stored under key k, as the wizard's sign-in leaves it
            new FileDataStore(Path.Combine(fixture.Host.DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar", "k"), true)
                .StoreAsync("user", new TokenResponse { AccessToken = "t", TokenType = "Bearer", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow })
                .Wait();
        }

        private GoogleCalendarTimeline Timeline(params string[] calendars)
        {
            var timeline = fixture.NewTimeline<GoogleCalendarTimeline>(TypeName);
            // Must match the "k" folder the constructor wrote the token into.
            timeline.TimelineKey = "k";
            timeline.CalendarsToShow = calendars;
            return timeline;
        }

        [Fact]
        public void PluginRegistersTimelineSourceDayViewFetcherAndWizard()
        {
            var registries = fixture.Host.Host.Timelines;

            Assert.True(registries.TimelineTypes.ContainsKey(TypeName));
            Assert.True(registries.SourceTypes.ContainsKey(TypeName));
            Assert.IsType<GoogleCalendarDayViewLoader>(registries.DayViewLoaders[TypeName]);
            Assert.IsType<GoogleCalendarActivityFetcher>(registries.ActivityFetchers[TypeName]);
            Assert.IsType<AddGoogleCalendarTimelineViewModel>(registries.WizardFactories[TypeName]());
        }

        /// <summary>
        /// Each line reads calendar|start day and time-end day and time|title. The event running
        /// from 22:00 on the 17th to 02:00 on the 18th is cut at midnight, so one piece shows on
        /// each day. On Day2 the results follow the calendar order "work", "home".
        /// </summary>
        [Fact]
        public void DayViewShowsTheChosenCalendarsGroupedAndClippedToTheDay()
        {
            Assert.Equal(new[]
            {
                "work|17 09:00-17 09:30|Standup (Room 1)",
                "work|17 22:00-18 00:00|Release night"
            }, fixture.Day(Timeline("work"), CalendarFixture.Day1));
            Assert.Equal(new[]
            {
                "work|18 00:00-18 02:00|Release night",
                "home|18 00:00-19 00:00|Holiday"
            }, fixture.Day(Timeline("work", "home"), CalendarFixture.Day2));
        }

        [Fact]
        public void AllDayEventIsShownOnlyOnItsOwnDay()
        {
            // The all-day event on the 18th must not leak into the day before or the day after.
            Assert.Empty(fixture.Day(Timeline("home"), CalendarFixture.Day1));
            Assert.Empty(fixture.Day(Timeline("home"), CalendarFixture.Day2.AddDays(1)));
        }

        [Fact]
        public void FetcherAnswersNewestFirstAndUnknownCalendarIsAnError()
        {
            var activities = fixture.Host.Host.Fetch(Timeline("work", "home"), CalendarFixture.Day1, CalendarFixture.Day2);

            // Results run from newest to oldest. "e2" is expected twice, so the fetcher can return
            // more than one activity for a single source event.
            Assert.Equal(new[] { "e3", "e2", "e2", "e1" }, activities.Select(a => a.SourceId));
            // Any exception type passes, as long as an unknown calendar id makes the day load
            // fail.
            Assert.ThrowsAny<Exception>(() => fixture.Day(Timeline("nope"), CalendarFixture.Day1));
        }

        [Fact]
        public void WizardPageOfAnEditedTimelineListsItsCalendarsWithTheChosenChecked()
        {
            var page = (AddGoogleCalendarTimelineViewModel)fixture.Host.Host.Timelines.WizardFactories[TypeName]();
            page.State.EditedTimeline = Timeline("home");

            page.OnViewLoaded(false);

            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls every 20 ms. The deadline turns a load that never finishes into a failed
            // assertion instead of a hung test.
            while (page.AuthorizeCommand.CanExecute && DateTime.UtcNow < deadline) // cleared once the list is loaded
                Thread.Sleep(20);
            // Every calendar on the account is listed, and only the edited timeline's calendar is
            // checked.
            Assert.Equal(new[] { "work:False", "home:True" }, page.CalendarList.Select(c => $"{c.Name}:{c.IsChecked}"));
            Assert.False(page.AuthorizeCommand.CanExecute);

            var changed = new List<string>();
            // Checks that the setter raises PropertyChanged with the property's name.
            page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            page.ConnectionStatusVisible = true;
            Assert.Contains("ConnectionStatusVisible", changed);
        }

        [Fact]
        public void WizardPageOfAnEditedTimelineShowsTheErrorWhenTheCalendarsCannotBeListed()
        {
            var page = (AddGoogleCalendarTimelineViewModel)fixture.Host.Host.Timelines.WizardFactories[TypeName]();
            page.State.EditedTimeline = Timeline("home");
            var serverUrl = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL");
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", "http://127.0.0.1:1/calendar/v3/"); // nothing listens
            try
            {
                page.OnViewLoaded(false);

                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (page.Error == null && DateTime.UtcNow < deadline)
                    Thread.Sleep(20);
            }
            finally
            {
                // If the variable was unset before, serverUrl is null and setting null removes it
                // again. Done in finally, so the closed-port URL cannot reach other tests.
                Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", serverUrl);
            }
            // Checked after the variable is restored. The failed listing leaves no list and no
            // successful connection.
            Assert.NotNull(page.Error);
            Assert.False(page.ConnectionSuccessful);
            Assert.Null(page.CalendarList);
        }
    }
}
