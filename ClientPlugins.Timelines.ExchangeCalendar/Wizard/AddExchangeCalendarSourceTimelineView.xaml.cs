/*
 * Wizard page view and view model that set up an Office 365 calendar timeline and check that the
 * account can be reached before the wizard finishes. When an existing timeline is edited, loading
 * the page copies its title, update interval and stored token into the model and starts a
 * connection check at once. The check, started by that load or by the test-connection command,
 * refreshes a token and then reads today's calendar items, reporting the result through
 * IsAuthSuccess or Error. Finishing runs on the UI dispatcher, fixes an invalid interval and then
 * requires a passing connection test.
 */
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Windows;
using System.Threading;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	/// <summary>
	/// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
	/// </summary>
	public partial class AddExchangeCalendarSourceTimelineView : ViewControl
	{
		public AddExchangeCalendarSourceTimelineView()
		{
			InitializeComponent();
		}
	}

	public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _office365CalendarService;
		private readonly IPE _ipe;
		private readonly GlobalAppSettings _globalAppSettings;
		/// <summary>
		/// Set true only when an existing timeline is loaded for editing. Its negation is passed to
		/// the silent token refresh, so a new timeline refreshes with true and an edited one with
		/// false.
		/// </summary>
		private bool _hasCache = false;
		/// <summary>
		/// Exists only while a check runs: each check creates it and its finally block clears it,
		/// so OnCancel can tell whether a check is in progress.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		public DelegateCommand TestConnectionCommand { get; set; }
		/// <summary>
		/// Holds a number of seconds as text and starts at "60".
		/// </summary>
		public string UpdateInterval
		{
			get => _updateInterval;
			set
			{
				if (_updateInterval == value)
					return;

				_updateInterval = value;
				OnPropertyChanged("UpdateInterval");
			}
		}

		private string _updateInterval;
		public string Title
		{
			get => _title;
			set
			{
				if (_title == value)
					return;

				_title = value;
				OnPropertyChanged("Title");
			}
		}

		private string _title;
		public bool ConnectionStatusVisible
		{
			get => _connectionStatusVisible;
			set
			{
				if (_connectionStatusVisible == value)
					return;

				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
			}
		}

		private bool _connectionStatusVisible;
		public bool IsAuthSuccess
		{
			get => _isAuthSuccess;
			set
			{
				if (_isAuthSuccess == value)
					return;

				_isAuthSuccess = value;
				OnPropertyChanged("IsAuthSuccess");
			}
		}

		private bool _isAuthSuccess;
		public Exception Error
		{
			get => _error;
			set
			{
				if (_error == value)
					return;

				_error = value;
				OnPropertyChanged("Error");
			}
		}

		private Exception _error;
		public string ConnectionErrorHelpTopic
		{
			get => _connectionErrorHelpTopic;
			set
			{
				if (_connectionErrorHelpTopic == value)
					return;

				_connectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		private string _connectionErrorHelpTopic;

		public AddExchangeCalendarSourceTimelineViewModel(
			ITimelineFactory timelineFactory,
			ITimelineEntityFactory timelineEntityFactory,
			Office365Credentials credentials,
			Office365Authentication authentication,
			Office365CalendarService office365CalendarService,
			IPE ipe,
			GlobalAppSettings globalAppSettings)
		{
			_timelineFactory = timelineFactory;
			_timelineEntityFactory = timelineEntityFactory;
			_credentials = credentials;
			_authentication = authentication;

			_office365CalendarService = office365CalendarService;

			_ipe = ipe;

			_globalAppSettings = globalAppSettings;

			Name = Translation.Current["Exchange; timeline default name"];
			Title = Translation.Current["Exchange; timeline default name"];
			UpdateInterval = "60";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;

			IsAuthSuccess = false;

			TestConnectionCommand = new DelegateCommand(DoAuthenticationWithStatus)
			{
				CanExecute = true
			};

			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			if (base.State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName) ? Translation.Current["Exchange; timeline default name"] : base.State.EditedTimeline.DisplayName;
				// TotalSeconds is written without a unit, so an interval of two minutes becomes
				// "120".
				UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
				// Assumes the edited timeline is an ExchangeCalendarTimeline; any other type
				// throws here.
				var timeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
				// Stored credentials are copied into the shared credentials object only when the
				// timeline already has an access token.
				if (timeline.AccessToken != null)
					_credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
				_hasCache = true;
				DoAuthenticationWithStatus();
			}
		}

		/// <summary>
		/// Being async void, it returns to its caller at the first await. Every exception is caught
		/// here and shown through Error and ConnectionStatusVisible rather than rethrown.
		/// </summary>
		private async void DoAuthenticationWithStatus()
		{
			try
			{
				// Clears the last result and hides the status panel, so a repeated test starts
				// blank while the refresh indicator and cancel button show.
				Error = null;
				ConnectionStatusVisible = false;
				IsRefreshing = true;
				ShowCancelButton = true;

				_cancellationTokenSource = new CancellationTokenSource();
				// ConfigureAwait(false) lets the remaining steps, including the property setters,
				// continue on a thread other than the caller's.
				await _authentication
					.RefreshTokenSilentlyAsync(!_hasCache, _cancellationTokenSource.Token)
					.ConfigureAwait(false);

				// Reads one day of items, today to today, so a bad token or failed request throws
				// before success is reported.
				await _office365CalendarService
					.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

				IsAuthSuccess = true;
			}
			catch (Exception e)
			{
				// On failure the status panel shows the error, which is also written to the
				// application log.
				Error = e;
				ApplicationLog.WriteError(e);
				IsAuthSuccess = false;
				ConnectionStatusVisible = true;
			}
			finally
			{
				// Runs on both paths, hiding progress and dropping the token source so a later
				// cancel does nothing.
				ShowCancelButton = false;
				IsRefreshing = false;
				_cancellationTokenSource = null;
			}
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage => true;

		/// <summary>
		/// When no check is running, nothing happens here; otherwise the running check is
		/// cancelled, its source disposed and a close with the Cancel result requested.
		/// </summary>
		protected override void OnCancel()
		{
			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
				base.OnCloseRequested(MessageButtons.Cancel);
			}
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// The work runs on a worker task that then blocks on the UI dispatcher for the actual
			// checks.
			return Task.Run(() => MoveToNextPage());
		}

		bool MoveToNextPage()
		{
			return Application.Current.Dispatcher.Invoke(() =>
			{
				// Text that does not parse as an int, such as "" or "1h", is reset to "60"; "-5"
				// parses and is kept.
				if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
					UpdateInterval = "60";
				// The wizard may finish only when the connection test passes; otherwise the status
				// panel is shown and it stays on this page.
				if (doTestConnection())
					return true;

				ConnectionStatusVisible = true;

				return false;
			});
		}

		/// <summary>
		/// Returns the edited timeline's own colour, or for a new timeline one built from the RGB
		/// bytes 0xFF, 0x94, 0x33.
		/// </summary>
		private int GetColor()
		{
			var timeline = State.EditedTimeline != null
				? (ExchangeCalendarTimeline)State.EditedTimeline
				: null;

			return timeline != null
				? timeline.Color
				: ColorHelper.RgbValuesToColor(0xFF, 0x94, 0x33);
		}
	}

}
