/*
 * Holds one calendar's id and name for a checkable list. It raises PropertyChanged only when
 * IsChecked actually changes, so a bound checkbox and the item stay in step.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// A calendar of the user's calendar list, to choose in the wizard page.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        bool isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check, even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
