/*
 * Talks to the Google Calendar API for one timeline at a time, identified by a key. Each call
 * signs in through the OAuth broker, whose token store is a folder named by the key under the
 * content directory, then builds a CalendarService and lists calendars or fetches events. Nothing
 * is cached between calls, so every GetCalendarList or GetCalendarEvents authorizes again from the
 * stored token. The API base address can be replaced through the GOOGLE_CALENDAR_URL environment
 * variable.
 */
using System.Globalization;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// The user's Google calendars. Each timeline signs in under its own key; the token is kept in the plug-in's content folder.
/// </summary>
public class GoogleCalendarService
{
	private const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
	private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
	/// <summary>
	/// One fixed user name inside each key's store; separate keys keep separate tokens.
	/// </summary>
	private const string User = "user";

	private readonly string _contentDir;

	public GoogleCalendarService(string contentDir)
	{
		_contentDir = contentDir;
	}

	/// <summary>
	/// Signs in with the browser, or with the token already stored under the key.
	/// </summary>
	public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
	{
		// With a token already in the key's folder the broker reuses or refreshes it; otherwise it
		// opens the browser. The true argument makes FileDataStore take the combined path as a
		// full path.
		return GoogleWebAuthorizationBroker.AuthorizeAsync(
			new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
			new[] { CalendarService.Scope.CalendarReadonly },
			User,
			cancellationToken,
			new FileDataStore(Path.Combine(_contentDir, key), true));
	}

	public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
	{
		var service = await CreateService(key);
		var calendarList = await service.CalendarList.List().ExecuteAsync();
		// A name the user set on the calendar takes precedence over its own summary.
		return calendarList.Items
			.Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Name = calendar.SummaryOverride ?? calendar.Summary })
			.ToArray();
	}

	/// <summary>
	/// The events from..to of each chosen calendar, recurring events expanded.
	/// </summary>
	public async Task<CalendarGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
	{
		var service = await CreateService(key);
		var groups = new List<CalendarGroup>();
		// A null id list gives an empty result, though only after signing in.
		foreach (var calendarId in calendarIds ?? new string[0])
		{
			// The list entry supplies title and colour, so each calendar costs two requests: this
			// one and the events query.
			var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync();
			var request = service.Events.List(calendarId);
			request.TimeMin = from;
			request.TimeMax = to;
			// SingleEvents expands recurring events into single instances, which the API also
			// requires for ordering by start time.
			request.SingleEvents = true;
			request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
			var events = await request.ExecuteAsync();
			groups.Add(new CalendarGroup
			{
				Id = calendar.Id,
				Title = calendar.SummaryOverride ?? calendar.Summary,
				Color = ToColor(calendar.BackgroundColor),
				CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
			});
		}
		return groups.ToArray();
	}

	/// <summary>
	/// Parses "#rrggbb": "#ff8000" gives 0xFF8000, split into 255, 128 and 0. Null or empty text
	/// gives 0.
	/// </summary>
	private static int ToColor(string hexColor)
	{
		if (string.IsNullOrEmpty(hexColor))
			return 0;
		int rgb = int.Parse(hexColor.TrimStart('#'), NumberStyles.HexNumber);
		return ColorHelper.RgbValuesToColor((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
	}

	private async Task<CalendarService> CreateService(string key)
	{
		var initializer = new BaseClientService.Initializer
		{
			HttpClientInitializer = await GetCredentialsAsync(key, CancellationToken.None),
			ApplicationName = "Google Calendar timeline"
		};
		// When the variable is set, requests go to that base address instead of the library's
		// default.
		var baseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL");
		if (!string.IsNullOrEmpty(baseUri))
			initializer.BaseUri = baseUri;
		return new CalendarService(initializer);
	}
}
