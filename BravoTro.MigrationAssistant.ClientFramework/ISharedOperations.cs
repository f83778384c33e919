/*
 * Contract for operations both sides use. It fills a PCInventory with machine, Active Directory,
 * Outlook, patch and MAPI details, and checks whether Outlook and Windows need updates. It also
 * runs DNS and certificate queries, desktop and idle checks, log retrieval and completed-action
 * reporting. Inventory is built by several Add methods that each take the same PCInventory.
 */
namespace BravoTro.MigrationAssistant.ClientFramework
{
    using System.Diagnostics;
    using BravoTro.MigrationAssistant.WebServiceObjects;
    using ActionResult = BravoTro.MigrationAssistant.ClientFramework.Domain.ActionResult;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;

    public interface ISharedOperations
    {
        void AddActiveDirectoryInfoToInventory(
            PCInventory inventory,
            TraceEventType logType = TraceEventType.Verbose);

        /// <summary>
        /// This is the only Add method that takes the inventory by ref, so it may replace the
        /// caller's object instead of just changing it.
        /// </summary>
        void AddMachineInfoToInventory(string localAppDataPath, ref PCInventory inventory);

        /// <summary>
        /// Uses the same trio of ref flags as the CompileInventory methods in the client and
        /// service contracts.
        /// </summary>
        void AddOutlookInfoToInventory(
            PCInventory inventory,
            string languageCode,
            ref bool RequiresPatch,
            ref bool RequiresServicePack,
            ref bool RequiresOutlook);

        void AddSklqueryVersiontoInventory(PCInventory inventory);

        void AddWindowsPatchInfoToInventory(PCInventory inventory);

        string AppVersionWithOutlookBitness(string appVersion);

        bool BackupOutlook16AndDelete();
        string BaseExecutableFolder();
        void DeleteExistingOutlookLogs(string tempFolderPath, string currentBravoTroUser);
        bool DesktopIsLocked();
        /// <summary>
        /// reason is out, so it must be assigned on every normal return, even when no update is
        /// needed.
        /// </summary>
        bool DoesOutlookNeedUpdating(string outlook_version, out string reason);
        bool DoesOutlookRequirePatchesOrServicePack(
            ref bool RequiresOutlook,
            ref bool RequiresPatch,
            ref bool RequiresServicePack);

        bool DoesWindowsRequirePatches(ref string patchRequired);
        bool EnsureIoTClientIsRunning(string arguments, int allowanceTimeMS, bool openNoWindow);
        bool FlushDns();
        /// <summary>
        /// Returns a Task, so the lookup text is awaited rather than returned directly.
        /// </summary>
        Task<string> GetDeviceDnsLookupInfo();
        bool IsIoTClientAppRunning();
        /// <summary>
        /// The retriever takes SKUserData and returns a string, which matches
        /// IClientOperations.GetNewIoTToken, so that method group can be passed here.
        /// </summary>
        void StartOutlookAssistantSCMIfNeeded(Func<SKUserData, string> ioTTokenRetriever);
        bool IsRootCertificatePresent(string issuerName);

        string ListDNSHostEntries(string domainName);

        string ListDNSHostEntriesOnEndPoint(string autodiscoverEndPoint);

        string ListOfFilesInDirectory(string directoryPath);

        List<string> ListOfRootCertificates();

        System.TimeSpan UpTime { get; }

        void LogActionResponse(
            System.DateTime time,
            CVAction action,
            ActionResult result,
            int timeTaken);

        string ReadHostFile();
        bool RemovePreviousActionReport(int actionID);

        bool ReportCompletedAction(CVAction action, ActionResult result, int timeTaken);
        /// <summary>
        /// baseFolder defaults to "uploads" and logLevel to 0.
        /// </summary>
        ActionResult RetrieveLogs(
            string currentUserLocalAppData,
            string currentBravoTroUser,
            string prefix,
            string baseFolder = "uploads",
            int logLevel = 0);

        ActionResult RetrieveOutlookLogs(string currentUserLocalAppData, string currentBravoTroUser);
        bool ScreenSaverIsActive();
        bool SendCompletedActionReport(ActionResult result);
        bool SendPendingCompletedActionResults();
        bool UninstallBundle();

        bool WaitForUserInactivity(int minutesIdle, int maxMinutesToWait);

        /// <summary>
        /// Same as the overload above but adds a ref endWait, which refers to the caller's own
        /// variable.
        /// </summary>
        bool WaitForUserInactivity(int minutesIdle, int maxMinutesToWait, ref bool endWait);
        event System.EventHandler OnUnsupportedOutlookFound;

        void AddMapiDisabledInfo(PCInventory inventory);
    }
}
