/*
 * Contract for the service side of the program. It tracks the current user, profile paths and
 * tokens, and holds a named-pipe server for the link to the client. Its operations start, stop and
 * ask the client to exit, and run installs, updates, uninstalls, inventory, log retrieval and
 * polling changes. Most operations return a Domain ActionResult, and a few return only a bool.
 * Timeouts are in milliseconds, with defaults in the signatures.
 */
using System;
using System.Diagnostics;
using System.Text;
using AsyncPipes;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ActionResult = BravoTro.MigrationAssistant.ClientFramework.Domain.ActionResult;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public interface IServiceOperations
    {
        DateTime clientHandshakeTime { get; set; }
        bool AUserIsLoggedIntoMachine { get; }
        string CurrentAppDataPath { get; set; }
        Guid CurrentPCToken { get; set; }
        string CurrentProfilePath { get; set; }
        string CurrentSID { get; set; }
        string CurrentBravoTroUser { get; set; }
        Guid CurrentUserToken { get; set; }
        DateTime DelayPollingTill { get; set; }
        bool LastActionResult { get; set; }
        object LastActionData { get; set; }
        string PollingForWindowsUser { get; set; }
        double ServicePollingInterval { get; set; }
        NamedPipeStreamServer ServiceToClientPipe { get; set; }
        bool ShouldDelayPolling { get; }
        bool UserIsCurrentlySignedIntoApp { get; }
        bool AdvanceClientToReadyState(string command);
        void AskClientToExit();
        /// <summary>
        /// nicely defaults to false, so a bare call takes the other path; ShutdownClient has the
        /// same default.
        /// </summary>
        void AskClientToTerminateActivity(bool nicely = false);
        bool AssureClientIsRunning();
        ActionResult ChangePollingInterval(PollingIntervalData pollingIntervalData);
        PCInventory CompileInventory(string localAppDataPath, ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook, TraceEventType logType = TraceEventType.Verbose);
        ActionResult CompleteLogRetrieval(int LogLevel = 0);
        ActionResult DelayPolling(DelayPollingData delayPollingData);
        bool DeleteMAPIOverHttpDisableKey(StringBuilder sb);
        /// <summary>
        /// The default wait is 100000 ms, which is 100 seconds.
        /// </summary>
        ActionResult DoAppSetupInstall(string downloadUrl, int maxMillisecondsToWait = 100000);
        /// <summary>
        /// Takes three separate lists of product-code GUIDs plus a bundle uninstall string, so each
        /// product group is passed on its own.
        /// </summary>
        ActionResult DoAppUninstall(System.Collections.Generic.List<Guid> CYDATIAMapiHelperProductCodes, System.Collections.Generic.List<Guid> SKOAsklqueryProductCodes, System.Collections.Generic.List<Guid> CYDATIAProductCodes, string bundleUninstallString);
        /// <summary>
        /// All download locations travel in one string, which by its name holds URLs separated by a
        /// bar.
        /// </summary>
        ActionResult DoMSIInstallation(string oneOrMoreUrlsSeparatedByBar, string msiParamString, bool closeOutlookDuringInstall);
        /// <summary>
        /// The default waitForRestart of 180000 ms is 3 minutes; DoSimpleAppUpdate uses the same
        /// default.
        /// </summary>
        ActionResult DoSelfRestartingAppUpdate(string downloadUrl, int waitForRestart = 180000);
        ActionResult DoSimpleAppUpdate(string downloadUrl, int waitForRestart = 180000);
        void EnableOrDisableOutlookLogging(StringBuilder sbResult, bool enable, bool setFastClose, bool useETWLoggingIfAvailable = true);
        /// <summary>
        /// The defaults allow 60000 ms (one minute), leave openNoWindow off and perform a
        /// handshake.
        /// </summary>
        bool EnsureClientRunning(int allowanceTimeMS = 60000, bool openNoWindow = false, bool handshake = true);
        void EnsureOutlookAssistantSCMIsRunningIfNeeded();
        void ExecuteDisableWindowsSearch(bool enable);
        bool ExecuteInventoryUpdate();
        /// <summary>
        /// The queue comes in as a parameter, so the caller decides which IActionQueue is used.
        /// </summary>
        bool GetServiceActions(IActionQueue queue);
        ActionResult GetUsersGoAheadForInstallation(MSIInstallationData data);
        bool InstallExtractor();
        /// <summary>
        /// Unlike the ref flags of CompileInventory, these are out parameters. Every normal return
        /// must assign all three, and the caller need not set them first.
        /// </summary>
        ActionResult InventoryPC(out bool RequiresPatch, out bool RequiresServicePack, out bool RequiresOutlook);
        bool IsClientAppRunning();
        bool KillClientProcessIfRunning();
        void LogAdditionalStuff(int LogLevel, RegistryKey userKey, string localAppDataPath, string roamingAppDataPath, TraceEventType logType = TraceEventType.Verbose);
        ActionResult MeasureBandwidth();
        ActionResult NoAction();
        /// <summary>
        /// Returns only a bool, whereas ExecuteServiceAction below returns the full ActionResult.
        /// </summary>
        bool PerformServiceAction(CVAction currentAction);
        /// <summary>
        /// Carries out a service action without reporting it: the client's requests (e.g.
        /// SetAutodiscoverRegistryKeys), whose client action the client checks and reports itself.
        /// </summary>
        ActionResult ExecuteServiceAction(CVAction currentAction);
        bool ReportCompletedAction(CVAction cvAction, ActionResult result, int duration);
        ActionResult RetrieveLogs(string currentAppDataPath, string currentBravoTroUser, int logLevel);
        /// <summary>
        /// The default wait is 120000 ms, which is 2 minutes.
        /// </summary>
        ActionResult RunBundleUninstall(string bundleUninstallString, int maxMillisecondsToWait = 120000);
        ActionResult RunMSIExec(string paramString, int maxMillisecondsToWait = 0);
        void SaveInstalledMSIPath(bool updateIfNewer = true);
        ActionResult SendIssueReport(IssueReport issueReport);
        ActionResult SendNoteOnIssueReport(string title, string note, bool isError = false);
        bool ServiceActivityDataFileExists();
        void ShowAndFocusClient();
        void ShutdownClient(bool nicely = false);
        ActionResult StopClient();
        bool UninstallWrongBitnessExtractor();
    }
}
