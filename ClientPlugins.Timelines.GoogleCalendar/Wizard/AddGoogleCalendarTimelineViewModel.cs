/*
 * Provides a single wizard page that connects ManicTime to a Google account and saves a Google
 * Calendar timeline with the calendars the user ticks. For a new timeline, Authorize obtains an
 * OAuth credential through GoogleCalendarService under a freshly generated key, then loads that
 * account's calendar list. For an existing timeline, OnViewLoaded loads its list right away under
 * the timeline's own key, pre-ticks the saved calendars and disables authorization.
 * CanMoveToNextPage then writes the name, the update interval and the ticked calendar IDs into the
 * wizard state. OnCancel can abort an authorization that is still running.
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

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly GoogleCalendarService _googleCalendarService;
    /// <summary>
    /// Generated once per view model, so the credential request, the calendar list and the created
    /// timeline all use this same key.
    /// </summary>
    private readonly string _newTimelineKey = Guid.NewGuid().ToString();
    private DelegateCommand _authorizeCommand;
    private string _title;
    private bool _connectionStatusVisible;
    private Exception _error;
    private GoogleCalendarListItem[] _calendarList;
    private bool _calendarListVisible;
    private string _connectionErrorHelpTopic;
    /// <summary>
    /// Set only by ConnectAsync and cleared when authorization fails; a new timeline can be saved
    /// only while this is non-null.
    /// </summary>
    private Google.Apis.Auth.OAuth2.UserCredential? _credential;
    /// <summary>
    /// Non-null only while Authorize is awaiting ConnectAsync, which is how OnCancel tells whether
    /// an authorization is running.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    public DelegateCommand AuthorizeCommand
    {
        get => _authorizeCommand;
        private set => _authorizeCommand = value;
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged();
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value) return;
            _connectionStatusVisible = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    /// <summary>
    /// The setter shows an error dialog for every new value it receives, then re-raises
    /// ConnectionSuccessful.
    /// </summary>
    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value) return;
            _error = value;
            ViewHelper.ShowError(WindowHost, _error!);
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => _calendarList;
        set
        {
            if (_calendarList == value) return;
            _calendarList = value;
            OnPropertyChanged();
        }
    }

    public bool CalendarListVisible
    {
        get => _calendarListVisible;
        set
        {
            if (_calendarListVisible == value) return;
            _calendarListVisible = value;
            OnPropertyChanged();
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => _connectionErrorHelpTopic;
        set
        {
            if (_connectionErrorHelpTopic == value) return;
            _connectionErrorHelpTopic = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True when editing an existing timeline or after authorization succeeded, and only as long as
    /// no error is recorded.
    /// </summary>
    public bool ConnectionSuccessful =>
        (State.EditedTimeline != null || _credential != null) && Error == null;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        _timelineFactory = timelineFactory;
        _googleCalendarService = googleCalendarService;
        Name = Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"];
        Title = Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    /// <summary>
    /// Runs as async void, so exceptions are caught here and routed to Error instead of escaping.
    /// </summary>
    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        var isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"]
                : State.EditedTimeline.DisplayName;
            try
            {
                await RefreshCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }
        // Existing timelines keep their stored key and credential, so re-authorizing is offered
        // only for new ones.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    private async void Authorize()
    {
        try
        {
            try
            {
                // Clears the backing field directly, bypassing the Error setter, so no dialog or
                // notification fires; ConnectionSuccessful is raised at the end of this method
                // instead.
                _error = null;
                IsRefreshing = true;
                ShowCancelButton = true;
                _cancellationTokenSource = new CancellationTokenSource();

                await ConnectAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                _credential = null;
                Error = ex;
            }
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            _cancellationTokenSource = null;
        }

        // Runs even after a cancelled or failed authorization, using the new key.
        try
        {
            await RefreshCalendarList();
        }
        catch (Exception ex)
        {
            Error = ex;
        }

        // Needed because clearing _error above bypassed the setter's notification.
        OnPropertyChanged("ConnectionSuccessful");
        ConnectionStatusVisible = true;
    }

    private async Task RefreshCalendarList()
    {
        // Casting a null EditedTimeline yields null, which selects the new-timeline branch.
        var timeline = (GoogleCalendarTimeline)State.EditedTimeline!;
        if (timeline == null)
        {
            CalendarList = await _googleCalendarService.GetCalendarList(_newTimelineKey);
        }
        else
        {
            CalendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);
            // Pre-ticks the saved calendars, e.g. saved IDs {a, c} against listed {a, b, c} tick a
            // and c.
            if (timeline.CalendarsToShow != null)
                CalendarList.Each(item =>
                {
                    if (timeline.CalendarsToShow.Contains(item.Id))
                        item.IsChecked = true;
                });
        }
        CalendarListVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // The body is marshalled synchronously onto the UI dispatcher from a pool task, so bound
        // properties and State change on the UI thread.
        return await Task.Factory.StartNew(() =>
            Application.Current.Dispatcher.Invoke(SaveTimeline)
        );

        bool SaveTimeline()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Returns false without an error message when no authorization has succeeded yet.
                if (_credential == null)
                    return false;

                timeline = (GoogleCalendarTimeline)_timelineFactory.Create(typeof(GoogleCalendarActivityFetcher).AssemblyQualifiedName!, typeof(GoogleCalendarActivityVisualizer).AssemblyQualifiedName!);
                timeline.SourceAddress = "";
                // Ties the timeline to the credential stored under the same key during Authorize.
                timeline.TimelineKey = _newTimelineKey;
                timeline.SourceTypeName = typeof(GoogleCalendarActivityFetcher).AssemblyQualifiedName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // A list that never loaded is treated as empty and ends up in the error branch below.
            var selectedCalendarIds = (CalendarList ?? []).Where(item => item.IsChecked).ToArray();
            if (!selectedCalendarIds.Any())
            {
                Error = new ArgumentException(Texts.MustSelectAtLeastOneCalendar);
                // Re-shows the status area that was hidden at the start of SaveTimeline, so the
                // error stays visible.
                ConnectionStatusVisible = true;
                return false;
            }

            // Only ticked items are kept, e.g. three listed calendars with two ticked give two
            // IDs.
            timeline.CalendarsToShow = selectedCalendarIds.Select(item => item.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }
    }

    /// <summary>
    /// No further page follows, which matches IsLastPage being true.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // With no authorization in progress this returns before requesting close.
        if (_cancellationTokenSource == null) return;
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
        OnCloseRequested(MessageButtons.Cancel);
    }

    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        // Stores the credential under _newTimelineKey; a null result leaves ConnectionSuccessful
        // false.
        _credential = await _googleCalendarService.GetCredentialsAsync(_newTimelineKey, cancellationToken);
        return _credential != null;
    }
}
