/*
 * Backs the single wizard page that adds or edits an Exchange calendar timeline signed in through
 * Office 365. Loading an edited timeline fills the title and update interval from it, copies its
 * stored credentials into the global credentials, and tests the connection. The test refreshes the
 * token and fetches one day of calendar items, and its outcome, kept in IsAuthSuccess, decides
 * whether the page may finish. Finishing runs on the UI dispatcher, corrects the interval, and
 * saves the timeline with credentials copied from the calendar service, adding it to or updating
 * it in the wizard state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState> {
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Authentication _office365Authentication;
    private readonly Office365Credentials _office365Credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Set once an existing timeline has been loaded. It is passed negated to the token refresh, so
    /// an edited timeline refreshes with false and a new one with true.
    /// </summary>
    private bool _isReloaded;

    public DelegateCommand TestConnectionCommand { get; set; }

    /// <summary>
    /// Seconds as text, bound to the page; checked and replaced before saving if it does not parse
    /// as an int.
    /// </summary>
    private string _updateInterval;

    public string UpdateInterval {
        get {
            return _updateInterval;
        }
        set {
            if (_updateInterval == value)
                return;

            _updateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    private string _title;

    public string Title {
        get {
            return _title;
        }
        set {
            if (_title == value)
                return;

            _title = value;
            OnPropertyChanged("Title");
        }
    }

    /// <summary>
    /// Shown after a failed test, or when the user tries to finish without a successful test.
    /// </summary>
    private bool _connectionStatusVisible;

    public bool ConnectionStatusVisible {
        get {
            return _connectionStatusVisible;
        }
        set {
            if (_connectionStatusVisible == value)
                return;

            _connectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    private bool _isAuthSuccess;

    public bool IsAuthSuccess {
        get {
            return _isAuthSuccess;
        }
        set {
            if (_isAuthSuccess == value)
                return;

            _isAuthSuccess = value;
            OnPropertyChanged("IsAuthSuccess");
        }
    }

    private Exception _error;

    public Exception Error {
        get {
            return _error;
        }
        set {
            if (Equals(_error, value)) return;

            _error = value;
            OnPropertyChanged("Error");
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365Authentication authentication,
        Office365CalendarService office365CalendarService,
        IPE ipe,
        GlobalAppSettings globalAppSettings) {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _office365Credentials = credentials;
        _office365Authentication = authentication;
        _office365CalendarService = office365CalendarService;
        _ipe = ipe;
        _globalAppSettings = globalAppSettings;

        Name = Translation.Current["Exchange_Calendar_Timeline"];
        Title = Translation.Current["Exchange_Calendar_Timeline"];
        // New timelines default to 60 seconds.
        UpdateInterval = "60";

        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;

        TestConnectionCommand = new DelegateCommand(TestConnection) {
            CanExecute = true
        };
    }

    public override void OnViewLoaded(bool isReloaded) {
        base.OnViewLoaded(isReloaded);

        // Only a reload with an edited timeline is handled here. A new timeline keeps the
        // constructor defaults and starts untested, with IsAuthSuccess false.
        if (isReloaded && State.EditedTimeline != null) {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["Exchange_Calendar_Timeline"]
                : State.EditedTimeline.DisplayName;
            // TotalSeconds is a double, so a 90-second interval shows as "90". A fractional value
            // such as 90.5 would not parse as an int later and is then replaced by "60".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            // Credentials are copied only when the timeline holds an access token, so the test
            // below then uses the edited timeline's account.
            if (editedTimeline.AccessToken != null)
                _office365Credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
            _isReloaded = true;
            TestConnection();
        }
    }

    /// <summary>
    /// async void, so callers, including the command, are not told when it completes. Failures are
    /// caught here and shown through Error and ConnectionStatusVisible.
    /// </summary>
    private async void TestConnection() {
        Error = null;
        ConnectionStatusVisible = false;
        try {
            // ConfigureAwait(false) lets the rest of the method continue off the UI thread, so the
            // setters below may raise change notifications from a worker thread.
            await _office365Authentication.RefreshTokenSilentlyAsync(!_isReloaded).ConfigureAwait(false);
            // A zero-length window at today's midnight only proves that the token works; the
            // returned items are discarded.
            await _office365CalendarService.GetCalendarItems(
                Clock.Now().Date,
                Clock.Now().Date,
                null);
            IsAuthSuccess = true;
        } catch (Exception ex) {
            Error = ex;
            ApplicationLog.WriteError(ex);
            ConnectionStatusVisible = true;
            IsAuthSuccess = false;
        }
    }

    /// <summary>
    /// The check marshals itself to the UI thread with Dispatcher.Invoke, so Task.Run keeps the
    /// caller from blocking while it waits for that thread.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() {
        return Task.Run(CanMoveToNextPageInternal);
    }

    private int GetTimelineColor() {
        if (State.EditedTimeline != null) {
            return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }
        // New timelines get the colour built from RGB 230, 75, 0.
        return ColorHelper.RgbValuesToColor(230, 75, 0);
    }

    /// <summary>
    /// There is no next page; IsLastPage makes this the final step, so saving happens in the
    /// move-next check.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() {
        return null;
    }

    public override bool IsLastPage => true;

    private bool CanMoveToNextPageInternal() {
        return Application.Current.Dispatcher.Invoke(() => {
            // Empty or non-integer text, such as "abc" or "1.5", is reset to "60"; any text that
            // int.TryParse accepts is kept as it is.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                UpdateInterval = "60";

            // Without a successful test the page stays open and shows the connection status.
            if (!IsAuthSuccess) {
                ConnectionStatusVisible = true;
                return false;
            }
            SaveTimeline();
            return true;
        });
    }

    private void SaveTimeline() {
        // An edited timeline is updated in place; otherwise a new one comes from the factory
        // registered for the timeline and source type names.
        var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline
            ?? _timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName));
        timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        timeline.SourceAddress = "";
        timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Exchange_Calendar_Timeline"] : Title;
        // UpdateInterval was checked in CanMoveToNextPageInternal just before this call, so
        // int.Parse receives integer text here.
        timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
        timeline.Color = GetTimelineColor();
        // Credentials come from the calendar service, not from fields of this page.
        _office365CalendarService.CopyCredentialsTo(timeline);

        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);
    }
}
