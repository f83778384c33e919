/*
 * Runs the desktop client as a single-instance WPF application. Main builds the dependency
 * container, resolves App and runs it. OnStartup then sets the UI culture, makes sure the
 * background Windows service is running, opens two named pipes and restores or creates the client
 * state before polling starts and the main window is shown. The static state field decides which
 * pages and actions apply; SetAppState also copies it into the persisted ClientStateData, and
 * sign-in, sign-out, session switches and pipe messages all work through it. Pipe messages from
 * the service and from the SCM process are answered directly or passed to the UI thread through
 * the Dispatcher, while fatal errors, service commands and logoff end in StopClientProcesses.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using AsyncPipes;
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.EventManagement;
using Microsoft.Win32;
using MigrationEngine;
using Ninject;
using CYDATIA.Client.Events.Model;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.SelleNo;
using BravoTro.MigrationAssistant.WebServiceObjects;

[assembly: CYDATIA.Client.Events.Model.Attributes.EventOrigin(CYDATIA.Client.Events.Model.EventOrigin.CydatiaClient)]

namespace SelleNo
{
    public partial class App : Application
    {
        /// <summary>
        /// Client end of the pipe to the background service. OnStartup creates it only if it is
        /// still null; before that, SendMessageToService hits a null reference, which its catch
        /// block only logs.
        /// </summary>
        protected NamedPipeStreamClient commonClientServicePipe = null;
        /// <summary>
        /// Pipe to the SCM process, created the same way in OnStartup. It delivers PollNow and
        /// RefreshToken requests and carries the Register reply that holds a new token.
        /// </summary>
        protected NamedPipeStreamClient outlookAssistantSCMPipe = null;

        #region Declarations
        /// <summary>
        /// Written once in OnStartup from the wininet check in IsConnected.
        /// </summary>
        public static bool IsConnectedToInternet = false;
        /// <summary>
        /// Culture chosen in OnStartup: the configured Culture app setting when it resolves to a
        /// culture, otherwise the thread's UI culture at start.
        /// </summary>
        public static CultureInfo appCulture;
        /// <summary>
        /// UTC time of the most recent Handshake message from the service; stays null until the
        /// first one arrives.
        /// </summary>
        public static DateTime? ServiceHandshakeDateTime;

        /// <summary>
        /// Injected services. The constructor sets them, and every instance method below that
        /// reaches the service, the polling timer or the desktop tracker goes through these fields.
        /// </summary>
        private IEventDispatcher _eventDispatcher;
        private IClientOperations _clientOperations;
        private IClientPolling _clientPolling;
        private IClientActions _clientActions;
        private ISharedOperations _sharedOperations;
        private IDesktopStateTracker _desktopStateTracker;
        
        /// <summary>
        /// Two separate locks, so that creating the tray icon and creating ProfileSelection never
        /// wait on each other.
        /// </summary>
        private static object syncTray = new object();
        private static object syncLock = new object();

        private static TrayIconControl _trayIconControl;
        /// <summary>
        /// Tray notification texts. The field stays null until ClearAllNotifications creates it
        /// during OnStartup, so AddNotification and RemoveNotification depend on that step having
        /// run.
        /// </summary>
        public static ObservableCollection<string> Notifications;

        /// <summary>
        /// Client state shared by all threads. SetAppState normally writes it and mirrors it into
        /// ClientStateData, but OnStartup and the session-logon handler copy the saved value back
        /// directly.
        /// </summary>
        public static ApplicationConstants.CYDATIAStates state = ApplicationConstants.CYDATIAStates.Undefined;
        public static ApplicationConstants.CYDATIAStates pastDisplayState = ApplicationConstants.CYDATIAStates.Undefined;
        /// <summary>
        /// Starts as the resource text for a date that is not known yet;
        /// GetMigrationDateAndRefreshFriendlyDate replaces it, together with MigrationDateToolTip,
        /// whenever it reads migration data.
        /// </summary>
        public static bool showAndFocusNextRefresh = false;
        public static string LocalDateTimeString = global::BravoTro.MigrationAssistant.Common.Properties.Resources.Shared_ComingSoon;
        public static string MigrationDateToolTip = "";
        /// <summary>
        /// Flags shared between pipe, polling and UI threads, marked volatile so each read sees the
        /// latest write. Signout clears the prompt and in-progress flags and sets AbandonAction so
        /// pending work can stop.
        /// </summary>
        public static volatile bool SilentUntilMigration = false;
        public static volatile bool PromptForMigration = false;
        public static volatile bool StartMigrationWithoutPrompting = false;
        public static volatile bool MigrationInProgress = false;
        public static volatile bool AbandonAction = false;
        public static volatile bool PromptForUserDestPassword = false;
        /// <summary>
        /// Set to true by ResetPollingDelay, StartFastPolling, Signout and OnAppExit to end an idle
        /// wait.
        /// </summary>
        public static bool EndIdleWait = false;
        /// <summary>
        /// The literal is the value Main uses in the mutex name; OnStartup later replaces it with
        /// the localized App_Title resource for log text.
        /// </summary>
        private static string ApplicationTitle = "Outlook Assistant";

        /// <summary>
        /// wininet call that reports whether the machine has an internet connection. IsConnected
        /// passes a flags variable but uses only the boolean result.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// Lazily created with double-checked locking on syncTray. If the TrayIconControl
        /// constructor throws, the error is logged and null is returned; the field stays null, so
        /// the next access tries to build the control again.
        /// </summary>
        public static TrayIconControl TrayIconControlInstance
        {
            get
            {

                if (_trayIconControl == null)
                {
                    lock (syncTray)
                    {
                        if (_trayIconControl == null)
                        {
                            try
                            {
                                _trayIconControl = new TrayIconControl();
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log("Exception loading the TrayIconControl", ex, TraceEventType.Error, 7575757);
                            }
                        }
                    }
                }
                return _trayIconControl;
            }
        }

        public static UpdateArgs MigrationProgress { get; set; }

        private DetailedResults _detailedDialogActionResults;
        private DetailedResults _detailedMigrationResults;
        public bool MigrationSuccess;
        public bool UserDestPasswordSuccess;

        /// <summary>
        /// Created on first read when null, so a reader never gets null. Assigning null makes the
        /// next read start with a fresh DetailedResults. There is no lock here, unlike the static
        /// lazy properties.
        /// </summary>
        public DetailedResults DetailedDialogActionResults
        {
            get
            {
                if (_detailedDialogActionResults == null)
                {
                    _detailedDialogActionResults = new DetailedResults();
                }
                return _detailedDialogActionResults;
            }
            set
            {
                _detailedDialogActionResults = value;
            }
        }

        /// <summary>
        /// Set by Main right after the container resolves App. Static members such as
        /// ProfileSelection, NavigateTo and ShowDialog reach the container through this property
        /// and its Kernel.
        /// </summary>
        public static App Instance { get; private set; }

        /// <summary>
        /// Same lazy pattern as DetailedDialogActionResults, kept as a separate instance for
        /// migration results.
        /// </summary>
        public DetailedResults DetailedMigrationResults
        {
            get
            {
                if (_detailedMigrationResults == null)
                {
                    _detailedMigrationResults = new DetailedResults();
                }
                return _detailedMigrationResults;
            }
            set
            {
                _detailedMigrationResults = value;
            }
        }

        private static ProfileSelection _profileSelection;

        /// <summary>
        /// Double-checked lazy creation on syncLock. The constructor arguments come from
        /// Instance.Kernel, so the first read must happen after Main has assigned both Instance and
        /// Kernel.
        /// </summary>
        public static ProfileSelection ProfileSelection
        {
            get
            {
                if (_profileSelection == null)
                {
                    lock (syncLock)
                    {
                        if (_profileSelection == null)
                        {
                            _profileSelection = new ProfileSelection(Instance.Kernel.Get<IClientOperations>(), Instance.Kernel.Get<IClientActions>());
                        }
                    }
                }

                return _profileSelection;
            }
        }

        /// <summary>
        /// True when pointers are eight bytes, meaning the process runs as 64-bit; it is used for
        /// the x64/x86 label in the startup log line.
        /// </summary>
        private bool IsCompiledAs64Bit = IntPtr.Size == 8;
        #endregion


        #region Dependency Injection For App
        /// <summary>
        /// Resolves the page type from the container and shows it in NavWindow, so the page's
        /// constructor dependencies are injected. NavWindow must already be set.
        /// </summary>
        internal static void NavigateTo<TPage>() where TPage : System.Windows.Controls.Page
        {
            ClientAppLogging.Log(string.Format("Navigating to: {0}", typeof(TPage).ToString()), TraceEventType.Verbose, 0);
            NavWindow.Navigate(Instance.Kernel.Get<TPage>());
        }

        /// <summary>
        /// Resolves a window from the container, makes the window that hosts the given page its
        /// owner, and shows it modally. The result is the dialog's true, false or null.
        /// </summary>
        internal static bool? ShowDialog<T>(Page page) where T : Window
        {
            var dialog = Instance.Kernel.Get<T>();
            dialog.Owner = System.Windows.Window.GetWindow(page);
            return dialog.ShowDialog();
        }

        /// <summary>
        /// Not set by the constructor: Main assigns it after resolution, because the container that
        /// created App is the one it holds.
        /// </summary>
        private IKernel Kernel { get; set; }
        
        /// <summary>
        /// Called by the container in Main. Only stores the services; the Kernel property is filled
        /// in afterwards.
        /// </summary>
        public App(IEventDispatcher eventDispatcher, IClientOperations clientOperations, IClientPolling clientPolling, IClientActions clientActions, ISharedOperations sharedOperations, IDesktopStateTracker desktopStateTracker)
        {
            _eventDispatcher = eventDispatcher;
            _clientOperations = clientOperations;
            _clientPolling = clientPolling;
            _clientActions = clientActions;
            _sharedOperations = sharedOperations;
            _desktopStateTracker = desktopStateTracker;
        }

        #endregion

        /// <summary>
        /// Forwards any event to the injected dispatcher.
        /// </summary>
        public void DispatchEvent<TEvent>(TEvent eventToDispatch) where TEvent : IEvent
        {
            _eventDispatcher.Dispatch(eventToDispatch);
        }

        #region App Startup and Exit logic
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        static void Main()
        {
            // The container is built first because App itself, and everything it depends on, is
            // resolved from it.
            var kernel = NinjectKernelConfig.GenerateKernel();

            bool mutexCreated;
            // A named mutex owned for the life of this using block; the Global prefix makes the
            // name visible across Windows sessions, so only one copy runs per machine. The name
            // uses the literal title, because OnStartup has not yet swapped in the resource title.
            using (var mutex = new Mutex(true, "Global\\" + ApplicationTitle, out mutexCreated))
            {
                // Another process already owns the mutex: this launch logs a warning and returns
                // without starting WPF.
                if (!mutexCreated)
                {
                    ClientAppLogging.Log(string.Format("Do not start another instance of '{0}'", ApplicationTitle), TraceEventType.Warning, 7575757);
                }
                else
                {
                    // Instance must be set before Kernel, because Kernel is an instance property
                    // of the resolved App.
                    Instance = kernel.Get<App>();
                    Instance.Kernel = kernel;
                    try
                    {
                        // Hooks the dispatcher and AppDomain handlers before Run, so exceptions
                        // raised while the message loop runs are reported.
                        Instance.AttachEventHandlers();

                        // initialize the InitializeComponent() within an exception block,
                        // so that any exception occuring during InitializeComponent() could
                        // be logged
                        Instance.InitializeComponent();
                        // Run blocks until the application shuts down, which keeps the mutex owned
                        // for the whole session; returning here skips the failure path below.
                        Instance.Run(NavWindow);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Builds one log line with the outer exception and, when there is one, the
                        // inner exception, then sends the same detail as a note on the issue
                        // report.
                        var summary = "Exception occurred when loading app.xaml";
                        var outerDetail = string.Format("Outer: {0}", ex);
                        var innerDetail = ex.InnerException == null ? "" : string.Format(" Inner: {0}", ex.InnerException);
                        ClientAppLogging.Log($"{summary}: {outerDetail} {innerDetail}", TraceEventType.Error, 2800001);
                        Instance._clientOperations.SendNoteOnIssueReport(summary, $"{outerDetail} {innerDetail}");

                        //Sleep the client for five minutes
                        //This gives the service a chance to restart (in under 30 seconds usually)
                        Thread.Sleep(300000);

                        //Shutdown self (CYDATIA Client) and see if service will restart
                        ClientAppLogging.Log("Shutdown self (CYDATIA Client) and see if service will restart", TraceEventType.Information, 0);
                        // Stops the child helper processes and ends the process with
                        // Environment.Exit, so nothing after this call runs.
                        Instance.StopClientProcesses();
                    }
                }
            }

        }

        /// <summary>
        /// Dispatcher exceptions are marked handled, while AppDomain exceptions can only be
        /// reported.
        /// </summary>
        private void AttachEventHandlers()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Reports exceptions from any thread through a note on the issue report, the log and a
        /// Fatal audit event. The handler cannot keep the process alive when IsTerminating is true.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var caught = $"Caught unhandled exception {e.ExceptionObject} and isTerminating {e.IsTerminating}";
                _clientOperations.SendNoteOnIssueReport("Unhandled Exception on CYDATIA client", caught);
                ClientAppLogging.Log(caught, TraceEventType.Error, 2805001);

                _eventDispatcher.Dispatch(
                    new CYDATIA.Client.Events.Model.CydatiaClientUnhandledExceptionAuditEvent(_clientOperations.GetPCToken())
                    {
                        CorrelationId = Guid.NewGuid(),
                        Environment = AppSettings.Environment,
                        EventTime = DateTime.UtcNow,
                        MachineName = MachineHelper.UniqueMachineID,
                        Message = $"Current Domain Unhandled Exception: {(e.ExceptionObject as Exception)?.WalkWithTypeAndMessageOnly()}",
                        Severity = EventSeverity.Fatal,
                        OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion,
                    });
            }
            catch (Exception ex)
            {
                // Fallback when reporting itself failed: sends a minimal issue report that names
                // only the secondary failure's message.
                var outerDetail = $"Caught unhandled exception - but {ex}";
                var issueReport = new IssueReport("OutlookAssistant had an unhandled exception", false);
                issueReport.AddIssue("Unhandled " + ex?.Message, InterventionLevelEnum.NoIntervention);
                _clientOperations.SendIssueReport(issueReport);
            }
        }

        /// <summary>
        /// Reports exceptions thrown on the UI thread in the same three ways as the AppDomain
        /// handler.
        /// </summary>
        private void App_DispatcherUnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                var caught = $"Caught unhandled dispatcher exception {e.Exception} {e.Exception?.InnerException}";
                _clientOperations.SendNoteOnIssueReport("Exception on CYDATIA client", caught);
                ClientAppLogging.Log(caught, TraceEventType.Error, 2805001);
                _eventDispatcher.Dispatch(
                    new CYDATIA.Client.Events.Model.CydatiaClientUnhandledExceptionAuditEvent(_clientOperations.GetPCToken())
                    {
                        CorrelationId = Guid.NewGuid(),
                        Environment = AppSettings.Environment,
                        EventTime = DateTime.UtcNow,
                        MachineName = MachineHelper.UniqueMachineID,
                        Message = $"Unhandled Exception: {e.Exception.WalkWithTypeAndMessageOnly()}",
                        Severity = EventSeverity.Fatal,
                        OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion,
                    });
            }
            finally
            {
                // Set in finally so the exception counts as handled, and the UI loop keeps
                // running, even when reporting throws.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The startup steps run in a fixed order: logging, culture, title, service check,
        /// child-process cleanup, tray bitmaps, connectivity, event hooks, pipes, state
        /// restoration, polling reset, notifications, polling start, then the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {

                // Logging is set up first, so every later step, including a culture failure, can
                // be logged.
                LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.App, _eventDispatcher);
                ClientAppLogging.Log("====================================================================================================", TraceEventType.Verbose, 0);
                ClientAppLogging.Log(string.Format("Starting BravoTro {0} Version: {1} Dated: {2:yyyy.MM.dd} running as {3} LogFiles at {4} culture {5}", ApplicationTitle, AppSettings.AppVersion, AppSettings.AppVersionDate, IsCompiledAs64Bit ? "x64" : "x86", ApplicationConstants.SystemFolders.CYDATIAAppDataFolder, Thread.CurrentThread.CurrentUICulture?.Name), TraceEventType.Information, 0);

                if (!string.IsNullOrEmpty(InstallationHelper.PartialOrgKeyForLogging))
                    ClientAppLogging.Log("OrgKey: " + InstallationHelper.PartialOrgKeyForLogging, TraceEventType.Verbose, 0);

                ClientStateData clientStateData = null;

                try
                {
                    appCulture = Thread.CurrentThread.CurrentUICulture;
                    // The Culture app setting is optional; a name that does not resolve keeps the
                    // current UI culture and logs a warning instead of failing startup.
                    var configValue = System.Configuration.ConfigurationManager.AppSettings["Culture"];
                    if (configValue != null)
                    {
                        var culture = GlobalizationHelper.TryCreateCultureFromName(configValue);
                        if (culture != null)
                        {
                            appCulture = culture;
                            ClientAppLogging.Log(string.Format("Culture switched to {0} by configuration", appCulture.Name), TraceEventType.Information, 0);
                        }
                        else
                        {
                            ClientAppLogging.Log(
                                string.Format("Culture defaulting to {0} because configuration culture '{1}' was not found", appCulture.Name, configValue), TraceEventType.Warning, 0);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Culture defaulting to {0}", appCulture.Name), TraceEventType.Information, 0);
                    }
                    // Both the thread and the shared resource class get the culture, so resource
                    // strings read later, such as App_Title just below, come out in that language.
                    Thread.CurrentThread.CurrentUICulture = appCulture;
                    global::BravoTro.MigrationAssistant.Common.Properties.Resources.Culture = appCulture;
                }
                catch (CultureNotFoundException cultureNotFoundEx)
                {
                    // Any CultureNotFoundException thrown while switching culture falls back to
                    // the thread's current UI culture.
                    ClientAppLogging.Log(string.Format("Unable to instantiate culture {0}", cultureNotFoundEx.InvalidCultureName), cultureNotFoundEx, TraceEventType.Error, 7575757);
                    appCulture = Thread.CurrentThread.CurrentUICulture;
                    ClientAppLogging.Log(string.Format("Culture defaulting to {0}", appCulture.Name), TraceEventType.Information, 0);
                }

                // Read only after the resource culture is set, so the title is localized.
                ApplicationTitle = global::BravoTro.MigrationAssistant.Common.Properties.Resources.App_Title;

                // Done before the pipes are opened, so the service end is normally running by
                // then.
                EnsureServiceRunning();

                // Clears any helper processes left from an earlier run before new work starts.
                TryCloseAllChildProcesses();

                // Tray bitmaps are loaded on the UI thread through the Dispatcher.
                Dispatcher.Invoke(new Action(() =>
                {
                    TrayIconControl.TryLoadBitmaps();
                }));

                IsConnectedToInternet = IsConnected();

                // Exit runs the cleanup in OnAppExit; SessionEnding runs OnSessionEnding, which
                // ends the process.
                Exit += OnAppExit;
                SessionEnding += OnSessionEnding;

                // SystemEvents events are static, which is why OnAppExit removes this handler
                // again.
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                // Each pipe is created only if it is still null, and its MessageReceived handler
                // is attached before any message is sent on it.
                if (commonClientServicePipe == null)
                {
                    commonClientServicePipe = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.CommonClientServicePipe);
                }
                commonClientServicePipe.MessageReceived += serviceToApp_MessageReceived;

                ClientAppLogging.Log("Ready to handle messages from service", TraceEventType.Verbose, 0);

                if (outlookAssistantSCMPipe == null)
                {
                    outlookAssistantSCMPipe = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.OutlookAssistantSCMPipe);
                }

                outlookAssistantSCMPipe.MessageReceived += IotClientPipe_MessageReceived;

                ClientAppLogging.Log("Ready to handle messages from SCM client", TraceEventType.Verbose, 0);

                // State restoration runs only when the static state is still Undefined; a state
                // set earlier in this process is left as it is.
                clientStateData = _clientOperations.ClientStateDataInMemory;
                if (clientStateData != null)
                {
                    if (state == ApplicationConstants.CYDATIAStates.Undefined)
                    {
                        // A saved state other than Undefined or SignedOut is treated as a session
                        // to resume.
                        if (clientStateData.LastCYDATIAState != ApplicationConstants.CYDATIAStates.Undefined && clientStateData.LastCYDATIAState != ApplicationConstants.CYDATIAStates.SignedOut)
                        {
                            state = clientStateData.LastCYDATIAState;
                            ClientAppLogging.Log(String.Format("App.OnStartup loaded saved state: {0} and signedIn: {1}", state.ToString(), clientStateData.SignedIn), TraceEventType.Verbose, 0);

                            // A saved WaitingForServer becomes Preparing; if the user's migration
                            // has already completed, SetAppState logs and leaves the state as
                            // WaitingForServer.
                            if (state == ApplicationConstants.CYDATIAStates.WaitingForServer)
                            {
                                SetAppState(ApplicationConstants.CYDATIAStates.Preparing);
                            }
                        }
                        else if (!String.IsNullOrEmpty(InstallationHelper.OrganizationKey))
                        {
                            //Do not display signin - we'll try to sign in this user now
                            SilentUntilMigration = true;
                            DateTime? retryUntilDateTime;
                            if (!Instance.AttemptRegistrationWithOrganizationKey(out retryUntilDateTime))
                            {
                                // When the server gives no deadline, or the attempt threw, the
                                // retry window defaults to now plus
                                // NUM_DAYS_TO_TRY_ORGKEYREGISTRATION days, and that deadline is
                                // stored.
                                if (!retryUntilDateTime.HasValue)
                                {
                                    //Registration with OrgKey will always "time out" at some point in the near future
                                    retryUntilDateTime = DateTime.UtcNow.AddDays(ApplicationConstants.NUM_DAYS_TO_TRY_ORGKEYREGISTRATION);
                                }
                                _clientOperations.ResetRegisterOrganizationUserRetryUntilDateTime(retryUntilDateTime.Value);

                                // Couldn't find an account using the organization key
                                var organizationKey = InstallationHelper.PartialOrgKeyForLogging;
                                ClientAppLogging.Log($"OrganizationKey registration failed for OrgKey starting with {organizationKey}", TraceEventType.Error, 7575757);
                            }
                        }
                        else
                        {
                            // Shouldn't really get here - but otherwise go to Sign In screen
                            ClientAppLogging.Log("Set initial app state to SignedOut because the current state is undefined.", TraceEventType.Verbose, 0);
                            ClientAppLogging.Log("Set undefined app state to SignedOut", TraceEventType.Verbose, 0);
                            // With no resumable state and no organization key, the client starts
                            // at the sign-in screen.
                            SetAppState(ApplicationConstants.CYDATIAStates.SignedOut);
                        }
                    }
                }
                else
                {
                    // Go to sign in - because we don't know why state is undefined.
                    ClientAppLogging.Log("Set initial app state to SignedOut because clientStateData has not been initialized", TraceEventType.Verbose, 0);
                    // With no state data loaded, SetAppState only sets the static field, because
                    // there is nothing to persist.
                    SetAppState(ApplicationConstants.CYDATIAStates.SignedOut);
                }
                // A polling delay left from before is cleared at startup. The log text is built
                // before the reset, so it records the old deadline and interval.
                if (_clientOperations.ClientPollingDelayTill != DateTime.MinValue)
                {
                    var logMessage = $"Remove Polling Delay - currently at {_clientOperations.ClientPollingDelayTill:MM/dd/yyyy hh:mm} at interval {_clientOperations.ClientPollingInterval} milliseconds.";
                    _clientOperations.ClientPollingInterval = AppSettings.DefaultClientPollingIntervalInMilliseconds;
                    _clientOperations.ClientPollingDelayTill = DateTime.MinValue;
                    ClientAppLogging.Log(logMessage, TraceEventType.Information, 0);
                }

                Thread.Sleep(500);

                // Creates the Notifications collection and sets the default tray icon; the
                // notification methods need this to have run.
                ClearAllNotifications();

                // Polling starts before base.OnStartup raises the Startup event and before the
                // main window is shown.
                _clientPolling.Start();

                base.OnStartup(e);

                // The main window is created and shown last, after state restoration, so its first
                // page can reflect the restored state.
                ComposeObjects();

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred in CYDATIA App onStartup", ex, TraceEventType.Error, 2200022);
            }
        }

        /// <summary>
        /// Resolves MainWindow from the container, so it receives injected dependencies, and makes
        /// it the application's main window.
        /// </summary>
        private void ComposeObjects()
        {
            Current.MainWindow = Kernel.Get<MainWindow>();
            Current.MainWindow.Show();
        }

        /// <summary>
        /// Registers the current Windows user under the installation's organization key. It returns
        /// true on success; on failure it returns false and sets retryUntilDateTime from the server
        /// error, which may be null. It stays null when the call throws.
        /// </summary>
        public bool AttemptRegistrationWithOrganizationKey(out DateTime? retryUntilDateTime)
        {
            retryUntilDateTime = null;
            string windowsUserName = _clientOperations.CurrentWindowsUserName;
            try
            {
                ClientAppLogging.Log($"Register User '{_clientOperations.CurrentWindowsUserName}' on machine '{MachineHelper.UniqueMachineID}' with OrgKey '{InstallationHelper.PartialOrgKeyForLogging}'.", TraceEventType.Verbose, 0);

                // The Windows user name is passed twice, once from the local captured at the start
                // and once read again from the property.
                RegistrationResult newUser = _clientOperations.RegisterOrganizationUser(InstallationHelper.OrganizationKey, windowsUserName, MachineHelper.UniqueMachineID, _clientOperations.CurrentWindowsUserName);

                if (newUser.Successful)
                {
                    // On success, the log context is switched to the new user and the machine.
                    // BravoTroUser is removed first when present, so the Add stores a single fresh
                    // value.
                    LogManager.LogContext = newUser.Username;
                    var macAddress = MachineHelper.ConcatenatedMACAddressList;
                    LogManager.LogPrefix = macAddress;
                    if (LogManager.ContextVariables["BravoTroUser"] != null)
                    {
                        LogManager.ContextVariables.Remove("BravoTroUser");
                    }
                    LogManager.ContextVariables.Add("BravoTroUser", newUser.Username);
                    LogManager.ContextVariables.Remove("MachineID");
                    LogManager.ContextVariables.Add("MachineID", MachineHelper.UniqueMachineID);

                    ClientAppLogging.Log(string.Format("Registration of {0} completed on MACAddress {1} on MachineID {2}.", newUser.Username, macAddress, MachineHelper.UniqueMachineID), TraceEventType.Verbose, 0);
                    // Set our local app state and begin the polling process...
                    SetAppState(ApplicationConstants.CYDATIAStates.WaitingForServer);

                    ClientAppLogging.Log("Register polling user with service.", TraceEventType.Verbose, 0);
                    ((App)Current).StartServicePollingForUser();

                    // Start Outlook Assistant SCM
                    _sharedOperations.StartOutlookAssistantSCMIfNeeded(userData => _clientOperations.GetNewIoTToken(userData));
                    ((App)Current).SetAppState(ApplicationConstants.CYDATIAStates.WaitingForServer);

                    if (_clientOperations.IsSupportedOutlookInstalled())
                    {
                        ClientAppLogging.Log("Load and evaluate profile/store selections after registration as an organization user.", TraceEventType.Verbose, 0);
                        var userUsername = newUser.Username;
                        // RefreshMigrationData reloads the migration data through the client
                        // operations.
                        var migrationData = RefreshMigrationData;
                        if (migrationData?.MigrationSettings.ConfigurationSettings != null)
                        {
                            var config = migrationData.MigrationSettings.ConfigurationSettings.SourceEmailAddress;
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("User registered as organizationuser, but IsSupportedOutlookInstalled is false.", TraceEventType.Verbose, 0);
                    }

                    return true;
                }

                // Logs the server's error code, or an empty value when the result has no Error.
                ClientAppLogging.Log(string.Format("Registration with OrgKey: '{0}-' and user name: '{1}' failed with error code: '{2}'",
                    InstallationHelper.PartialOrgKeyForLogging,
                    windowsUserName,
                    newUser.Error?.ErrorCode),
                    TraceEventType.Error,
                    7878787);

                // Null when the server supplied no deadline; OnStartup then applies its default
                // window.
                retryUntilDateTime = newUser.Error?.RetryUntilDateTime;
                return false;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attemting to register user via organization: '{0}-' and user name: '{1}'",
                    InstallationHelper.PartialOrgKeyForLogging,
                    windowsUserName),
                    ex,
                    TraceEventType.Error,
                    7878789);
            }

            return false;
        }

        /// <summary>
        /// Loads profiles and stores only when the saved selection is incomplete: either the
        /// settings were never saved or no profile is selected.
        /// </summary>
        public static void LoadProfiles(ConfigurationSettings settings)
        {
            var profileSelection = ProfileSelection;
            if ((!profileSelection.AreProfileAndStoreSettingsSaved || !profileSelection.IsProfileSelected))
            {
                var emailAddress = "";
                // On failure, the call's emailAddress output is written to the verbose log.
                if (!profileSelection.LoadProfilesAndStores(settings, true, out emailAddress, true))
                {
                    ClientAppLogging.Log(emailAddress, TraceEventType.Verbose, 0);
                }
            }
        }

        /// <summary>
        /// Sets the static state, applying the rules about completed migrations, and persists it to
        /// ClientStateData when it differs from the saved value. Nothing is written when no state
        /// data is loaded.
        /// </summary>
        public void SetAppState(ApplicationConstants.CYDATIAStates newState)
        {
            ClientStateData data = _clientOperations.ClientStateDataInMemory;
            bool changed = false;

            // Example: asking for WaitingForServer after this user's migration has completed
            // stores JustCompleted instead. Asking for Preparing in that case leaves the state
            // unchanged.
            if (newState == ApplicationConstants.CYDATIAStates.WaitingForServer && _clientOperations.UserMigrationHasCompleted)
            {
                ClientAppLogging.Log("User signed in again; the migration has already completed.", TraceEventType.Verbose, 0);
                state = ApplicationConstants.CYDATIAStates.JustCompleted;
            }
            else if (newState == ApplicationConstants.CYDATIAStates.Preparing && _clientOperations.UserMigrationHasCompleted)
            {
                ClientAppLogging.Log("Do not change state to Preparing; the migration has already completed.", TraceEventType.Verbose, 0);
            }
            else
            {
                state = newState;
            }

            // Persist only when the saved state differs from the resulting state; a repeated call
            // with the same state writes nothing.
            if (data != null && data.LastCYDATIAState != state)
            {
                ClientAppLogging.Log(String.Format("App.State changing from {0} to {1}", data.LastCYDATIAState, newState), TraceEventType.Verbose, 0);

                data.LastCYDATIAState = state;
                changed = true;

                // SignedOut clears SignedIn. Every other state sets it, and also becomes the saved
                // signed-in state.
                if (state == ApplicationConstants.CYDATIAStates.SignedOut)
                {
                    data.SignedIn = false;
                }
                else
                {
                    // SaveSignedInCYDATIAState keeps the last state other than SignedOut, while
                    // LastCYDATIAState may be SignedOut.
                    data.SaveSignedInCYDATIAState = state;

                    // Reaching JustCompleted or AllSet marks migration as completed and adds the
                    // current Windows user to the completed list, once.
                    if (state == ApplicationConstants.CYDATIAStates.JustCompleted || state == ApplicationConstants.CYDATIAStates.AllSet)
                    {
                        data.MigrationCompleted = true;
                        if (!data.IsUserMigrationCompleted(_clientOperations.CurrentWindowsUserName))
                        {
                            data.AddCompletedUser(_clientOperations.CurrentWindowsUserName);
                        }
                    }
                    else if (state == ApplicationConstants.CYDATIAStates.Verifying)
                    {
                        if (data.IsUserMigrationCompleted(_clientOperations.CurrentWindowsUserName))
                        {
                            data.RemoveCompletedUser(_clientOperations.CurrentWindowsUserName);
                        }
                    }

                    data.SignedIn = true;
                }
            }

            // The file is written only on a real change, so repeated calls with the same state do
            // no disk I/O.
            if (changed)
            {
                data.SaveDataToFile();
            }
        }

        /// <summary>
        /// Reads the persisted user data, copies it without the password and sends it to the
        /// service as serialized data with the StartServicePollingForUser action.
        /// </summary>
        public void StartServicePollingForUser()
        {
            var currentUser = RefreshUserStore;
            SKUserData minimalUserData = GetUserDataWithOutPassword(currentUser);
            SendMessageToService("StartServicePollingForUser", StorageHelper.SerializeData(minimalUserData));
            ClientAppLogging.Log("StartServicePollingForUser completed", TraceEventType.Verbose, 0);
        }

        /// <summary>
        /// When a polling delay is active, it restores the default interval, clears the delay and
        /// registers polling with the service again. In every case it ends any idle wait and asks
        /// the polling timer to pick up interval changes.
        /// </summary>
        public void ResetPollingDelay()
        {
            if (_clientOperations.ClientPollingDelayTill != DateTime.MinValue)
            {
                // The message is built before the fields change, so it logs the old deadline and
                // interval.
                var clientPollingDelayResultWasSaid = $"Remove Polling Delay - currently at {_clientOperations.ClientPollingDelayTill:MM/dd/yyyy hh:mm} at interval {_clientOperations.ClientPollingInterval} milliseconds.";
                _clientOperations.ClientPollingInterval = AppSettings.DefaultClientPollingIntervalInMilliseconds;
                _clientOperations.ClientPollingDelayTill = DateTime.MinValue;
                ClientAppLogging.Log(clientPollingDelayResultWasSaid, TraceEventType.Information, 0);
                ((App)Current).StartServicePollingForUser();
            }

            EndIdleWait = true;
            _clientPolling.CheckForTimerIntervalChange();
        }

        /// <summary>
        /// Clears any polling delay, registers polling with the service again, then runs the fast
        /// timer at the given interval until the given time. The regular polling interval is not
        /// reset here.
        /// </summary>
        public void StartFastPolling(double fastPollMilliseconds, DateTime fastPollUntil)
        {
            var clientPollingStartFastPollResultLogString = $"Go Into Fast Polling {fastPollMilliseconds} milliseconds until {fastPollUntil:g}.";
            _clientOperations.ClientPollingDelayTill = DateTime.MinValue;
            ClientAppLogging.Log(clientPollingStartFastPollResultLogString, TraceEventType.Information, 0);
            ((App)Current).StartServicePollingForUser();

            EndIdleWait = true;

            _clientPolling.StartFastPollTimer(fastPollMilliseconds, fastPollUntil);
        }

        /// <summary>
        /// Copies only WindowsUser, BravoTroUserName, PCToken, UserToken and SID into a new object;
        /// every other field keeps its default, so the password never goes over the pipe.
        /// </summary>
        private static SKUserData GetUserDataWithOutPassword(SKUserData userData)
        {
            return new SKUserData()
            {
                WindowsUser = userData.WindowsUser,
                BravoTroUserName = userData.BravoTroUserName,
                PCToken = userData.PCToken,
                UserToken = userData.UserToken,
                SID = userData.SID
            };
        }

        /// <summary>
        /// Runs synchronously on the UI thread. It moves to Preparing only when state data is
        /// loaded and the state is not already Preparing.
        /// </summary>
        public void SwitchToPreparingPageOnDispatcherThread()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (_clientOperations.ClientStateDataInMemory != null && state != ApplicationConstants.CYDATIAStates.Preparing)
                {
                    // Go to Preparing Screen
                    SetAppState(ApplicationConstants.CYDATIAStates.Preparing);
                }
                else
                {
                    ClientAppLogging.Log("Already signed out", TraceEventType.Verbose, 0);
                }
            }));
        }

        /// <summary>
        /// Signs out through the UI thread only when state data is loaded and the user is not
        /// already SignedOut. The nested Invoke in SignoutOnDispatcherThread then runs inline on
        /// the same thread.
        /// </summary>
        public void SwitchToSignInScreenOnDispatcherThread()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (_clientOperations.ClientStateDataInMemory != null && state != ApplicationConstants.CYDATIAStates.SignedOut)
                {
                    SignoutOnDispatcherThread();
                }
                else
                {
                    ClientAppLogging.Log("Already signed out", TraceEventType.Verbose, 0);
                }
            }));
        }

        /// <summary>
        /// Signs out on the UI thread and, when the installation has an organization key, tries
        /// silent registration again at once, so such users do not stay at the sign-in screen. The
        /// registration result and its retry deadline are not used here.
        /// </summary>
        public void SignoutOnDispatcherThread()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (_clientOperations.ClientStateDataInMemory != null && state != ApplicationConstants.CYDATIAStates.SignedOut)
                {
                    ClientAppLogging.Log("SignoutOnDispatcherThread calling Signout", TraceEventType.Verbose, 0);
                    Signout();

                    if (!String.IsNullOrEmpty(InstallationHelper.OrganizationKey))
                    {
                        //Do not display signin - we'll try to sign in this user now
                        SilentUntilMigration = true;
                        DateTime? retryUntilDateTime;
                        AttemptRegistrationWithOrganizationKey(out retryUntilDateTime);
                    }
                    else
                    {
                        ClientAppLogging.Log("OrgKey not found", TraceEventType.Warning, 0);
                    }
                }
                else
                {
                    ClientAppLogging.Log("Already signed out", TraceEventType.Verbose, 0);
                }
            }));
        }

        /// <summary>
        /// Full sign-out: notifications are cleared, polling goes back to defaults, the state
        /// becomes SignedOut, the service and the migration engine are told to stop, and the
        /// sign-in screen is shown.
        /// </summary>
        public void Signout()
        {
            try
            {
                // A failure while clearing notifications is logged, and sign-out continues.
                ClearAllNotifications();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in Signout", ex, TraceEventType.Error, 2400015);
            }

            _clientOperations.ClientPollingInterval = AppSettings.DefaultClientPollingIntervalInMilliseconds;
            _clientOperations.ClientPollingDelayTill = DateTime.MinValue;

            // When a migration is pending or running, the state is set to SignedOut before the
            // flags are cleared and AbandonAction is set; signalling coWaitHandle then wakes any
            // waiting thread so it sees the abandon.
            if (PromptForMigration || StartMigrationWithoutPrompting || state == ApplicationConstants.CYDATIAStates.Migrating)
            {
                SetAppState(ApplicationConstants.CYDATIAStates.SignedOut);
                PromptForMigration = false;
                StartMigrationWithoutPrompting = false;
                MigrationInProgress = false;
                AbandonAction = true;
                EndIdleWait = true;
                ProcessHelper.coWaitHandle.Set();
            }
            else
            {
                SetAppState(ApplicationConstants.CYDATIAStates.SignedOut);
            }

            // Reads the persisted user data so the note can name the user who signed out.
            var userData = RefreshUserStore;
            var signoutResult = "User Signed Out of CYDATIA";
            ClientAppLogging.Log(signoutResult, TraceEventType.Verbose, 0);
            _clientOperations.SendNoteOnIssueReport(signoutResult, $"{userData.BravoTroUserName} has signed out.");

            // Order: the service is told first, then migration engine activity is stopped, and
            // after a 250 ms pause the sign-in page is shown.
            SendMessageToService("Signout", null);
            _clientActions.MigrationEngineProxy.StopMigrationEngineActivity();
            Thread.Sleep(250);
            NavigateTo<SignInScreen>();
        }

        /// <summary>
        /// Sends a note only when WarnUserOfImpact reports that the session end affects an
        /// unfinished migration. After a one-second pause it ends the process, so the session end
        /// is never cancelled here.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            ClientAppLogging.Log($"Entered App_SessionEnding() due to {e.ReasonSessionEnding.ToString()}. ", TraceEventType.Verbose, 0);
            var userData = RefreshUserStore;
            if (WarnUserOfImpact(e.ReasonSessionEnding.ToString()))
            {
                _clientOperations.SendNoteOnIssueReport("App session ending", $"{userData.BravoTroUserName} session ending.");
            }

            Thread.Sleep(1000);
            StopClientProcesses();
        }

        /// <summary>
        /// Decides whether a session end matters. It returns false when nobody is signed in or the
        /// migration is already done, and true otherwise, including when no migration data is
        /// loaded.
        /// </summary>
        private bool WarnUserOfImpact(string reason)
        {
            if (_clientOperations.ClientStateDataInMemory.SignedIn == false)
            {
                return false;
            }

            if (_clientOperations.UserMigrationHasCompleted || state == ApplicationConstants.CYDATIAStates.JustCompleted || state == ApplicationConstants.CYDATIAStates.MigrationCompleted || state == ApplicationConstants.CYDATIAStates.AllSet)
            {
                return false;
            }

            // A session end during verification is always reported, with the localized
            // not-completed message.
            if (state == ApplicationConstants.CYDATIAStates.Verifying || state == ApplicationConstants.CYDATIAStates.VerificationComplete)
            {
                ClientAppLogging.Log(global::BravoTro.MigrationAssistant.Common.Properties.Resources.App_YourMigrationHasNotCompleted, TraceEventType.Information, 0);
                return true;
            }
            var data = _clientOperations.ClientMigrationDataInMemory;
            if (data != null)
            {
                // This call also refreshes LocalDateTimeString, which the warning text below uses.
                var MigrationStartedDate = GetMigrationDateAndRefreshFriendlyDate(data);
                // The warning is logged only when the date is set and falls inside the window from
                // 24 hours ago to WarningOnShutdownHours ahead. Example: with that setting at 48
                // and a migration 10 hours away, the date is inside the window, so the warning is
                // logged.
                if (MigrationStartedDate != DateTime.MinValue && MigrationStartedDate < DateTime.UtcNow.AddHours(AppSettings.WarningOnShutdownHours))
                {
                    if (MigrationStartedDate > DateTime.UtcNow.AddHours(-24))
                    {
                        ClientAppLogging.Log(String.Format(global::BravoTro.MigrationAssistant.Common.Properties.Resources.App_YourMigrationWarning, reason, LocalDateTimeString), TraceEventType.Information, 0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Cleanup on a normal application exit. Each step has its own try, so one failure does not
        /// skip the later steps.
        /// </summary>
        private void OnAppExit(object sender, ExitEventArgs e)
        {
            ClientAppLogging.Log("Entered App_Exit().", TraceEventType.Verbose, 0);

            try
            {
                // Stops the extractor's listening and sets the abandon and idle flags so
                // background loops can end; any error here is ignored.
                Extractor.StopListening();
                AbandonAction = true;
                EndIdleWait = true;
            }
            catch
            {
            }

            try
            {
                DisposeTrayIcon();
            }
            catch
            {
                ClientAppLogging.Log("Error releasing tray icon in App_Exit().", TraceEventType.Verbose, 0);
            }

            try
            {
                // SystemEvents is static and would keep a reference to this handler, so the
                // handler is removed on exit.
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            }
            catch
            {
                ClientAppLogging.Log("Error releasing sessionswitcheventhandler in App_Exit().", TraceEventType.Verbose, 0);
            }
        }

        /// <summary>
        /// Logs the exception message, or the whole exception for null-reference and IO errors,
        /// marks it handled and then ends the process.
        /// </summary>
        public void UnhandledExceptionEventHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = "Unhandled exception occurred in CYDATIA App." + e.Exception?.Message;

            // Log the whole exception for null reference and IO exceptions
            if (e.Exception is NullReferenceException || e.Exception is System.IO.IOException)
            {
                message = "Unhandled exception occurred in CYDATIA App." + e.Exception;
            }

            ClientAppLogging.Log(message, TraceEventType.Error, 2200022);
            e.Handled = true;
            //Shutdown self (CYDATIA Client) and see if service will restart
            Instance.StopClientProcesses();
        }

        /// <summary>
        /// Static lock, so concurrent callers run this one at a time. The first caller to reach
        /// Environment.Exit ends the process, and the callers still waiting never continue.
        /// </summary>
        static readonly object StopClientCalledOnce = new object();
        public void StopClientProcesses()
        {
            lock (StopClientCalledOnce)
            {
                TryCloseAllChildProcesses();
                // The log call is sent to the UI thread through the Dispatcher before the process
                // exits.
                Dispatcher.Invoke(new Action(() =>
                {
                    ClientAppLogging.Log("Shutdown self (CYDATIA Client)", TraceEventType.Information, 0);
                }));

                // Exits with code 0 without a normal WPF shutdown, so the Exit event and OnAppExit
                // cleanup do not run on this path.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Stops the MAPI helpers and both variants of the migrator and profile creator processes.
        /// Any exception retries the whole set, with at most two attempts: result goes from 1 to 2
        /// after the first failure and to 3 after the second, which ends the loop, while success
        /// sets it to 4.
        /// </summary>
        private static void TryCloseAllChildProcesses()
        {
            int result = 1;
            while (result < 3)
            {
                try
                {
                    MAPI64HelperProcess.stopMAPI64Helper();
                    MAPI32HelperProcess.stopMAPI32Helper();

                    Outlook2016MigratorProcess.stopOutlook2016Migrator(true, false);
                    Outlook2016MigratorProcess.stopOutlook2016Migrator(false, false);

                    Outlook2016ProfileCreatorProcess.stopOutlook2016ProfileCreator(true, false);
                    Outlook2016ProfileCreatorProcess.stopOutlook2016ProfileCreator(false, false);

                    result = 4;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Failed to kill child process {ex}", TraceEventType.Error, 0);
                    result += 1;
                }
            }
        }

        /// <summary>
        /// Reacts to Windows session changes: lock and unlock update the desktop tracker, logoff
        /// reports and exits, and logon restores the last state.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    ClientAppLogging.Log($"Entered SystemEvents_SessionSwitch() due to {e.Reason}. ", TraceEventType.Verbose, 0);
                    _desktopStateTracker.SetLockedState(true);
                    // A lock is reported only when verification has completed.
                    if (state == ApplicationConstants.CYDATIAStates.VerificationComplete)
                    {
                        _clientOperations.SendNoteOnIssueReport(e.Reason.ToString(), $"Session lock occurred during migration for {_clientOperations.CurrentWindowsUserName}.");
                    }
                    break;
                case SessionSwitchReason.SessionUnlock:
                    ClientAppLogging.Log($"Entered SystemEvents_SessionSwitch() due to {e.Reason}. ", TraceEventType.Verbose, 0);
                    _desktopStateTracker.SetLockedState(false);
                    break;
                // On logoff the tracker is marked logged off. When the migration is not finished,
                // a note goes out and the service gets Signout; the process ends either way.
                case SessionSwitchReason.SessionLogoff:
                    ClientAppLogging.Log($"Entered SystemEvents_SessionSwitch() due to {e.Reason}. ", TraceEventType.Verbose, 0);
                    _desktopStateTracker.SetLoggedOnState(false);
                    if (!_clientOperations.UserMigrationHasCompleted && state != ApplicationConstants.CYDATIAStates.JustCompleted && state != ApplicationConstants.CYDATIAStates.MigrationCompleted && state != ApplicationConstants.CYDATIAStates.AllSet)
                    {
                        _clientOperations.SendNoteOnIssueReport(e.Reason.ToString(), $"Session ending for {_clientOperations.CurrentWindowsUserName}.");
                        SendMessageToService("Signout", null);
                    }

                    StopClientProcesses();
                    break;
                case SessionSwitchReason.SessionLogon:
                    ClientAppLogging.Log($"Entered SystemEvents_SessionSwitch() due to {e.Reason}. ", TraceEventType.Verbose, 0);
                    _desktopStateTracker.SetLoggedOnState(true);
                    var clientStateData = _clientOperations.ClientStateDataInMemory;

                    // Check to see if state is 'Undefined', but the clientStateData LastCYDATIAState is not... this indicates that the user is coming back
                    if (clientStateData != null && state == ApplicationConstants.CYDATIAStates.Undefined && clientStateData.LastCYDATIAState != ApplicationConstants.CYDATIAStates.Undefined)
                    {
                        //// Same windows user is signing in again - return to last state
                        state = clientStateData.LastCYDATIAState;

                        if (state != ApplicationConstants.CYDATIAStates.SignedOut)
                        {
                            //// Start up the polling process again
                            ClientAppLogging.Log("Re-start logging for current user", TraceEventType.Verbose, 0);
                            StartServicePollingForUser();
                        }
                        else
                        {
                            ClientAppLogging.Log("Session resumed when state is SignedOut", TraceEventType.Verbose, 0);
                        }

                        //// Redirect to correct screen
                        NavigateToAppropriatePage();
                    }

                    break;
            }
        }

        /// <summary>
        /// Redirect user to go to the 'Appropriate' page based on the current state of the application within the machine.
        /// </summary>
        public void NavigateToAppropriatePage()
        {
            // Chooses the page: MainPage when a user is signed in, the sign-in screen when a user
            // data file exists but nobody is signed in, otherwise the welcome screen.
            if (_clientOperations.AUserIsCurrentlySignedIntoApp)
            {
                NavigateTo<MainPage>();
            }
            else if (_clientOperations.UserDataFileExists())
            {
                NavigateTo<SignInScreen>();
            }
            else
            {
                NavigateTo<WelcomeScreen>();
            }
        }

        /// <summary>
        /// Make sure that the BravoTro Service is actually running
        /// </summary>
        private void EnsureServiceRunning()
        {
            try
            {
                var BravoTroWindowsServiceController = new ServiceController();
                BravoTroWindowsServiceController.ServiceName = ApplicationConstants.ServiceName;
                if (BravoTroWindowsServiceController != null)
                {
                    // Refresh reloads the service status before it is checked. Stopped and
                    // unexpected states get a Start call; StartPending only waits. Each wait is
                    // capped at 30 seconds, and a timeout or failed start throws into the catch
                    // below, which logs it and lets startup go on.
                    BravoTroWindowsServiceController.Refresh();
                    if (BravoTroWindowsServiceController.Status == ServiceControllerStatus.Running)
                    {
                        ClientAppLogging.Log("BravoTro Service is running", TraceEventType.Information, 0);
                    }
                    else if (BravoTroWindowsServiceController.Status == ServiceControllerStatus.Stopped)
                    {
                        ClientAppLogging.Log("BravoTro service not running - attempting start...", TraceEventType.Warning, 0);
                        BravoTroWindowsServiceController.Start();
                        BravoTroWindowsServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    else if (BravoTroWindowsServiceController.Status == ServiceControllerStatus.StartPending)
                    {
                        ClientAppLogging.Log("BravoTro service start pending...", TraceEventType.Warning, 0);
                        BravoTroWindowsServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    else
                    {

                        ClientAppLogging.Log(string.Format("BravoTro service is {0} - attempting start...", BravoTroWindowsServiceController.Status.ToString()), TraceEventType.Warning, 0);
                        BravoTroWindowsServiceController.Start();
                        BravoTroWindowsServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                }
                else
                {
                    ClientAppLogging.Log("Unable to ensure BravoTro Service is running.", TraceEventType.Warning, 0);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception: Unable to ensure BravoTro Service is running. ", ex, TraceEventType.Error, 1001001);
            }
        }

        /// <summary>
        /// Reads the persisted user data again on every access instead of caching it.
        /// </summary>
        public static SKUserData RefreshUserStore => PersistedClientData.GetUserData();

        /// <summary>
        /// Reloads the client's migration data on every access through the client operations.
        /// </summary>
        public ClientMigrationData RefreshMigrationData => _clientOperations.RefreshClientMigrationDataInMemory;
        #endregion

        /// <summary>
        /// Uses the migration data already in memory; the static overload does the work.
        /// </summary>
        public DateTime GetMigrationDateAndRefreshFriendlyDate()
        {
            return GetMigrationDateAndRefreshFriendlyDate(_clientOperations.ClientMigrationDataInMemory);
        }

        /// <summary>
        /// Returns the migration date, or DateTime.MinValue when none is set. As a side effect it
        /// refreshes the static display strings LocalDateTimeString and MigrationDateToolTip.
        /// </summary>
        public static DateTime GetMigrationDateAndRefreshFriendlyDate(ClientMigrationData migData)
        {
            var theDate = DateTime.MinValue;

            if (migData.MigrationSettings?.ConfigurationSettings != null)
            {
                theDate = migData.MigrationSettings.ConfigurationSettings.ScheduledMigrationDate;
            }

            // An actual MigrationDate takes precedence. Example: with a scheduled date S and
            // MigrationDate still MinValue, the result is S; once MigrationDate is set, that value
            // wins.
            if (migData.MigrationDate != DateTime.MinValue)
            {
                theDate = migData.MigrationDate;
            }

            if (theDate != DateTime.MinValue)
            {
                // ToLocalTime treats the value as UTC. The tooltip shows the full local time, then
                // the daylight or standard zone name that applies to that moment, then the UTC
                // short form in parentheses.
                var localDateTime = theDate.ToLocalTime();
                var tz = TimeZone.CurrentTimeZone;
                MigrationDateToolTip = $"{localDateTime:f} {(localDateTime.IsDaylightSavingTime() ? tz.DaylightName : tz.StandardName)} ({theDate:g} UTC)";
                LocalDateTimeString = $"{localDateTime:g}";
            }
            else
            {
                // With no date, only LocalDateTimeString changes, to the not-set resource text;
                // MigrationDateToolTip keeps its previous value.
                LocalDateTimeString = global::BravoTro.MigrationAssistant.Common.Properties.Resources.App_MigrationDateNotSet;
            }

            return theDate;
        }

        /// <summary>
        /// Asks wininet whether the machine has an internet connection; the connection flags it
        /// writes are not used.
        /// </summary>
        public static bool IsConnected()
        {
            ConnectionState connectionState = 0;
            return InternetGetConnectedState(ref connectionState, 0);
        }

        /// <summary>
        /// Set outside this code. Every window helper below checks it for null, logs a warning and
        /// returns without acting.
        /// </summary>
        public static NavigationWindow NavWindow { get; set; }

        #region Local Activation and Feedback for CYDATIA System Tray/Notification icon Region

        /// <summary>
        /// Open the currently running GUI client
        /// </summary>
        public void ShowAndFocusMainWindow(bool evenAfterMigration = false)
        {
            if (NavWindow == null)
            {
                ClientAppLogging.Log("Trying to invoke ShowAndFocusMainWindow before NavWindow initialized", TraceEventType.Warning, 0);
                return;
            }

            // After this user's migration has completed, show requests are ignored unless the
            // caller passes evenAfterMigration.
            if (_clientOperations.UserMigrationHasCompleted && evenAfterMigration == false)
            {
                ClientAppLogging.Log(string.Format("ShowAndFocusMainWindow will be ignored since migration for {0} is complete", _clientOperations.CurrentWindowsUserName), TraceEventType.Verbose, 0);
                return;
            }

            NavWindowHelper.ShowAndFocusMainWindow(NavWindow);
        }

        public static void HideMainWindow()
        {
            if (NavWindow == null)
            {
                ClientAppLogging.Log("Trying to invoke HideMainWindow before NavWindow initialized", TraceEventType.Warning, 0);
                return;
            }

            NavWindowHelper.Hide(NavWindow);
        }

        public static void MinimizeMainWindow()
        {
            if (NavWindow == null)
            {
                ClientAppLogging.Log("Trying to invoke MinimizeMainWindow before NavWindow initialized", TraceEventType.Warning, 0);
                return;
            }

            NavWindowHelper.Minimize(NavWindow);
        }

        /// <summary>
        /// Shows and focuses the window like ShowAndFocusMainWindow, but without the
        /// completed-migration check.
        /// </summary>
        public static void NormalMainWindow()
        {
            if (NavWindow == null)
            {
                ClientAppLogging.Log("Trying to invoke ReopenMainWindow before NavWindow initialized", TraceEventType.Warning, 0);
                return;
            }

            NavWindowHelper.ShowAndFocusMainWindow(NavWindow);
        }

        /// <summary>
        /// On the UI thread, takes the first application window, which must be the MainWindow; it
        /// optionally shows that window and moves it to the main page when it is elsewhere. Errors,
        /// including no window found, are logged rather than thrown.
        /// </summary>
        public void TakeActionToMainPage(bool showAndFocus = true)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    var dummy = Current.Windows; //Snapshot Windows to avoid "Collection was modified; enumeration operation may not execute" exception
                    // Only the first entry of Windows is checked; if it is not a NavigationWindow,
                    // the exception below is thrown and logged.
                    NavigationWindow window = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<Window>(Current.Windows)) as NavigationWindow;
                    if (window == null)
                    {
                        throw new Exception("Unable to find Navigation Window to start migrate process.");
                    }

                    MainWindow mainPage = (MainWindow)window;

                    if (showAndFocus)
                    {
                        NavWindowHelper.ShowAndFocusMainWindow(NavWindow);
                    }

                    if (!mainPage.IsOnMainPage())
                    {
                        ClientAppLogging.Log("Make sure the app is on MainPage to perform the Migrate Profile Action.", TraceEventType.Verbose, 0);

                        mainPage.GoToMainPage();
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception in TakeActionToMainPage.", ex, TraceEventType.Error, 2400014);
                }

            }));
        }

        /// <summary>
        /// Closes the first application window when it is a NavigationWindow. Application.Windows
        /// can only be read on the UI thread, so callers must be on it.
        /// </summary>
        public static void CloseNavigationWindow()
        {
            var windows = Current.Windows;
            if (windows != null)
            {
                NavigationWindow window = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<Window>(windows)) as NavigationWindow;
                if (window != null)
                {
                    ((MainWindow)window).Close();
                }
            }
        }

        /// <summary>
        /// The text is added only once, but the notification icon and popup appear on every call,
        /// even for a duplicate.
        /// </summary>
        public static void AddNotification(string notification, string popupMessage)
        {
            if (!Notifications.Contains(notification))
            {
                Notifications.Add(notification);
            }
            SafeSetTrayIcon("/Icons/notification.ico", notification, popupMessage);
        }

        /// <summary>
        /// The default icon comes back only when the last notification is removed.
        /// </summary>
        public static void RemoveNotification(string notification)
        {
            if (Notifications.Contains(notification))
            {
                Notifications.Remove(notification);
            }
            if (Notifications.Count < 1)
            {
                SafeSetTrayIcon("/Icons/app-icon.ico");
            }
        }

        /// <summary>
        /// Replaces the collection with a new empty instance rather than clearing it, so code
        /// holding the earlier instance still sees the old entries. The default icon is restored.
        /// </summary>
        public static void ClearAllNotifications()
        {
            Notifications = new ObservableCollection<string>();
            SafeSetTrayIcon("/Icons/app-icon.ico");
        }

        /// <summary>
        /// Both overloads go through the lazy tray property, so the first call creates the tray
        /// control.
        /// </summary>
        private static void SafeSetTrayIcon(string iconPath)
        {
            TrayIconControlInstance.ChangeIcon(iconPath);
        }

        private static void SafeSetTrayIcon(string iconPath, string title, string popupMessage)
        {
            TrayIconControlInstance.ChangeIcon(iconPath);
            TrayIconControlInstance.displayPopup(title, popupMessage);
        }

        public static void DisplayPopup(string title, string popupMessage)
        {
            TrayIconControlInstance.displayPopup(title, popupMessage);
        }

        /// <summary>
        /// Same as DisplayPopup: the message appears as a tray popup.
        /// </summary>
        public static void DisplayMessageToUser(string title, string popupMessage)
        {
            DisplayPopup(title, popupMessage);
        }

        /// <summary>
        /// Reading the property creates the control if it does not exist yet, and the new control
        /// is then disposed straight away.
        /// </summary>
        public static void DisposeTrayIcon()
        {
            if (TrayIconControlInstance != null)
            {
                TrayIconControlInstance.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Depth-first search of the visual tree for the first child of type T whose Name matches
        /// childName, or the first child of type T when childName is empty. A null parent gives
        /// null.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            T foundChild = null;
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Only children of other types are searched further; a child of type T with the
                // wrong name is skipped along with its descendants.
                if (!(child is T))
                {
                    foundChild = FindChild<T>(child, childName);
                    if (foundChild != null)
                    {
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Sends an action from the client to the service. Any failure, including a pipe that does
        /// not exist yet, is logged and not rethrown, so callers cannot tell whether the message
        /// was sent.
        /// </summary>
        public void SendMessageToService(string action, string data = null, object result = null)
        {
            try
            {
                commonClientServicePipe.SendMessage(ApplicationConstants.Pipe.Targets.Client, ApplicationConstants.Pipe.Targets.Service, action, data, result);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to send message to service via named pipe", ex, TraceEventType.Error, 2400009);
            }
        }

        /// <summary>
        /// Same pattern as SendMessageToService, addressed to the SCM process.
        /// </summary>
        public void SendMessageToOutlookAssistantSCM(string action, string data, object result = null)
        {
            try
            {
                outlookAssistantSCMPipe.SendMessage(ApplicationConstants.Pipe.Targets.Client, ApplicationConstants.Pipe.Targets.OutlookAssistantSCM, action, data, result);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to send message to SCM client via named pipe", ex, TraceEventType.Error, 2400009);
            }
        }

        /// <summary>
        /// Handles requests from the SCM process on the UI thread; actions other than PollNow and
        /// RefreshToken are ignored without a log entry.
        /// </summary>
        private void IotClientPipe_MessageReceived(object sender, MessageEventArgs args)
        {
            var message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
            ClientAppLogging.Log(string.Format("Message Received from SCM client - {0} {1}", message.Data, message.Action), TraceEventType.Verbose, 0);

            string strAction = message.Action;
            if (strAction == "PollNow")
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    _clientPolling.PollNow();
                }));
            }
            else if (strAction == "RefreshToken")
            {
                // Gets a new token for the persisted user and sends it back to the SCM process
                // with the Register action.
                Dispatcher.Invoke(new Action(() =>
                {
                    string newToken = _clientOperations.GetNewIoTToken(PersistedClientData.GetUserData());
                    SendMessageToOutlookAssistantSCM("Register", newToken);
                }));
            }
        }

        /// <summary>
        /// Handles actions from the service; unknown actions are logged as warnings, and any
        /// exception during handling is logged rather than passed back to the pipe.
        /// </summary>
        private void serviceToApp_MessageReceived(object sender, MessageEventArgs args)
        {
            try
            {
                var message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);

                ClientAppLogging.Log(string.Format("Message Received from service - {0}", message.Action), TraceEventType.Verbose, 0);

                //// Decide what to do with the message we recieved from the Service
                switch (message.Action)
                {
                    case "ShowAndFocusClient":
                        Dispatcher.Invoke(new Action(() =>
                        { 
                            ShowAndFocusMainWindow();
                        }));
                        break;
                    // Sets the Ready state, then brings the window to the main page;
                    // TakeActionToMainPage does its UI work through the Dispatcher.
                    case "PromptForInstallGoAhead":
                        SetAppState(ApplicationConstants.CYDATIAStates.Ready);
                        TakeActionToMainPage();
                        break;
                    case "StartOutlookAssistantSCM":
                        _sharedOperations.StartOutlookAssistantSCMIfNeeded(userData => _clientOperations.GetNewIoTToken(userData));
                        break;
                    case "ScanCompletedNormally":
                        ClientAppLogging.Log(string.Format("ScanCompletedNormally received in state {0}. Don't change state.", state.ToString()), TraceEventType.Warning, 0);
                        break;
                    // Records when the service last got in touch and replies with the text True.
                    case "Handshake":
                        ServiceHandshakeDateTime = DateTime.UtcNow;
                        SendMessageToService("Handshake",true.ToString());
                        break;
                    // The acknowledgement is sent before the process exits, so the service learns
                    // the activity stopped.
                    case "TerminateActivity":
                        ClientAppLogging.Log("CYDATIA Client exiting due to TerminateActivity action received from service", TraceEventType.Information, 0);
                        SendMessageToService("ActivityTerminated", true.ToString());
                        StopClientProcesses();
                        break;
                    case "Exit":
                        ClientAppLogging.Log("CYDATIA Client exiting due to Exit action received from service", TraceEventType.Information, 0);
                        StopClientProcesses();
                        break;
                    default:
                        ClientAppLogging.Log(string.Format("Unrecognized action received from service - {0}", message.Action), TraceEventType.Warning, 0);
                        break;
                }

                ClientAppLogging.Log(string.Format("{0} action handled", message.Action), TraceEventType.Verbose, 0);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("An error occurred while attempting to process an action message.", ex, TraceEventType.Error, 2400001);
            }
        }

        /// <summary>
        /// Flag values for the wininet connection state, combined bitwise by the call; IsConnected
        /// does not read them.
        /// </summary>
        [Flags]
        private enum ConnectionState : int
        {
            INTERNET_CONNECTION_MODEM = 1,
            INTERNET_CONNECTION_LAN = 2,
            INTERNET_CONNECTION_PROXY = 4,
            INTERNET_RAS_INSTALLED = 16,
            INTERNET_CONNECTION_OFFLINE = 32,
            INTERNET_CONNECTION_CONFIGURED = 64,
        }
    }
}
