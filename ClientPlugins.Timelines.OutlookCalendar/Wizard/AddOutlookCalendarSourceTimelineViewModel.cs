/*
 * Runs the single-page wizard for an Outlook calendar timeline. On load, it reads the local
 * Outlook calendar folders and checks those the edited timeline already shows. On Next, it writes
 * the checked folders and the categories flag into the edited or a new timeline, keeping the
 * colours of folders that were already chosen. A failure while reading folders is logged and
 * exposed through Error, which leaves nothing to check.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Lists the local Outlook's calendar folders, checked for the edited timeline's calendars, and
/// creates or updates the timeline with the checked ones.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory _timelineFactory;
	/// <summary>
	/// Starts empty, so if reading the folders fails, saving finds nothing checked and refuses.
	/// </summary>
	private OutlookCalendarModelItem[] _calendars = Array.Empty<OutlookCalendarModelItem>();
	/// <summary>
	/// True for a new timeline. OnViewLoaded copies the edited timeline's value over it.
	/// </summary>
	private bool _useCategories = true;
	private Exception _error;

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
	{
		_timelineFactory = timelineFactory;
		// The translated default timeline name.
		Name = Translation.Current["Outlook; timeline default name"];
	}

	public OutlookCalendarModelItem[] Calendars
	{
		get => _calendars;
		set { _calendars = value; OnPropertyChanged(); }
	}

	public bool UseCategories
	{
		get => _useCategories;
		set { _useCategories = value; OnPropertyChanged(); }
	}

	public Exception Error
	{
		get => _error;
		set { _error = value; OnPropertyChanged(); }
	}

	/// <summary>
	/// Each load reads the folders again and rebuilds the check states from the saved timeline, so
	/// any unsaved checks are discarded.
	/// </summary>
	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
		if (timeline != null)
			UseCategories = timeline.UseCategories;
		try
		{
			Calendars = OutlookCalendarImporter.GetAllCalendarFolders()
				.Select(folder => new OutlookCalendarModelItem
				{
					OutlookCalendarFolder = folder,
					IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
				})
				.ToArray();
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
			Error = e;
		}
	}

	/// <summary>
	/// SaveTimeline runs on the UI thread through Dispatcher.Invoke. The pool thread blocks until
	/// it returns, and the task completes with its answer.
	/// </summary>
	public override Task<bool> CanMoveToNextPage() =>
		Task.Run(() => Application.Current.Dispatcher.Invoke(SaveTimeline));

	private bool SaveTimeline()
	{
		var checkedFolders = Calendars.Where(item => item.IsChecked).Select(item => item.OutlookCalendarFolder).ToArray();
		// With no folder checked, the wizard stays on this page.
		if (checkedFolders.Length == 0)
			return false;

		// For a new timeline, the factory's timeline must have a non-null OutlookCalendars,
		// because the colour lookup below reads it.
		var timeline = (OutlookCalendarTimeline)State.EditedTimeline
			?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName);
		timeline.UseCategories = UseCategories;
		// Only checked folders are kept. A folder already on the timeline keeps its colour,
		// matched by id, and a new folder gets a colour generated from its name.
		timeline.OutlookCalendars = checkedFolders
			.Select(folder => new OutlookCalendar
			{
				Name = folder.Name,
				OutlookCalendarId = folder.Id,
				Color = timeline.OutlookCalendars.FirstOrDefault(c => c.OutlookCalendarId == folder.Id)?.Color
					?? RandomColorGenerator.GetRandomColor(folder.Name)
			})
			.ToList();

		// A new timeline is added to the state, and an edited one is updated.
		if (State.EditedTimeline == null)
			State.AddTimeline(timeline);
		else
			State.UpdateTimeline(timeline);
		return true;
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

	/// <summary>
	/// This is the wizard's only page, so there is no next page.
	/// </summary>
	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
	}
}
