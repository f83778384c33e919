/*
 * Runs a single-instance helper process that waits for commands from a client service over a named
 * pipe. Main resolves its dependencies from a Ninject kernel into static fields, sets up logging,
 * claims a global named mutex (plus a temp-file lock under Mono), hooks unhandled-exception and
 * session-switch events, then parks its thread forever. The singleton constructor, run on first
 * access to App, opens the pipe client and reads the static dependencies, so Main must fill them
 * before touching App. Incoming messages answer handshakes or end the process through
 * Environment.Exit, which is the only way it stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Configuration;
using System.Threading.Tasks;
using System.Globalization;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;
using AsyncPipes;
using BravoTro.MigrationAssistant.ClientFramework;
using Ninject;
using GALLANIX.RALDEZO.EventManagement;
using GALLANIX.Common.Types;
using CYDATIA.Client.EventHandlers;
using MigrationEngine;
using BravoTro.MigrationAssistant.Helpers;

[assembly: CYDATIA.Client.Events.Model.Attributes.EventOrigin(CYDATIA.Client.Events.Model.EventOrigin.MapiHelper)]

namespace MAPIHelper
{
    internal class MapiHelperApp
    {
        #region "Fields"

        /// <summary>
        /// Set on the first read of App, which first happens inside Main's try block.
        /// </summary>
        private static MapiHelperApp _instance;
        /// <summary>
        /// Volatile so a write on one thread is seen by readers on other threads without a lock.
        /// </summary>
        public static volatile bool MigrationInProgress = false;
        public static volatile bool AbandonAction = false;
        public static string ApplicationTitle = "Outlook Assistant MAPI Helper";

        protected NamedPipeStreamClient commonClientServicePipe;

        private MAPIHelperControl helperControl;

        public static CultureInfo appCulture;

        private DetailedResults _detailMigrationResults;
        public bool MigrationSuccess;
        public bool UserDestPasswordSuccess;
        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one; used only in the startup log
        /// line.
        /// </summary>
        private static readonly bool IsCompiledAs64Bit = IntPtr.Size == 8;

        /// <summary>
        /// Both handles are kept in static fields for the process lifetime, because the mutex
        /// ownership and the file lock last only while they stay open.
        /// </summary>
        private static Mutex _instanceMutex;
        private static FileStream _instanceFile;

        #endregion

        #region "Properties"

        /// <summary>
        /// The constructor reads _mapiHelperActions and _clientOperations, so the first access must
        /// come after Main has resolved them.
        /// </summary>
        public static MapiHelperApp App
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MapiHelperApp();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The getter never returns null: assigning null just makes the next read create a fresh,
        /// empty DetailedResults.
        /// </summary>
        public DetailedResults DetailedMigrationResults {
            get {
                if (_detailMigrationResults == null) {
                    _detailMigrationResults = new DetailedResults();
                }

                return _detailMigrationResults;
            }

            set {
                _detailMigrationResults = value;
            }
        }

        /// <summary>
        /// Returns the same new instance it stores, so callers fill what the property now holds.
        /// </summary>
        public DetailedResults ClearDetailedMigrationResults() {
            this.DetailedMigrationResults = new DetailedResults();
            return this.DetailedMigrationResults;
        }
        #endregion

        #region "Event Handlers"

        /// <summary>
        /// With this attribute, the catch block below can also receive corrupted-state exceptions
        /// such as access violations. Returns -1 when another instance already runs, otherwise 0,
        /// even after a startup failure.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static int Main(string[] args) {
            // Resolved before anything touches App, since the singleton's constructor depends on
            // these fields.
            var kernel = NinjectKernelConfig.GenerateKernel();
            _eventDispatcher = kernel.Get<IEventDispatcher>();
            _clientOperations = kernel.Get<IClientOperations>();
            _mapiHelperActions = kernel.Get<IMAPIHelperActions>();
            _desktopStateTracker = kernel.Get<IDesktopStateTracker>();

            try
            {
                LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.Helper, _eventDispatcher);
                ClientAppLogging.Log("====================================================================================================", TraceEventType.Verbose);
                ClientAppLogging.Log($"Starting BravoTro {ApplicationTitle} Version: {AppSettings.AppVersion} Dated: {AppSettings.AppVersionDate:yyyy.MM.dd} running as {(IsCompiledAs64Bit ? "x64" : "x86")} LogFiles at {ApplicationConstants.SystemFolders.CYDATIAAppDataFolder}",TraceEventType.Information);

                bool createdNew;
                // The Global\ prefix makes the mutex name visible across terminal sessions;
                // createdNew is false when another process already created it.
                _instanceMutex = new Mutex(true, @"Global\" + MapiHelperApp.ApplicationTitle, out createdNew);
                // Mono keeps a named mutex within its process; there a lock on a file of that name
                // stands for it across processes.
                if (createdNew && Type.GetType("Mono.Runtime") != null)
                {
                    // A failed file lock turns createdNew false, so this process exits as a
                    // duplicate.
                    createdNew = TryLockInstanceFile();
                }
                if (!createdNew)
                {
                    ClientAppLogging.Log($"Do not start another instance of '{MapiHelperApp.ApplicationTitle}'", TraceEventType.Warning, 7575757);
                    return -1;
                }

                // This is the first access to App, so the constructor, and with it the pipe
                // client, runs here.
                AppDomain.CurrentDomain.UnhandledException += App.CurrentDomain_UnhandledException;
                SystemEvents.SessionSwitch += App.SystemEvents_SessionSwitch;
                // Blocks this thread indefinitely; pipe messages and system events are handled on
                // other threads.
                App.StartListening();
            }
            catch (Exception e)
            {
                // A startup failure is logged and reported to the service, after which Main
                // returns 0.
                ClientAppLogging.Log("Exception occurred in MAPI Helper onStartup", e, TraceEventType.Error, 2200022);

                //Report any unhandled exceptions
                IssueReport newReport = new IssueReport("MapiHelper had an unhandled exception");
                newReport.AddIssue("Unhandled " + e?.Message, InterventionLevelEnum.Error);
                _clientOperations.SendIssueReport(newReport);
            }

            return 0;
        }

        private MapiHelperApp()
        {
            // Subscribed in the constructor so that messages arriving at any point afterwards
            // reach serviceToApp_MessageReceived.
            commonClientServicePipe = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.CommonClientServicePipe);
            commonClientServicePipe.MessageReceived += serviceToApp_MessageReceived;

            ClientAppLogging.Log("Ready to handle messages from service");

            helperControl = new MAPIHelperControl(_mapiHelperActions, _clientOperations);

            // Starts from the thread's UI culture and replaces it only when the "Culture" setting
            // names a culture that can be created; an unknown name keeps the default and logs a
            // warning.
            appCulture = Thread.CurrentThread.CurrentUICulture;

            var configuredCulture = ConfigurationManager.AppSettings["Culture"];
            if (configuredCulture != null) {
                var configCulture = GlobalizationHelper.TryCreateCultureFromName(configuredCulture);
                if (configCulture != null) {
                    appCulture = configCulture;
                    ClientAppLogging.Log($"Culture switched to {appCulture.Name} by configuration", TraceEventType.Information);
                } else {
                    ClientAppLogging.Log($"Culture defaulting to {appCulture.Name} because configuration culture '{configuredCulture}' was not found", TraceEventType.Warning);
                }
            } else {
                ClientAppLogging.Log($"Culture defaulting to {appCulture.Name}", TraceEventType.Information);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This handler only logs and reports; it does not stop the runtime from terminating
            // the process.
            Exception exToCheck = (Exception)e.ExceptionObject;

            ClientAppLogging.Log("CurrentDomain_UnhandledException caught : " + exToCheck.StackTrace);

            //Report any unhandled exceptions
            IssueReport newReport = new IssueReport("MapiHelper had an unhandled exception");
            newReport.AddIssue("Unhandled " + exToCheck?.Message, InterventionLevelEnum.Error);
            _clientOperations.SendIssueReport(newReport);
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e) {
            // Lock and unlock, and logon and logoff, update the desktop tracker; logoff also ends
            // this process; every other reason is ignored.
            switch (e.Reason) {
            case SessionSwitchReason.SessionLock:
                ClientAppLogging.Log("Entered SystemEvents_SessionSwitch() due to " + e.Reason + ". ");
                _desktopStateTracker.SetLockedState(true);
                break;
            case SessionSwitchReason.SessionUnlock:
                ClientAppLogging.Log("Entered SystemEvents_SessionSwitch() due to " + e.Reason + ". ");
                _desktopStateTracker.SetLockedState(false);
                break;
            case SessionSwitchReason.SessionLogoff:
                ClientAppLogging.Log("Entered SystemEvents_SessionSwitch() due to " + e.Reason + ". ");
                _desktopStateTracker.SetLoggedOnState(false);
                App.StopThisProcess();
                break;
            case SessionSwitchReason.SessionLogon:
                ClientAppLogging.Log("Entered SystemEvents_SessionSwitch() due to " + e.Reason + ". ");
                _desktopStateTracker.SetLoggedOnState(true);
                break;
            default:
                break;
            }
        }

        private static bool TryLockInstanceFile()
        {
            try
            {
                // FileShare.ReadWrite lets a second instance open the file; it is the byte-range
                // lock on the first byte that then fails there with an IOException.
                _instanceFile = new FileStream(Path.Combine(Path.GetTempPath(), ApplicationTitle + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                _instanceFile.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void StopThisProcess() {
            ClientAppLogging.Log("Shutdown self (MAPIHelper)", TraceEventType.Information);
            // Exits at once with code 0, even while Main is still blocked in StartListening.
            Environment.Exit(0);
        }

        private void serviceToApp_MessageReceived(object sender, MessageEventArgs args)
        {
            try
            {
                // A message that is not an ActionMessage, or any other failure while handling it,
                // lands in the catch below and is only logged.
                ActionMessage action = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                ClientAppLogging.Log("Message Received from service - " + action.Action);

                //Invoke the method based on what action has been taken
                switch (action.Action)
                {
                    case "Handshake":
                        // The reply carries the string "True".
                        SendMessageToService("Handshake", true.ToString());
                        break;
                    case "TerminateActivity":
                        ClientAppLogging.Log("CYDATIA MAPI Helper exiting due to TerminateActivity action received from service", TraceEventType.Information);
                        // The confirmation is sent before exiting; because SendMessageToService
                        // swallows send errors, the exit happens even if the reply cannot be
                        // delivered.
                        SendMessageToService("ActivityTerminated", true.ToString());
                        StopThisProcess();
                        break;
                    case "Exit":
                        ClientAppLogging.Log("CYDATIA MAPI Helper exiting due to Exit action received from service", TraceEventType.Information);
                        //Just need to exit without doing anything.
                        StopThisProcess();
                        break;
                    // A recognised action that does nothing here, so it is not logged as
                    // unrecognised.
                    case "ShowAndFocusClient":
                        break;
                    default:
                        ClientAppLogging.Log("Unrecognized action received from service - " + action.Action, System.Diagnostics.TraceEventType.Warning);
                        break;
                }
                ClientAppLogging.Log(action.Action + " action handled");

            }
            catch (Exception e)
            {
                ClientAppLogging.Log("An error occurred while attempting to process an action message.", e, TraceEventType.Error, 2400001);
            }
        }

        /// <summary>
        /// Sends with the client as source and the service as target; a failure is logged, never
        /// thrown, so callers cannot tell whether delivery succeeded.
        /// </summary>
        public void SendMessageToService(string action, string data, object result = null) {
            try {
                commonClientServicePipe.SendMessage(ApplicationConstants.Pipe.Targets.Client,
                    ApplicationConstants.Pipe.Targets.Service, action, data, result);
            } catch (Exception e) {
                ClientAppLogging.Log("Unable to send message to service via named pipe", e, TraceEventType.Error, 2400009);
            }
        }
		#endregion

		#region "Other"
		/// <summary>
		/// Getting this set up
		/// </summary>
		private void StartListening()
        {
            // Wait keeps the calling thread, Main's, blocked on a task that sleeps forever.
            Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(Timeout.Infinite); }).Wait();
        }

        /// <summary>
        /// Static and assigned only in Main, from the Ninject kernel, before the singleton is
        /// created.
        /// </summary>
        private static IEventDispatcher _eventDispatcher;

        private static IClientOperations _clientOperations;

        private static IMAPIHelperActions _mapiHelperActions;

        private static IDesktopStateTracker _desktopStateTracker;
        #endregion
    }
}
