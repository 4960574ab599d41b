/*
 * A wizard page where the user picks Outlook calendar folders, a display name, an update interval
 * in seconds and whether categories are used, then creates or updates a calendar timeline from
 * those choices. When the view loads, the folder list is read from the importer, a single folder
 * is checked automatically, and an edited timeline's calendars and settings are restored. Moving
 * on runs on the UI dispatcher: it repairs the interval text, then SelectedCalendarCheck builds
 * the timeline, imports today's events and adds or updates the timeline in the shared wizard
 * state. This is the last page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using static Finkit.ManicTime.Shared.Clock;
using WebTopics = Finkit.ManicTime.Common.WebTopics;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly ITimelineEntityFactory timelineEntityFactory;
	private readonly GlobalAppSettings globalAppSettings;

	private string updateInterval;

	public string UpdateInterval
	{
		get => this.updateInterval;
		set
		{
			if (this.updateInterval == value)
			{
				return;
			}

			this.updateInterval = value;
			this.OnPropertyChanged(nameof(this.UpdateInterval));
		}
	}

	private string title;

	public string Title
	{
		get => this.title;
		set
		{
			if (this.title == value)
			{
				return;
			}

			this.title = value;
			this.OnPropertyChanged(nameof(this.Title));
		}
	}

	private List<OutlookCalendarModelItem> outlookCalendars;

	public List<OutlookCalendarModelItem> OutlookCalendars
	{
		get => this.outlookCalendars;
		set
		{
			if (this.outlookCalendars == value)
			{
				return;
			}

			this.outlookCalendars = value;

			this.OnPropertyChanged(nameof(OutlookCalendars));
		}
	}
	
	private bool connectionStatusVisible;

	public bool ConnectionStatusVisible
	{
		get => this.connectionStatusVisible;
		set
		{
			if (this.connectionStatusVisible == value)
			{
				return;
			}

			this.connectionStatusVisible = value;
			this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
		}
	}

	private Exception error;

	public Exception Error
	{
		get => this.error;
		set
		{
			if (this.error == value)
			{
				return;
			}

			this.error = value;
			this.OnPropertyChanged(nameof(this.Error));
		}
	}

	/// <summary>
	/// Computed rather than stored, so OnViewLoaded raises its change notification itself after
	/// replacing the list; a null list gives false.
	/// </summary>
	public bool MultipleCalendars => this.OutlookCalendars?.Count > 1;

	private bool useCategories;

	public bool UseCategories
	{
		get => this.useCategories;
		set
		{
			if (this.useCategories == value)
			{
				return;
			}

			this.useCategories = value;
			this.OnPropertyChanged(nameof(this.UseCategories));
		}
	}

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
		ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		this.timelineFactory = timelineFactory;
		this.timelineEntityFactory = timelineEntityFactory;
		this.globalAppSettings = globalAppSettings;

		this.Name = Translation.Current["Outlook"];
		this.Title = Translation.Current["Outlook"];
		// The interval is kept as text for binding and read as seconds, so "60" becomes a
		// one-minute TimeSpan when the timeline is built.
		this.UpdateInterval = "60";
		this.HelpTopic = WebTopics.HelpAddOutlookTimeline;
			
		this.UseCategories = true;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);

		var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
		var calendarFolders = outlookCalendarFolders.Select(a => new OutlookCalendarModelItem
		{
			OutlookCalendarFolder = a
		}).ToList();

		this.OutlookCalendars = calendarFolders;

		// With only one folder available it is preselected, so the user can finish without ticking
		// anything.
		if (this.OutlookCalendars.Count == 1)
		{
			this.OutlookCalendars[0].IsChecked = true;
		}

		// When editing, folders whose Id matches a stored calendar id are checked; stored
		// calendars whose folder no longer exists simply stay unchecked and are dropped on save.
		// The cast assumes the edited timeline is an OutlookCalendarTimeline.
		if (this.State.EditedTimeline != null)
		{
			this.OutlookCalendars
				.Where(a => ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars
					.Any(c => c.OutlookCalendarId == a.OutlookCalendarFolder.Id))
				.Each(a => a.IsChecked = true);

			this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["OutlookCalendar"] : this.State.EditedTimeline.DisplayName;
			// TotalSeconds is a double, so a 90-second interval shows as "90", which parses back
			// as an int.
			this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
			this.UseCategories = ((OutlookCalendarTimeline)this.State.EditedTimeline).UseCategories;
		}

		this.OnPropertyChanged(nameof(this.MultipleCalendars));
	}

	/// <summary>
	/// The checks run inside Dispatcher.Invoke because they set bound properties; Task.Run only
	/// keeps the caller's await from blocking.
	/// </summary>
	public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
	{
		// Empty or non-integer text such as "1h" is reset to "60", so the int.Parse in
		// SelectedCalendarCheck receives a number.
		if (string.IsNullOrEmpty(this.UpdateInterval)
			|| !int.TryParse(this.UpdateInterval, out _))
		{
			this.UpdateInterval = "60";
		}
			
		if (this.SelectedCalendarCheck())
		{
			return true;
		}

		// Reached when no calendar is checked or building the timeline threw; in the second case
		// Error holds the exception.
		this.ConnectionStatusVisible = true;
		return false;
	}));

	/// <summary>
	/// Editing keeps a calendar's existing colour; calendars that are new to the timeline get the
	/// default RGB 86, 161, 255. SingleOrDefault throws if two stored entries share an id, and that
	/// exception is caught by SelectedCalendarCheck.
	/// </summary>
	private int GetBackgroundColorOfExistingOutlookCalendar(string originalId)
	{
		if (this.State.EditedTimeline != null)
		{
			var connectedCalendar = ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars
				.SingleOrDefault(a => a.OutlookCalendarId == originalId);

			if (connectedCalendar != null)
			{
				return connectedCalendar.Color;
			}
		}

		return ColorHelper.RgbValuesToColor(86, 161, 255);
	}

	private bool SelectedCalendarCheck()
	{
		try
		{
			var selectedCalendars = this.OutlookCalendars
				.Where(a => a.IsChecked)
				.Select(a => new OutlookCalendar()
				{
					Name = a.OutlookCalendarFolder.Name,
					OutlookCalendarId = a.OutlookCalendarFolder.Id,
					Color = this.GetBackgroundColorOfExistingOutlookCalendar(a.OutlookCalendarFolder.Id)
				})
				.ToList();


			// With nothing checked the method returns before any timeline is created or changed.
			if (selectedCalendars.Count == 0)
			{
				return false;
			}

			OutlookCalendarTimeline timeline;
			if (this.State.EditedTimeline == null)
			{
				// A new timeline comes from the factory by type and source name; an edited one is
				// changed in place below.
				timeline = (OutlookCalendarTimeline)this.timelineFactory.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, OutlookCalendarLoaderPlugin.SourceTypeName);
				timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
			}
			else
			{
				timeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
			}

			timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["Outlook"] : this.Title;
			timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval) ? 60 : int.Parse(this.UpdateInterval));
			timeline.SourceAddress = "";
			timeline.OutlookCalendars = selectedCalendars;
			timeline.UseCategories = this.UseCategories;
			
			// Today's events are imported with both date bounds set to today and the configured
			// day-start shift; if this throws, the catch stores the exception in Error and the
			// page does not advance.
			OutlookCalendarImporter.GetEvents(selectedCalendars, this.UseCategories,
				() => this.timelineEntityFactory.Create<Group>(timeline),
				() => this.timelineEntityFactory.Create<Activity>(timeline), Now().Date,
				Now().Date, this.globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan());

			// Whether the timeline was new decides between adding it to the wizard state and
			// updating the existing entry.
			if (this.State.EditedTimeline == null)
			{
				this.State.AddTimeline(timeline);
			}
			else
			{
				this.State.UpdateTimeline(timeline);
			}
		}
		catch (Exception ex)
		{
			this.Error = ex;

			return false;
		}

		return true;
	}

	/// <summary>
	/// With no following page and IsLastPage true, leaving this page ends the wizard.
	/// </summary>
	public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
	public override bool IsLastPage => true;
}
