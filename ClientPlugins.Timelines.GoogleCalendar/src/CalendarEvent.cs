/*
 * Turns a Google Calendar API Event into a plain, settable record of id, start and end times, text
 * fields and an all-day flag. FromGoogleEvent copies the text fields as they are. It then picks
 * each time from either the event's timed DateTime or its date-only string.
 */
using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarEvent
    {
        private string id;
        private DateTime startTime;
        private DateTime endTime;
        private string summary;
        private string description;
        private string location;
        private bool isAllDay;

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public DateTime StartTime
        {
            get { return this.startTime; }
            set { this.startTime = value; }
        }

        public DateTime EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        public string Summary
        {
            get { return this.summary; }
            set { this.summary = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public string Location
        {
            get { return this.location; }
            set { this.location = value; }
        }

        public bool IsAllDay
        {
            get { return this.isAllDay; }
            set { this.isAllDay = value; }
        }

        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            CalendarEvent calendarEvent = new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = !googleEvent.Start.DateTime.HasValue
            };
            // Date-only starts are parsed with the exact pattern yyyy-MM-dd and the invariant
            // culture. The result falls at midnight with an Unspecified kind, and a string in any
            // other shape throws a FormatException.
            calendarEvent.StartTime = googleEvent.Start.DateTime == null
                ? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : googleEvent.Start.DateTime.Value;
            // The end time is chosen on its own check of End.DateTime. A timed start paired with a
            // date-only end gives IsAllDay false but a midnight end.
            calendarEvent.EndTime = googleEvent.End.DateTime == null
                ? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : googleEvent.End.DateTime.Value;
            return calendarEvent;
        }
    }
}
