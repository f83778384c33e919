/*
 * Runs the main WPF page of a mail migration client. The page shows a preparing checklist of five
 * pre-checks and a switching panel that follows App.state, and it starts the migration itself.
 * BeginPreparingSequence runs on RePreparingBgWorker and, when the Outlook check succeeds, starts
 * ProfileSelectionBgWorker; credential, autodiscover and profile-creation results arrive as
 * IClientActions events. Every checklist change goes through SetPrecheckPanelState, which also
 * records the step's ActionState in ClientStateData so that InitializePageState can restore it. A
 * one-minute app-watch timer refreshes the display and calls CheckForMigration, which can lead
 * through a countdown or Migrate Now to StartMigrationWorker; only one migrationWork runs until
 * MigrationEnded clears _migrationStarted. Workers, timers, their flags and the countdown are
 * static, so every MainPage instance shares them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.ComponentModel.Design;
using System.Collections.ObjectModel;
using System.Resources;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.SelleNo.ViewModel;
using BravoTro.MigrationAssistant.ClientFramework;
using MigrationEngine;
using MigrationEngine.Arguments;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using SelleNo;

namespace BravoTro.MigrationAssistant.SelleNo {
	/// <summary>
	/// Interaction logic for MainPage.xaml
	/// </summary>
	public partial class MainPage : Page {
		#region Background worker per page
		/// <summary>
		/// Workers are static and created on first use. Each page constructor attaches its handlers
		/// to these same instances, after taking off those of the page before it.
		/// </summary>
		private static BackgroundWorker _migrationBgWorker;
		/// <summary>
		/// Records whose handlers are attached to the shared workers, so the next constructor can
		/// remove exactly those delegates; -= only removes a delegate with the same target instance
		/// and method.
		/// </summary>
		private static MainPage _workerEventsPage;
		/// <summary>
		/// Because this worker is static it outlives any page, so IsBusy read through it also
		/// reflects a migration started by an earlier MainPage.
		/// </summary>
		private static BackgroundWorker MigrationBgWorker {
			get {
				if (_migrationBgWorker == null)
					_migrationBgWorker = new BackgroundWorker();

				return _migrationBgWorker;
			}
		}
		private static BackgroundWorker _profileSelectionBgWorker;
		/// <summary>
		/// Runs ProfileSelectionWork; BeginPreparingSequence starts it only after the Outlook
		/// compatibility row reaches Success, and only when it is not already busy.
		/// </summary>
		private static BackgroundWorker ProfileSelectionBgWorker {
			get {
				if (_profileSelectionBgWorker == null)
					_profileSelectionBgWorker = new BackgroundWorker();

				return _profileSelectionBgWorker;
			}
		}
		private static BackgroundWorker _rePreparingBgWorker;
		/// <summary>
		/// Runs CheckPreparingItems, which is the whole preparing sequence. Page_Loaded,
		/// _FixedPreparingError and RefreshButton_Click each start it and each skips the start
		/// while it is busy, because RunWorkerAsync on a busy BackgroundWorker throws
		/// InvalidOperationException.
		/// </summary>
		private static BackgroundWorker RePreparingBgWorker {
			get {
				if (_rePreparingBgWorker == null)
					_rePreparingBgWorker = new BackgroundWorker();

				return _rePreparingBgWorker;
			}
		}
		private static BackgroundWorker _retryAutodiscoverBgWorker;
		/// <summary>
		/// Runs a single autodiscover re-check for RetryAutodiscoverButton_Click; its completion
		/// handler clears the wait cursor that the click set.
		/// </summary>
		private static BackgroundWorker RetryAutodiscoverBgWorker {
			get {
				if (_retryAutodiscoverBgWorker == null)
					_retryAutodiscoverBgWorker = new BackgroundWorker();

				return _retryAutodiscoverBgWorker;
			}
		}
		#endregion
		#region Timers and timer locks
		/// <summary>
		/// AppWatch timer to watch App and Migration status of app that happen on polling
		/// </summary>
		private static System.Timers.Timer appWatchTimer;
		/// <summary>
		/// Read and written under _AppWatchTimerLock by start, stop and tick; a tick that finds it
		/// false only logs a warning, so a stop takes effect even when a tick is already pending.
		/// </summary>
		private static volatile bool _AppWatchTimerActive = false;
		private static object _AppWatchTimerLock = new object();

		/// <summary>
		/// Migration countdown timer ticks off the time prior to migration start
		/// </summary>
		private static System.Timers.Timer migrationCountdownTimer;
		/// <summary>
		/// Kept apart from migrationCountdownTimer being non-null: StopMigrationCountdown clears
		/// both, and IsMigrationCountdownActive requires both.
		/// </summary>
		private static volatile bool _MigrationCountdownTimerActive = false;
		/// <summary>
		/// This is static, like the countdown timer, so every page reads and postpones the same
		/// count that the tick handler decrements.
		/// </summary>
		private static int secondsRemaining = 0;
		/// <summary>
		/// Serializes StartMigrationCountdownTimer and StopMigrationCountdown; the tick handler and
		/// PostponeButton_Click change secondsRemaining without taking it.
		/// </summary>
		private static object _MigrationCountdownTimerLock = new object();

		/// <summary>
		/// Countdown timer to detect if an activity hangs
		/// </summary>
		private static System.Timers.Timer activityLoggingTimer;
		/// <summary>
		/// Set and cleared under _ActivityLoggingTimerLock; a second start while it is true only
		/// updates the activity name and start time.
		/// </summary>
		private static volatile bool _ActivityLoggingTimerActive = false;
		private static object _ActivityLoggingTimerLock = new object();

		/// <summary>
		/// Besides its stated use, this 60 is the divisor UpdateTimeRemainingText uses to split
		/// secondsRemaining into minutes and seconds. It is also the modulus that limits the
		/// busy-tick log in appWatch_Tick to minute 0 of each hour.
		/// </summary>
		private const int minutesDefaultToWaitForPatchInstallation = 60;
		private const int minutesDefaultToWaitForPatchInstallationOverdue = 10;
		#endregion
		#region Private Variables
		///<summary>ClientOperations to perform actions on the AppServer</summary>
		private IClientOperations _clientOperations;
		///<summary>ClientActions to perform actions on local machine</summary>
		private IClientActions _clientActions;
		/// <summary>
		/// Used only to set forceVersionCheck, which CheckOutlookVersionChangeNextPollTick raises
		/// after the About and Help dialogs.
		/// </summary>
		private IClientPolling _clientPolling;
		/// <summary>
		/// Source of the unsupported-Outlook event and of local checks: root certificates, Outlook
		/// and Windows patches, desktop lock, screen saver and DNS flush.
		/// </summary>
		private ISharedOperations _sharedOperations;
		/// <summary>
		/// Object holding the data displayed in the 'milestone' queue.
		/// </summary>
		private ObservableCollection<MilestoneArgs> _milestones = new ObservableCollection<MilestoneArgs>();
		/// <summary>
		/// Also the page's DataContext. It holds the progress lines built by
		/// _migrationEngine_OnUpdate and the multi-store warning values set when the migration
		/// completes.
		/// </summary>
		private readonly MainPageViewModel _viewModel = new MainPageViewModel();
		/// <summary>
		/// Per page instance, so a given page sends the hung-activity issue report at most once
		/// even though the activity timer keeps firing.
		/// </summary>
		private volatile bool hungIssueSent = false;
		#endregion
		#region Backing Variables
		/// <summary>
		/// True from a successful StartMigrationWorker until MigrationEnded, and always changed
		/// under _migrationWorkerAsyncLock. This means the countdown, Migrate Now and the
		/// direct-start flag can't all launch migrationWork at once.
		/// </summary>
		private static volatile bool _migrationStarted = false;
		private static object _migrationWorkerAsyncLock = new object();
		#endregion
		#region MainPage Properties
		/// <summary>
		/// Forwards to the App instance, so static members such as AddToDetailedResults and the
		/// worker body write to one shared results object.
		/// </summary>
		private static DetailedResults AppDetailedMigrationResults {
			get { return ((App)App.Current).DetailedMigrationResults; }
			set { ((App)App.Current).DetailedMigrationResults = value; }
		}
		/// <summary>
		/// An instance field, but it is only read when the countdown timer is created and when the
		/// first tick is logged, so every page uses the same 300.
		/// </summary>
		private int DEFAULT_SECONDS_MIGRATION_COUNTDOWN = 5 * 60; // 5 minutes in seconds
		/// <summary>
		/// Requires both the flag and a live timer; if either is missing,
		/// StartMigrationCountdownTimer treats the countdown as stopped and starts one.
		/// </summary>
		private bool IsMigrationCountdownActive {
			get { return MainPage._MigrationCountdownTimerActive && MainPage.migrationCountdownTimer != null; }
		}
		/// <summary>
		/// A static pair written by StartActivityLoggingTimer and read on each activity tick to
		/// work out how long the named activity has run.
		/// </summary>
		private static string activityInProgress = Common.Properties.Resources.Shared_NA;
		private static DateTime activityStartTime = DateTime.MaxValue;
		#endregion
		/// <summary>
		/// Stores the four services and subscribes to the engine and pre-check events. It then
		/// moves the shared workers' handlers to this page, restores state and starts the app-watch
		/// timer. Any exception is logged and sent as an issue note instead of being thrown, so a
		/// partly built page can still be shown.
		/// </summary>
		public MainPage(IClientOperations clientOperations, IClientActions clientActions, IClientPolling clientPolling, ISharedOperations sharedOperations) {
			try {
				_clientOperations = clientOperations;
				_clientActions = clientActions;
				_clientPolling = clientPolling;
				_sharedOperations = sharedOperations;

				ClientAppLogging.Log("MainPage: Constructor called!", System.Diagnostics.TraceEventType.Verbose);
				this.InitializeComponent();

				//We need this for the cleanup button on "events"
				this.DataContext = _viewModel;

				this.PrivacyPolicyMenuItem.Visibility = Visibility.Visible;
				this.AboutMenuItem.Visibility = Visibility.Visible;
				
				// Each handler below changes controls only inside Dispatcher.Invoke or
				// BeginInvoke, so it works whichever thread raises the event.
				_clientActions.MigrationEngineProxy.OnUpdate += new EventHandler(_migrationEngine_OnUpdate);
				_clientActions.MigrationEngineProxy.OnMilestone += new EventHandler(_migrationEngine_OnMilestone);
				_clientActions.MigrationEngineProxy.OnMigrationComplete += new EventHandler(_migrationEngine_OnMigrationComplete);
				_clientActions.OnPreparingVerifyPassword += new EventHandler(_precheckVerifyPassword);
				_clientActions.OnPreparingVerifyAutodiscover += new EventHandler(_precheckVerifyAutodiscover);
				_clientActions.OnPreparingProfileCreation += new EventHandler(_precheckProfileCreation);
				_clientActions.OnFixedPreparingError += new EventHandler(_FixedPreparingError);
				_clientActions.OnLargePollingDelay += new EventHandler(_ReceivedLargePollingDelay);
				_sharedOperations.OnUnsupportedOutlookFound += new EventHandler(_sharedOperations_UnsupportedOutlookFound);

				//Add background worker events... (This is *not* set by the Designer, seemingly)
				if (_workerEventsPage != null) {
					// Removing the previous page's delegates first keeps one handler per worker
					// event. Without this, every new MainPage would add another, and a single
					// RunWorkerAsync would run the work once for each page ever constructed.
					MigrationBgWorker.DoWork -= _workerEventsPage.migrationWork;
					ProfileSelectionBgWorker.DoWork -= _workerEventsPage.ProfileSelectionWork;
					ProfileSelectionBgWorker.RunWorkerCompleted -= _workerEventsPage.ProfileSelectionBgWorker_RunWorkerCompleted;
					RePreparingBgWorker.DoWork -= _workerEventsPage.CheckPreparingItems;
					RePreparingBgWorker.RunWorkerCompleted -= _workerEventsPage.RePreparingBgWorker_RunWorkerCompleted;
					RetryAutodiscoverBgWorker.DoWork -= _workerEventsPage.RetryAutodiscoverBgWorker_DoWork;
					RetryAutodiscoverBgWorker.RunWorkerCompleted -= _workerEventsPage.RetryAutodiscoverBgWorker_RunWorkerCompleted;
				}
				_workerEventsPage = this;
				MigrationBgWorker.DoWork += new DoWorkEventHandler(this.migrationWork);
				ProfileSelectionBgWorker.DoWork += new DoWorkEventHandler(this.ProfileSelectionWork);
				ProfileSelectionBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProfileSelectionBgWorker_RunWorkerCompleted);
				RePreparingBgWorker.DoWork += new DoWorkEventHandler(CheckPreparingItems);
				RePreparingBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RePreparingBgWorker_RunWorkerCompleted);
				RetryAutodiscoverBgWorker.DoWork += new DoWorkEventHandler(RetryAutodiscoverBgWorker_DoWork);
				RetryAutodiscoverBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RetryAutodiscoverBgWorker_RunWorkerCompleted);

				//Cleanup background worker events 
				this.Unloaded += new RoutedEventHandler(Progress_Unloaded);

				// InitializePageState may correct App.state, and StartAppWatchTimer refreshes the
				// display and checks for migration at once, so this order makes that first refresh
				// use the corrected state.
				InitializePageState();
				StartAppWatchTimer();
			} catch (Exception e) {
				// The message carries the outer exception and, when present, its inner one; the
				// same text goes to the log and to the issue note.
				string title = "Exception occurred when loading main page";
				string issueMsg = String.Format("Outer: {0}", e);
				string innerExceptionMsg = (e.InnerException == null) ? "" : String.Format(" Inner: {0}", e.InnerException);
				ClientAppLogging.Log(title + ": " + issueMsg + " " + innerExceptionMsg, TraceEventType.Error, 2800001);
				_clientOperations.SendNoteOnIssueReport(title, issueMsg + " " + innerExceptionMsg);
			}
		}

		/// <summary>
		/// Maps a stored ActionState to a row icon. Idle and InProgress both give Waiting, so a
		/// step that was running when the page closed is shown as not started. Problem gives Issues
		/// and Done gives Success.
		/// </summary>
		private PanelState GetPanelStateForActionState(ClientStateData.ActionState actionState) {
			PanelState panelState = PanelState.Waiting;
			switch (actionState) {
				case ClientStateData.ActionState.Idle:
					break;
				case ClientStateData.ActionState.InProgress:
					break;
				case ClientStateData.ActionState.Problem:
					panelState = PanelState.Issues;
					break;
				case ClientStateData.ActionState.Done:
					panelState = PanelState.Success;
					break;
			}
			return panelState;
		}

		/// <summary>
		/// Rebuilds the page from ClientStateData after construction. A signed-out user is sent to
		/// sign-in; otherwise each pre-check row is restored, the inventory, certificate and
		/// Outlook checks run, the state is saved, and App.state is moved out of states the main
		/// page can't resume from. It runs on the UI thread from the constructor, so its sleep and
		/// checks delay the page's first display.
		/// </summary>
		private void InitializePageState() {
			SettingsMenuItem.IsEnabled = true;
			ClientAppLogging.Log(String.Format("MainPage: Display current state '{0}'", App.state), System.Diagnostics.TraceEventType.Verbose);
			var clientStateData = _clientOperations.ClientStateDataInMemory;
			ClientAppLogging.Log(String.Format("MainPage page loaded. MigrationRunning: {0} AppState: {1}", _migrationStarted.ToString(), App.state.ToString()), System.Diagnostics.TraceEventType.Verbose);
			// Returning here leaves every row as the XAML defines it and skips polling
			// registration, the checks and the state corrections below; the constructor still
			// starts the app-watch timer.
			if(!clientStateData.SignedIn) {
				ClientAppLogging.Log("MainPage: go to sign in screen because of user is not signed in.", System.Diagnostics.TraceEventType.Verbose);
				App.NavigateTo<SignInScreen>();
				return;
			}

			ClientAppLogging.Log("MainPage: register polling user with service from InitializePageState.", System.Diagnostics.TraceEventType.Verbose);
			((App)Application.Current).StartServicePollingForUser();
			// The lambda lets the SCM start request a new IoT token from the AppServer for
			// whatever user data it passes in.
			_sharedOperations.StartOutlookAssistantSCMIfNeeded(userData => { return _clientOperations.GetNewIoTToken(userData); });

			// After a completed migration the checklist is left as designed;
			// RefreshCurrentStatusAndMilestoneDisplay alone decides what is visible.
			if (clientStateData.MigrationCompleted) {
				ClientAppLogging.Log("MainPage: Reloaded with Migration completed.", System.Diagnostics.TraceEventType.Verbose);
				return;
			}

			// Each step follows the same pattern: a non-Idle stored state is redrawn with its
			// stored error text, and Idle shows Waiting. Passing clientStateData writes back to
			// the same in-memory object, which is saved once further down.
			var state = clientStateData.OutlookCompatibility;
			if(state != ClientStateData.ActionState.Idle) {
				SetPrecheckPanelState(clientStateData, PrecheckStep.OutlookCompatibility, GetPanelStateForActionState(state), clientStateData.OutlookCompatibilityErrorMessage);
			} else {
				SetPrecheckPanelState(clientStateData, PrecheckStep.OutlookCompatibility, PanelState.Waiting);
			}

			state = clientStateData.ProfileSelection;
			if (state != ClientStateData.ActionState.Idle) {
				SetPrecheckPanelState(clientStateData, PrecheckStep.ProfileSelection, GetPanelStateForActionState(state), clientStateData.ProfileSelectionErrorMessage);
			} else {
				SetPrecheckPanelState(clientStateData, PrecheckStep.ProfileSelection, PanelState.Waiting);
			}

			state = clientStateData.VerifyPassword;
			if (state != ClientStateData.ActionState.Idle) {
				SetPrecheckPanelState(clientStateData, PrecheckStep.CredentialValidation, GetPanelStateForActionState(state), clientStateData.VerifyPasswordErrorMessage);
			} else {
				SetPrecheckPanelState(clientStateData, PrecheckStep.CredentialValidation, PanelState.Waiting);
			}

			state = clientStateData.VerifyAutodiscover;
			if (state != ClientStateData.ActionState.Idle) {
				SetPrecheckPanelState(clientStateData, PrecheckStep.AutodiscoverRoute, GetPanelStateForActionState(state), clientStateData.VerifyAutodiscoverErrorMessage);
			} else {
				SetPrecheckPanelState(clientStateData, PrecheckStep.AutodiscoverRoute, PanelState.Waiting);
			}

			state = clientStateData.ProfileCreation;
			if (state != ClientStateData.ActionState.Idle) {
				// Unlike the other four steps, this call uses the overload that fetches
				// ClientStateDataInMemory itself and saves it to file immediately.
				SetPrecheckPanelState(PrecheckStep.ProfileCreation, GetPanelStateForActionState(state), clientStateData.ProfileCreationErrorMessage);
			} else {
				SetPrecheckPanelState(clientStateData, PrecheckStep.ProfileCreation, PanelState.Waiting);
			}

			// Call AppServer to begin getting the user's Outlook profiles
			ThreadPool.QueueUserWorkItem(msg => {
				_clientOperations.SendPCInventory();
			});

			// Check for presence of Baltimore CyberTrust
			if (!_sharedOperations.IsRootCertificatePresent("CN=Baltimore CyberTrust Root, OU=CyberTrust, O=Baltimore, C=IE")) {
				IssueReport issue = new IssueReport("Baltimore CyberTrust Root Certificate is not present", false);
				_clientOperations.SendIssueReport(issue);
				ClientAppLogging.Log("Baltimore CyberTrust Root Certificate is not present", System.Diagnostics.TraceEventType.Verbose);
				ClientAppLogging.Log("\r\nRoot Certificates:\r\n" + String.Join("\r\n", _sharedOperations.ListOfRootCertificates()) ?? "", System.Diagnostics.TraceEventType.Verbose);
			} else {
				ClientAppLogging.Log("Baltimore CyberTrust Root Certificate is present", System.Diagnostics.TraceEventType.Verbose);
			}

			Thread.Sleep(1000);

			// Without a supported Outlook, the Settings menu is disabled and the compatibility row
			// is redrawn from its stored state and error text.
			if (!_clientOperations.IsSupportedOutlookInstalled()) {
				ClientAppLogging.Log("MainPage: Unsupported or no Outlook.", System.Diagnostics.TraceEventType.Verbose);
				//Generic Error, Outlook is not installed. Cannot complete migration until Outlook is installed.
				SettingsMenuItem.IsEnabled = false;
				SetPrecheckPanelState(clientStateData, PrecheckStep.OutlookCompatibility, GetPanelStateForActionState(clientStateData.OutlookCompatibility), clientStateData.OutlookCompatibilityErrorMessage);
			} else {
				string outlookVersion = null;
				string officeVersion = null;
				// When the installed version differs from the stored one, the new Outlook and
				// Office versions and the UTC save time go into the state, which is written below.
				if (_clientActions.CheckForOutlookVersionChange(clientStateData.OutlookVersion, out outlookVersion, out officeVersion)) {
					//Update the local state
					if(String.IsNullOrEmpty(clientStateData.OutlookVersion)) {
						ClientAppLogging.Log("This is the first pass to get Outlook version and we found that the registry shows version: '" + outlookVersion + "'", System.Diagnostics.TraceEventType.Warning);
					}
					clientStateData.OfficeVersion = officeVersion;
					clientStateData.OutlookVersion = outlookVersion;
					clientStateData.OfficeVersionSavedAt = DateTime.UtcNow;
				}
				PreparingOutlookCompatibilityGood.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, OfficeHelper.LastDeterminedOutlookVersion);
			}
			// A single save covers the four rows restored through clientStateData, the version
			// fields and the other writes above.
			clientStateData.SaveDataToFile();
			ClientAppLogging.Log(String.Format("MainPage: loaded in {0}.", App.state.ToString()), System.Diagnostics.TraceEventType.Verbose);

			//Handle edge cases where for some reason the user has gotten to the main screen in states that are not part of the pre-check sequence.
			//This should normally go BrowserAuth -> ClientLogin -> GetClientSettings -> Precondition -> UserWaitForStart.
			//State machine will currently allow going from ClientLogin to UserWaitForStart.  Mark in this case as if cleared preconditions.
			if (App.state == BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.ClientLogin) {
				ClientAppLogging.Log("MainPage: switch to PreparingIssues state", System.Diagnostics.TraceEventType.Verbose);
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PreparingIssues);
			} else if (App.state == BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PromptingMigrationStart) {
				IssueReport issue = new IssueReport("CYDATIA reopened in state PromptingMigrationStart - revert to preparing until prompt", false);
				_clientOperations.SendIssueReport(issue);
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PreparingIssues);
			} else if (App.state == ApplicationConstants.CYDATIAStates.MigrationInProgress) {
				IssueReport issue = new IssueReport("CYDATIA reopened in state MigrationInProgress", false);
				_clientOperations.SendIssueReport(issue);
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationFailed);
			}
		}

		/// <summary>
		/// Runs whenever the page is loaded into the window. It sets the menu tooltip to the user's
		/// name, registers polling, queues a display refresh, and starts the preparing sequence
		/// when App.state is PreparingIssues and no preparing run is busy.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e) {
			// The tooltip starts as the sign-in user name. It is replaced by the configured
			// FirstName only when every link of the settings chain is present and the name is
			// non-empty; both values are cut to 30 characters.
			SKUserData tempUserStore = App.RefreshUserStore;
			ClientMigrationData migrationData = App.Instance.RefreshMigrationData;
			//Begin upon load
			int maxLength = 30;
			//Set default name from the email address.
			MenuDots.ToolTip = getNameFromUserName(tempUserStore.BravoTroUserName, maxLength);
			//Update with the name from the settings if available.
			if(migrationData != null && migrationData.MigrationSettings != null && migrationData.MigrationSettings.ConfigurationSettings != null && !String.IsNullOrEmpty(migrationData.MigrationSettings.ConfigurationSettings.FirstName)) {
				MenuDots.ToolTip = getNameFromUserName(migrationData.MigrationSettings.ConfigurationSettings.FirstName, maxLength);
			}

			ClientAppLogging.Log("MainPage: register polling user with service from Page_Loaded.", System.Diagnostics.TraceEventType.Verbose);
			((App)Application.Current).StartServicePollingForUser();
			_sharedOperations.StartOutlookAssistantSCMIfNeeded(userData => { return _clientOperations.GetNewIoTToken(userData); });

			// Queued with BeginInvoke so the refresh runs after this load handler returns;
			// InvalidateRequerySuggested makes bound commands re-evaluate CanExecute against the
			// new state.
			this.Dispatcher.BeginInvoke((System.Action)(() => {
				RefreshCurrentStatusAndMilestoneDisplay(); // Initialize the display
				CommandManager.InvalidateRequerySuggested(); // Refresh command manager
			}));

			// The busy check avoids RunWorkerAsync throwing when a retry, a refresh or the
			// fixed-error event has already started the shared worker.
			if (App.state == ApplicationConstants.CYDATIAStates.PreparingIssues && !RePreparingBgWorker.IsBusy) {
				ClientAppLogging.Log("MainPage: Begin Initial Preparing sequence.", System.Diagnostics.TraceEventType.Verbose);
				RePreparingBgWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Resets every left-panel icon, underline and switching panel to collapsed or plain, then
		/// shows the set for the current App.state; states without a case leave everything reset.
		/// Because it always starts from a full reset, the timer, the engine handlers and
		/// migrationWork can all call it at any time through the dispatcher.
		/// </summary>
		private void RefreshCurrentStatusAndMilestoneDisplay() {
			// Set left panel status icons
			this.PreparingIcon.Style = (Style)Application.Current.Resources["iconTitle"];
			this.SwitchIcon.Style = (Style)Application.Current.Resources["iconTitle"];

			this.ActiveUnderlinePreparing.Visibility = Visibility.Collapsed;
			this.ActiveUnderlineSwitch.Visibility = Visibility.Collapsed;
			this.PreparingPanel.Visibility = Visibility.Collapsed;
			this.PreparingPanelButtons.Visibility = Visibility.Collapsed;
			this.MarkedManuallyComplete.Visibility = Visibility.Collapsed;

			this.SwitchingPanelPrompt.Visibility = Visibility.Collapsed;
			this.SwitchingPanelPromptButtons.Visibility = Visibility.Collapsed;
			this.SwitchingPanelInProgress.Visibility = Visibility.Collapsed;
			this.SwitchingProgressBar.Visibility = Visibility.Collapsed;
			this.SwitchingPanelComplete.Visibility = Visibility.Collapsed;
			this.SwitchingPanelErrored.Visibility = Visibility.Collapsed;
			this.RetryMigrationButton.Visibility = Visibility.Collapsed;
			this.SwitchingPanelButtons.Visibility = Visibility.Collapsed;

			// Refreshes App.LocalDateTimeString, which the preparing and manually-complete cases
			// display.
			App.Instance.GetMigrationDateAndRefreshFriendlyDate();

			switch (App.state) {
				case (ApplicationConstants.CYDATIAStates.PreparingIssues):
				case (ApplicationConstants.CYDATIAStates.AwaitingMigrationDate):
					this.PreparingMigrationTime.Text = App.LocalDateTimeString;
					this.PreparingMigrationTimeBlock.Visibility = Visibility.Visible;
					this.PreparingPanel.Visibility = Visibility.Visible;
					this.PreparingPanelButtons.Visibility = Visibility.Visible;
					this.ActiveUnderlinePreparing.Visibility = Visibility.Visible;
					this.PreparingIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					break;
				case BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MarkedManuallyComplete:
					this.ManuallyCompleteMigrationTime.Text = App.LocalDateTimeString;
					this.ActiveUnderlinePreparing.Visibility = Visibility.Visible;
					this.MarkedManuallyComplete.Visibility = Visibility.Visible;
					this.PreparingPanelButtons.Visibility = Visibility.Visible;
					this.PreparingIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					break;
				case (ApplicationConstants.CYDATIAStates.PromptingMigrationStart):
					this.SwitchingPanelPrompt.Visibility = Visibility.Visible;
					this.SwitchingPanelPromptButtons.Visibility = Visibility.Visible;
					this.ActiveUnderlineSwitch.Visibility = Visibility.Visible;
					this.SwitchIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					ClientAppLogging.Log("Refreshing state PromptingMigrationStart", TraceEventType.Verbose);
					break;
				// Both migrating states set the bar from the last UpdateArgs kept in
				// App.MigrationProgress; after completion that is null, which PercentComplete
				// turns into 0.
				case (ApplicationConstants.CYDATIAStates.MigratingUser):
				case (ApplicationConstants.CYDATIAStates.MigrationInProgress):
					SetSwitchingPanelState(PanelState.Active);
					this.SwitchingPanelInProgress.Visibility = Visibility.Visible;
					this.ActiveUnderlineSwitch.Visibility = Visibility.Visible;
					this.SwitchIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					this.SwitchingProgressBar.Value = PercentComplete(App.MigrationProgress, this.SwitchingProgressBar.Maximum);
					break;
				case (ApplicationConstants.CYDATIAStates.MigrationSuccessful):
				case (ApplicationConstants.CYDATIAStates.ClientSuccessful):
					SetSwitchingPanelState(PanelState.Success);
					this.SwitchingPanelComplete.Visibility = Visibility.Visible;
					this.SwitchingPanelButtons.Visibility = Visibility.Visible;
					this.RetryMigrationButton.Visibility = Visibility.Collapsed;
					this.ActiveUnderlineSwitch.Visibility = Visibility.Visible;
					this.SwitchIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					break;
				case (ApplicationConstants.CYDATIAStates.MigrationFailed):
					SetSwitchingPanelState(PanelState.Issues);
					this.SwitchingPanelErrored.Visibility = Visibility.Visible;
					this.SwitchingPanelButtons.Visibility = Visibility.Visible;
					this.ActiveUnderlineSwitch.Visibility = Visibility.Visible;
					this.SwitchIcon.Style = (Style)Application.Current.Resources["iconTitleHighlighted"];
					break;
				default:
					break;
			}

			//Log if there was a change
			if (App.pastDisplayState != App.state) {
				// Logs only when the displayed state changes, because this method runs at least
				// once a minute from the timer.
				ClientAppLogging.Log(String.Format("RefreshCurrentStatusAndMilestoneDisplay changed display to app status {0}", App.state.ToString()), TraceEventType.Verbose);
				App.pastDisplayState = App.state;
			}
		}

		/// <summary>
		/// Shows one of the four switching icons for the given state; a value without a case leaves
		/// all four collapsed.
		/// </summary>
		private void SetSwitchingPanelState(PanelState panelState) {
			this.SwitchingPanelWaiting.Visibility = Visibility.Collapsed;
			this.SwitchingPanelIssue.Visibility = Visibility.Collapsed;
			this.SwitchingPanelActive.Visibility = Visibility.Collapsed;
			this.SwitchingPanelSuccess.Visibility = Visibility.Collapsed;
			this.SwitchingProgressBar.Visibility = Visibility.Collapsed;

			switch (panelState) {
				case PanelState.Waiting:
					this.SwitchingPanelWaiting.Visibility = Visibility.Visible;
					break;
				case PanelState.Active:
					this.SwitchingPanelActive.Visibility = Visibility.Visible;
					break;
				case PanelState.Issues:
					this.SwitchingPanelIssue.Visibility = Visibility.Visible;
					break;
				case PanelState.Success:
					this.SwitchingPanelSuccess.Visibility = Visibility.Visible;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// These three checks read the Visibility of the six checklist rows, not ClientStateData,
		/// so they are only correct once SetPrecheckPanelState has updated the rows. There are six
		/// rows for five steps because profile selection drives two of them.
		/// </summary>
		private bool AllStepsAreWaiting() {
			return PreparingPanelOutlookCompatibilityWaiting.Visibility == Visibility.Visible
					&& PreparingPanelSourceProfileSelectionWaiting.Visibility == Visibility.Visible
					&& PreparingPanelSourceProfileNameWaiting.Visibility == Visibility.Visible
					&& PreparingPanelCredentialValidationWaiting.Visibility == Visibility.Visible
					&& PreparingPanelAutodiscoverRouteValidationWaiting.Visibility == Visibility.Visible
					&& PreparingPanelProfileCreationWaiting.Visibility == Visibility.Visible;
		}
		/// <summary>
		/// All six Success rows must be visible; a single row in Waiting, Active or Issues makes
		/// this false.
		/// </summary>
		private bool AllStepsAreSuccessful() {
			return PreparingPanelOutlookCompatibilitySuccess.Visibility == Visibility.Visible
					&& PreparingPanelSourceProfileSelectionSuccess.Visibility == Visibility.Visible
					&& PreparingPanelSourceProfileNameSuccess.Visibility == Visibility.Visible
					&& PreparingPanelCredentialValidationSuccess.Visibility == Visibility.Visible
					&& PreparingPanelAutodiscoverRouteValidationSuccess.Visibility == Visibility.Visible
					&& PreparingPanelProfileCreationSuccess.Visibility == Visibility.Visible;
		}
		/// <summary>
		/// True as soon as any one of the six Issue rows is visible, whatever the others show.
		/// </summary>
		private bool AnyStepsAreFailed() {
			return PreparingPanelOutlookCompatibilityIssue.Visibility == Visibility.Visible
					|| PreparingPanelSourceProfileSelectionIssue.Visibility == Visibility.Visible
					|| PreparingPanelSourceProfileNameIssue.Visibility == Visibility.Visible
					|| PreparingPanelCredentialValidationIssue.Visibility == Visibility.Visible
					|| PreparingPanelAutodiscoverRouteValidationIssue.Visibility == Visibility.Visible
					|| PreparingPanelProfileCreationIssue.Visibility == Visibility.Visible;
		}

		/// <summary>
		/// The five pre-checks in display order; ProfileSelection covers both the profile selection
		/// row and the profile name row.
		/// </summary>
		private enum PrecheckStep {
			OutlookCompatibility,
			ProfileSelection,
			CredentialValidation,
			AutodiscoverRoute,
			ProfileCreation,
		}

		/// <summary>
		/// Icon state of a row. SetPrecheckPanelState maps it to ClientStateData.ActionState as
		/// Waiting to Idle, Active to InProgress, Issues to Problem and Success to Done.
		/// </summary>
		private enum PanelState {
			Waiting,
			Active,
			Issues,
			Success
		}

		/// <summary>
		/// Overload for callers without a state object: it updates the live ClientStateDataInMemory
		/// and saves it to file on every call, so each visible change is persisted at once.
		/// </summary>
		private void SetPrecheckPanelState(PrecheckStep panel, PanelState panelState, string errorString = "") {
			ClientStateData clientStateData = _clientOperations.ClientStateDataInMemory;
			SetPrecheckPanelState(clientStateData, panel, panelState, errorString);
			clientStateData.SaveDataToFile();
		}
		/// <summary>
		/// Updates one step: it collapses the step's four icons, shows the one for panelState and
		/// records the matching ActionState. Only Issues stores errorString; the other states keep
		/// the old message. It then recomputes the summary area from all six rows. This overload
		/// does not save; the caller must.
		/// </summary>
		private void SetPrecheckPanelState(ClientStateData clientStateData, PrecheckStep panel, PanelState panelState, string errorString = "") {
			switch (panel) {
				case PrecheckStep.OutlookCompatibility:
					this.PreparingPanelOutlookCompatibilityWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelOutlookCompatibilityActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelOutlookCompatibilityIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelOutlookCompatibilitySuccess.Visibility = Visibility.Collapsed;

					switch (panelState) {
						case PanelState.Waiting:
							this.PreparingPanelOutlookCompatibilityWaiting.Visibility = Visibility.Visible;
							clientStateData.OutlookCompatibility = ClientStateData.ActionState.Idle;
							break;
						case PanelState.Active:
							this.PreparingPanelOutlookCompatibilityActive.Visibility = Visibility.Visible;
							clientStateData.OutlookCompatibility = ClientStateData.ActionState.InProgress;
							break;
						case PanelState.Issues:
							this.PreparingPanelOutlookCompatibilityIssue.Visibility = Visibility.Visible;
							clientStateData.OutlookCompatibility = ClientStateData.ActionState.Problem;
							clientStateData.OutlookCompatibilityErrorMessage = errorString;
							break;
						case PanelState.Success:
							this.PreparingPanelOutlookCompatibilitySuccess.Visibility = Visibility.Visible;
							clientStateData.OutlookCompatibility = ClientStateData.ActionState.Done;
							break;
						default:
							break;
					}
					break;
				case PrecheckStep.ProfileSelection:
					this.PreparingPanelSourceProfileSelectionWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileSelectionActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileSelectionIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileSelectionSuccess.Visibility = Visibility.Collapsed;

					// The name row mirrors the selection row, except in Active, where it stays
					// Waiting until a profile is known.
					this.PreparingPanelSourceProfileNameWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileNameActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileNameIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelSourceProfileNameSuccess.Visibility = Visibility.Collapsed;

					switch (panelState) {
						case PanelState.Waiting:
							this.PreparingPanelSourceProfileSelectionWaiting.Visibility = Visibility.Visible;
							this.PreparingPanelSourceProfileNameWaiting.Visibility = Visibility.Visible;
							clientStateData.ProfileSelection = ClientStateData.ActionState.Idle;
							break;
						case PanelState.Active:
							this.PreparingPanelSourceProfileSelectionActive.Visibility = Visibility.Visible;
							this.PreparingPanelSourceProfileNameWaiting.Visibility = Visibility.Visible;
							clientStateData.ProfileSelection = ClientStateData.ActionState.InProgress;
							break;
						case PanelState.Issues:
							this.PreparingPanelSourceProfileSelectionIssue.Visibility = Visibility.Visible;
							this.PreparingPanelSourceProfileNameIssue.Visibility = Visibility.Visible;
							clientStateData.ProfileSelection = ClientStateData.ActionState.Problem;
							clientStateData.ProfileSelectionErrorMessage = errorString;
							break;
						case PanelState.Success:
							this.PreparingPanelSourceProfileSelectionSuccess.Visibility = Visibility.Visible;
							this.PreparingPanelSourceProfileNameSuccess.Visibility = Visibility.Visible;
							clientStateData.ProfileSelection = ClientStateData.ActionState.Done;
							break;
						default:
							break;
					}
					break;
				case PrecheckStep.CredentialValidation:
					this.PreparingPanelCredentialValidationWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelCredentialValidationActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelCredentialValidationIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelCredentialValidationSuccess.Visibility = Visibility.Collapsed;
					switch (panelState) {
						case PanelState.Waiting:
							this.PreparingPanelCredentialValidationWaiting.Visibility = Visibility.Visible;
							clientStateData.VerifyPassword = ClientStateData.ActionState.Idle;
							break;
						case PanelState.Active:
							this.PreparingPanelCredentialValidationActive.Visibility = Visibility.Visible;
							clientStateData.VerifyPassword = ClientStateData.ActionState.InProgress;
							break;
						case PanelState.Issues:
							this.PreparingPanelCredentialValidationIssue.Visibility = Visibility.Visible;
							clientStateData.VerifyPassword = ClientStateData.ActionState.Problem;
							clientStateData.VerifyPasswordErrorMessage = errorString;
							break;
						case PanelState.Success:
							this.PreparingPanelCredentialValidationSuccess.Visibility = Visibility.Visible;
							clientStateData.VerifyPassword = ClientStateData.ActionState.Done;
							break;
						default:
							break;
					}
					break;
				case PrecheckStep.AutodiscoverRoute:
					this.PreparingPanelAutodiscoverRouteValidationWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelAutodiscoverRouteValidationActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelAutodiscoverRouteValidationIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelAutodiscoverRouteValidationSuccess.Visibility = Visibility.Collapsed;
					switch (panelState) {
						case PanelState.Waiting:
							this.PreparingPanelAutodiscoverRouteValidationWaiting.Visibility = Visibility.Visible;
							clientStateData.VerifyAutodiscover = ClientStateData.ActionState.Idle;
							break;
						case PanelState.Active:
							this.PreparingPanelAutodiscoverRouteValidationActive.Visibility = Visibility.Visible;
							clientStateData.VerifyAutodiscover = ClientStateData.ActionState.InProgress;
							break;
						case PanelState.Issues:
							this.PreparingPanelAutodiscoverRouteValidationIssue.Visibility = Visibility.Visible;
							// Only the autodiscover step reveals a retry button on failure;
							// _precheckVerifyAutodiscover hides it again when a new check starts.
							this.RetryAutodiscoverButton.Visibility = Visibility.Visible;
							clientStateData.VerifyAutodiscover = ClientStateData.ActionState.Problem;
							clientStateData.VerifyAutodiscoverErrorMessage = errorString;
							break;
						case PanelState.Success:
							this.PreparingPanelAutodiscoverRouteValidationSuccess.Visibility = Visibility.Visible;
							clientStateData.VerifyAutodiscover = ClientStateData.ActionState.Done;
							break;
						default:
							break;
					}
					break;
				case PrecheckStep.ProfileCreation:
					this.PreparingPanelProfileCreationWaiting.Visibility = Visibility.Collapsed;
					this.PreparingPanelProfileCreationActive.Visibility = Visibility.Collapsed;
					this.PreparingPanelProfileCreationIssue.Visibility = Visibility.Collapsed;
					this.PreparingPanelProfileCreationSuccess.Visibility = Visibility.Collapsed;
					switch (panelState) {
						case PanelState.Waiting:
							this.PreparingPanelProfileCreationWaiting.Visibility = Visibility.Visible;
							clientStateData.ProfileCreation = ClientStateData.ActionState.Idle;
							break;
						case PanelState.Active:
							this.PreparingPanelProfileCreationActive.Visibility = Visibility.Visible;
							clientStateData.ProfileCreation = ClientStateData.ActionState.InProgress;
							break;
						case PanelState.Issues:
							this.PreparingPanelProfileCreationIssue.Visibility = Visibility.Visible;
							clientStateData.ProfileCreation = ClientStateData.ActionState.Problem;
							clientStateData.ProfileCreationErrorMessage = errorString;
							break;
						case PanelState.Success:
							this.PreparingPanelProfileCreationSuccess.Visibility = Visibility.Visible;
							clientStateData.ProfileCreation = ClientStateData.ActionState.Done;
							break;
						default:
							break;
					}
					break;
				default:
					break;
			}

			//Set summary widget view visibility
			this.PreparingPanelWaiting.Visibility = Visibility.Collapsed;
			this.PreparingPanelActive.Visibility = Visibility.Collapsed;
			this.PreparingPanelIssue.Visibility = Visibility.Collapsed;
			this.PreparingPanelSuccessSoFar.Visibility = Visibility.Collapsed;
			this.PreparingPanelSuccess.Visibility = Visibility.Collapsed;
			this.PreparingPanelPendingMessageBox.Visibility = Visibility.Collapsed;
			this.PreparingPanelErrorMessageBox.Visibility = Visibility.Collapsed;

			if (panelState == PanelState.Active) {
				this.PreparingPanelActive.Visibility = Visibility.Visible;
			} else if (AllStepsAreSuccessful()) {
				this.PreparingPanelSuccess.Visibility = Visibility.Visible;
			} else if(AnyStepsAreFailed()) {
				this.PreparingPanelIssue.Visibility = Visibility.Visible;
				// The error box appears only when PreparingPanelErrorMessage already has text; the
				// handlers set that text before calling this method.
				if (!String.IsNullOrEmpty(this.PreparingPanelErrorMessage.Text)) {
					this.PreparingPanelErrorMessageBox.Visibility = Visibility.Visible;
				}
			} else {
				if (AllStepsAreWaiting()) {
					this.PreparingPanelWaiting.Visibility = Visibility.Visible;
					// The pending text depends on whether the migration date is still in the
					// future, as IsPriorToMigrationDate reports.
					this.PreparingPanelPendingMessage.Text = IsPriorToMigrationDate() ? Common.Properties.Resources.StatusIsNormalPreMigrationTime : Common.Properties.Resources.StatusIsNormalPostMigrationTime;
					this.PreparingPanelPendingMessageBox.Visibility = Visibility.Visible;
				} else {
					this.PreparingPanelSuccessSoFar.Visibility = Visibility.Visible;
					this.PreparingPanelPendingMessage.Text = IsPriorToMigrationDate() ? Common.Properties.Resources.StatusIsNormalPreMigrationTime : Common.Properties.Resources.StatusIsNormalPostMigrationTime;
					this.PreparingPanelPendingMessageBox.Visibility = Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Runs on RePreparingBgWorker's thread, so each UI change goes through Dispatcher.Invoke,
		/// which blocks until the UI thread has applied it. It marks Outlook compatibility Active,
		/// waits two seconds, then sets the row's result from the checks below. Profile selection
		/// starts only on success.
		/// </summary>
		private void BeginPreparingSequence() {
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				this.PreparingPanel.Visibility = Visibility.Visible;

				App.Instance.GetMigrationDateAndRefreshFriendlyDate(); //Refresh
				this.PreparingMigrationTime.Text = App.LocalDateTimeString;
				this.PreparingMigrationTimeBlock.Visibility = Visibility.Visible;
				this.ManuallyCompleteMigrationTime.Text = App.LocalDateTimeString;
				this.PreparingPanelButtons.Visibility = Visibility.Visible;
				// Collapsing the detail panel restarts the checklist with its details hidden.
				this.PreparingPanelDetailPanel.Visibility = Visibility.Collapsed;
				SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Active);
				CommandManager.InvalidateRequerySuggested();
			}));
			// This sleep is on the worker thread, not the UI thread, so the Active icon stays up
			// for at least two seconds while the UI remains responsive.
			Thread.Sleep(2000);

			if (_clientOperations.IsSupportedOutlookInstalled()) {
				bool requiresPatches = false, requiresWindowsPatches = false, requiresServicePack = false;
				string requiredPatch = String.Empty;

				// The three flags are filled by reference. A service-pack requirement is reported
				// with the no-Outlook message; any patch need gets the version text.
				if(_sharedOperations.DoesOutlookRequirePatchesOrServicePack(ref requiresServicePack, ref requiresPatches, ref requiresWindowsPatches)) {
					if (requiresServicePack) {
						ClientAppLogging.Log("MainPage: Outlook does not appear to be installed.", System.Diagnostics.TraceEventType.Verbose);
						this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
							PreparingOutlookCompatibilityIssue.Text = Common.Properties.Resources.ErrorDialog_NoOutlook;
							PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
							SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
							CommandManager.InvalidateRequerySuggested();
						}));
					} else {
						ClientAppLogging.Log("MainPage: Outlook appears to need updates.", System.Diagnostics.TraceEventType.Verbose);
						this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
							PreparingOutlookCompatibilityIssue.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, OfficeHelper.LastDeterminedOutlookVersion);
							PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
							SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
							CommandManager.InvalidateRequerySuggested();
						}));
					}
				} else if(App.appCulture.Name.ToUpperInvariant().Contains("JP") && _sharedOperations.DoesWindowsRequirePatches(ref requiredPatch)) {
					ClientAppLogging.Log("MainPage: Outlook appears to need the patch '" + requiredPatch + "'.", System.Diagnostics.TraceEventType.Verbose);
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						PreparingOutlookCompatibilityIssue.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, OfficeHelper.LastDeterminedOutlookVersion);
						PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
						SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
						CommandManager.InvalidateRequerySuggested();
					}));
				} else if (!OfficeHelper.IsOutlookVersionUpToDate()) {
					ClientAppLogging.Log("MainPage: Outlook need updates '" + OfficeHelper.LastDeterminedOutlookVersion + "'.", System.Diagnostics.TraceEventType.Verbose);
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						PreparingOutlookCompatibilityIssue.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, OfficeHelper.LastDeterminedOutlookVersion);
						PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
						SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
						CommandManager.InvalidateRequerySuggested();
					}));
				} else {
					ClientAppLogging.Log("MainPage: Outlook is up to date '" + OfficeHelper.LastDeterminedOutlookVersion + "'.", System.Diagnostics.TraceEventType.Verbose);
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						PreparingOutlookCompatibilityGood.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, OfficeHelper.LastDeterminedOutlookVersion);
						SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Success);
						CommandManager.InvalidateRequerySuggested();
					}));
					// Profile selection is chained here so it runs only after the compatibility
					// row shows Success; the busy check avoids starting it twice.
					if (!ProfileSelectionBgWorker.IsBusy) {
						ProfileSelectionBgWorker.RunWorkerAsync();
					}
				}
			} else {
				// When no supported Outlook is found at all, the version slot of the compatibility
				// message is filled with the no-Outlook text.
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					PreparingOutlookCompatibilityIssue.Text = String.Format(Common.Properties.Resources.OutlookVersionCompatibilityWithOffice365_0, Common.Properties.Resources.ErrorDialog_NoOutlook);
					PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
					SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
					CommandManager.InvalidateRequerySuggested();
				}));

			}
		}

		/// <summary>
		/// Compares the refreshed migration date with UtcNow, so that date is taken as UTC; a date
		/// equal to now counts as not prior.
		/// </summary>
		private bool IsPriorToMigrationDate() {
			return App.Instance.GetMigrationDateAndRefreshFriendlyDate() > DateTime.UtcNow;
		}


		/// <summary>
		/// DoWork for RePreparingBgWorker. Exceptions are logged here, so the worker always
		/// completes normally and its empty completion handler has no error to inspect.
		/// </summary>
		private void CheckPreparingItems(object sender, DoWorkEventArgs e) {
			try {
				ClientAppLogging.Log("MainPage: Begin Preparing Sequence", System.Diagnostics.TraceEventType.Verbose);
				BeginPreparingSequence();
			} catch (Exception ee) {
				ClientAppLogging.LogExceptionStack("Exception on MainPage: Begin Preparing Sequence", ee, System.Diagnostics.TraceEventType.Verbose, 0);
			}
		}

		/// <summary>
		/// When adding new items, do not add "polling"
		/// </summary>
		private void RePreparingBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
		}

		/// <summary>
		/// DoWork for ProfileSelectionBgWorker: marks the step Active, then shows Success at once
		/// if a profile and store were already saved, or after DetermineProfileSelection settles
		/// one. Otherwise the row stays Active, and ProfileSelectionBgWorker_RunWorkerCompleted
		/// chooses between Success and Issues.
		/// </summary>
		private void ProfileSelectionWork(object sender, DoWorkEventArgs e) {
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				this.PreparingPanelErrorMessage.Text = String.Empty;
				SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Active);
				CommandManager.InvalidateRequerySuggested();
			}));
			if (App.ProfileSelection.AreProfileAndStoreSettingsSaved && App.ProfileSelection.IsProfileSelected) {
				ClientAppLogging.Log("MainPage: Profile and Store Settings were already saved Profile:'" + App.ProfileSelection.selectedProfileName + "' Store:'" + App.ProfileSelection.selectedStoreName + "'.", System.Diagnostics.TraceEventType.Verbose);
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					// Shown as Profile:'name' Store:'store', with the localized profile label in
					// front.
					this.PreparingSourceProfileAndStoreSelection.Text = Common.Properties.Resources.UserSettings_Profile + ":'" + App.ProfileSelection.selectedProfileName + "' Store:'" + App.ProfileSelection.selectedStoreName + "'";
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Success);
					CommandManager.InvalidateRequerySuggested();
				}));
			} else if (DetermineProfileSelection() && App.ProfileSelection.IsProfileSelected) {
				ClientAppLogging.Log("ProfileSelectionWork: Profile and Store Settings are now Profile:'" + App.ProfileSelection.selectedProfileName + "' Store:'" + App.ProfileSelection.selectedStoreName + "'.", System.Diagnostics.TraceEventType.Verbose);
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingSourceProfileAndStoreSelection.Text = Common.Properties.Resources.UserSettings_Profile + ":'" + App.ProfileSelection.selectedProfileName + "' Store:'" + App.ProfileSelection.selectedStoreName + "'";
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Success);
					CommandManager.InvalidateRequerySuggested();
				}));
			}
		}

		/// <summary>
		/// Re-reads App.ProfileSelection rather than trusting the DoWork outcome, so a selection
		/// saved after DoWork finished is also accepted.
		/// </summary>
		private void ProfileSelectionBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (App.ProfileSelection.AreProfileAndStoreSettingsSaved && App.ProfileSelection.IsProfileSelected) {
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					SettingsMenuItem.IsEnabled = true;
					// The one-second sleep runs inside Invoke, so it holds the UI thread before
					// the row turns green.
					if (IsPriorToMigrationDate()) {
						//If the migration is before the current date refresh the status right away.
						ClientAppLogging.Log(String.Format("ProfileSelectionWork: Let 1 second pass before refreshing the display in state: ({0})'.", App.state), System.Diagnostics.TraceEventType.Verbose);
						Thread.Sleep(1000);
					} else {
						//if we got here, we know we know that we have completed all the client side requirements. Lets begin rapid retries pinging the appServer for the state to move to PromptingMigrationStart
						(Application.Current as App).StartFastPolling(ApplicationConstants.DEFAULT_STARTPOLL_MILLISECONDS, DateTime.UtcNow.AddMinutes(ApplicationConstants.DEFAULT_STARTPOLL_DURATION_MINUTES));
					}
					this.PreparingSourceProfileAndStoreSelection.Text = Common.Properties.Resources.UserSettings_Profile + ":'" + App.ProfileSelection.selectedProfileName + "' Store:'" + App.ProfileSelection.selectedStoreName + "'";
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Success);
					CommandManager.InvalidateRequerySuggested();
				}));
			} else {
				ClientAppLogging.Log("ProfileSelectionWorkCompleted: Profile and Store Settings were not saved.", System.Diagnostics.TraceEventType.Warning);
				// If profiles exist but none is saved, the user can still choose one in Settings.
				// If there are no profiles at all, Settings is disabled, since the dialog would
				// have nothing to offer.
				if (App.ProfileSelection.HasProfiles) {
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						this.PreparingSourceProfileAndStoreSelectionIssue.Text = Common.Properties.Resources.MultiplePossibleSourceProfilesFound;
						this.PreparingPanelErrorMessage.Text = Common.Properties.Resources.ProfileSelection_You_must_choose_a_data_store_to_migrate;
						SettingsMenuItem.IsEnabled = true;
						SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Issues);
						CommandManager.InvalidateRequerySuggested();
					}));
				} else {
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						this.PreparingSourceProfileAndStoreSelectionIssue.Text = Common.Properties.Resources.NoSourceProfilesFound;
						this.PreparingPanelErrorMessage.Text = PreparingSourceProfileAndStoreSelectionIssue.Text;
						SettingsMenuItem.IsEnabled = false;
						SetPrecheckPanelState(PrecheckStep.ProfileSelection, PanelState.Issues);
						CommandManager.InvalidateRequerySuggested();
					}));
				}
			}
		}

		/// <summary>
		/// Returns false only when it had to open the settings dialog for a choice. Otherwise it
		/// returns true, which alone does not mean a profile is selected, so callers also check
		/// IsProfileSelected. When no profiles are loaded yet, it reads the configured source
		/// profile, records its extra accounts and loads the profile list.
		/// </summary>
		private bool DetermineProfileSelection() {
			if (!App.ProfileSelection.AreProfileAndStoreSettingsSaved || !App.ProfileSelection.IsProfileSelected) {
				if (!App.ProfileSelection.HasProfiles) {
					ClientAppLogging.Log("Load and evaluate profile/store selections after registration.", System.Diagnostics.TraceEventType.Verbose);
					ConfigurationSettings configurationSettings = null;
					ClientMigrationData migrationData = App.Instance.RefreshMigrationData;
					if (migrationData != null && migrationData.MigrationSettings.ConfigurationSettings != null) {
						configurationSettings = migrationData.MigrationSettings.ConfigurationSettings;
					}
					List<String> accountsInProfile = _clientActions.MigrationEngineProxy.GetAllAccountsInSourceProfile(configurationSettings.SourceProfileName);
					// With a single account there is nothing to exclude, so NonMigratingAccounts
					// and the saved migration data are left unchanged.
					if (accountsInProfile.Count > 1) {
						configurationSettings.NonMigratingAccounts = new List<string>();
						foreach (String account in accountsInProfile) {
							if (account.Split('|')[0].TrimEnd() != configurationSettings.SourceEmailAddress) {
								configurationSettings.NonMigratingAccounts.Add(account);
							}
						}
						// Copied back into the cached migration data and saved to file, so the
						// non-migrating list persists across restarts.
						migrationData.MigrationSettings.ConfigurationSettings.CopyFromData(configurationSettings);
						migrationData.SaveDataToFile();
					}

					App.LoadProfiles(configurationSettings);
				}
				if (!App.ProfileSelection.AreProfileAndStoreSettingsSaved && App.ProfileSelection.HasProfiles) {
					// AutomationPeers and InvokeProviders are used to act as though the Settings menu was opened and the invoke button (User Settings) was clicked,
					// on the UI thread, since this runs in the profile selection worker.
					this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
						IInvokeProvider invokeProvider = new MenuItemAutomationPeer(this.SettingsMenuItem).GetPattern(PatternInterface.Invoke) as IInvokeProvider;
						if (invokeProvider != null) {
							invokeProvider.Invoke();
						}
					}));
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Returns the name cut to maxLength characters; null or empty input comes back unchanged.
		/// With maxLength 30, a 42-character name returns its first 30 characters.
		/// </summary>
		private string getNameFromUserName(string userName, int maxLength) {
			string tempName = userName;
			if (!String.IsNullOrEmpty(userName)) {
				if (userName.Length > maxLength) {
					tempName = userName.Substring(0, maxLength);
				}
			}
			return tempName;
		}

		/// <summary>
		/// Credential validation event. Null args or an empty Message mean the check has started,
		/// so the row shows Active. Otherwise Passed decides the result, and a null Passed counts
		/// as a failure.
		/// </summary>
		private void _precheckVerifyPassword(object sender, EventArgs e) {
			var eventArgs = e as MilestoneArgs;
			if (eventArgs == null || String.IsNullOrEmpty(eventArgs.Message)) {
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Active);
					CommandManager.InvalidateRequerySuggested();
				}));
				return;
			}
			if (eventArgs.Passed != true) {
				//Errors include authentication failed
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PreparingIssues);
				ClientAppLogging.Log(String.Format("_precheckVerifyPassword changed state: {0} to show problem", App.state), System.Diagnostics.TraceEventType.Verbose);
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = eventArgs.Message;
					SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Issues, eventArgs.Message);
					if (eventArgs.BringToFront == true) {
						App.Instance.ShowAndFocusMainWindow();
					}
					CommandManager.InvalidateRequerySuggested();
				}));
			} else if (eventArgs.Passed == true) {
				//Completed step is true
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Success);
					if (eventArgs.BringToFront == true) {
						App.Instance.ShowAndFocusMainWindow();
					}
					CommandManager.InvalidateRequerySuggested();
				}));
			}
		}

		/// <summary>
		/// Autodiscover event. Its args also report through ValidatedPassword whether the password
		/// step passed, so this handler sets both the credential row and the autodiscover row.
		/// </summary>
		private void _precheckVerifyAutodiscover(object sender, EventArgs e) {
			ClientAppLogging.Log("_precheckVerifyautodiscover called", System.Diagnostics.TraceEventType.Verbose);
			var eventArgs = e as MilestoneArgs;
			if (eventArgs == null || String.IsNullOrEmpty(eventArgs.Message)) {
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					// If credentials never left Waiting, they are marked Active first. The next
					// call then sets autodiscover Active in either case, and the retry button is
					// hidden while the check runs.
					if (PreparingPanelCredentialValidationWaiting.Visibility == Visibility.Visible) {
						SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Active);
					} else {
						SetPrecheckPanelState(PrecheckStep.AutodiscoverRoute, PanelState.Active);
					}
					SetPrecheckPanelState(PrecheckStep.AutodiscoverRoute, PanelState.Active);
					CommandManager.InvalidateRequerySuggested();
					RetryAutodiscoverButton.Visibility = Visibility.Collapsed;
				}));
				return;
			}
			if (eventArgs.Passed != true) {
				//Errors include authentication failed
				ClientAppLogging.Log(String.Format("_precheckVerifyautodiscover changed state: {0} to show problem with ValidatedPassword: {1}", App.state, (eventArgs is MilestoneArgs) ? ((MilestoneArgs)eventArgs).ValidatedPassword : null), System.Diagnostics.TraceEventType.Verbose);
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PreparingIssues);
					this.PreparingPanelErrorMessage.Text = eventArgs?.Message;
					// A validated password isolates the failure to autodiscover and offers a
					// retry. Otherwise the password is blamed and autodiscover goes back to
					// Waiting, since it could not be judged.
					if (eventArgs != null && eventArgs.ValidatedPassword == true) {
						SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Success);
						SetPrecheckPanelState(PrecheckStep.AutodiscoverRoute, PanelState.Issues, eventArgs?.Message);
						RetryAutodiscoverButton.Visibility = Visibility.Visible;
					} else {
						SetPrecheckPanelState(PrecheckStep.AutodiscoverRoute, PanelState.Waiting);
						SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Issues, eventArgs?.Message);
					}
					if (eventArgs != null && eventArgs.BringToFront == true) {
						App.Instance.ShowAndFocusMainWindow();
					}
					CommandManager.InvalidateRequerySuggested();
				}));
			} else
				if (eventArgs != null && eventArgs.Passed == true) {
				//Completed step is true
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					CommandManager.InvalidateRequerySuggested();
					SetPrecheckPanelState(PrecheckStep.CredentialValidation, PanelState.Success);
					SetPrecheckPanelState(PrecheckStep.AutodiscoverRoute, PanelState.Success);
					if (eventArgs != null && eventArgs.BringToFront == true) {
						App.Instance.ShowAndFocusMainWindow();
					}
				}));
			}
		}

		/// <summary>
		/// Same start, fail and pass pattern as the password handler, applied to profile creation;
		/// unlike that handler, a failure here leaves App.state unchanged.
		/// </summary>
		private void _precheckProfileCreation(object sender, EventArgs e) {
			var eventArgs = e as MilestoneArgs;
			if (eventArgs == null || String.IsNullOrEmpty(eventArgs.Message)) {
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.ProfileCreation, PanelState.Active);
					CommandManager.InvalidateRequerySuggested();
				}));
				return;
			}
			if (eventArgs.Passed != true) {
				//Errors include authentication failed
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = eventArgs.Message;
					SetPrecheckPanelState(PrecheckStep.ProfileCreation, PanelState.Issues, eventArgs.Message);
					if (eventArgs.BringToFront == true) {
						App.Instance.ShowAndFocusMainWindow();
					}
					CommandManager.InvalidateRequerySuggested();
				}));
			} else if (eventArgs.Passed == true) {
				//Completed step is true
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					this.PreparingPanelErrorMessage.Text = String.Empty;
					SetPrecheckPanelState(PrecheckStep.ProfileCreation, PanelState.Success);
					CommandManager.InvalidateRequerySuggested();
				}));
			}
		}
		/// <summary>
		/// Acts only outside PreparingIssues, so repeated events while already in that state do not
		/// redraw the row.
		/// </summary>
		private void _sharedOperations_UnsupportedOutlookFound(object sender, EventArgs e) {
			ClientAppLogging.Log(String.Format("_clientOperations_UnsupportedOutlookFound called in state: {0}", App.state), System.Diagnostics.TraceEventType.Verbose);
			if (App.state != ApplicationConstants.CYDATIAStates.PreparingIssues) {
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PreparingIssues);
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					PreparingOutlookCompatibilityIssue.Text = Common.Properties.Resources.ErrorDialog_NoOutlook;
					PreparingPanelErrorMessage.Text = PreparingOutlookCompatibilityIssue.Text;
					SetPrecheckPanelState(PrecheckStep.OutlookCompatibility, PanelState.Issues);
					CommandManager.InvalidateRequerySuggested();
				}));
			}
		}
		/// <summary>
		/// Handler for IClientActions.OnFixedPreparingError; it reruns the whole preparing sequence
		/// unless a run is already busy.
		/// </summary>
		private void _FixedPreparingError(object sender, EventArgs e) {
			ClientAppLogging.Log(String.Format("_FixedPreparingError called in state: {0}", App.state), System.Diagnostics.TraceEventType.Verbose);
			ClientAppLogging.Log("MainPage: Begin Secondary Preparing sequence.", System.Diagnostics.TraceEventType.Verbose);
			if (!RePreparingBgWorker.IsBusy) {
				RePreparingBgWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Received a fairly large time difference between polling attempts. Possibly from machine waking up from sleep.  Refresh this as it could had missed updates.
		/// </summary>
		private void _ReceivedLargePollingDelay(object sender, EventArgs e) {
			// Resyncs only in the two waiting states, and moves PreparingIssues to
			// AwaitingMigrationDate first. Days counts whole days, so a date 36 hours in the past
			// logs 1.
			if (App.state == ApplicationConstants.CYDATIAStates.AwaitingMigrationDate || App.state == ApplicationConstants.CYDATIAStates.PreparingIssues) {
				if (App.state == ApplicationConstants.CYDATIAStates.PreparingIssues) {
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.AwaitingMigrationDate);
				}
				//Need to resync the display with the app state data
				DateTime migrationDate = App.Instance.GetMigrationDateAndRefreshFriendlyDate();
				if (migrationDate < DateTime.UtcNow) {
					int days = (DateTime.UtcNow.Subtract(migrationDate).Days);
					ClientAppLogging.Log(String.Format("MainPage: _ReceivedLargePollingDelay received in state {0} with migration scheduled for {1} days ago", App.state, days), System.Diagnostics.TraceEventType.Verbose);
				} else {
					ClientAppLogging.Log(String.Format("MainPage: _ReceivedLargePollingDelay received in state {0} while awaiting migration {1:g} UTC", App.state, migrationDate), System.Diagnostics.TraceEventType.Verbose);
				}
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					RefreshCurrentStatusAndMilestoneDisplay();
				}));
			}
		}

		/// <summary>
		/// CancelAsync throws InvalidOperationException when WorkerSupportsCancellation is false,
		/// hence both checks before it.
		/// </summary>
		private void Progress_Unloaded(object sender, RoutedEventArgs e) {
			if (MigrationBgWorker.IsBusy && MigrationBgWorker.WorkerSupportsCancellation) {
				MigrationBgWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Engine progress handler. It stores the latest UpdateArgs on App, then keeps one progress
		/// line per task number and sets the bar value. PercentComplete carries meaning: 0 on task
		/// 0 resets the list, below -1.9 and below 0 mark the task errored (the first passes true),
		/// and 0.999999 or more marks it complete.
		/// </summary>
		private void _migrationEngine_OnUpdate(object sender, EventArgs e) {
			var eventArgs = (UpdateArgs)e;

			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				App.MigrationProgress = eventArgs; //updates the app datamodel status.

				int currentTask = (int)Math.Truncate(eventArgs.CurrentTaskNumber);
				//Clear the old progress steps if starting over.
				if (currentTask == 0) {
					if (eventArgs.PercentComplete.Equals(0.0)) {
						_viewModel.ResetProgressLines();
					}
				}
				//Start a new task
				bool didAddNew = _viewModel.AddProgressLinetoList(new ProgressLine(currentTask, IconTypeEnum.Active, eventArgs.CurrentTask));
				// AddProgressLinetoList returns false when the line already exists, and only then
				// is its detail text updated. The update happens only for absolute values from
				// 0.01 to 0.99, and exactly 0.01 clears the text; 0.42 is shown as a whole-number
				// percentage such as 42%.
				if (!didAddNew) {
					//Update details field if data available
					//Set to 1 percent if it is less than one percent
					var localPercent = Math.Abs(eventArgs.PercentComplete);
					if (localPercent >= 0.01 && localPercent <= 0.99) {
						_viewModel.UpdateCurrentProgressLineDetailViewModel(eventArgs.CurrentTask, (localPercent > 0.01) ? String.Format("{0:P0}", localPercent) : "");
					}
				}
				//Mark completed as necessary
				if (eventArgs.PercentComplete < -1.9) {
					_viewModel.MarkProgressLineTaskErrored(currentTask, eventArgs.CurrentTask, true);
				} else if (eventArgs.PercentComplete < 0.0) {
					_viewModel.MarkProgressLineTaskErrored(currentTask, eventArgs.CurrentTask);
				} else if (eventArgs.PercentComplete >= 0.999999) {
					_viewModel.MarkProgressLineTaskComplete(currentTask);
				}

				this.SwitchingProgressBar.Value = PercentComplete(eventArgs, this.SwitchingProgressBar.Maximum);
				// BringToFront is nullable; null counts as false.
				if (eventArgs.BringToFront ?? false) {
					App.Instance.ShowAndFocusMainWindow();
				}
			}));
		}

		/// <summary>
		/// Maps task progress onto the bar: each of TotalNumberOfTasks gets an equal share of
		/// progressBarMax, finished tasks fill whole shares and the current one fills a fraction.
		/// With max 100, 4 tasks and task 3 at 0.5, the share is 25 and the total is 25*2 + 0.5*25
		/// = 62.5. Negative error percents use their absolute value; null args, zero tasks or task
		/// 0 give 0.
		/// </summary>
		private double PercentComplete(UpdateArgs eventArgs, double progressBarMax) {
			//When it is infinity (no detailed progress start)
			if (Double.IsInfinity(progressBarMax)) {
				return 0.0;
			}

			//During background migration
			if (eventArgs != null && eventArgs.TotalNumberOfTasks > 0 && eventArgs.CurrentTaskNumber > 0) {
				var percent = eventArgs.PercentComplete;
				if (percent < 0.0) {
					percent = Math.Abs(percent);
				}
				var widthPerTask = progressBarMax / eventArgs.TotalNumberOfTasks;
				var total = ((widthPerTask * (eventArgs.CurrentTaskNumber - 1)) + percent * widthPerTask);
				// NaN falls back to 0 and infinity to 1, so the bar never receives a non-finite
				// value.
				if (Double.IsNaN(total)) {
					ClientAppLogging.Log(String.Format("Error: Percentage came out as NaN for width = {0} task count = {1} current = {2} pc = {3}", progressBarMax, eventArgs.TotalNumberOfTasks, eventArgs.CurrentTaskNumber, eventArgs.PercentComplete), System.Diagnostics.TraceEventType.Verbose);
					total = 0.0;
				} else if (Double.IsInfinity(total)) {
					ClientAppLogging.Log(String.Format("Error: Percentage came out as Infinity for width = {0} task count = {1} current = {2} pc = {3}", progressBarMax, eventArgs.TotalNumberOfTasks, eventArgs.CurrentTaskNumber, eventArgs.PercentComplete), System.Diagnostics.TraceEventType.Verbose);
					total = 1.0;
				}
				return total;
			}

			return 0.0;
		}

		/// <summary>
		/// Uses only BringToFront from the milestone args, to raise the window when the engine asks
		/// for it.
		/// </summary>
		private void _migrationEngine_OnMilestone(object sender, EventArgs e) {
			var eventArgs = (MilestoneArgs)e;
			bool bringToFront = eventArgs.BringToFront.HasValue ? eventArgs.BringToFront.Value : false;
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				if (bringToFront) {
					App.Instance.ShowAndFocusMainWindow();
				}
			}));
		}

		/// <summary>
		/// Handler that receives the on migration complete event and updates the screen for the user.
		/// </summary>
		private void _migrationEngine_OnMigrationComplete(object sender, EventArgs e) {
			// The final App.state is set before MigrationEnded, so the refresh queued below shows
			// success or failure. MigrationEnded's two-second sleep runs on the raising thread
			// before that refresh is queued.
			var eventArgs = (CompletedArgs)e;
			bool bringToFront = eventArgs.BringToFront.HasValue ? eventArgs.BringToFront.Value : false;
			DetailedResults sendp = eventArgs.DetailedResults;
			if (eventArgs.Success) {
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationSuccessful);
			} else {
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationFailed);
			}

			MigrationEnded(eventArgs.Success, sendp);

			ClientAppLogging.Log(String.Format("Update display with migration complete status '{0}'", App.state), System.Diagnostics.TraceEventType.Verbose);
			this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
				// The refresh that follows replaces this with the Issues icon when the state is
				// MigrationFailed.
				SetSwitchingPanelState(PanelState.Success);
				App.MigrationProgress = null; //Null data model until next
				RefreshCurrentStatusAndMilestoneDisplay();
				if (bringToFront) {
					App.Instance.ShowAndFocusMainWindow();
				}
		
				//If this was a multi store migration, display a message.
				ConfigurationSettings configSettings = _clientOperations.RefreshClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;
				bool isMultiStore = (configSettings.NonMigratingAccounts != null && configSettings.NonMigratingAccounts.Count > 0);
				//Adjust spacing if this message is not present (and give the room to display the merge outlook steps).
				_viewModel.ImageMargin = new Thickness(0, 40.0, 0, 40.0);
				if (isMultiStore) {
					_viewModel.ImageMargin = new Thickness(0, 60.0, 0, 0.0);
					_viewModel.MultiStoreWarningMessageVisible = true;
					_viewModel.Text_MultiStoreWarning_Value = String.Format(Common.Properties.Resources.MainPage_MultiStoreWarning, configSettings.SourceEmailAddress);
					NonMigratingEmailList.ItemsSource = configSettings.NonMigratingAccounts;
				}
			}));
		}

		/// <summary>
		/// Common ending for a migration run. It clears _migrationStarted under its lock so
		/// StartMigrationWorker can run again, adopts a results object that differs from App's, and
		/// records success. It then signals ProcessHelper.actionWaitHandle and, two seconds later,
		/// deletes sensitive data from the stored settings.
		/// </summary>
		private void MigrationEnded(bool completionStatus, DetailedResults updatedDetailedResults) {
			lock (_migrationWorkerAsyncLock) {
				_migrationStarted = false;
			}
			//Clean up
			if (updatedDetailedResults != null && updatedDetailedResults != AppDetailedMigrationResults) {
				ClientAppLogging.Log("For some reason the detailedMigrationResults object is not the same one passed in", TraceEventType.Warning);
				AppDetailedMigrationResults = updatedDetailedResults;
			}
			((App)Application.Current).MigrationSuccess = completionStatus;
			App.MigrationInProgress = false;

			ProcessHelper.actionWaitHandle.Set();
			System.Threading.Thread.Sleep(2000);
			_clientOperations.DeleteSensitiveDataFromStoredSettings();
		}

		// Do not access the UI thread in this method, as it is running in its own thread.
		private void migrationWork(object sender, DoWorkEventArgs e) {
			// Takes one of three paths. With no supported Outlook, it runs a null migration and
			// ends at once as ClientSuccessful. With no profiles, it runs the migration scopes
			// without a source profile. Otherwise it first reconciles the source profile and store
			// with the choice made on the PC. The desktop-lock check only changes the log text. On
			// the two scope paths this method does not call MigrationEnded, so _migrationStarted
			// stays true until MigrationEnded runs.
			if (_sharedOperations.DesktopIsLocked() || _sharedOperations.ScreenSaverIsActive()) {
				ClientAppLogging.Log(String.Format("Begin running migration thread when desktop is locked."), TraceEventType.Verbose);
			} else {
				ClientAppLogging.Log(String.Format("Begin running migration thread."), TraceEventType.Verbose);
			}

			// Get ClientMigrationData and ClientStateData from disk persisted data after they are downloaded and potentially updated by the user
			ClientMigrationData migrationData = _clientOperations.ClientMigrationDataInMemory;
			ClientStateData clientStateData = _clientOperations.ClientStateDataInMemory;
			ConfigurationSettings configurationSettings = migrationData.MigrationSettings.ConfigurationSettings;

			if (!_clientOperations.IsSupportedOutlookInstalled()) {
				try {
					ClientAppLogging.Log("No Outlook installed. Mark migration complete.", TraceEventType.Verbose);
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.NullMigration(AppDetailedMigrationResults);
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.ClientSuccessful);
					MigrationEnded(true /* completionStatus */, null /* noResults */);
				} catch (Exception exceptionFromMigration) {
					ClientAppLogging.Log(String.Format("Migration exception in Null Migration"), exceptionFromMigration, TraceEventType.Error, 2900002);
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.MigrationException(AppDetailedMigrationResults, exceptionFromMigration);
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationFailed);
				}
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					RefreshCurrentStatusAndMilestoneDisplay();
				}));
			} else if (_clientOperations.AreZeroProfilesAvailable()) {
				(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigratingUser);
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					RefreshCurrentStatusAndMilestoneDisplay();
				}));
				try {
					AppDetailedMigrationResults = new DetailedResults();
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.PerformMigrationScopes(AppDetailedMigrationResults);
				} catch (Exception exceptionFromMigration) {
					ClientAppLogging.Log(String.Format("Migration exception caught while trying to switch to new profile (no source profile"), exceptionFromMigration, TraceEventType.Error, 2900002);
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.NullMigration(AppDetailedMigrationResults);
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationFailed);
					this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
						RefreshCurrentStatusAndMilestoneDisplay();
					}));
				}
			} else {
				// The store comes from local state; GetNameOfStoreToMigrateWithoutType gives the
				// form that is compared with SourceStoreName.
				String localStoreToMigrate = clientStateData.StoreToMigrate;
				try {
					if (String.IsNullOrEmpty(clientStateData.ProfileToMigrate)) {
						ClientAppLogging.Log(String.Format("Use Profile '{0}' and store '{1}' to migrate from CRM", configurationSettings.SourceProfileName, configurationSettings.SourceStoreName), TraceEventType.Verbose);
					} else {
						var clientProfileCheck = ProfileSelection.GetNameOfStoreToMigrateWithoutType(localStoreToMigrate);
						// A PC-side choice that differs in profile or store overrides the
						// downloaded configuration, and the change is saved to file before the
						// migration starts.
						if ((clientStateData.ProfileToMigrate != configurationSettings.SourceProfileName) || (configurationSettings.SourceStoreName != clientProfileCheck)) {
							ClientAppLogging.Log(String.Format("Profile '{0}' and/or store '{1}' to migrate on PC are different than in CRM '{2}' '{3}'", clientStateData.ProfileToMigrate, localStoreToMigrate, configurationSettings.SourceProfileName, configurationSettings.SourceStoreName), TraceEventType.Verbose);
							configurationSettings.SourceProfileName = clientStateData.ProfileToMigrate;
							configurationSettings.SourceStoreName = clientProfileCheck;
						} else {
							ClientAppLogging.Log(String.Format("Use Profile '{0}' and store '{1}' to migrate from local state data", configurationSettings.SourceProfileName, configurationSettings.SourceStoreName), TraceEventType.Verbose);
						}
					}

					migrationData.SaveDataToFile();
					System.Threading.Thread.Sleep(1000);
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigratingUser);
					this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
						RefreshCurrentStatusAndMilestoneDisplay();
					}));

					// A fresh DetailedResults is made before each run and replaced by the one
					// PerformMigrationScopes returns, so entries added earlier through
					// AddToDetailedResults are dropped.
					AppDetailedMigrationResults = new DetailedResults();
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.PerformMigrationScopes(AppDetailedMigrationResults);
				} catch (Exception exceptionFromMigration) {
					ClientAppLogging.Log(String.Format("Migration exception caught while trying to migrate profile {0} store {1}. {2}", clientStateData.ProfileToMigrate, localStoreToMigrate, exceptionFromMigration.Message), TraceEventType.Error, 2900002);
					AppDetailedMigrationResults = _clientActions.MigrationEngineProxy.MigrationException(AppDetailedMigrationResults, exceptionFromMigration);
					(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.MigrationFailed);
					this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
						RefreshCurrentStatusAndMilestoneDisplay();
					}));
				}
			}
			// GC.Collect runs through Dispatcher.Invoke, so the worker waits for the collection to
			// finish before DoWork returns.
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				GC.Collect();
			}));
		}

		/// <summary>
		/// Public entry point that queues a display refresh on the UI thread.
		/// </summary>
		public void PresentMigrationProgress() {
			this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
				RefreshCurrentStatusAndMilestoneDisplay();
			}));
		}

		#region AppWatchTimer
		/// <summary>
		/// Creates the shared one-minute timer if none exists. The Elapsed handler is bound only at
		/// creation, so ticks keep calling the page that created the timer until StopAppWatchTimer
		/// drops it. The refresh and CheckForMigration run immediately under the lock, even when
		/// the timer was already active.
		/// </summary>
		private void StartAppWatchTimer() {
			lock (_AppWatchTimerLock) {
				if (!_AppWatchTimerActive) {
					ClientAppLogging.Log("StartAppWatchTimer starting a appWatchTimer", TraceEventType.Verbose);
					if (MainPage.appWatchTimer == null) {
						MainPage.appWatchTimer = new System.Timers.Timer();
						MainPage.appWatchTimer.AutoReset = true;
						MainPage.appWatchTimer.Interval = TimeSpan.FromMinutes(1).TotalMilliseconds;
						MainPage.appWatchTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.appWatch_Tick);
					}
					_AppWatchTimerActive = true;
					appWatchTimer.Enabled = true;
					// Clears the busy flag that a previous tick handler may have left set.
					AppWatchTimerHandlerInProgress = false;
					MainPage.appWatchTimer.Start();
				} else {
					ClientAppLogging.Log("StartAppWatchTimer called while _AppWatchTimerActive true", TraceEventType.Verbose);
				}
				RefreshCurrentStatusAndMilestoneDisplay();
				CheckForMigration();
			}
		}
		/// <summary>
		/// Nulls the timer after stopping it, so the next StartAppWatchTimer builds a new one bound
		/// to whichever page then calls it.
		/// </summary>
		private void StopAppWatchTimer() {
			lock (_AppWatchTimerLock) {
				if (_AppWatchTimerActive) {
					_AppWatchTimerActive = false;
					if (appWatchTimer != null) {
						appWatchTimer.Stop();
						appWatchTimer.Interval = Int16.MaxValue;
						appWatchTimer.Enabled = false;
						appWatchTimer = null;
					} else {
						ClientAppLogging.Log("StopAppWatchTimer called while appWatchTimer is null", TraceEventType.Warning);
					}
				} else {
					ClientAppLogging.Log("StopAppWatchTimer called while _AppWatchTimerActive is false", TraceEventType.Warning);
				}
			}
		}
		/// <summary>
		/// Sets forceVersionCheck on the polling service so that its next tick checks the Outlook
		/// version again.
		/// </summary>
		private void CheckOutlookVersionChangeNextPollTick() {
			_clientPolling.forceVersionCheck = true;
		}
		//In case the appWatchTimer event took too long for a polling interval and the tick fires again before completion.
		private static bool AppWatchTimerHandlerInProgress = false;
		/// <summary>
		/// Refreshes the display and checks for migration while the App is running
		/// </summary>
		private void appWatch_Tick(Object sender, System.Timers.ElapsedEventArgs e) {
			// Skips the whole tick while a previous one is still inside its handler; the flag is
			// static and is also cleared by StartAppWatchTimer. The busy branch logs only in
			// minute 0 of the hour (UtcNow.Minute % 60 == 0) and clears the flag there, so a flag
			// left set is released within about an hour.
			if (!AppWatchTimerHandlerInProgress) {
				lock (_AppWatchTimerLock) {
					try {
						AppWatchTimerHandlerInProgress = true;

						// The appWatchTimerActive should be set to false BEFORE these reviews or state changes that overlap the transition may not get completed
						if (_AppWatchTimerActive) {
							// The timer fires on a pool thread, so UI refresh must go through the
							// dispatcher. BeginInvoke queues it without waiting on the UI thread
							// while the lock is held.
							this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
								RefreshCurrentStatusAndMilestoneDisplay();
							}));

							// Runs on the timer thread under _AppWatchTimerLock; the password
							// branch of CheckForMigration blocks this thread until the dialog
							// closes.
							CheckForMigration();
						} else {
							ClientAppLogging.Log("appWatch_Tick when _AppWatchTimerActive is not active", TraceEventType.Warning);
						}
					} finally {
						AppWatchTimerHandlerInProgress = false;
					}
				}
			} else {
				//Log this no more than once (every hour or so).
				if (DateTime.UtcNow.Minute % minutesDefaultToWaitForPatchInstallation == 0) {
					ClientAppLogging.Log(String.Format("appWatch_Tick will not check for migration when it is handling another event."), TraceEventType.Verbose);
					AppWatchTimerHandlerInProgress = false;
				}
			}
		}
		#endregion
		#region Activity Logging Timer
		/// <summary>
		/// Records the activity name and start time on every call, but creates and starts the timer
		/// only when it is not already active; minutes sets the interval only when the timer is
		/// created.
		/// </summary>
		private void StartActivityLoggingTimer(int minutes, string activityName) {
			lock (_ActivityLoggingTimerLock) {
				MainPage.activityInProgress = activityName;
				MainPage.activityStartTime = DateTime.UtcNow;
				if (!_ActivityLoggingTimerActive) {
					if (MainPage.activityLoggingTimer == null) {
						ClientAppLogging.Log(String.Format("Starting ActivityLoggingTimer to fire every {0} minutes", minutes), TraceEventType.Verbose);
						MainPage.activityLoggingTimer = new System.Timers.Timer();
						MainPage.activityLoggingTimer.AutoReset = true;
						MainPage.activityLoggingTimer.Interval = TimeSpan.FromMinutes(minutes).TotalMilliseconds;
						MainPage.activityLoggingTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.activityLoggingTimer_tick);
					}
					_ActivityLoggingTimerActive = true;
					activityLoggingTimer.Enabled = true;
					MainPage.activityLoggingTimer.Start();
				} else {
					ClientAppLogging.Log("StartActivityLoggingTimer called while _ActivityLoggingTimerActive true", TraceEventType.Verbose);
				}
			}
		}
		/// <summary>
		/// Clears the flag even when no timer exists, and nulls the timer so the next start builds
		/// a new one.
		/// </summary>
		private void StopActivityLoggingTimer() {
			lock (_ActivityLoggingTimerLock) {
				_ActivityLoggingTimerActive = false;
				if (MainPage.activityLoggingTimer != null) {
					MainPage.activityLoggingTimer.Stop();
					MainPage.activityLoggingTimer.Interval = Int16.MaxValue;
					MainPage.activityLoggingTimer.Enabled = false;
					MainPage.activityLoggingTimer = null;
				} else {
					ClientAppLogging.Log("StopActivityLoggingTimer called while activityLoggingTimer is null", TraceEventType.Warning);
				}
			}
		}
		/// <summary>
		/// Logs how long the current activity has run on each interval. Past 1440 minutes (24
		/// hours), it files one critical hung report if none was sent yet, the migration is not
		/// successful and the migration date plus two days is still ahead. It then waits ten
		/// seconds and calls StopClientProcesses whether or not a report was sent.
		/// </summary>
		private void activityLoggingTimer_tick(Object sender, System.Timers.ElapsedEventArgs e) {
			lock (_ActivityLoggingTimerLock) {
				TimeSpan t = DateTime.UtcNow.Subtract(MainPage.activityStartTime);
				double minutesRunning = t.TotalMinutes;
				string message = String.Format("The activity: '{0}' has been running for {1:0} minutes", activityInProgress, minutesRunning);
				ClientAppLogging.Log(message, TraceEventType.Warning);

				if (minutesRunning > 1440) {
					message = String.Format("Application will exit and restart because activity '{0}' has been running over {1} minutes", activityInProgress, minutesRunning);
					if (!hungIssueSent && App.state != ApplicationConstants.CYDATIAStates.MigrationSuccessful && App.Instance.RefreshMigrationData.MigrationDate.AddDays(2) > DateTime.UtcNow) {
						IssueReport issueReport = new IssueReport("CYDATIA client appears to have hung", false);
						issueReport.AddIssue(message, InterventionLevelEnum.General);
						issueReport.interventionLevel = InterventionLevelEnum.Critical;
						_clientOperations.SendIssueReport(issueReport);
						hungIssueSent = true;
						// The ten-second wait runs while the lock is held and before the client
						// processes are stopped.
						Thread.Sleep(10000);
					}
					// Kill the app
					((App)Application.Current).StopClientProcesses();
				}
			}
		}
		#endregion
		#region Migration start / prompt methods
		/// <summary>
		/// Checks three App flags in priority order and handles at most one per call, clearing it
		/// so the next tick does not repeat it. The direct-start branch and the password branch
		/// both end by setting ProcessHelper.coWaitHandle, which releases any thread waiting for
		/// the outcome.
		/// </summary>
		private void CheckForMigration() {
			if (App.PromptForMigration) {
				App.PromptForMigration = false;
				ClientAppLogging.Log(String.Format("Prompt user to start Migration."), TraceEventType.Verbose);
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					PromptMigrate();
				}));
			} else if (App.StartMigrationWithoutPrompting) {
				App.StartMigrationWithoutPrompting = false;
				// Follows the same steps as the countdown reaching zero: mark the migration in
				// progress, clear the abandon flag, stop any countdown, signal, then start the
				// worker.
				App.MigrationInProgress = true;
				App.AbandonAction = false;
				StopMigrationCountdown();
				ProcessHelper.coWaitHandle.Set();
				if (!MainPage.StartMigrationWorker()) {
					ClientAppLogging.Log("CheckForMigration Failed to start worker on StartMigrationWithoutPrompting", TraceEventType.Verbose);
				}
			} else if (App.PromptForUserDestPassword) {
				App userProvider = (App)App.Current;
				userProvider.UserDestPasswordSuccess = false;
				// The window and the dialog are made on the UI thread; Invoke returns once the
				// dialog has closed.
				this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					App.Instance.ShowAndFocusMainWindow(true);
					ClientAppLogging.Log("MainPage: launching UserDestPasswordDialog to get user to enter password.", System.Diagnostics.TraceEventType.Verbose);
					if (App.ShowDialog<UserDestPasswordDialog>(this) == true) {
						userProvider.UserDestPasswordSuccess = true;
					} else {
						userProvider.UserDestPasswordSuccess = false;
					}
				}));
				// Cleared only after the dialog returns; the waiter is released with
				// UserDestPasswordSuccess already set.
				App.PromptForUserDestPassword = false;
				ProcessHelper.coWaitHandle.Set();
			}
		}

		/// <summary>
		/// Moves to PromptingMigrationStart, starts the countdown, then queues navigation to
		/// MainPage along with a refresh and window focus. Both branches queue the same work and
		/// differ only in what they log.
		/// </summary>
		internal void PromptMigrate() {
			//Bring prompt to front
			(Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.CYDATIAStates.PromptingMigrationStart);
			ClientAppLogging.Log(String.Format("Prompt to begin mail migration"), TraceEventType.Verbose);
			StartMigrationCountdownTimer();
			ClientAppLogging.Log(String.Format("After StartMigrationCountdownTimer()"), TraceEventType.Verbose);
			if (((Application)Application.Current).MainWindow.Content is MainPage) {
				ClientAppLogging.Log(String.Format("Setting visibility again..."), TraceEventType.Verbose);
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					try {
						App.NavigateTo<MainPage>();
						RefreshCurrentStatusAndMilestoneDisplay();
						App.Instance.ShowAndFocusMainWindow(true);
					} catch (Exception e) {
						ClientAppLogging.Log("Exception Navigating to landing screen" + e, TraceEventType.Error, 2900003);
					}
				}));
				ClientAppLogging.Log(String.Format("Setting visibility again... Done."), TraceEventType.Verbose);
			} else {
				ClientAppLogging.Log(String.Format("Navigating to landing screen... to invoke prompt"), TraceEventType.Verbose);
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					try {
						App.NavigateTo<MainPage>();
						RefreshCurrentStatusAndMilestoneDisplay();
						App.Instance.ShowAndFocusMainWindow(true);
					} catch (Exception e) {
						ClientAppLogging.Log("Exception Navigating to landing screen ", e, TraceEventType.Error, 2900004);
					}
				}));
				ClientAppLogging.Log(String.Format("Navigating to landing screen to invoke prompt ... Done."), TraceEventType.Verbose);
			}
		}

		/// <summary>
		/// Starts the five-minute countdown. A timer is created only when none exists, and only
		/// then is secondsRemaining reset to 300 and the remaining-time text queued.
		/// </summary>
		private void StartMigrationCountdownTimer() {
			ClientAppLogging.Log(String.Format("Entered StartMigrationCountdownTimer()..."), TraceEventType.Verbose);
			lock (_MigrationCountdownTimerLock) {
				if (!IsMigrationCountdownActive) {
					if (MainPage.migrationCountdownTimer == null) {
						MainPage.migrationCountdownTimer = new System.Timers.Timer();
						// Ticks once a second; each tick takes one off secondsRemaining.
						MainPage.migrationCountdownTimer.Interval = 1000;
						MainPage.migrationCountdownTimer.AutoReset = true;
						MainPage.migrationCountdownTimer.Enabled = true;
						MainPage.migrationCountdownTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.migrationCountdown_Tick);
						secondsRemaining = DEFAULT_SECONDS_MIGRATION_COUNTDOWN;
						this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
							UpdateTimeRemainingText();
						}));
					}
					_MigrationCountdownTimerActive = true;
					migrationCountdownTimer.Enabled = true;
					MainPage.migrationCountdownTimer.Start();
					ClientAppLogging.Log(String.Format("Started MigrationCountdowntimer"), TraceEventType.Verbose);
				} else {
					ClientAppLogging.Log("StartMigrationCountdownTimer called when MigrationCountdownTimerActive is true", TraceEventType.Warning);
				}
			}
			ClientAppLogging.Log(String.Format("Exiting StartMigrationCountdownTimer()."), TraceEventType.Verbose);
		}

		/// <summary>
		/// Stops and nulls the timer only when the flag says it is running, then queues the
		/// 'shortly' text in place of the count.
		/// </summary>
		private void StopMigrationCountdown() {
			lock (_MigrationCountdownTimerLock) {
				if (_MigrationCountdownTimerActive) {
					_MigrationCountdownTimerActive = false;
					if (MainPage.migrationCountdownTimer != null) {
						ClientAppLogging.Log("StopMigrationCountdown", TraceEventType.Verbose);
						MainPage.migrationCountdownTimer.Stop();
						MainPage.migrationCountdownTimer.Enabled = false;
						MainPage.migrationCountdownTimer = null;
						this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
							this.SecondsRemainingText.Text = Common.Properties.Resources.Shared_Shortly;
						}));
					} else {
						ClientAppLogging.Log("StopMigrationCoundown called when migrationCountdownTimer null", TraceEventType.Verbose);
					}
				} else {
					ClientAppLogging.Log("StopMigrationCoundown called when _MigrationCountdownTimerActive is false", TraceEventType.Verbose);
				}
			}
		}

		/// <summary>
		/// Runs once a second. If the user has signed out, it abandons the migration, records an
		/// Error entry and releases the waiter. Otherwise the count drops by one, the text update
		/// is queued, and below 1 the migration starts as it does for Migrate Now. Starting from
		/// 300, the 300th tick brings the count to 0 and starts the worker.
		/// </summary>
		private void migrationCountdown_Tick(Object sender, System.Timers.ElapsedEventArgs e) {
			if (App.state == ApplicationConstants.CYDATIAStates.UserNeedsToSignIn) {
				ClientAppLogging.Log(String.Format("migrationCountdownTick called when user is signed out. Stop migration."), TraceEventType.Verbose);
				StopMigrationCountdown();
				App.MigrationInProgress = false;
				MainPage.AddToDetailedResults("Error", "Migration abandoned due to user signout");
				App.AbandonAction = true;
				ProcessHelper.coWaitHandle.Set();
				return;
			}
			if (_MigrationCountdownTimerActive) {
				// The post-decrement compares the old value, so the log fires on the tick that
				// moves 300 to 299; a postponed count fires it again as it passes 300.
				if ((secondsRemaining--) == DEFAULT_SECONDS_MIGRATION_COUNTDOWN) {
					ClientAppLogging.Log(String.Format("First migrationCountdown_Tick = {0}", secondsRemaining), TraceEventType.Verbose);
				}
				this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
					UpdateTimeRemainingText();
				}));
				if (secondsRemaining < 1) {
					ClientAppLogging.Log("Migrate Now countdown hit 0", TraceEventType.Verbose);
					App.MigrationInProgress = true;
					App.AbandonAction = false;
					// The countdown is stopped before the worker starts, so no later tick can
					// reach this branch again.
					StopMigrationCountdown();
					ProcessHelper.coWaitHandle.Set();
					if (!MainPage.StartMigrationWorker()) {
						ClientAppLogging.Log("migrationCountdown_Tick Failed to start worker on countdown to 0", TraceEventType.Verbose);
					}
				}
			} else {
				ClientAppLogging.Log(String.Format("migrationCountdownTick called when _MigrationCountdownTimerActive is {0} and migrationCountdownTimer is {1}", _MigrationCountdownTimerActive.ToString(), (MainPage.migrationCountdownTimer != null) ? "set" : "not set"), TraceEventType.Verbose);
			}
		}

		/// <summary>
		/// Splits secondsRemaining by 60 into minutes and seconds. For example, 299 gives 4 and 59,
		/// shown with the plural-minutes text and the tooltip 4:59; 90 gives the single-minute
		/// text, 45 the plural-seconds text, and 1 or 0 the single-second text. Seconds appear only
		/// when under one minute remains.
		/// </summary>
		private void UpdateTimeRemainingText() {
			int minutesRemaining = secondsRemaining / minutesDefaultToWaitForPatchInstallation;
			int secondsRemainingPart = secondsRemaining % minutesDefaultToWaitForPatchInstallation;
			if (minutesRemaining > 1) {
				this.SecondsRemainingText.Text = String.Format(Common.Properties.Resources.Shared_Minutes, minutesRemaining);
			} else if (minutesRemaining > 0) {
				this.SecondsRemainingText.Text = String.Format(Common.Properties.Resources.Shared_Minute, minutesRemaining);
			} else if (secondsRemainingPart > 1) {
				this.SecondsRemainingText.Text = String.Format(Common.Properties.Resources.Shared_Seconds, secondsRemainingPart);
			} else {
				this.SecondsRemainingText.Text = String.Format(Common.Properties.Resources.Shared_Second, secondsRemainingPart);
			}
			this.SecondsRemainingText.ToolTip = String.Format("{0}:{1:00}", minutesRemaining, secondsRemainingPart);
		}

		/// <summary>
		/// Stops the countdown first so it cannot also call StartMigrationWorker, then releases the
		/// waiter and starts the worker; a refused start is only logged, since StartMigrationWorker
		/// has already flagged the abandon.
		/// </summary>
		private void MigrateNow_Click(object sender, RoutedEventArgs e) {
			ClientAppLogging.Log("Migrate Now clicked", TraceEventType.Verbose);
			App.MigrationInProgress = true;
			this.SwitchingPanelButtons.Visibility = Visibility.Collapsed;
			StopMigrationCountdown();
			ProcessHelper.coWaitHandle.Set();
			if (!MainPage.StartMigrationWorker()) {
				ClientAppLogging.Log("Failed to start worker on click", TraceEventType.Warning);
			}
		}
		
		/// <summary>
		/// Sets the shared count to 630 seconds (10:30) whatever was left; the countdown keeps
		/// running, and the next tick shows the new value.
		/// </summary>
		private void PostponeButton_Click(object sender, RoutedEventArgs e) {
			secondsRemaining = 10 * 60 + 30;
			ClientAppLogging.Log(String.Format("Postponing migration for 10 minutes."), TraceEventType.Verbose);
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e) {
			ClientAppLogging.Log(String.Format("Closing MainPage."), TraceEventType.Verbose);
			App.CloseNavigationWindow();
		}
		#endregion

		/// <summary>
		/// The wait cursor set here is cleared in RetryAutodiscoverBgWorker_RunWorkerCompleted.
		/// </summary>
		private void RetryAutodiscoverButton_Click(object sender, RoutedEventArgs e) {
			if (!RetryAutodiscoverBgWorker.IsBusy) {
				Mouse.OverrideCursor = Cursors.Wait;
				RetryAutodiscoverBgWorker.RunWorkerAsync();
			}
		}
		private void RetryAutodiscoverBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			Mouse.OverrideCursor = null;
			ClientAppLogging.Log(" --- Retry autodiscover completed --", TraceEventType.Verbose);
		}
		/// <summary>
		/// Flushes DNS before verifying again, times the check with Environment.TickCount and
		/// reports it as a completed action. The duration is whole seconds by integer division, so
		/// 2500 ms reports 2; the int subtraction stays correct across a TickCount wrap.
		/// </summary>
		private void RetryAutodiscoverBgWorker_DoWork(object sender, DoWorkEventArgs e) {
			ClientAppLogging.Log(" --- Retry autodiscover started --", TraceEventType.Verbose);
			_sharedOperations.FlushDns();
			int startTime = Environment.TickCount;
			ActionResult actionResult = _clientActions.PerformVerifyAutodiscover();
			int endTime = Environment.TickCount;

			var action = new CVAction();
			action.ActionID = 24;
			action.ActionDescription = WebServiceConstants.Actions.VerifyAutodiscover.Description;
			action.CanReRun = false;
			action.UserMustBeLoggedIn = true;
			_clientOperations.ReportCompletedAction(action, actionResult, (endTime - startTime) / 1000);
		}

		/// <summary>
		/// Refreshes the pre-check panel contents
		/// </summary>
		private void RefreshButton_Click(object sender, RoutedEventArgs e) {
			// Hides the preparing panel while the sequence reruns, and BeginPreparingSequence
			// shows it again. OfficeHelper.RefreshVersionCheck is set before the rerun, and the
			// one-second sleep blocks the UI thread.
			ClientAppLogging.Log(String.Format("Refresh Pre-check"), TraceEventType.Verbose);
			this.PreparingPanel.Visibility = Visibility.Collapsed;
			OfficeHelper.RefreshVersionCheck = true;
			Thread.Sleep(1000);
			if (!RePreparingBgWorker.IsBusy) {
				RePreparingBgWorker.RunWorkerAsync();
			}
		}

		private void RetryMigrationButton_Click(object sender, RoutedEventArgs e) {
			ClientAppLogging.Log(String.Format("Retry migration"), TraceEventType.Verbose);
		}
		private void DoNotRetryMigrationButton_Click(object sender, RoutedEventArgs e) {
			ClientAppLogging.Log(String.Format("Do not retry migration"), TraceEventType.Verbose);
		}
		private void CancelMigrationButton_Click(object sender, RoutedEventArgs e) {
			ClientAppLogging.Log(String.Format("Cancel migration"), TraceEventType.Verbose);
		}

		/// <summary>
		/// The only gate for running migrationWork. Under _migrationWorkerAsyncLock it refuses when
		/// a migration is already marked started or the worker is still busy; in that case it
		/// records an Error entry, sets AbandonAction and releases coWaitHandle. Otherwise it
		/// starts the worker, sets _migrationStarted and returns true.
		/// </summary>
		private static bool StartMigrationWorker() {
			lock (_migrationWorkerAsyncLock) {
				if (_migrationStarted) {
					ClientAppLogging.Log("Attempted to start worker when migration in progress.", TraceEventType.Verbose);
					MainPage.AddToDetailedResults("Error", "Migration abandoned due to migration in progress.");
					//To force the state and UI to catch up, send false on the action wait event.
					App.AbandonAction = true;
					ProcessHelper.coWaitHandle.Set();
				} else {
					//Make sure it is not already started too
					if (!MainPage.MigrationBgWorker.IsBusy) {
						ClientAppLogging.Log("Run MigrationBgWorker worker async.", TraceEventType.Verbose);
						MainPage.MigrationBgWorker.RunWorkerAsync();
						_migrationStarted = true;
						return true;
					} else {
						//Busy
						ClientAppLogging.Log("Attempted to start worker when busy.", TraceEventType.Verbose);
						MainPage.AddToDetailedResults("Error", "Migration abandoned due to migration worker still running.");
						//To force the state and UI to catch up, send false on the action wait event.
						App.AbandonAction = true;
						ProcessHelper.coWaitHandle.Set();
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Writes to App's shared results object, so these entries last only until migrationWork
		/// replaces it with a new DetailedResults.
		/// </summary>
		private static void AddToDetailedResults(String key, String value) {
			AppDetailedMigrationResults.AddOrUpdate(key, value);
		}

		/// <summary>
		/// Toggles the button's context menu, placed below the button, and shortens the polling
		/// delay; a Closed handler is added on every click.
		/// </summary>
		private void MenuButton_Click(object sender, RoutedEventArgs e) {
			Button btn = sender as Button;
			btn.ContextMenu.IsEnabled = true;
			btn.ContextMenu.PlacementTarget = sender as Button;
			btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			btn.ContextMenu.IsOpen = !btn.ContextMenu.IsOpen;
			btn.ContextMenu.Closed += new RoutedEventHandler(ContextMenu_Closed);
			//Evaluate for quicker checking for updates to display while user has menu open.
			((App)(Application.Current)).ResetPollingDelay();
		}

		private void ContextMenu_Closed(object sender, RoutedEventArgs e) {
		}

		private void PrivacyPolicyMenuItem_Click(object sender, RoutedEventArgs e) {
			System.Diagnostics.Process.Start("http://www.vendor.example/Privacy-Policy");
		}

		/// <summary>
		/// Shows the About dialog modally; afterwards the next poll checks the Outlook version
		/// again and the polling delay is reset.
		/// </summary>
		private void AboutMenuItem_Click(object sender, RoutedEventArgs e) {
			App.EndIdleWait = true;
			App.ShowDialog<AboutDialog>(this);
			CheckOutlookVersionChangeNextPollTick();
			//Evaluate for quicker checking for updates to display while user has menu open.
			((App)(Application.Current)).ResetPollingDelay();
		}
		private void SignOutMenuItem_Click(object sender, RoutedEventArgs e) {
			((App)(Application.Current)).Signout();
		}

		/// <summary>
		/// Closes the menu before opening the modal settings dialog; DetermineProfileSelection
		/// reaches this handler through the automation peer when a profile must be chosen.
		/// </summary>
		private void SettingsMenuItem_Click(object sender, RoutedEventArgs e) {
			MenuButton.ContextMenu.IsOpen = false;
			App.ShowDialog<UserSettingsDialog>(this);
		}

		private void PreparingDetails_MouseDown(object sender, MouseButtonEventArgs e) {
			ClientAppLogging.Log("PreparingDetails_MouseDown show details", TraceEventType.Verbose);
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				ToggleVisibility(ref PreparingPanelDetailPanel);
				CommandManager.InvalidateRequerySuggested();
			}));
		}

		/// <summary>
		/// Flips between Visible and Collapsed; a Hidden panel counts as not visible and becomes
		/// Visible.
		/// </summary>
		private void ToggleVisibility(ref StackPanel stackPanel) {
			stackPanel.Visibility = (stackPanel.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
		}

		private void SwitchingDetails_MouseDown(object sender, MouseButtonEventArgs e) {
			ClientAppLogging.Log("SwitchingDetails_MouseDown show details", TraceEventType.Verbose);
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
				ToggleVisibility(ref SwitchingPanelDetailPanel);
				CommandManager.InvalidateRequerySuggested();
			}));
		}

		private void HelpMenuItem_Click(object sender, RoutedEventArgs e) {
			App.EndIdleWait = true;
			//Evaluate for quicker checking for updates to display while user has menu open.
			((App)(Application.Current)).ResetPollingDelay();
			App.ShowDialog<HelpDialog>(this);
			CheckOutlookVersionChangeNextPollTick();
		}

		private void MSOnlineHyperlink_Click(object sender, RoutedEventArgs e) {
			System.Diagnostics.Process.Start("http://login.microsoftonline.com");
		}
		/// <summary>
		/// Needed to make sure ListView with multiselect on is not selectable by user.
		/// Handled events prevent user from being able to selected a listView item and
		/// having their context menu act on it. This would cause an erroneous Profile
		/// selection to be chosen.
		/// </summary>
		private void NonMigratingEmailList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
		}
		/// <summary>
		/// Needed to make sure ListView with multiselect on is not selectable by user.
		/// Handled events prevent user from being able to selected a listView item and
		/// having their context menu act on it. This would cause an erroneous Profile
		/// selection to be chosen.
		/// </summary>
		private void NonMigratingEmailList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
		}
		/// <summary>
		/// Starts the link through a ProcessStartInfo and marks the event handled, so the page's
		/// own frame does not also navigate.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
			System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
	}
}
