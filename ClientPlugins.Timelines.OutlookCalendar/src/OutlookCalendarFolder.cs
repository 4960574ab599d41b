namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// An Outlook folder that holds appointments.
    /// </summary>
    public class OutlookCalendarFolder
    {
        /// <summary>
        /// The folder's entry id.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
