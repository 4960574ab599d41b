// Stand-in for the calendar services: one small HTTP server on 127.0.0.1 that serves, from the CALENDAR_EVENTS
// file (a JSON array of {calendar, id, subject, location, categories, start, end, isAllDay}), the endpoints the
// calendar parts call. It checks the credentials it is sent and answers 401 without them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalendarServer
{
    public class CalendarEventEntry
    {
        public string Calendar { get; set; }
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public bool IsAllDay { get; set; }
    }

    public class CalendarServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly HttpListener listener = new HttpListener();
        private readonly string eventsFile;
        private readonly string basicCredentials;

        /// <param name="user">the user name and password that EWS requests must send, as user:password</param>
        public CalendarServer(string eventsFile, int port, string user)
        {
            this.eventsFile = eventsFile;
            basicCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user));
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public string Url { get; }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var user = args.Length > 1 ? args[1] : "alice:secret";
            var eventsFile = Environment.GetEnvironmentVariable("CALENDAR_EVENTS")
                             ?? throw new InvalidOperationException("Set CALENDAR_EVENTS to the events file.");
            using var server = new CalendarServer(eventsFile, port, user);
            Console.WriteLine($"serving {eventsFile} on {server.Url}; stop with Ctrl+C");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            var response = context.Response;
            try
            {
                var (status, contentType, body) = Answer(context.Request);
                response.StatusCode = status;
                response.ContentType = contentType;
                var bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                // Every failure, such as a missing time parameter or an unparsable body, answers
                // 400 with a JSON error here. EWS instead reports faults as a SOAP envelope,
                // usually with status 500.
                response.StatusCode = 400;
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error = new { message = e.Message } }));
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private (int, string, string) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer token passes here, whereas Microsoft Graph and the Google
            // Calendar API check the token and answer 401 to an invalid one.
            var hasBearerToken = authorization.StartsWith("Bearer ") && authorization.Length > "Bearer ".Length;
            if (path.EndsWith("/me/calendarview", StringComparison.OrdinalIgnoreCase))
            {
                return hasBearerToken
                    ? (200, "application/json", GraphCalendarView(request))
                    : Unauthorized();
            }
            if (path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
            {
                return authorization == "Basic " + basicCredentials
                    ? (200, "text/xml", EwsFindItem(request))
                    : Unauthorized();
            }
            if (path.Contains("/users/me/calendarList") || (path.Contains("/calendars/") && path.EndsWith("/events")))
            {
                if (!hasBearerToken)
                    return Unauthorized();
                var answer = GoogleCalendar(request, path);
                return answer != null ? (200, "application/json", answer) : NotFound();
            }
            return NotFound();
        }

        private static (int, string, string) NotFound()
        {
            return (404, "application/json", "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");
        }

        /// <summary>Google calendarList (one calendar per calendar of the file) and events (time window); null when the calendar is unknown.</summary>
        private string GoogleCalendar(HttpListenerRequest request, string path)
        {
            var events = LoadEvents();
            var calendars = events.Select(e => e.Calendar).Distinct().ToList();
            JObject Entry(string id) => new JObject
            {
                ["id"] = id,
                ["summary"] = id,
                ["backgroundColor"] = new[] { "#4285f4", "#0b8043", "#f4511e", "#8e24aa" }[calendars.IndexOf(id) % 4]
            };
            var segments = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (path.EndsWith("/users/me/calendarList"))
                return new JObject { ["items"] = new JArray(calendars.Select(Entry)) }.ToString();
            var calendarId = segments[segments.Length - (path.EndsWith("/events") ? 2 : 1)];
            if (!calendars.Contains(calendarId))
                return null;
            if (!path.EndsWith("/events"))
                return Entry(calendarId).ToString();
            // Here both timeMin and timeMax are required, because a missing one fails in ParseTime
            // and answers 400. The Google Calendar API treats both as optional.
            var items = EventsIn(ParseTime(request.QueryString["timeMin"]), ParseTime(request.QueryString["timeMax"]))
                .Where(e => e.Calendar == calendarId)
                .Select(e => new JObject
                {
                    ["id"] = e.Id,
                    ["summary"] = e.Subject,
                    ["location"] = e.Location,
                    ["start"] = GoogleTime(e.Start, e.IsAllDay),
                    ["end"] = GoogleTime(e.End, e.IsAllDay)
                });
            return new JObject { ["items"] = new JArray(items) }.ToString();
        }

        private static JObject GoogleTime(DateTimeOffset time, bool isAllDay)
        {
            return isAllDay
                ? new JObject { ["date"] = time.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new JObject { ["dateTime"] = time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) };
        }

        private static (int, string, string) Unauthorized()
        {
            return (401, "application/json", "{\"error\":{\"code\":\"InvalidAuthenticationToken\",\"message\":\"Unauthorized\"}}");
        }

        private CalendarEventEntry[] LoadEvents()
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return JsonConvert.DeserializeObject<CalendarEventEntry[]>(File.ReadAllText(eventsFile), settings);
        }

        /// <summary>A time; a '+' of its offset that came unescaped in a query reads as a space.</summary>
        private static DateTimeOffset ParseTime(string value)
        {
            return DateTimeOffset.Parse(value.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        private IEnumerable<CalendarEventEntry> EventsIn(DateTimeOffset from, DateTimeOffset to)
        {
            return LoadEvents().Where(e => e.Start < to && e.End > from).OrderBy(e => e.Start);
        }

        /// <summary>Graph calendarview: the events in the window that pass $filter, with the $select fields.</summary>
        private string GraphCalendarView(HttpListenerRequest request)
        {
            var query = request.QueryString;
            // All matching events come back in one value array with no @odata.nextLink, whereas
            // Graph splits calendarView results into pages.
            var events = EventsIn(ParseTime(query["StartDateTime"]), ParseTime(query["EndDateTime"]))
                .Select(e => new JObject
                {
                    ["id"] = e.Id,
                    ["subject"] = e.Subject,
                    ["location"] = new JObject { ["displayName"] = e.Location ?? "" },
                    ["categories"] = new JArray(e.Categories ?? new string[0]),
                    ["isAllDay"] = e.IsAllDay,
                    ["start"] = GraphTime(e.Start),
                    ["end"] = GraphTime(e.End)
                })
                .Where(e => PassesFilter(e, query["$filter"]));
            var select = query["$select"]?.Split(',').Select(f => f.Trim()).ToArray();
            if (select != null)
            {
                events = events.Select(e => new JObject(e.Properties().Where(p => p.Name == "id" || select.Contains(p.Name))));
            }
            return new JObject { ["value"] = new JArray(events) }.ToString();
        }

        private static JObject GraphTime(DateTimeOffset time)
        {
            return new JObject { ["dateTime"] = time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" };
        }

        /// <summary>A filter of clauses "field ne value" joined by "and"; a field the event lacks is null.</summary>
        private static bool PassesFilter(JObject item, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            foreach (var clause in filter.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = clause.Trim().Split(new[] { ' ' }, 3);
                // Only ne clauses joined by "and" are understood, and anything else answers 400.
                // Graph's OData $filter also accepts eq, or, functions and more.
                if (parts.Length != 3 || parts[1] != "ne")
                    throw new ArgumentException($"Unsupported filter clause: {clause}");
                var value = item[parts[0]]?.ToString(Newtonsoft.Json.Formatting.None).Trim('"').ToLowerInvariant();
                if (value == parts[2].Trim('\'').ToLowerInvariant())
                    return false;
            }
            return true;
        }

        /// <summary>EWS FindItem with a CalendarView: the calendar items in the view's window.</summary>
        private string EwsFindItem(HttpListenerRequest request)
        {
            XDocument body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = XDocument.Parse(reader.ReadToEnd());
            var view = body.Descendants(Messages + "CalendarView").Single();
            var items = EventsIn(ParseTime((string)view.Attribute("StartDate")), ParseTime((string)view.Attribute("EndDate")))
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", e.Id)),
                    new XElement(Types + "Subject", e.Subject),
                    new XElement(Types + "Location", e.Location),
                    new XElement(Types + "Categories", (e.Categories ?? new string[0]).Select(c => new XElement(Types + "String", c))),
                    new XElement(Types + "Start", XmlConvert.ToString(e.Start.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Types + "End", XmlConvert.ToString(e.End.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Types + "IsAllDayEvent", e.IsAllDay)));
            return new XDocument(new XElement(Soap + "Envelope",
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItemResponse",
                        new XElement(Messages + "ResponseMessages",
                            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(Messages + "RootFolder",
                                    new XElement(Types + "Items", items)))))))).ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
