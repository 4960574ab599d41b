/*
 * Holds one calendar's id, title, integer color and its converted events in a settable container
 * that does no validation.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        private string id;
        private string title;
        private int color;
        private CalendarEvent[] calendarEvents;

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Title
        {
            get { return this.title; }
            set { this.title = value; }
        }

        public int Color
        {
            get { return this.color; }
            set { this.color = value; }
        }

        /// <summary>
        /// The array is handed out and stored by reference, so changes to its elements show up in
        /// this group.
        /// </summary>
        public CalendarEvent[] CalendarEvents
        {
            get { return this.calendarEvents; }
            set { this.calendarEvents = value; }
        }
    }
}
