/*
 * Fetches calendar events for a time range from Microsoft Graph, first making sure the stored
 * access token is not about to expire. GetCalendarItems runs the credential check before it builds
 * the bearer header, so the header carries whatever token creds holds once that check finishes.
 * When the check renews the token and a timeline was passed in, the new credentials are copied
 * onto that timeline and saved through the messaging client.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365CalendarService
	{
		private readonly Office365Authentication auth;
		private readonly Office365Credentials creds;
		private readonly TimelinesMessageClient timelinesMessageClient;


		public Office365CalendarService(Office365Credentials globCredentials,
										Office365Authentication authentication,
								        TimelinesMessageClient timelinesMessageClient)
		{
			creds = globCredentials;
			auth = authentication;
			this.timelinesMessageClient = timelinesMessageClient;
		}


		/// <summary>
		/// Both bounds use the round-trip "O" format; Graph is asked to skip cancelled, all-day and
		/// out-of-office events and to sort the rest by start time.
		/// </summary>
		public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
		{
			//	Check that the credentials are valid or otherwise valid
			await GetSafeCredentials(timeline).ConfigureAwait(false);

			//	http://graph.microsoft.com/en-gb/graph/api/calendar-list-calendarview
			//	http://graph.microsoft.com/en-gb/docs/overview/calendars_overview
			//	https://graph.microsoft.com/v1.0/me/calendarview?StartDateTime=2016-12-12T00:00:00-7&EndDateTime=2016-12-13T00:00:00-7&$filter=isCancelled ne true and isAllDay ne true and showAs ne 'oof'&$select=id, webLink, start, end, showAs, location, organizer, isOnlineMeeting, onlineMeetingUrl&$orderby=start/dateTime

			var authorization = new AuthenticationHeaderValue("Bearer", creds.AccessToken);

			using (var httpClient = new System.Net.Http.HttpClient())
			{
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				httpClient.DefaultRequestHeaders.Authorization = authorization;
				// Asks Graph to give start and end times in UTC instead of the mailbox's time
				// zone.
				httpClient.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\""); // return dates in UTC

				// The GRAPH_URL environment variable, when set, replaces the default Graph host.
				var graphUrl = Environment.GetEnvironmentVariable("GRAPH_URL") ?? "https://graph.microsoft.com";
				var response = await httpClient.GetAsync($"{graphUrl}/v1.0/me/calendarview?StartDateTime={from:O}&EndDateTime={to:O}&$filter=isCancelled ne true and isAllDay ne true and showAs ne 'oof'&$select=id, subject, categories, isAllDay, webLink, start, end, showAs, location, organizer, isOnlineMeeting, onlineMeetingUrl&$orderby=start/dateTime").ConfigureAwait(false);

				// The body is read before the status check so a failing response's text goes into
				// the exception message.
				string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

				if (response.IsSuccessStatusCode == false)
				{
					throw new Exception($"{response.StatusCode} {json}");
				}

				// Graph wraps the events in a "value" array; only that array is deserialized.
				return JsonConvert.DeserializeObject<Office365CalendarItem[]>(JToken.Parse(json)["value"].ToString(), JsonSettings.Default);
			}
		}


		async Task GetSafeCredentials(ExchangeCalendarTimeline timeline)
		{
			// The token counts as expired five minutes early, e.g. a token valid until 10:00 is
			// renewed by a call at 09:56.
			var bufferTime = TimeSpan.FromMinutes(5);
			//	Get the token if not or if expiring
			if (creds.ValidUntilUtc < DateTime.UtcNow.Add(bufferTime))
			{
				// With no token cache a full sign-in runs; otherwise a silent refresh is tried
				// without falling back to interactive sign-in.
				if (creds.SerializedTokenCache == null)
				{
					//	Need to authenticate
					await auth.AuthenticateAsync().ConfigureAwait(false);
				}
				else
				{
					//	Refresh the current token
					await auth.RefreshTokenSilentlyAsync(shouldAuthenticate: false).ConfigureAwait(false);
				}

				//	Update the timeline token
				if (timeline != null)
					UpdateTimelineToken(timeline);
			}
		}

		void UpdateTimelineToken(ExchangeCalendarTimeline timeline)
		{
			CopyCredentialsTo(timeline);

			// Blocks on the save, then keeps the returned timestamp on the timeline so it matches
			// the saved copy.
			var savedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
			timeline.Timestamp = savedTimeline.Timestamp;
		}

		internal void CopyCredentialsTo(ExchangeCalendarTimeline timeline)
		{
			timeline.AccessToken = creds.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(creds.ValidUntilUtc);
			// Each byte of the token cache is widened to an int for storage on the timeline.
			timeline.SerializedTokenCache = creds.SerializedTokenCache.Select(x => (int)x).ToArray();
			timeline.SerializedTokenCacheFormat = creds.SerializedTokenCacheFormat;
		}
	}
}
