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
    private readonly ITimelineFactory fo;
    private readonly GoogleCalendarService fp;
    private readonly string fy = Guid.NewGuid().ToString();
    private DelegateCommand fq;
    private string fr;
    private bool fs;
    private Exception ft;
    private GoogleCalendarListItem[] fu;
    private bool fv;
    private string fw;
    private Google.Apis.Auth.OAuth2.UserCredential? fx;
    private CancellationTokenSource? fz;

    public DelegateCommand AuthorizeCommand
    {
        get => fq;
        private set => fq = value;
    }

    public string Title
    {
        get => fr;
        set
        {
            if (fr == value) return;
            fr = value;
            OnPropertyChanged();
        }
    }

    public bool ConnectionStatusVisible
    {
        get => fs;
        set
        {
            if (fs == value) return;
            fs = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public Exception Error
    {
        get => ft;
        set
        {
            if (ft == value) return;
            ft = value;
            ViewHelper.ShowError(WindowHost, ft!);
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => fu;
        set
        {
            if (fu == value) return;
            fu = value;
            OnPropertyChanged();
        }
    }

    public bool CalendarListVisible
    {
        get => fv;
        set
        {
            if (fv == value) return;
            fv = value;
            OnPropertyChanged();
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => fw;
        set
        {
            if (fw == value) return;
            fw = value;
            OnPropertyChanged();
        }
    }

    public bool ConnectionSuccessful =>
        (State.EditedTimeline != null || fx != null) && Error == null;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        fo = timelineFactory;
        fp = googleCalendarService;
        Name = Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"];
        Title = Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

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
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    private async void Authorize()
    {
        try
        {
            try
            {
                ft = null;
                IsRefreshing = true;
                ShowCancelButton = true;
                fz = new CancellationTokenSource();

                await ConnectAsync(fz.Token);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                fx = null;
                Error = ex;
            }
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            fz = null;
        }

        try
        {
            await RefreshCalendarList();
        }
        catch (Exception ex)
        {
            Error = ex;
        }

        OnPropertyChanged("ConnectionSuccessful");
        ConnectionStatusVisible = true;
    }

    private async Task RefreshCalendarList()
    {
        var timeline = (GoogleCalendarTimeline)State.EditedTimeline!;
        if (timeline == null)
        {
            CalendarList = await fp.GetCalendarList(fy);
        }
        else
        {
            CalendarList = await fp.GetCalendarList(timeline.TimelineKey);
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
        return await Task.Factory.StartNew(() =>
            Application.Current.Dispatcher.Invoke(SaveTimeline)
        );

        bool SaveTimeline()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                if (fx == null)
                    return false;

                timeline = (GoogleCalendarTimeline)fo.Create(typeof(GoogleCalendarActivityFetcher).AssemblyQualifiedName!, typeof(GoogleCalendarActivityVisualizer).AssemblyQualifiedName!);
                timeline.SourceAddress = "";
                timeline.TimelineKey = fy;
                timeline.SourceTypeName = typeof(GoogleCalendarActivityFetcher).AssemblyQualifiedName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["GoogleCalendar_WizardPageNameAddGoogleTimeline"] : Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            var selectedCalendarIds = (CalendarList ?? []).Where(item => item.IsChecked).ToArray();
            if (!selectedCalendarIds.Any())
            {
                Error = new ArgumentException(Texts.MustSelectAtLeastOneCalendar);
                ConnectionStatusVisible = true;
                return false;
            }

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

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        if (fz == null) return;
        fz.Cancel();
        fz.Dispose();
        OnCloseRequested(MessageButtons.Cancel);
    }

    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        fx = await fp.GetCredentialsAsync(fy, cancellationToken);
        return fx != null;
    }
}
