/*
 * Tests the Exchange calendar timeline plugin against the CalendarFixture's server and events. The
 * tests check the plugin's registrations and a day view for a timeline with an access token on a
 * signed-out host. They also check day views, fetching and errors for timelines with a username
 * and password, and a reloaded wizard page that tests its connection. Timelines come from the
 * shared fixture or from a separate host.
 */
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Tests
{
    public class ExchangeCalendarTests : IClassFixture<CalendarFixture>
    {
        private const string TypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        private readonly CalendarFixture fixture;

        public ExchangeCalendarTests(CalendarFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The username and password "secret" match the server's credentials; "wrong" is used to
        /// get the Unauthorized error.
        /// </summary>
        private ExchangeCalendarTimeline WithPassword(string password)
        {
            var timeline = fixture.NewTimeline<ExchangeCalendarTimeline>(TypeName);
            timeline.Properties["Username"] = "alice";
            timeline.Properties["Password"] = password;
            return timeline;
        }

        [Fact]
        public void PluginRegistersTimelineSourceFetcherDayViewAndWizard()
        {
            var registries = fixture.Host.Host.Timelines;

            Assert.True(registries.TimelineTypes.ContainsKey(TypeName));
            Assert.True(registries.SourceTypes.ContainsKey(TypeName));
            Assert.IsType<ExchangeCalendarActivityFetcher>(registries.ActivityFetchers[TypeName]);
            Assert.IsType<ExchangeCalendarDayViewLoader>(registries.DayViewLoaders[TypeName]);
            Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registries.WizardFactories[TypeName]());
            var timeline = fixture.NewTimeline<ExchangeCalendarTimeline>(TypeName);
            Assert.IsType<SingleGroupActivity>(registries.Create<Activity>(timeline));
        }

        [Fact]
        public void DayViewByGraphSignsInSavesTheTokenAndClipsToTheDay()
        {
            // A fresh host has no saved sign-in; after loading, the token "x" has been replaced
            // and a timestamp set.
            using var host = new HostFixture(); // signed out
            var timeline = fixture.NewTimeline<ExchangeCalendarTimeline>(TypeName, host);
            timeline.AccessToken = "x";

            // The location goes in brackets and the categories go comma-joined in angle brackets;
            // e2's empty location adds nothing, and e2 is clipped at midnight into one part per
            // day.
            Assert.Equal(new[]
            {
                "Exchange Calendar|17 09:00-17 09:30|Standup [Room 1] <Team>",
                "Exchange Calendar|17 22:00-18 00:00|Release night <Ops,Late>"
            }, fixture.Day(timeline, CalendarFixture.Day1, host));
            // the all-day event is left out by the Graph filter
            Assert.Equal(new[] { "Exchange Calendar|18 00:00-18 02:00|Release night <Ops,Late>" }, fixture.Day(timeline, CalendarFixture.Day2, host));
            Assert.NotEqual("x", timeline.AccessToken);
            Assert.NotEqual(0, timeline.Timestamp);
        }

        [Fact]
        public void DayViewByEwsShowsAllDayEventsOnTheirDayAsInactive()
        {
            // Here the all-day Holiday fills all of Day2 and is marked inactive.
            var activities = fixture.Host.Host.LoadDay(WithPassword("secret"), CalendarFixture.Day2);

            Assert.Equal(new[]
            {
                "Exchange Calendar|18 00:00-18 02:00|Release night <Ops,Late>",
                "Exchange Calendar|18 00:00-19 00:00|Holiday"
            }, activities.Select(CalendarFixture.Describe));
            Assert.False(activities.Single(a => a.DisplayName == "Holiday").IsActive);
        }

        [Fact]
        public void FetcherAnswersDayByDayNewestFirst()
        {
            var activities = fixture.Host.Host.Fetch(WithPassword("secret"), CalendarFixture.Day1, CalendarFixture.Day2);

            // Activities come a day at a time with the later day first, and e2 appears once for
            // each day it touches.
            Assert.Equal(new[] { "e3", "e2", "e2", "e1" }, activities.Select(a => a.SourceId));
        }

        [Fact]
        public void WrongPasswordAndMissingSettingsAreErrors()
        {
            var unauthorized = Assert.ThrowsAny<Exception>(() => fixture.Host.Host.LoadDay(WithPassword("wrong"), CalendarFixture.Day1));
            Assert.Contains("Unauthorized", unauthorized.Message);
            // A timeline with neither a token nor a password gives the "no saved settings" error.
            var noSettings = Assert.ThrowsAny<Exception>(() => fixture.Host.Host.LoadDay(fixture.NewTimeline<ExchangeCalendarTimeline>(TypeName), CalendarFixture.Day1));
            Assert.Contains("no saved settings", noSettings.Message);
        }

        [Fact]
        public void ReloadedWizardPageTestsTheConnectionWithTheTimelinesToken()
        {
            var page = (AddExchangeCalendarSourceTimelineViewModel)fixture.Host.Host.Timelines.WizardFactories[TypeName]();
            var edited = fixture.NewTimeline<ExchangeCalendarTimeline>(TypeName);
            edited.DisplayName = "My calendar";
            edited.AccessToken = "old";
            // The token expired an hour ago, and the cache holds the UTF-8 bytes of "bob" as ints,
            // which the token cache's DeserializeMsalV3 reads as one account, bob.
            edited.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(-1).ToString("o");
            edited.SerializedTokenCache = "bob"u8.ToArray().Select(b => (int)b).ToArray();
            page.State.EditedTimeline = edited;

            // The connection test runs in the background, so the loop polls every 20 ms for up to
            // 10 s for success or an error; the page title comes from the edited timeline's
            // display name.
            page.OnViewLoaded(true);

            var watch = Stopwatch.StartNew();
            while (!page.IsAuthSuccess && page.Error == null && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(20);
            Assert.Null(page.Error);
            Assert.True(page.IsAuthSuccess);
            Assert.Equal("My calendar", page.Title);
        }
    }
}
