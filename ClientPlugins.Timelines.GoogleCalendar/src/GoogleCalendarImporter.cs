/*
 * Fetches a timeline's calendar events and turns them into inactive activities grouped by
 * calendar. GetEvents waits for the service's result, then creates one group per calendar with
 * that calendar's id, colour and title. It maps each kept event to an activity linked to that
 * group. All-day events are kept only when their unshifted dates fall within the day-start-shifted
 * range, and they span the whole requested range. Timed events are clipped to the from–to window.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
	private readonly GoogleCalendarService _googleCalendarService;
	private readonly GlobalAppSettings _globalAppSettings;
	public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
	{
		_googleCalendarService = googleCalendarService;
		_globalAppSettings = globalAppSettings;
	}
	
	public Activity[] GetEvents(
		string timelineKey,
		Func<Group> createGroup,
		Func<Activity> createActivity,
		string[] calendarIds,
		DateTime from, DateTime to)
	{
		// Result blocks the calling thread until the task finishes, and a failure surfaces as an
		// AggregateException.
		var calendars = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;
		return calendars
			.SelectMany(calendar =>
			{
				// The day-start shift is read for each calendar from a fresh settings snapshot.
				var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
				var group = createGroup();
				group.SourceId = calendar.Id;
				group.Color = calendar.Color;
				group.DisplayName = calendar.Title;
				group.DisplayKey = group.DisplayName;

			return calendar.CalendarEvents
				.Where(a =>
				{
					if (a.IsAllDay)
					{
						// An all-day event must start on or after from's start date and end on or
						// before to's start date, both under the shift.
						return DateTimeHelper.FromUnshiftedDateTime(a.StartTime) >= from.AsStartDate(dayStartShift) &&
						       DateTimeHelper.FromUnshiftedDateTime(a.EndTime) <= to.AsStartDate(dayStartShift);
					}
					return true;
				})
					.Select(calendarEvent =>
					{
						var activity = createActivity();
						activity.SourceId = calendarEvent.Id;
						// A non-empty location is appended in parentheses, so "Standup" at "Room
						// 2" becomes "Standup (Room 2)".
						activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})");
						activity.Group = group;
						activity.AdditionalData = calendarEvent.Description;
						if (!calendarEvent.IsAllDay)
						{
							// Clipping example: an event from 08:00 to 10:00 with from at 09:00
							// starts at 09:00.
							activity.StartTime = from > calendarEvent.StartTime ? from : calendarEvent.StartTime;
							activity.EndTime = to < calendarEvent.EndTime ? to : calendarEvent.EndTime;
						}
						else
						{
							// All-day events fill the whole requested range.
							activity.StartTime = from;
							activity.EndTime = to;
						}
						activity.IsActive = false;
						return activity;
					});
			})
			.ToArray();
	}

}
