/*
 * Declares the operations a client runs against the migration service: handlers for server-issued
 * actions that each return an ActionResult, plus credential validation, Outlook version checks,
 * profile capture and reporting. Preparation stages are signalled through events. Several
 * validators return success as a bool and hand back reasons through ref or out parameters.
 */
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Text;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Interfaces;

namespace SelleNo
{
    // Interface intended to aid in wrapping the ClientActions with a proxy and to aid in unit testing.
    public interface IClientActions
    {
        /// <summary>
        /// Getter only, so callers of the interface can read the proxy but cannot replace it.
        /// </summary>
        MigrationEngineProxy MigrationEngineProxy { get; }
        event EventHandler OnFixedPreparingError;
        event EventHandler OnLargePollingDelay;
        event EventHandler OnPreparingProfileCreation;
        event EventHandler OnPreparingVerifyAutodiscover;
        event EventHandler OnPreparingVerifyPassword;

        AutodiscoverResultBase Autodiscover_ObtainValidCredentials(ClientMigrationData clientMigrationData, IAutodiscoverVectorRequest request);
        bool CaptureEmailDataFromSourceProfile(string sourceProfileName);
        ActionResult ChangePollingInterval(PollingIntervalData pollingIntervalData);
        /// <summary>
        /// The bool comes back together with both detected versions, which the implementation must
        /// assign as out parameters.
        /// </summary>
        bool CheckForOutlookVersionChange(string previousOutlookVersion, out string reportedOutlookVersion, out string registryOfficeVersion);
        void CheckOutlookVersionUpdatedOrChanged();
        ActionResult DelayPollingTill(DelayPollingData delayPollingData);
        void FixedPreparingError(string message, bool? passed, bool? bringToFront);
        bool GetAndPerformClientActions();
        string GetDomainFromEmailAddress(string emailAddress);
        List<string> GetPossiblePasswordsForEmailAndUsername(string emailAddress = "", string userName = "");
        bool IsMoreThanAWeekDelayinEffect();
        ActionResult MigrateProfile(MigrationData migrationData);
        ActionResult NoAction(int actionID);
        ActionResult PerformVerifyAutodiscover();
        bool ReportProfileAndStoreSelections(string sProfileName, string sStoreName, string sStoreType, int? iStoreSize, int? iRulesCount, int? iAdditionalConnectionsCount);
        /// <summary>
        /// This overload adds an explicit retry limit to the same report.
        /// </summary>
        bool ReportProfileAndStoreSelections(string sProfileName, string sStoreName, string sStoreType, int? iStoreSize, int? iRulesCount, int? iAdditionalConnectionsCount, int maxRetries);
        void RestartOutlook(ActionResult result, RestartOutlookData restartOutlook);
        ActionResult RetrieveLogs(LogRetrievalData logRetrievalData);
        ActionResult SendIssueReport(IssueReport issueReport);
        /// <summary>
        /// Unlike the IssueReport overload, this one returns nothing, so the caller gets no
        /// ActionResult.
        /// </summary>
        void SendIssueReport(string title, StringBuilder issueText);
        ActionResult SendMigrationUpdate(MigrationUpdate migrationUpdate);
        /// <summary>
        /// Because reason is ref, the caller must assign it before the call.
        /// </summary>
        bool SetCredentialsForEmail(string emailAddress, string autodiscoverEndpoint, string pwvalue, string outlookMajorVersion, bool writeover, ref string reason);
        int TestBletchley();
        ActionResult TroubleshootPassword(TroubleshootPasswordData tpd);
        /// <summary>
        /// Reason, invalidCredentialsSuspected and reasonCode are ref and need caller-assigned
        /// values first, while successfulPW is out and is set on every normal return.
        /// </summary>
        bool ValidateExistingOrAcquiredPassword(ref string reason, ref bool invalidCredentialsSuspected, ClientMigrationData clientMigrationData, ref int reasonCode, out string successfulPW);
        /// <summary>
        /// All three out values are assigned on every normal return, and
        /// includeAlternateAutodiscoverServers is false when omitted.
        /// </summary>
        bool ValidatePasswordAndUpdateSettings(ClientMigrationData clientMigrationData, string pwToTry, string pwSource, out string reason, out int reasonCode, out Exception autodiscoveryException, bool includeAlternateAutodiscoverServers = false);
    }
}
