/*
 * A wizard page that adds or edits a timeline showing events from selected Google calendars. For a
 * new timeline, the Authorize command requests OAuth credentials under a per-instance key and then
 * loads the calendar list. For an existing timeline, the list is loaded when the view loads, using
 * the timeline's own key, and its earlier choices are checked. Finishing the wizard runs the save
 * on the application dispatcher. The save builds or updates the timeline from the checked
 * calendars and hands it to the wizard state. The credential and the cancellation token source are
 * shared between authorization, cancel and save.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        public DelegateCommand AuthorizeCommand { get; private set; }
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A fresh GUID per view model; both the credential request and the new timeline's
        /// TimelineKey use it, so they refer to the same key.
        /// </summary>
        private readonly string key = Guid.NewGuid().ToString();
        private string title;

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        private Exception error;

        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                // Each change is shown to the user through ViewHelper and notifies
                // ConnectionSuccessful, which depends on Error; no notification is raised for
                // Error itself.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        private GoogleCalendarListItem[] calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                {
                    return;
                }
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        private bool calendarListVisible;

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }
                calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        /// <summary>
        /// True only when there is something to talk to (an edited timeline or obtained
        /// credentials) and no error is set.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (State.EditedTimeline != null || gCredentials != null)
                {
                    return Error == null;
                }
                return false;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            this.Name = Translation.Current["Title.Google"];
            this.Title = Translation.Current["Title.Google"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
            this.AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }


        /// <summary>
        /// Async void command handler: credential failures and list-loading failures are caught
        /// here and routed to Error rather than escaping.
        /// </summary>
        private async void OnAuthorize()
        {
            // Clears the backing field directly, so the setter's error display and notification
            // are skipped for the reset.
            error = null;
            try
            {
                IsRefreshing = true;
                // The token source exists only while the credential request runs; OnCancel uses
                // its presence to tell whether there is anything to cancel.
                calendarCancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                await GetCredential(calendarCancellationTokenSource.Token);
            }

            catch (OperationCanceledException)
            {
            }

            catch (Exception e)
            {
                // Dropping the credentials makes ConnectionSuccessful false and stops
                // SaveTimelineOptions from creating a timeline.
                this.gCredentials = null;
                Error = e;
            }

            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                calendarCancellationTokenSource = null;
            }

            // Kept separate from the credential block so the list is loaded after the busy state
            // and cancel button have been reset.
            try
            {
                if (this.gCredentials != null)
                    await LoadCalendarListAsync();
            }

            catch (Exception e)
            {

                Error = e;
            }

            // gCredentials is a plain field with no notification, so the dependent property is
            // refreshed explicitly.
            OnPropertyChanged("ConnectionSuccessful");
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarListAsync()
        {
            // Null for a new timeline; a non-null edited timeline of another type would make this
            // cast throw.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await this.googleCalendarService.GetCalendarList(key);
            }
            else
            {
                CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    // Calendar ids stored on the timeline but absent from the fetched list are
                    // simply ignored.
                    EnumerableHelper.Each(CalendarList, x =>
                    {
                        if (timeline.CalendarsToShow.Contains(x.Id))
                        {
                            x.IsChecked = true;
                        }
                    });
                }
            }
            CalendarListVisible = true;
        }

        private async Task<bool> GetCredential(CancellationToken cancellationToken)
        {
            this.gCredentials = await this.googleCalendarService.GetCredentialsAsync(key, cancellationToken);
            return this.gCredentials != null;
        }

        /// <summary>
        /// An existing timeline is not reauthorized: its list is fetched with its stored key, and
        /// Authorize stays disabled so only new timelines can request credentials.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            bool isNewTimeline = this.State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                this.Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google.Calendar"] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        UserCredential gCredentials;
        CancellationTokenSource calendarCancellationTokenSource;

        /// <summary>
        /// Acts only while a credential request is running. It cancels that request, which
        /// OnAuthorize swallows, and closes the wizard with Cancel. Otherwise it does nothing here.
        /// </summary>
        protected override void OnCancel()
        {
            if (calendarCancellationTokenSource != null)
            {
                calendarCancellationTokenSource.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns false, leaving the wizard open, when a new timeline has no credentials or when
        /// no calendar is checked. Example: three listed calendars with two checked give a
        /// CalendarsToShow of those two ids. The timeline refreshes every five minutes.
        /// </summary>
        private bool SaveTimelineOptions()
        {
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline googleCalendarTimeline;
            if (this.State.EditedTimeline != null)
            {
                googleCalendarTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            }
            else
            {
                if (this.gCredentials == null)
                {
                    return false;
                }
                googleCalendarTimeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarLoaderPlugin.TimelineTypeName, string.Empty);
                googleCalendarTimeline.TimelineKey = key;
                googleCalendarTimeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
                googleCalendarTimeline.SourceAddress = "";
            }
            googleCalendarTimeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["Google.Calendar"] : this.Title;
            googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(5);
            // A list that was never loaded counts as empty, so it ends in the "no calendars
            // selected" error.
            var calendarsToShow = (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(d => d.IsChecked).ToArray();
            if (!calendarsToShow.Any())
            {
                Error = new ArgumentException(Translation.Current["Calendar.DontSelectCalendars.Message"]);
                ConnectionStatusVisible = true;
                return false;
            }
            googleCalendarTimeline.CalendarsToShow = calendarsToShow.Select(d => d.Id).ToArray();
            // New timelines are added to the wizard state and edited ones updated in place; the
            // same object is passed in both cases.
            if (this.State.EditedTimeline == null)
                State.AddTimeline(googleCalendarTimeline);
            else
                State.UpdateTimeline(googleCalendarTimeline);
            return true;
        }

        /// <summary>
        /// This is the only page, so moving to the next page means finishing, and that triggers the
        /// save.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The save runs from a thread-pool task but is marshalled back through the dispatcher.
            // It sets bound properties and may show an error dialog.
            return await Task.Factory.StartNew(TrySaveTimeline);
        }

        bool TrySaveTimeline()
        {
            // Invoke blocks the pool thread until the save completes on the dispatcher thread and
            // returns its result.
            return Application.Current.Dispatcher.Invoke<bool>(TrySaveTimelineInternal);
        }

        bool TrySaveTimelineInternal()
        {
            return SaveTimelineOptions();
        }
    }
}
