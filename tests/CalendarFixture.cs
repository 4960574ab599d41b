/*
 * Sets up a shared test environment for calendar tests. The constructor writes a temporary JSON
 * events file with three events in two calendars, "work" and "home", over two days. It starts the
 * calendar server on a free loopback port with the credentials alice/secret and points the Graph,
 * EWS, Google and CALENDAR_EVENTS environment variables at the server or the file, all before it
 * creates the host. The helpers create timelines on the host and turn a day's activities into
 * comparable text lines. Dispose shuts down the host and the server and deletes the events file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json;

namespace Tests
{
    /// <summary>The host with every part, and the calendar server on an events file of two calendars over two days.</summary>
    public class CalendarFixture : IDisposable
    {
        public static readonly DateTime Day1 = new DateTime(2026, 12, 17);
        public static readonly DateTime Day2 = Day1.AddDays(1);

        public CalendarFixture()
        {
            EventsFile = Path.GetTempFileName();
            // e2 runs from 22:00 on Day1 to 02:00 on Day2, so it crosses midnight, and e3 is an
            // all-day event that fills Day2; e2's location is empty and e3's is null.
            File.WriteAllText(EventsFile, JsonConvert.SerializeObject(new object[]
            {
                Event("work", "e1", "Standup", "Room 1", new[] { "Team" }, Day1.AddHours(9), Day1.AddHours(9.5), false),
                Event("work", "e2", "Release night", "", new[] { "Ops", "Late" }, Day1.AddHours(22), Day2.AddHours(2), false),
                Event("home", "e3", "Holiday", null, new string[0], Day2, Day2.AddDays(1), true)
            }));
            // Port 0 makes the system pick a free port, and the probe is stopped so that the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new CalendarServer.CalendarServer(EventsFile, port, "alice:secret");
            Environment.SetEnvironmentVariable("GRAPH_URL", Server.Url);
            Environment.SetEnvironmentVariable("EWS_URL", Server.Url + "/EWS/Exchange.asmx");
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", Server.Url + "/calendar/v3/");
            Environment.SetEnvironmentVariable("CALENDAR_EVENTS", EventsFile);
            Host = new HostFixture();
        }

        public string EventsFile { get; }
        public CalendarServer.CalendarServer Server { get; }
        public HostFixture Host { get; }

        private static object Event(string calendar, string id, string subject, string location, string[] categories, DateTime start, DateTime end, bool isAllDay)
        {
            // Times are written as round-trip UTC strings ("o"), so a local 09:00 becomes its UTC
            // equivalent with a Z suffix.
            return new { calendar, id, subject, location, categories, start = start.ToUniversalTime().ToString("o"), end = end.ToUniversalTime().ToString("o"), isAllDay };
        }

        public T NewTimeline<T>(string typeName, HostFixture host = null) where T : Timeline
        {
            var timeline = (T)(host ?? Host).Host.Timelines.Create(typeName, typeName);
            timeline.SourceTypeName = typeName;
            return timeline;
        }

        public string[] Day(Timeline timeline, DateTime day, HostFixture host = null)
        {
            return (host ?? Host).Host.LoadDay(timeline, day).Select(Describe).ToArray();
        }

        public static string Describe(Finkit.ManicTime.Plugins.Activities.Activity a)
        {
            // Formats an activity as "group|dd HH:mm-dd HH:mm|name", for example "Exchange
            // Calendar|17 09:00-17 09:30|Standup [Room 1] <Team>".
            return $"{a.Group.DisplayName}|{a.StartTime.LocalDateTime:dd HH:mm}-{a.EndTime.LocalDateTime:dd HH:mm}|{a.DisplayName}";
        }

        public void Dispose()
        {
            Host.Dispose();
            Server.Dispose();
            File.Delete(EventsFile);
        }
    }
}
