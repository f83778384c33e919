using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using AsyncPipes;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.BandwidthMeasurement;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ActionResult = BravoTro.MigrationAssistant.ClientFramework.Domain.ActionResult;
using Actions = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions;
using CommandToClient = BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.Pipe.CommandToClient;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    /// <summary>
    /// Implements IServiceOperations for the Windows service. It polls the web service for the
    /// service actions, performs them with the machine's rights for the user it polls for, reports
    /// their results, and talks to the client app over the service pipe.
    /// </summary>
    public class ServiceOperations : IServiceOperations
    {
        private const int UnclassifiedErrorCode = 7575757;
        private const int ServiceActionErrorCode = 3000101;
        private const int InstallationErrorCode = 3000102;
        private const int MsiSuccessRebootRequired = 3010;
        private const string WindowsSearchPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Windows Search";
        private const string WDigestKey = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private ISharedOperations _sharedOperations;

        private Lazy<IActionQueue> __actionQueue { get; set; }

        /// <summary>
        /// The queue holds the one in-memory copy of the service activity data, so the polling
        /// settings kept here are saved together with the queued actions and never overwrite them.
        /// </summary>
        private ServiceActivityData ServiceActivityData
        {
            get { return __actionQueue.Value.serviceActivityDataInMemory; }
        }

        public ServiceOperations(ISharedOperations sharedOperations, Lazy<IActionQueue> actionQueue)
        {
            _sharedOperations = sharedOperations;
            __actionQueue = actionQueue;
        }

        #region "STATE"

        /// <summary>
        /// Set (in UTC) whenever the client answers a Handshake.
        /// </summary>
        public DateTime clientHandshakeTime { get; set; }

        /// <summary>
        /// A desktop shell runs only while a Windows user is logged on.
        /// </summary>
        public bool AUserIsLoggedIntoMachine
        {
            get { return Process.GetProcessesByName("explorer").Length > 0; }
        }

        public string CurrentAppDataPath { get; set; }
        public Guid CurrentPCToken { get; set; }
        public string CurrentProfilePath { get; set; }
        public string CurrentSID { get; set; }
        public string CurrentBravoTroUser { get; set; }
        public Guid CurrentUserToken { get; set; }
        public bool LastActionResult { get; set; }
        public object LastActionData { get; set; }
        public string PollingForWindowsUser { get; set; }
        public NamedPipeStreamServer ServiceToClientPipe { get; set; }

        public DateTime DelayPollingTill
        {
            get { return ServiceActivityData.UserSpecificDelayPollTill; }
            set
            {
                if (ServiceActivityData.UserSpecificDelayPollTill != value)
                {
                    ServiceActivityData.UserSpecificDelayPollTill = value;
                    __actionQueue.Value.SaveActionQueueData();
                }
            }
        }

        public bool ShouldDelayPolling
        {
            get { return DateTime.UtcNow < DelayPollingTill; }
        }

        /// <summary>
        /// The saved interval, or the default while none has been set.
        /// </summary>
        public double ServicePollingInterval
        {
            get
            {
                var interval = ServiceActivityData.CurrentPollingInterval;
                return interval > 0 ? interval : AppSettings.DefaultServicePollingIntervalInMilliseconds;
            }
            set
            {
                if (value > 0 && ServiceActivityData.CurrentPollingInterval != value)
                {
                    ServiceActivityData.CurrentPollingInterval = value;
                    __actionQueue.Value.SaveActionQueueData();
                }
            }
        }

        /// <summary>
        /// The client tells the service whom to poll for once a user has signed in, and clears it
        /// again on sign-out.
        /// </summary>
        public bool UserIsCurrentlySignedIntoApp
        {
            get { return !string.IsNullOrEmpty(PollingForWindowsUser) && CurrentUserToken != Guid.Empty; }
        }

        public bool ServiceActivityDataFileExists()
        {
            return PersistedClientData.ServiceActivityDataFileExists();
        }

        /// <summary>
        /// The hive of the user polled for, or null when it is not loaded.
        /// </summary>
        private RegistryKey UserRegistryKey
        {
            get { return RegistryHelper.GetUserKey(PollingForWindowsUser, CurrentSID); }
        }

        #endregion

        #region "WEB SERVICE"

        public bool GetServiceActions(IActionQueue queue)
        {
            try
            {
                var request = new GetServiceActionsRequest(CurrentUserToken, CurrentPCToken, AUserIsLoggedIntoMachine, UserIsCurrentlySignedIntoApp, MachineHelper.UniqueMachineID);
                var reply = WebServiceClient.GetServiceActions(request);
                if (reply.ErrorMessage != null)
                {
                    return false;
                }

                // Without a signed-in user the service polls by MachineID; the reply names the PC
                // so that the results can be reported for it.
                if (CurrentPCToken == Guid.Empty && reply.PCToken != Guid.Empty)
                {
                    CurrentPCToken = reply.PCToken;
                }

                var actions = reply.Message as CVActions;
                if (actions == null || actions.Actions == null || actions.Actions.Count == 0)
                {
                    return false;
                }

                queue.AddActions(actions);
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception getting service actions", ex, TraceEventType.Error, ServiceActionErrorCode);
                return false;
            }
        }

        /// <summary>
        /// Stamps the result with the tokens of the action, or of the user polled for when the
        /// action has none, and hands it to the shared reporting, which queues it if it cannot be
        /// delivered.
        /// </summary>
        public bool ReportCompletedAction(CVAction cvAction, ActionResult result, int duration)
        {
            result.PCToken = cvAction.pcToken != Guid.Empty ? cvAction.pcToken : CurrentPCToken;
            result.UserToken = cvAction.userToken != Guid.Empty ? cvAction.userToken : CurrentUserToken;
            return _sharedOperations.ReportCompletedAction(cvAction, result, duration);
        }

        /// <summary>
        /// Posts with the given call and succeeds only when the web service confirms the post.
        /// </summary>
        private ActionResult Post(Func<CVWebServiceReturn> post, string what)
        {
            var result = new ActionResult();
            try
            {
                var reply = post();
                var postCompletion = reply.Message as PostCompletion;
                result.Successful = reply.ErrorMessage == null && postCompletion != null && postCompletion.PostSuccessful;
                result.Information = new ActionInformation
                {
                    Status = result.Successful ? what + " sent" : string.Format("Failed to send {0} to BravoTro: {1}", what, reply.ErrorMessage)
                };
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception sending " + what, ex, TraceEventType.Error, ServiceActionErrorCode);
                result.Exception = ex;
                result.Information = new ActionInformation { Status = "Unable to send " + what, Exception = ex.Message };
            }
            return result;
        }

        public ActionResult SendIssueReport(IssueReport issueReport)
        {
            ClientAppLogging.Log(string.Format("Send IssueReport: {0} ({1})", issueReport.title, issueReport.interventionLevel), TraceEventType.Verbose);
            return Post(() => WebServiceClient.PostIssueReport(new IssueReportRequest(CurrentUserToken, CurrentPCToken, issueReport)), "issue report");
        }

        public ActionResult SendNoteOnIssueReport(string title, string note, bool isError = false)
        {
            return SendIssueReport(new IssueReport(title, InterventionLevelEnum.Code1, new List<string> { note }, isError));
        }

        #endregion

        #region "SERVICE ACTIONS"

        /// <summary>
        /// Carries out one service action, reports its result and returns whether it succeeded. An
        /// action the service does not perform is reported as not done.
        /// </summary>
        public bool PerformServiceAction(CVAction currentAction)
        {
            var start = DateTime.UtcNow;
            var result = ExecuteServiceAction(currentAction);
            ReportCompletedAction(currentAction, result, (int)DateTime.UtcNow.Subtract(start).TotalMilliseconds);
            return result.Successful;
        }

        public ActionResult ExecuteServiceAction(CVAction currentAction)
        {
            ActionResult result;
            try
            {
                var user = UserRegistryKey;
                switch (currentAction.ActionID)
                {
                    case Actions.DelayPolling.ID:
                        result = DelayPolling((DelayPollingData)currentAction.ActionData);
                        break;
                    case Actions.RequestInventory.ID:
                        bool requiresPatch, requiresServicePack, requiresOutlook;
                        result = InventoryPC(out requiresPatch, out requiresServicePack, out requiresOutlook);
                        break;
                    case Actions.UpdateApplication.ID:
                        result = UpdateApplication((ApplicationUpdateData)currentAction.ActionData);
                        break;
                    case Actions.ChangePollingInterval.ID:
                        result = ChangePollingInterval((PollingIntervalData)currentAction.ActionData);
                        break;
                    case Actions.RestartClient.ID:
                        ShutdownClient(true);
                        result = Outcome(EnsureClientRunning(), "Client restarted", "Client did not restart");
                        break;
                    case Actions.MeasureBandwidth.ID:
                        result = MeasureBandwidth();
                        break;
                    case Actions.RetrieveLogs.ID:
                        var logRetrievalData = currentAction.ActionData as LogRetrievalData;
                        result = CompleteLogRetrieval(logRetrievalData == null ? 0 : logRetrievalData.LogLevel);
                        break;
                    case Actions.InstallMSI.ID:
                        result = InstallMSI((MSIInstallationData)currentAction.ActionData);
                        break;
                    case Actions.SetAutodiscoverRegistryKeys.ID:
                        result = SetRegistryKeys(AutodiscoverRegistryKeys(user), true);
                        break;
                    case Actions.ResetAutodiscoverRegistryKeys.ID:
                        result = SetRegistryKeys(AutodiscoverRegistryKeys(user), false);
                        break;
                    case Actions.SetOffice2013C2RRegistryKeys.ID:
                        result = SetRegistryKeys(Office2013C2RRegistryKeys(user), true);
                        break;
                    case Actions.SetUseLocalCredentialsRegistryKeys.ID:
                        result = SetRegistryKeys(UseLogonCredentialRegistryKeys(), true);
                        break;
                    case Actions.ResetUseLocalCredentialsRegistryKeys.ID:
                        result = SetRegistryKeys(UseLogonCredentialRegistryKeys(), false);
                        break;
                    case Actions.EnableOutlookLogging.ID:
                    case Actions.DisableOutlookLogging.ID:
                        var logData = (SetupOutlookLogData)currentAction.ActionData;
                        var sb = new StringBuilder();
                        EnableOrDisableOutlookLogging(sb, currentAction.ActionID == Actions.EnableOutlookLogging.ID, logData.SetFastClose, logData.UseEtwIfAvailable);
                        result = Outcome(user != null, sb.ToString(), "No user is signed in to set Outlook logging for");
                        break;
                    default:
                        result = NoAction();
                        break;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception performing service action " + currentAction.ActionDescription, ex, TraceEventType.Error, ServiceActionErrorCode);
                result = new ActionResult
                {
                    Exception = ex,
                    Information = new ActionInformation { Status = "Exception performing " + currentAction.ActionDescription, Exception = ex.Message }
                };
            }
            return result;
        }

        private static ActionResult Outcome(bool successful, string success, string failure)
        {
            return new ActionResult
            {
                Successful = successful,
                Information = new ActionInformation { Status = successful ? success : failure }
            };
        }

        /// <summary>
        /// Answers an action the service does not perform, so it does not block the ones after it.
        /// </summary>
        public ActionResult NoAction()
        {
            ClientAppLogging.Log("Unsupported service action ignored", TraceEventType.Warning, ServiceActionErrorCode);
            return new ActionResult { Successful = false, Information = new ActionInformation { Status = "false" } };
        }

        public ActionResult DelayPolling(DelayPollingData delayPollingData)
        {
            DelayPollingTill = delayPollingData.DelayTill;
            ClientAppLogging.Log(string.Format("Delay Service Polling Till {0:MM/dd/yyyy HH:mm}.", DelayPollingTill), TraceEventType.Information);
            return Outcome(true, "true", null);
        }

        public ActionResult ChangePollingInterval(PollingIntervalData pollingIntervalData)
        {
            ServicePollingInterval = pollingIntervalData.PollingInterval;
            ClientAppLogging.Log(string.Format("Change Service Polling Interval to {0}.", pollingIntervalData.PollingInterval), TraceEventType.Information);
            return Outcome(true, "true", null);
        }

        /// <summary>
        /// Compiles the inventory for the user polled for (or the machine alone) and posts it.
        /// </summary>
        public ActionResult InventoryPC(out bool RequiresPatch, out bool RequiresServicePack, out bool RequiresOutlook)
        {
            RequiresPatch = false;
            RequiresServicePack = false;
            RequiresOutlook = false;
            var request = new InventoryRequest
            {
                PCToken = CurrentPCToken,
                UserToken = CurrentUserToken,
                EmailAccounts = new EmailAccountCollection(),
                PCInventory = CompileInventory(CurrentAppDataPath, ref RequiresPatch, ref RequiresServicePack, ref RequiresOutlook)
            };
            return Post(() => WebServiceClient.PostComputerInventory(request), "inventory");
        }

        public bool ExecuteInventoryUpdate()
        {
            bool requiresPatch, requiresServicePack, requiresOutlook;
            return InventoryPC(out requiresPatch, out requiresServicePack, out requiresOutlook).Successful;
        }

        public PCInventory CompileInventory(string localAppDataPath, ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook, TraceEventType logType = TraceEventType.Verbose)
        {
            var inventory = new PCInventory();
            inventory.RequestTime = DateTime.UtcNow;
            _sharedOperations.AddMachineInfoToInventory(localAppDataPath, ref inventory);
            _sharedOperations.AddWindowsPatchInfoToInventory(inventory);
            _sharedOperations.AddActiveDirectoryInfoToInventory(inventory, logType);
            _sharedOperations.AddSklqueryVersiontoInventory(inventory);
            _sharedOperations.AddOutlookInfoToInventory(inventory, OfficeHelper.GetUILanguageLCIDForCurrentUser().ToString(), ref RequiresPatch, ref RequiresServicePack, ref RequiresOutlook);
            _sharedOperations.AddMapiDisabledInfo(inventory);
            return inventory;
        }

        /// <summary>
        /// Uploads a test file a few times to blob storage and posts the measured upload speed.
        /// </summary>
        public ActionResult MeasureBandwidth()
        {
            try
            {
                int kbps = new BandwidthHelper().MeasureBandwidth(3, MachineHelper.UniqueMachineID);
                var result = Post(() => WebServiceClient.PostMeasurement(new MeasurementReportRequest(CurrentUserToken, CurrentPCToken, "Bandwidth", "Upload bandwidth in kbps", kbps)), "bandwidth measurement");
                result.Information.Status = string.Format("{0} kbps; {1}", kbps, result.Information.Status);
                return result;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception measuring bandwidth", ex, TraceEventType.Error, ServiceActionErrorCode);
                return new ActionResult { Exception = ex, Information = new ActionInformation { Status = "Bandwidth measurement failed", Exception = ex.Message } };
            }
        }

        public ActionResult CompleteLogRetrieval(int LogLevel = 0)
        {
            return RetrieveLogs(CurrentAppDataPath, CurrentBravoTroUser, LogLevel);
        }

        /// <summary>
        /// Writes the diagnostics of the log level to the log, then uploads the logs.
        /// </summary>
        public ActionResult RetrieveLogs(string currentAppDataPath, string currentBravoTroUser, int logLevel)
        {
            var userKey = UserRegistryKey;
            LogAdditionalStuff(logLevel, userKey, currentAppDataPath, RegistryHelper.GetUserAppDataPath(userKey, "AppData"), TraceEventType.Information);
            return _sharedOperations.RetrieveLogs(currentAppDataPath, currentBravoTroUser, "Log.", "uploads", logLevel);
        }

        /// <summary>
        /// From level 1 the inventory, the uptime and the Outlook folders; from level 2 also the
        /// user's Outlook policy and autodiscover registry keys.
        /// </summary>
        public void LogAdditionalStuff(int LogLevel, RegistryKey userKey, string localAppDataPath, string roamingAppDataPath, TraceEventType logType = TraceEventType.Verbose)
        {
            if (LogLevel <= 0)
            {
                return;
            }

            var sbLog = new StringBuilder();
            bool requiresPatch = false, requiresServicePack = false, requiresOutlook = false;
            AppendSafely(sbLog, () => CompileInventory(localAppDataPath, ref requiresPatch, ref requiresServicePack, ref requiresOutlook, logType).ToString());
            AppendSafely(sbLog, () => string.Format("Time since last reboot: {0:c}", _sharedOperations.UpTime));
            if (!string.IsNullOrEmpty(localAppDataPath))
            {
                AppendSafely(sbLog, () => _sharedOperations.ListOfFilesInDirectory(Path.Combine(localAppDataPath, @"Microsoft\Outlook")));
            }
            if (!string.IsNullOrEmpty(roamingAppDataPath))
            {
                AppendSafely(sbLog, () => _sharedOperations.ListOfFilesInDirectory(Path.Combine(roamingAppDataPath, @"Microsoft\Outlook")));
            }
            if (LogLevel > 1 && userKey != null)
            {
                AppendSafely(sbLog, () =>
                {
                    var sb = new StringBuilder();
                    OfficeHelper.ReadOutlookPolicyKeys(userKey, sb, "");
                    OfficeHelper.ReadAutodiscoverRegistryKeys(userKey, sb, logType, "");
                    return sb.ToString();
                });
            }
            ClientAppLogging.Log(sbLog.ToString(), logType);
        }

        private static void AppendSafely(StringBuilder sbLog, Func<string> part)
        {
            try
            {
                sbLog.AppendLine(part());
            }
            catch (Exception ex)
            {
                sbLog.AppendLine("Exception collecting diagnostics: " + ex.Message);
            }
        }

        #endregion

        #region "REGISTRY SETTINGS"

        private static RegistryList Entries(RegistryKey key, params object[] namesAndValues)
        {
            var list = new RegistryList();
            for (int i = 0; key != null && i < namesAndValues.Length; i += 2)
            {
                list.Add(new RegistryEntry { key = key, ValueName = (string)namesAndValues[i], NewValue = namesAndValues[i + 1] });
            }
            return list;
        }

        private static RegistryKey OpenOrCreate(RegistryKey root, string path)
        {
            if (root == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            bool created = false;
            return RegistryHelper.CreateSubKeysIfNeccessary(root, path, sb, ref created);
        }

        private static string OutlookKeyPath(string subPath)
        {
            return OfficeHelper.OutlookKey + "\\" + subPath;
        }

        /// <summary>
        /// Keeps Outlook from finding the old server through the domain's SCP, root domain, SRV
        /// record or last known good URL, so that autodiscover reaches the new mailbox.
        /// </summary>
        private static RegistryList AutodiscoverRegistryKeys(RegistryKey userKey)
        {
            return Entries(OpenOrCreate(userKey, OutlookKeyPath("AutoDiscover")),
                "ExcludeScpLookup", 1, "ExcludeHttpsRootDomain", 1, "ExcludeSrvRecord", 1, "ExcludeLastKnownGoodURL", 1);
        }

        /// <summary>
        /// Lets Office 2013 (click-to-run) sign in with modern authentication.
        /// </summary>
        private static RegistryList Office2013C2RRegistryKeys(RegistryKey userKey)
        {
            return Entries(OpenOrCreate(userKey, @"Software\Microsoft\Office\15.0\Common\Identity"), "EnableADAL", 1, "Version", 1);
        }

        private static RegistryList UseLogonCredentialRegistryKeys()
        {
            return Entries(OpenOrCreate(RegistryHelper.LocalMachineMain, WDigestKey), "UseLogonCredential", 1);
        }

        /// <summary>
        /// Sets the entries keeping their old values, or puts the old values back.
        /// </summary>
        private static ActionResult SetRegistryKeys(RegistryList entries, bool set)
        {
            var sb = new StringBuilder();
            bool done = entries.Count > 0 && (set ? RegistryHelper.SetRegistryKeysAndBackupCurrentValues(entries, sb) : RegistryHelper.ResetRegistryKeysFromBackupEntries(entries, sb));
            return Outcome(done, sb.ToString(), "The registry keys could not be opened. " + sb);
        }

        /// <summary>
        /// Windows Search stops indexing Outlook through its policy value, and is restarted so that
        /// the change takes effect.
        /// </summary>
        public void ExecuteDisableWindowsSearch(bool enable)
        {
            var entries = Entries(OpenOrCreate(RegistryHelper.LocalMachineMain, WindowsSearchPolicyKey), "PreventIndexingOutlook", 1);
            OutlookProcess.CloseWSearchService();
            var result = SetRegistryKeys(entries, !enable);
            OutlookProcess.RestartWSearchService();
            ClientAppLogging.Log(string.Format("Windows Search for Outlook {0}: {1}", enable ? "enabled" : "disabled", result.Information.Status), TraceEventType.Information);
        }

        public bool DeleteMAPIOverHttpDisableKey(StringBuilder sb)
        {
            var exchangeKey = OpenOrCreate(UserRegistryKey, @"Software\Microsoft\Exchange");
            if (exchangeKey == null)
            {
                sb.AppendLine("No user hive to delete MapiHttpDisabled from");
                return false;
            }
            return RegistryHelper.DeleteMatchingRegistryValuesUnderThisKey(exchangeKey, "^MapiHttpDisabled$", sb, false);
        }

        /// <summary>
        /// Turns Outlook's mail logging (and its ETW logging where asked) on or off for the user
        /// polled for; fast close makes Outlook shut down without waiting for add-ins.
        /// </summary>
        public void EnableOrDisableOutlookLogging(StringBuilder sbResult, bool enable, bool setFastClose, bool useETWLoggingIfAvailable = true)
        {
            var userKey = UserRegistryKey;
            var mailKey = OpenOrCreate(userKey, OutlookKeyPath(@"Options\Mail"));
            var entries = useETWLoggingIfAvailable ? Entries(mailKey, "EnableLogging", 1, "EnableETWLogging", 1) : Entries(mailKey, "EnableLogging", 1);
            if (setFastClose)
            {
                entries.AddRange(Entries(OpenOrCreate(userKey, OutlookKeyPath(@"Options\Shutdown")), "FastShutdownBehavior", 1));
            }
            sbResult.Append(SetRegistryKeys(entries, enable).Information.Status);
        }

        #endregion

        #region "INSTALLATION"

        /// <summary>
        /// Downloads a file from one of the allowed download locations into the temp folder.
        /// </summary>
        private static string Download(string url)
        {
            if (!ApplicationConstants.WhiteListedDownloadLinks.Any(link => url.StartsWith(link, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Download location is not allowed: " + url);
            }
            var localPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(url, localPath);
            }
            ClientAppLogging.Log(string.Format("Downloaded '{0}' to '{1}'", url, localPath), TraceEventType.Verbose);
            return localPath;
        }

        /// <summary>
        /// Starts the program hidden; with a limit, waits for it and succeeds on exit code 0 or
        /// 3010 (a restart is needed), without one succeeds once it has started.
        /// </summary>
        private static ActionResult RunProcess(string fileName, string arguments, int maxMillisecondsToWait)
        {
            var description = string.Format("'{0} {1}'", fileName, arguments);
            try
            {
                ClientAppLogging.Log("Run " + description, TraceEventType.Verbose);
                var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                if (maxMillisecondsToWait <= 0)
                {
                    return Outcome(true, description + " started", null);
                }
                if (!process.WaitForExit(maxMillisecondsToWait))
                {
                    return Outcome(false, null, string.Format("{0} still running after {1} ms", description, maxMillisecondsToWait));
                }
                return Outcome(process.ExitCode == 0 || process.ExitCode == MsiSuccessRebootRequired, description + " completed",
                    string.Format("{0} failed with exit code {1}", description, process.ExitCode));
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception running " + description, ex, TraceEventType.Error, InstallationErrorCode);
                return new ActionResult { Exception = ex, Information = new ActionInformation { Status = "Exception running " + description, Exception = ex.Message } };
            }
        }

        public ActionResult RunMSIExec(string paramString, int maxMillisecondsToWait = 0)
        {
            return RunProcess(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), paramString, maxMillisecondsToWait);
        }

        /// <summary>
        /// Runs the bundle's uninstall command (its program, then " /uninstall" and its switches)
        /// quietly.
        /// </summary>
        public ActionResult RunBundleUninstall(string bundleUninstallString, int maxMillisecondsToWait = 120000)
        {
            int uninstallIndex = bundleUninstallString.IndexOf(" /uninstall", StringComparison.OrdinalIgnoreCase);
            if (uninstallIndex < 0)
            {
                return Outcome(false, null, "Not a bundle uninstall command: " + bundleUninstallString);
            }
            return RunProcess(bundleUninstallString.Substring(0, uninstallIndex).Trim('"', ' '), bundleUninstallString.Substring(uninstallIndex + 1) + " /quiet", maxMillisecondsToWait);
        }

        private ActionResult InstallFromUrl(string downloadUrl, string msiParamString, int maxMillisecondsToWait)
        {
            try
            {
                var msiPath = Download(downloadUrl);
                return RunMSIExec(string.Format("/i \"{0}\" /qn {1}", msiPath, msiParamString).Trim(), maxMillisecondsToWait);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception installing " + downloadUrl, ex, TraceEventType.Error, InstallationErrorCode);
                return new ActionResult { Exception = ex, Information = new ActionInformation { Status = "Unable to install " + downloadUrl, Exception = ex.Message } };
            }
        }

        public ActionResult DoMSIInstallation(string oneOrMoreUrlsSeparatedByBar, string msiParamString, bool closeOutlookDuringInstall)
        {
            if (closeOutlookDuringInstall)
            {
                OutlookProcess.CloseOutlook();
            }
            var results = oneOrMoreUrlsSeparatedByBar.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(url => InstallFromUrl(url.Trim(), msiParamString, 600000)).ToList();
            return Outcome(results.Count > 0 && results.All(r => r.Successful), string.Join(Environment.NewLine, results.Select(r => r.Information.Status)),
                string.Join(Environment.NewLine, results.Select(r => r.Information.Status)));
        }

        /// <summary>
        /// Installs an MSI the server sends; asks the user first when the installation needs them,
        /// and tells the client how it went unless it is to stay silent.
        /// </summary>
        private ActionResult InstallMSI(MSIInstallationData data)
        {
            if (data.userExecutionRequired)
            {
                var goAhead = GetUsersGoAheadForInstallation(data);
                if (!goAhead.Successful)
                {
                    return goAhead;
                }
            }
            var result = DoMSIInstallation(data.downloadUrl, data.paramString, data.closeOutlookDuringInstall);
            if (!data.silent && IsClientAppRunning())
            {
                SendMessageToClient(result.Successful ? CommandToClient.ShowInstallSuccess : CommandToClient.ShowInstallFailure);
            }
            return result;
        }

        /// <summary>
        /// Brings the client to the installation prompt and waits for the user's answer, which the
        /// client sends back as PromptForInstallGoAheadActionCompleted (kept in LastActionResult
        /// and LastActionData).
        /// </summary>
        public ActionResult GetUsersGoAheadForInstallation(MSIInstallationData data)
        {
            LastActionData = null;
            if (!AdvanceClientToReadyState(CommandToClient.PromptForInstallGoAhead))
            {
                return Outcome(false, null, "The client could not ask the user to go ahead with " + data.notes);
            }
            var waitUntil = DateTime.UtcNow.AddMinutes(30);
            while (LastActionData == null && DateTime.UtcNow < waitUntil)
            {
                Thread.Sleep(1000);
            }
            return Outcome(LastActionData != null && LastActionResult, "The user went ahead with " + data.notes, "The user did not go ahead with " + data.notes);
        }

        public ActionResult DoAppSetupInstall(string downloadUrl, int maxMillisecondsToWait = 100000)
        {
            try
            {
                return RunProcess(Download(downloadUrl), "/quiet /norestart", maxMillisecondsToWait);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception running setup from " + downloadUrl, ex, TraceEventType.Error, InstallationErrorCode);
                return new ActionResult { Exception = ex, Information = new ActionInformation { Status = "Unable to run setup from " + downloadUrl, Exception = ex.Message } };
            }
        }

        public ActionResult DoSimpleAppUpdate(string downloadUrl, int waitForRestart = 180000)
        {
            return InstallFromUrl(downloadUrl, "", waitForRestart);
        }

        /// <summary>
        /// The update replaces the client too, so the client is closed first and started again
        /// afterwards.
        /// </summary>
        public ActionResult DoSelfRestartingAppUpdate(string downloadUrl, int waitForRestart = 180000)
        {
            bool clientWasRunning = IsClientAppRunning();
            ShutdownClient(true);
            var result = DoSimpleAppUpdate(downloadUrl, waitForRestart);
            if (clientWasRunning)
            {
                EnsureClientRunning();
            }
            return result;
        }

        /// <summary>
        /// Uninstalls the helper, the extractor, the bundle and finally the app itself.
        /// </summary>
        public ActionResult DoAppUninstall(List<Guid> CYDATIAMapiHelperProductCodes, List<Guid> SKOAsklqueryProductCodes, List<Guid> CYDATIAProductCodes, string bundleUninstallString)
        {
            var results = CYDATIAMapiHelperProductCodes.Concat(SKOAsklqueryProductCodes)
                .Select(code => RunMSIExec(string.Format("/x {0:B} /qn", code), 120000)).ToList();
            if (!string.IsNullOrEmpty(bundleUninstallString))
            {
                results.Add(RunBundleUninstall(bundleUninstallString));
            }
            results.AddRange(CYDATIAProductCodes.Select(code => RunMSIExec(string.Format("/x {0:B} /qn", code), 120000)));
            var status = string.Join(Environment.NewLine, results.Select(r => r.Information.Status));
            return Outcome(results.All(r => r.Successful), status, status);
        }

        private ActionResult UpdateApplication(ApplicationUpdateData data)
        {
            if (data.uninstall != true)
            {
                return DoSelfRestartingAppUpdate(data.downloadUrl);
            }
            var appCodes = RegistryHelper.GetProductCodesForUpgradeCode(RegistryHelper.GetUpgradeCode(new Guid(ApplicationConstants.ProductID)) ?? Guid.Empty);
            if (appCodes.Count == 0)
            {
                appCodes.Add(new Guid(ApplicationConstants.ProductID));
            }
            return DoAppUninstall(InstalledProducts("MAPIHelper").Keys.ToList(), InstalledProducts("sklquery").Keys.ToList(), appCodes,
                RegistryHelper.GetBundleUninstallString(SharedOperations.BundleUpgradeCode));
        }

        /// <summary>
        /// The installed MSI products whose display name holds the given text, with their
        /// installation folders, from both registry views.
        /// </summary>
        private static Dictionary<Guid, string> InstalledProducts(string displayNamePart)
        {
            var products = new Dictionary<Guid, string>();
            foreach (var root in new[] { RegistryHelper.LocalMachine64Registry, RegistryHelper.LocalMachine32Registry })
            {
                var uninstall = root?.OpenSubKey(UninstallKey);
                foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    Guid code;
                    var product = uninstall.OpenSubKey(name);
                    if (Guid.TryParse(name, out code) && (product?.GetValue("DisplayName") as string ?? "").IndexOf(displayNamePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        products[code] = product.GetValue("InstallLocation") as string ?? "";
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// Keeps the folder the app's MSI was installed from, to install the extractor from.
        /// </summary>
        public void SaveInstalledMSIPath(bool updateIfNewer = true)
        {
            var source = RegistryHelper.GetValueForKey(RegistryHelper.LocalMachineMain, UninstallKey + "\\" + ApplicationConstants.ProductID, "InstallSource");
            if (!string.IsNullOrEmpty(source) && (string.IsNullOrEmpty(ServiceActivityData.InstalledMSIPath) || (updateIfNewer && source != ServiceActivityData.InstalledMSIPath)))
            {
                ServiceActivityData.InstalledMSIPath = source;
                __actionQueue.Value.SaveActionQueueData();
            }
        }

        private static string ExtractorBitness
        {
            get { return OfficeHelper.Is64BitOutlook() ? "64" : "32"; }
        }

        /// <summary>
        /// Installs the extractor of Outlook's bitness (sklquery32.msi or sklquery64.msi) from the
        /// app's installation folder unless it is there already.
        /// </summary>
        public bool InstallExtractor()
        {
            if (File.Exists(ExtractorProcess.extractorExecutablePath))
            {
                return true;
            }
            var folder = ServiceActivityData.InstalledMSIPath ?? ProcessHelper.ApplicationDirectory;
            var msiPath = Path.Combine(folder, "sklquery" + ExtractorBitness + ".msi");
            return RunMSIExec(string.Format("/i \"{0}\" /qn", msiPath), 120000).Successful;
        }

        /// <summary>
        /// An extractor installed in the program folder of the other bitness than Outlook's cannot
        /// load Outlook's MAPI and is uninstalled.
        /// </summary>
        public bool UninstallWrongBitnessExtractor()
        {
            var wrongFolder = OfficeHelper.Is64BitOutlook() ? ProcessHelper.ProgramFolder : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            bool uninstalled = false;
            foreach (var product in InstalledProducts("sklquery").Where(p => !string.IsNullOrEmpty(p.Value) && p.Value.StartsWith(wrongFolder, StringComparison.OrdinalIgnoreCase)))
            {
                uninstalled |= RunMSIExec(string.Format("/x {0:B} /qn", product.Key), 120000).Successful;
            }
            return uninstalled;
        }

        #endregion

        #region "CLIENT APP"

        private static string ClientExecutablePath
        {
            get { return Path.Combine(ProcessHelper.ApplicationDirectory, ApplicationConstants.ClientProcessExeName); }
        }

        private bool SendMessageToClient(string action, string data = null)
        {
            try
            {
                if (ServiceToClientPipe == null)
                {
                    ClientAppLogging.Log("No service pipe to send " + action + " to the client", TraceEventType.Warning);
                    return false;
                }
                ServiceToClientPipe.SendMessage(ApplicationConstants.Pipe.Targets.Service, ApplicationConstants.Pipe.Targets.Client, action, data);
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to send " + action + " to the client via named pipe", ex, TraceEventType.Error, UnclassifiedErrorCode);
                return false;
            }
        }

        public bool IsClientAppRunning()
        {
            return Process.GetProcessesByName(ApplicationConstants.ClientProcessName).Length > 0;
        }

        public bool KillClientProcessIfRunning()
        {
            if (!IsClientAppRunning())
            {
                return false;
            }
            OutlookProcess.killProcess(ApplicationConstants.ClientProcessName);
            return true;
        }

        /// <summary>
        /// Starts the client unless it runs, waits for its process and, when asked, for its answer
        /// to a Handshake, all within the allowance.
        /// </summary>
        public bool EnsureClientRunning(int allowanceTimeMS = 60000, bool openNoWindow = false, bool handshake = true)
        {
            var waitUntil = DateTime.UtcNow.AddMilliseconds(allowanceTimeMS);
            if (!IsClientAppRunning())
            {
                try
                {
                    ClientAppLogging.Log("Starting the client " + ClientExecutablePath, TraceEventType.Information);
                    Process.Start(new ProcessStartInfo(ClientExecutablePath)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = openNoWindow,
                        WindowStyle = openNoWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
                    });
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Unable to start the client", ex, TraceEventType.Error, UnclassifiedErrorCode);
                    return false;
                }
            }
            while (!IsClientAppRunning())
            {
                if (DateTime.UtcNow > waitUntil)
                {
                    return false;
                }
                Thread.Sleep(1000);
            }
            if (!handshake)
            {
                return true;
            }

            var askedAt = DateTime.UtcNow;
            SendMessageToClient(CommandToClient.Handshake, true.ToString());
            while (clientHandshakeTime < askedAt)
            {
                if (DateTime.UtcNow > waitUntil)
                {
                    ClientAppLogging.Log("The client did not answer the handshake", TraceEventType.Warning);
                    return false;
                }
                Thread.Sleep(500);
            }
            return true;
        }

        public bool AssureClientIsRunning()
        {
            return EnsureClientRunning();
        }

        /// <summary>
        /// Makes sure the client runs and sends it the command that moves it on, e.g. to the
        /// installation prompt.
        /// </summary>
        public bool AdvanceClientToReadyState(string command)
        {
            return EnsureClientRunning() && SendMessageToClient(command);
        }

        public void ShowAndFocusClient()
        {
            if (EnsureClientRunning(handshake: false))
            {
                SendMessageToClient(CommandToClient.ShowAndFocusClient);
            }
        }

        public void AskClientToExit()
        {
            SendMessageToClient(CommandToClient.Exit);
        }

        /// <summary>
        /// Nicely, the client is asked to stop what it does (it answers ActivityTerminated and
        /// exits); otherwise its process is ended.
        /// </summary>
        public void AskClientToTerminateActivity(bool nicely = false)
        {
            if (nicely)
            {
                SendMessageToClient(CommandToClient.TerminateActivity);
            }
            else
            {
                KillClientProcessIfRunning();
            }
        }

        /// <summary>
        /// Nicely, the client is asked to exit and given 30 seconds; a client still running then
        /// is ended.
        /// </summary>
        public void ShutdownClient(bool nicely = false)
        {
            if (nicely && IsClientAppRunning())
            {
                AskClientToExit();
                for (int i = 0; i < 30 && IsClientAppRunning(); i++)
                {
                    Thread.Sleep(1000);
                }
            }
            KillClientProcessIfRunning();
        }

        public ActionResult StopClient()
        {
            ShutdownClient(true);
            return Outcome(!IsClientAppRunning(), "Client stopped", "Client is still running");
        }

        /// <summary>
        /// While a user is signed in, the SCM keeps the device link; the client, which holds the
        /// user's IoT token, is asked to start it when it is not running.
        /// </summary>
        public void EnsureOutlookAssistantSCMIsRunningIfNeeded()
        {
            if (UserIsCurrentlySignedIntoApp && !_sharedOperations.IsIoTClientAppRunning())
            {
                ClientAppLogging.Log("OutlookAssistantSCM is not running; ask the client to start it", TraceEventType.Information);
                SendMessageToClient(CommandToClient.OutlookAssistantSCM);
            }
        }

        #endregion
    }
}
