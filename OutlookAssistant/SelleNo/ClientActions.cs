/*
 * Runs the client-side actions that a server command can trigger. MigrateProfile applies new
 * migration settings and, when "Switch Profile" is in scope, validates credentials and makes the
 * new Outlook profile the default. It then either prompts the user or flags the app to start
 * migrating on its own, and blocks on shared wait handles until the migration ends, with periodic
 * hang reports along the way. It can temporarily turn off Windows Search for Outlook and turns it
 * back on in a finally block. A separate timer watches one named activity: it logs periodically,
 * reports a hang past one deadline, and stops the migration engine and client processes past a
 * second. The polling actions write interval and delay values into the shared client operations
 * object, and raise an event when the delay runs past a week.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Timers;
using System.Windows;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using GALLANIX.RALDEZO.EventManagement;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace SelleNo
{
    public partial class ClientActions : IClientActions
    {
        private IClientOperations _clientOperations;

        private IAutomationHelper _automationHelper;

        private ISharedOperations _sharedOperations;

        private IDialogSearchHelper _dialogSearchHelper;

        private IEventDispatcher _eventDispatcher;

        private MigrationEngineProxy _migrationEngineProxy;

        /// <summary>
        /// Created on first access from the injected helpers, this instance and App.appCulture,
        /// then reused by every later caller, including the hang timer and profile switching.
        /// </summary>
        public MigrationEngineProxy MigrationEngineProxy
        {
            get
            {
                if (_migrationEngineProxy == null)
                {
                    _migrationEngineProxy = new MigrationEngineProxy(_clientOperations, this, _automationHelper, _sharedOperations, _dialogSearchHelper,
                        App.appCulture);
                }

                return _migrationEngineProxy;
            }
        }

        /// <summary>
        /// Notification events for start-page listeners; of these, only OnLargePollingDelay is
        /// raised here, from DelayPollingTill.
        /// </summary>
        public event EventHandler OnPreparingVerifyPassword;

        public event EventHandler OnPreparingVerifyAutodiscover;

        public event EventHandler OnPreparingProfileCreation;

        public event EventHandler OnFixedPreparingError;

        public event EventHandler OnLargePollingDelay;

        /// <summary>
        /// Stores the injected collaborators. The engine proxy is not built here; the
        /// MigrationEngineProxy getter builds it on first use.
        /// </summary>
        public ClientActions(IClientOperations clientOperations, IAutomationHelper automationHelper, ISharedOperations sharedOperations, IDialogSearchHelper dialogSearchHelper, IEventDispatcher dispatcher)
        {
            _clientOperations = clientOperations;
            _automationHelper = automationHelper;
            _sharedOperations = sharedOperations;
            _dialogSearchHelper = dialogSearchHelper;
            _eventDispatcher = dispatcher;
        }
        /// <summary>
        /// Hang-watch state. It is read and written under _ActivityHungTimerLock by the start, stop
        /// and tick methods. The DateTime.MaxValue defaults keep every "now is past deadline" test
        /// false until StartActivityHungTimer sets real times.
        /// </summary>
        private volatile bool _ActivityHungTimerActive;
        private object _ActivityHungTimerLock = new object();
        private System.Timers.Timer activityHungTimer;
        private string nameOfActivityInProgress = "N/A";
        private DateTime activityStartTime = DateTime.MaxValue;
        private DateTime activityHungWarningAt = DateTime.MaxValue;
        private DateTime restartClientAt = DateTime.MaxValue;
        private volatile bool hungIssueSent = false;
        private volatile int passesSinceUpdated;
        private bool loggedUpdateStatusExceptionOnce = false;
        private object _syncLockPerformVerifyAutodiscover = new object();

        /// <summary>
        /// Records the activity name and its deadlines on every call. A call made while the timer
        /// is already running restarts the clock without creating a second timer. Example: with
        /// logging 10, warning 60 and restart 30 started at time T, the tick logs every 10 minutes,
        /// first reports a hang on the first tick after T+60, and exits on the first tick after
        /// T+90.
        /// </summary>
        private void StartActivityHungTimer(
            int loggingPeriodInMinutes,
            int hungWarningInMinutes,
            int restartAfterAdditionalMinutes,
            string activityName)
        {
            lock (_ActivityHungTimerLock)
            {

                this.nameOfActivityInProgress = activityName;
                this.activityStartTime = DateTime.UtcNow;
                // The restart deadline is measured from the warning time, not from the start, so
                // restartAfterAdditionalMinutes adds onto hungWarningInMinutes.
                this.activityHungWarningAt = this.activityStartTime.AddMinutes(hungWarningInMinutes);
                this.restartClientAt = this.activityHungWarningAt.AddMinutes(restartAfterAdditionalMinutes);

                if (!_ActivityHungTimerActive)
                {
                    // A timer is built and its Elapsed handler subscribed only when none exists.
                    // StopActivityHungTimer discards the timer, so each start after a stop builds
                    // a fresh one with the current logging period.
                    if (activityHungTimer == null)
                    {
                        ClientAppLogging.Log($"Starting ActivityLoggingTimer to fire every {loggingPeriodInMinutes} minutes", System.Diagnostics.TraceEventType.Verbose, 0);
                        activityHungTimer = new System.Timers.Timer();
                        activityHungTimer.AutoReset = true;
                        // Converts minutes to milliseconds, for example 10 minutes becomes 600000.
                        // AutoReset keeps the tick repeating at this period until the timer is
                        // stopped.
                        activityHungTimer.Interval = (int)TimeSpan.FromMinutes(loggingPeriodInMinutes).TotalMilliseconds;
                        activityHungTimer.Elapsed += activityHungTimer_tick;
                    }
                    _ActivityHungTimerActive = true;
                    activityHungTimer.Enabled = true; activityHungTimer.Start();
                }
                else
                {
                    ClientAppLogging.Log("StartActivityLoggingTimer called while _ActivityLoggingTimerActive true", System.Diagnostics.TraceEventType.Verbose, 0);
                }
            }
        }

        /// <summary>
        /// Clears the active flag and throws away the timer, so the next StartActivityHungTimer
        /// call builds and subscribes a new one. Stopping when no timer exists only logs a warning.
        /// </summary>
        private void StopActivityHungTimer()
        {
            lock (_ActivityHungTimerLock)
            {
                _ActivityHungTimerActive = false;
                if (activityHungTimer != null)
                {
                    activityHungTimer.Stop(); activityHungTimer.Interval = 32767; activityHungTimer.Enabled = false;
                    activityHungTimer = null;
                }
                else
                {
                    ClientAppLogging.Log("StopActivityLoggingTimer called while activityLoggingTimer is null", System.Diagnostics.TraceEventType.Warning, 0);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread under the same lock as start and stop. Every tick logs the
        /// elapsed minutes. Once the warning deadline has passed, each tick also saves a desktop
        /// screenshot. The first such tick sends a single hang report. Later ticks past the restart
        /// deadline send a restart report and shut the client down.
        /// </summary>
        private void activityHungTimer_tick(object sender, ElapsedEventArgs e)
        {
            lock (_ActivityHungTimerLock)
            {
                // Measured from activityStartTime, which each StartActivityHungTimer call resets,
                // so restarting the same activity starts the count again.
                var elapsedMinutes = DateTime.UtcNow.Subtract(this.activityStartTime).TotalMinutes;
                var message = $"The activity: '{this.nameOfActivityInProgress}' has been running for {elapsedMinutes:0} minutes";
                ClientAppLogging.Log(message, System.Diagnostics.TraceEventType.Warning, 0);

                if (DateTime.UtcNow > this.activityHungWarningAt)
                {
                    var imagePathAndName = ApplicationConstants.LocalFiles.ImageFiles.FilePathAndName;
                    try
                    {
                        ScreenCapture.CaptureDesktopImage(imagePathAndName);
                        ClientAppLogging.Log("See " + imagePathAndName, System.Diagnostics.TraceEventType.Verbose, 0);
                    }
                    catch (Exception ex)
                    {
                        // A failed screenshot is only logged, so the hang report and restart logic
                        // below still run.
                        ClientAppLogging.Log("Exception capturing image", ex, TraceEventType.Error, 7575757);
                    }
                    // hungIssueSent ensures the first report goes out only once. The restart
                    // branch is reached only on a later tick, after that report has been sent.
                    if (!this.hungIssueSent)
                    {
                        IssueReport issueReport = new IssueReport("CYDATIA client appears to have hung", false);
                        issueReport.AddIssue(message, InterventionLevelEnum.LogError);
                        issueReport.interventionLevel = InterventionLevelEnum.LogError;
                        _clientOperations.SendIssueReport(issueReport);
                        this.hungIssueSent = true;

                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                    else
                    {
                        if (DateTime.UtcNow > this.restartClientAt)
                        {
                            message = $"Application will exit and be restarted now because activity '{this.nameOfActivityInProgress}' has been running over {elapsedMinutes:0} minutes";
                            IssueReport issueReport = new IssueReport("CYDATIA client appears to have hung and will exit and restart", false);
                            issueReport.AddIssue(message, InterventionLevelEnum.LogError);
                            issueReport.interventionLevel = InterventionLevelEnum.LogError;
                            _clientOperations.SendIssueReport(issueReport);
                            this.hungIssueSent = true;

                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                            // Stops the migration engine's activity before asking the App to stop
                            // client processes, so the engine is told to halt first.
                            MigrationEngineProxy.StopMigrationEngineActivity();
                            ((App)System.Windows.Application.Current).StopClientProcesses();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drives a whole migration and returns its outcome. Successful starts false and becomes
        /// true only from app.MigrationSuccess after a migration actually ran. An early return from
        /// a failed profile switch skips the summary at the end, but the finally block still resets
        /// ActivityInProgress and restores Windows Search.
        /// </summary>
        public ActionResult MigrateProfile(MigrationData migrationData)
        {
            ActionResult actionResult = new ActionResult();
            App app = (App)System.Windows.Application.Current;
            actionResult.Successful = false;
            bool windowsSearchServiceDisabledDuringSwitching = false;

            try
            {
                ClientAppLogging.Log($"Update Migration Settings before migrating.", System.Diagnostics.TraceEventType.Verbose, 0);
                // Later steps read the returned ClientMigrationData settings, not the
                // migrationData passed in.
                ClientMigrationData clientMigrationData = _clientOperations.UpdateMigrationSettings(migrationData.UserMigrationSettings, migrationData.Stores);
                ConfigurationSettings configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                _clientOperations.PasswordForDestinationProfile();

                MigrationEngine.ClientMigrationStatistics clientMigrationStats = new MigrationEngine.ClientMigrationStatistics();

                ClientAppLogging.Log($"MigrationSettings: {configurationSettings}", System.Diagnostics.TraceEventType.Verbose, 0);

                // Only the first store's scopes are checked. If reading them throws, the whole
                // profile-switch block is skipped.
                if (IsSwitchingProfilesInScope(configurationSettings))
                {
                    // The step is marked Failed before anything is tried, so any early return or
                    // exception leaves it Failed. It is overwritten with Completed only on the two
                    // success paths below.
                    UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Failed);

                    string ndrMessage = "";
                    ClientAutodiscover.ServerIsConnectionPoint(configurationSettings.ServerURL);

                    bool acquiredPassword = false;
                    ClientAppLogging.Log("Validate Credentials before proceeding with migration.", System.Diagnostics.TraceEventType.Verbose, 0);
                    int actualAutodiscoverStatus = 0;
                    string actualAutodiscoverUrl = string.Empty;
                    // A validation failure is logged and its autodiscover status and reason are
                    // put into actionResult. The method does not return here; profile switching
                    // goes ahead anyway.
                    if (ValidateExistingOrAcquiredPassword(ref ndrMessage, ref acquiredPassword, clientMigrationData, ref actualAutodiscoverStatus, out actualAutodiscoverUrl))
                    {
                        ClientAppLogging.Log("Valid Credentials in configurationsettings", System.Diagnostics.TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        actionResult.Information = new ActionInformation
                        {
                            CredentialResponse = new AutodiscoverResultBase
                            {
                                ActualHttpCode = actualAutodiscoverStatus,
                                HttpResultReason = ndrMessage,
                                TargetUrl = clientMigrationData.MigrationSettings.ConfigurationSettings.AutodiscoverEndpoint365,
                                AutodiscoverType = AutodiscoverOrigin.Autodiscover_Office365,
                            },
                        };
                        ClientAppLogging.Log("No valid credentials in configurationsettings", System.Diagnostics.TraceEventType.Verbose, 0);
                    }

                    string newProfileName = configurationSettings.ProfileName;

                    // windowsSearchServiceDisabledDuringSwitching is set only when this call
                    // actually turned search off. The finally block therefore re-enables it only
                    // in that case and leaves an already-disabled setting alone.
                    if (configurationSettings.WindowsSearchDisableDuringSwitching)
                    {
                        if (OfficeHelper.IsWindowsSearchServiceEnabledForOutlook())
                        {
                            windowsSearchServiceDisabledDuringSwitching = true;
                            HandleWindowsSearchServiceToAvoidTempMailbox(false, migrationData.UserMigrationSettings.ConfigurationSettings);
                        }
                        else
                        {

                            ClientAppLogging.Log("Windows search for Outlook is already disabled", TraceEventType.Information, 0);

                        }
                    }


                    ClientAppLogging.Log("Switch Outlook default to new Office 365 Profile", System.Diagnostics.TraceEventType.Information, 0);

                    string message = "";
                    // The previous-profile name and the current default are read before the
                    // switch, so the default can still be saved as the previous profile once the
                    // new profile replaces it.
                    string previousProfileName = _clientOperations.GetPreviousProfileName();
                    string defaultOutlookProfile = OutlookHelper.DefaultOutlookProfile();
                    var alreadyDefaultProfile = false;

                    // Three outcomes follow. The profile was already the default; the switch
                    // succeeded, or the new name now matches the default by a fresh lookup; or it
                    // failed and ndrMessage holds the reason.
                    var outlookUpdatedWithProfile = this.MigrationEngineProxy.MakeProfileDefaultByName(newProfileName, ref ndrMessage, ref alreadyDefaultProfile);
                    if (alreadyDefaultProfile)
                    {
                        clientMigrationStats.DestinationProfileSetAsDefault = true;
                        clientMigrationStats.DestinationProfileName = newProfileName;
                        UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Completed);
                        message = $"New profile was already the default {newProfileName}.";
                        var issueReport = new IssueReport(message, false);
                        _clientOperations.SendIssueReport(issueReport);
                        ClientAppLogging.Log(message, TraceEventType.Warning, 0);
                    }
                    else if (outlookUpdatedWithProfile || newProfileName == OutlookHelper.DefaultOutlookProfile())
                    {
                        clientMigrationStats.DestinationProfileSetAsDefault = true;
                        clientMigrationStats.DestinationProfileName = newProfileName;
                        // The old default is saved only when no previous profile name is stored
                        // and a default existed, so an earlier saved value is never overwritten.
                        if (string.IsNullOrEmpty(previousProfileName) && !string.IsNullOrEmpty(defaultOutlookProfile))
                        {
                            _clientOperations.SavePreviousProfileName(defaultOutlookProfile); // In case the action fails before migration occurs to update it
                        }
                        ClientAppLogging.Log($"Successful profile switch. '{newProfileName}' is now the default Outlook profile.", System.Diagnostics.TraceEventType.Verbose, 0);
                        UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Completed);
                        message = $"New profile is now the default {newProfileName}.";
                        var issueReport = new IssueReport(message, false);
                        _clientOperations.SendIssueReport(issueReport);
                        ClientAppLogging.Log(message, TraceEventType.Warning, 0);
                    }
                    else
                    {

                        // Failures are sorted by substring, checking "COMException" before "was
                        // not found". Each branch returns at once with the message in Exception
                        // and the detailed results attached.
                        if (ndrMessage.Contains("COMException"))
                        {

                            UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Failed);
                            actionResult.Successful = false;
                            actionResult.Information = new ActionInformation { Status = "New profile cannot be accessed due to DLL error", DetailedResultsDict = app.DetailedMigrationResults, Exception = ndrMessage };
                            return actionResult;
                        }
                        else if (ndrMessage.Contains("was not found"))
                        {
                            UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Failed);
                            actionResult.Successful = false;
                            actionResult.Information = new ActionInformation { Status = "New profile not available", DetailedResultsDict = app.DetailedMigrationResults, Exception = ndrMessage };
                            return actionResult;
                        }
                        else
                        {
                            UpdateStatusInDetailedResults(app.DetailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Failed);
                            actionResult.Successful = false;
                            actionResult.Information = new ActionInformation { Status = "New profile cannot be accessed or repaired", DetailedResultsDict = app.DetailedMigrationResults, Exception = ndrMessage };
                            return actionResult;
                        }
                    }
                }
                // Defaults to prompting: if reading the store scopes throws, the user is still
                // asked before migrating.
                var promptForGoAhead = true;
                try
                {
                    var siteUserSettings = clientMigrationData.MigrationSettings;
                    _clientOperations.ActivityInProgress = true;
                    ((App)System.Windows.Application.Current).MigrationSuccess = false;
                    var rc = new List<string>(siteUserSettings.ConfigurationSettings.StoreSettings[0].Scopes);
                    // The prompt is skipped when "Switch Profile" is not in scope or
                    // NoMigrationPrompt is set. Example: scopes with "Switch Profile" and
                    // NoMigrationPrompt false give true, so the user is prompted.
                    promptForGoAhead = rc.Contains("Switch Profile") && !siteUserSettings.ConfigurationSettings.NoMigrationPrompt;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception checking store configurationsSettings prior to migration prompt", ex, TraceEventType.Error, 0);
                }

                // The no-prompt path sets the App flags and shows the main page. The log message
                // says appWatchTick then starts the migration without asking.
                if (!promptForGoAhead)
                {
                    App.AbandonAction = false;
                    App.MigrationInProgress = false;
                    App.PromptForMigration = false;
                    App.StartMigrationWithoutPrompting = true;

                    ClientAppLogging.Log("Set flag StartMigrationWithoutPrompting to true so that appWatchTick will start the migration",
                        TraceEventType.Verbose, 0);
                    app.TakeActionToMainPage(false);
                    // The handle is reset before waiting so an earlier signal cannot end the wait
                    // at once. AbandonAction is cleared again after TakeActionToMainPage, in case
                    // that call set it.
                    ProcessHelper.coWaitHandle.Reset();
                    App.AbandonAction = false;
                    // Waits in five-minute slices, logging after each unsignalled one. The loop
                    // ends on a signal, or when AbandonAction or MigrationInProgress becomes true.
                    while (!App.AbandonAction && !App.MigrationInProgress)
                    {
                        if (ProcessHelper.coWaitHandle.WaitOne(new TimeSpan(0, 0, 5, 0)))
                        {
                            break;
                        }
                        ClientAppLogging.Log(string.Format("Still waiting for migration to start without prompt. StartMigrationWithoutPrompting={0}", App.StartMigrationWithoutPrompting), TraceEventType.Warning, 0);
                    }
                }
                else
                {
                    // Moves the app into the migration-offered state before showing the prompt,
                    // unless it is already there.
                    if (App.state != ApplicationConstants.CYDATIAStates.MigrationOfferedState)
                    {
                        (Application.Current as App).SetAppState(ApplicationConstants.CYDATIAStates.MigrationOfferedState);
                    }

                    App.AbandonAction = false;
                    App.MigrationInProgress = false;
                    App.PromptForMigration = true;
                    App.StartMigrationWithoutPrompting = false;
                    app.TakeActionToMainPage(false);

                    ProcessHelper.coWaitHandle.Reset();
                    App.AbandonAction = false;
                    // Same wait pattern as the no-prompt path but in eleven-minute slices. The
                    // loop ends when the prompt is clicked, times out, or the action is abandoned.
                    while (!App.AbandonAction && !App.MigrationInProgress)
                    {
                        if (ProcessHelper.coWaitHandle.WaitOne(new TimeSpan(0, 0, 11, 0)))
                        {
                            break;
                        }
                        ClientAppLogging.Log(string.Format("Still waiting for prompt to either be clicked or timeout."), TraceEventType.Warning, 0);
                    }
                    // Temporary status. Every branch below that follows the prompt replaces it
                    // with the final outcome.
                    actionResult.Information = new ActionInformation { Status = "PromptForInstallGoAhead completed.", DetailedResultsDict = null };
                }

                // MigrationInProgress is checked first, so a started migration wins over a
                // suspended state or an abandon flag set at the same time.
                if (App.MigrationInProgress)
                {

                    // The migration is polled every 30 minutes. The first hang report goes out
                    // once no progress has been seen for 29 minutes, and each later report needs
                    // 120 more minutes. The loop gives up when the gap since the last progress
                    // reaches abortThreadWhenHungBy, also counted in minutes.
                    int waitIntervalInMinutes = 30;
                    DateTime startMigration = DateTime.UtcNow;
                    double checkIfHungAfterXMinutes = 29;
                    double abortThreadWhenHungBy = 1 * 60 * 60;
                    string status = string.Format("MigrateProfile status not set.");
                    bool keepWaiting = true;
                    bool hungMessageSent = false;
                    while (keepWaiting)
                    {
                        //clear the waitHandle for this wait
                        ProcessHelper.actionWaitHandle.Reset();

                        // A signal on actionWaitHandle means the migration has finished, and
                        // app.MigrationSuccess decides the status text. The handle is reset before
                        // each wait so an old signal does not count.
                        if (ProcessHelper.actionWaitHandle.WaitOne(new TimeSpan(0, 0, waitIntervalInMinutes, 0)))
                        {
                            keepWaiting = false;
                            if (app.MigrationSuccess)
                            {
                                status = $"MigrateProfile command completed.";
                            }
                            else
                            {
                                status = $"MigrateProfile command failed to complete.";
                            }
                            break;
                        }

                        // With no progress object at all, the wait ends after the first 30-minute
                        // slice with Successful taken from app.MigrationSuccess.
                        if (App.MigrationProgress == null)
                        {
                            var runningMinutes = (DateTime.UtcNow.Subtract(startMigration)).TotalMinutes;
                            status = $"MigrateProfile has been running {runningMinutes} minutes and no progress updates.";
                            ClientAppLogging.Log(status, TraceEventType.Warning, 0);
                            keepWaiting = false;
                            break;
                        }
                        // A missing LastUpdate is treated as now, so the gap is zero and neither
                        // the hang threshold nor the abort threshold can trigger on that pass.
                        DateTime lastUpdate = App.MigrationProgress.LastUpdate.HasValue ? App.MigrationProgress.LastUpdate.Value : DateTime.UtcNow;
                        var elapsedMinutesSinceLastProgress = DateTime.UtcNow.Subtract(lastUpdate).TotalMinutes;
                        {
                            var runningMinutes = (DateTime.UtcNow.Subtract(startMigration)).TotalMinutes;
                            status = $"MigrateProfile has been running {runningMinutes} minutes and no progress updates in the past {elapsedMinutesSinceLastProgress} minutes. It is {App.MigrationProgress.PercentComplete:P0} complete and may complete later.";
                            if (elapsedMinutesSinceLastProgress >= abortThreadWhenHungBy)
                            {
                                ClientAppLogging.Log(status, TraceEventType.Warning, 0);
                                keepWaiting = false;
                                break;
                            }
                            // Example: at the 60-minute pass, a last update 35 minutes old exceeds
                            // 29, so a "may be hung" report is sent and the threshold rises to
                            // 149. Later passes send "still hung" only once the gap reaches 149,
                            // then 269, and so on.
                            if (elapsedMinutesSinceLastProgress >= checkIfHungAfterXMinutes)
                            {

                                if (!hungMessageSent)
                                {
                                    try
                                    {
                                        var imagePathAndName = ApplicationConstants.LocalFiles.ImageFiles.FilePathAndName;
                                        ScreenCapture.CaptureDesktopImage(imagePathAndName);
                                        ClientAppLogging.Log("See " + imagePathAndName, System.Diagnostics.TraceEventType.Verbose, 0);
                                        // The trailing asterisk in the reported status shows that
                                        // a screenshot was saved for this report.
                                        status += "*";
                                    }
                                    catch (Exception ex)
                                    {
                                        ClientAppLogging.Log("Could not capture", ex, TraceEventType.Warning, 0);
                                    }

                                    var issueReport = new IssueReport("Migrateprofile may be hung", false);
                                    issueReport.AddIssue(status, InterventionLevelEnum.LogError);
                                    _clientOperations.SendIssueReport(issueReport);
                                    hungMessageSent = true;
                                    checkIfHungAfterXMinutes += 2 * 60; //check again 2 hours later
                                }
                                else
                                {
                                    var issueReport = new IssueReport("Migrateprofile still hung.", false);
                                    issueReport.AddIssue(status, InterventionLevelEnum.LogError);
                                    _clientOperations.SendIssueReport(issueReport);
                                    hungMessageSent = true;
                                    checkIfHungAfterXMinutes += 2 * 60; //check again 2 hours later
                                }
                            }
                        }
                    }//while keepWaiting
                    actionResult.Successful = app.MigrationSuccess;
                    actionResult.Information = new ActionInformation { Status = status, DetailedResultsDict = app.DetailedMigrationResults };
                }
                else if (App.state == ApplicationConstants.CYDATIAStates.WaitAsUserSuspended)
                {
                    actionResult.Successful = false;
                    var result = $"Migrate Profile prompt was responded to by the user signing out";
                    actionResult.Information = new ActionInformation { Status = result, DetailedResultsDict = app.DetailedMigrationResults };
                }
                else if (App.AbandonAction)
                {
                    actionResult.Successful = false;
                    var result = $"Migrate Profile prompt cancelled other than the user signing out.";
                    actionResult.Information = new ActionInformation { Status = result, DetailedResultsDict = app.DetailedMigrationResults };
                }
                else
                {
                    actionResult.Successful = false;
                    var result = $"Migrate Profile prompt apparently did not reach either countdown or get clicked or get abandoned.";
                    actionResult.Information = new ActionInformation { Status = result, DetailedResultsDict = app.DetailedMigrationResults };
                }
            }
            catch (Exception ex)
            {
                actionResult.Information = new ActionInformation { Status = "Exception in MigrateProfile setting up for migration", DetailedResultsDict = app.DetailedMigrationResults, Exception = ex.Message };
            }
            finally
            {
                // Runs on every exit, including the early returns from a failed profile switch, so
                // the activity flag is always cleared. Windows Search is re-enabled only if this
                // call disabled it.
                _clientOperations.ActivityInProgress = false;
                if (windowsSearchServiceDisabledDuringSwitching)
                {
                    HandleWindowsSearchServiceToAvoidTempMailbox(true, migrationData.UserMigrationSettings.ConfigurationSettings);
                }
            }

            // Adds a summary to the detailed results, such as "Detailed results of False migration
            // contains 5 items and message: '...'". The bool prints as True or False.
            string itemCountEtcMessage = $"Detailed results of {actionResult.Successful} migration contains {actionResult.Information.DetailedResultsDict.Count} items and message: '{actionResult.Information.Status}'";
            actionResult.Information.DetailedResultsDict.AddOrUpdate("ResultStatus", itemCountEtcMessage);
            ClientAppLogging.Log(itemCountEtcMessage, TraceEventType.Verbose, 0);
            // Only one PCStatus entry is written: an active screensaver is reported in preference
            // to a locked desktop.
            if (_sharedOperations.ScreenSaverIsActive())
            {
                ClientAppLogging.Log("A screensaver is active and may have inhibited completion of this command", TraceEventType.Verbose, 0);
                actionResult.Information.DetailedResultsDict.AddOrUpdate("PCStatus", "A Screensaver is active");
            }
            else if (_sharedOperations.DesktopIsLocked())
            {
                ClientAppLogging.Log("The desktop may be locked (LogonUI is running) and may have inhibited completion of this command", TraceEventType.Verbose, 0);
                actionResult.Information.DetailedResultsDict.AddOrUpdate("PCStatus", "Desktop is locked");
            }
            return actionResult;
        }

        /// <summary>
        /// Asks the service to turn Windows Search for Outlook off or on, and sends an issue report
        /// either way. Any exception is logged as a warning and swallowed, so MigrateProfile
        /// carries on whatever happens here.
        /// </summary>
        private void HandleWindowsSearchServiceToAvoidTempMailbox(bool enable, ConfigurationSettings settings)
        {
            try
            {
                //disable
                if (!enable)
                {
                    ClientAppLogging.Log("Windows Search Service being disabled for outlook and indexes will be deleted", TraceEventType.Verbose, 0);
                    ((Application.Current as App)).SendMessageToService("DisableWindowsSearchForOutlook", "disable", null);
                    var counter = 0;
                    // Polls every 5 seconds, at most 12 times, so it waits up to about 60 seconds
                    // for search to show as disabled. If it is still enabled after that, the
                    // verification message is not logged but the issue report is still sent.
                    while (OfficeHelper.IsWindowsSearchServiceEnabledForOutlook() && counter < 12)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                        counter++;
                    }
                    if (counter < 12)
                    {
                        ClientAppLogging.Log("Verified Windows Search Service has been disabled", TraceEventType.Verbose, 0);
                    }
                    StringBuilder excecptionBuilder = new StringBuilder();
                    var message = "Windows search has been disabled temporarily";
                    SendIssueReport(message, excecptionBuilder);
                }
                else
                {
                    ClientAppLogging.Log("Windows Search Service changes if made during migration being reverted", TraceEventType.Verbose, 0);
                    ((Application.Current as App)).SendMessageToService("DisableWindowsSearchForOutlook", "enable", null);
                    // No status check is made when re-enabling. A fixed 20-second pause gives the
                    // service time to act before the report is sent.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(20));
                    StringBuilder excecptionBuilder = new StringBuilder();
                    var message = "Windows search has been enabled";
                    SendIssueReport(message, excecptionBuilder);
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("HandleWindowsSearchServiceToAvoidTempMailbox " + ex.Message, TraceEventType.Warning, 0); ;
            }
        }

        /// <summary>
        /// Looks only at the first store's scopes. A missing store list, an empty list or null
        /// scopes throws, which is logged and treated as "not in scope".
        /// </summary>
        private bool IsSwitchingProfilesInScope(ConfigurationSettings settings)
        {
            try
            {
                var rc = new List<string>(settings.StoreSettings[0].Scopes);
                return rc.Contains("Switch Profile");
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception accessing migration settings", ex, TraceEventType.Error, 7575757);
            }
            return false;
        }

        /// <summary>
        /// The new interval is stored as given, with no range check, and the result always reports
        /// success with status "true".
        /// </summary>
        public ActionResult ChangePollingInterval(PollingIntervalData pollingIntervalData)
        {
            double pollingInterval = pollingIntervalData.PollingInterval;
            _clientOperations.ClientPollingInterval = pollingInterval;
            ClientAppLogging.Log(string.Format("Change Client Polling Interval to {0}.", pollingInterval), TraceEventType.Information, 0);
            ActionResult actionResult = new ActionResult
            {
                Successful = true,
                Information = new ActionInformation { Status = "true" }
            };
            return actionResult;
        }

        /// <summary>
        /// Stores the delay-until time and always reports success. If that time is more than seven
        /// days ahead, OnLargePollingDelay is raised with a null sender and null args.
        /// </summary>
        public ActionResult DelayPollingTill(DelayPollingData delayPollingData)
        {
            _clientOperations.ClientPollingDelayTill = delayPollingData.DelayTill;
            ClientAppLogging.Log(string.Format("Delay Client Polling Till {0:MM/dd/yyyy HH:mm}.", _clientOperations.ClientPollingDelayTill), TraceEventType.Information, 0);
            ActionResult actionResult = new ActionResult
            {
                Successful = true,
                Information = new ActionInformation { Status = "true" }
            };
            if (IsMoreThanAWeekDelayinEffect())
            {
                //Raise an event to let the start page know that it's polling delayed until date is more than 7 days.
                OnLargePollingDelay?.Invoke(null, null);
            }
            return actionResult;
        }

        /// <summary>
        /// Compares the stored delay time with the current UTC time plus seven days. A delay that
        /// lands exactly seven days ahead does not count.
        /// </summary>
        public bool IsMoreThanAWeekDelayinEffect()
        {
            return _clientOperations.ClientPollingDelayTill > DateTime.UtcNow.AddDays(7);
        }



    }
}
