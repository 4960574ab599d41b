/*
 * Bindable item that pairs a calendar folder with a checked flag, so a bound list can show each
 * folder and toggle whether it is selected. Each setter raises PropertyChanged only when the new
 * value differs from the stored one.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        bool isChecked;
        OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Returning early on an unchanged value stops repeated notifications when a
                // binding writes back the same value.
                if (isChecked == value) return;
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => outlookCalendarFolder;
            set
            {
                if (outlookCalendarFolder == value) return;
                outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check, even when no handler is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
