/*
 * Runs the migration phase that follows Outlook being reopened: it opens the source profile
 * session and the destination Office 365 session, copies the default new-mail and reply signature
 * choices from captured email data onto a destination account, then finds the selected source
 * store and migrates its folders into the destination Exchange store. Each phase takes a task
 * number from nextTaskNumber and reports progress against it, and records its outcome in
 * detailedMigrationResults, usually as Failed first and Completed only on success.
 * GetSourceStoreForMigration scans the source profile's stores for the selected one and reports
 * whether Exchange or IMAP stores were seen. The destination session is logged off at the end only
 * if this method created it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Domain.Model;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ConfigurationSettings = BravoTro.MigrationAssistant.WebServiceObjects.ConfigurationSettings;

using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using SystemHelpers = BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using WebServiceConstants = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants;

namespace MigrationEngine
{
    /// <summary>
    ///     This client app engine supports migrating using the Redemption RDO interfaces.
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Takes two or three task numbers from nextTaskNumber: one for the destination session,
        /// one for signatures only when that scope is selected, and one for the data file. For
        /// example, entering with 5 and signatures in scope uses tasks 5, 6 and 7 and leaves the
        /// caller with 8. Exceptions from opening the source store, creating the archive PST or
        /// finding special folders propagate out of this method before the destination log-off
        /// step.
        /// </summary>
        private void MigratePostOutlookReopened(ConfigurationSettings configurationSettings,
            Configuration configuration,
            bool tryToUseExistingOutlookSessionForSourceSession,
            bool tryToUseExistingOutlookSessionForDestinationSession,
            string sourceProfileName, string storeToMigrate, string userName, string destpw,
            DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores,
            ClientMigrationStatistics statistics, IssueReport issueReport3, StringBuilder sb,
            EmailData emailData,
            ref int nextTaskNumber)
        {
            // Filled in by GetSourceProfileSession through ref. Later it decides whether a missing
            // source store is reported as an Exchange mailbox, which marks data scopes Ignored, or
            // as a missing store, which marks them Failed.
            bool emailDataReferencesExchangeMailboxStore = false;

            // SOURCE profile session (redemption session)
            int taskToReportForDestinationSession = nextTaskNumber++;
            // sourceSession may be null. Every later use of it is guarded, and with no session no
            // source store is looked up, so the data section takes its no-store path.
            RDOSession sourceSession = GetSourceProfileSession(sourceProfileName, statistics, ref emailDataReferencesExchangeMailboxStore,sb);

            // open DESTINATION session
            UpdateProgress(Resources.UpdateProgress_Opening_Destination_Profile, 0, taskToReportForDestinationSession,
                TOTAL_NUMBER_OF_MIGRATION_TASKS);
            // True only when the destination session was opened here rather than an existing
            // Outlook session being reused. Only such a session is logged off at the end of the
            // method.
            bool createdNewDestinationSession;
            RDOSession destinationSession = GetOffice365ProfileSessionAndExchangeStore(configuration,
                tryToUseExistingOutlookSessionForDestinationSession, userName, destpw,
                out createdNewDestinationSession);
            // A progress value of 1 marks this task as done. Later tasks report fractions between
            // 0 and 1, and -1 on some failure paths.
            UpdateProgress(Resources.UpdateProgress_Opening_Destination_Profile, 1, taskToReportForDestinationSession,
                TOTAL_NUMBER_OF_MIGRATION_TASKS);

            // The same destination store object serves both the signature account lookup and, cast
            // to RDOStore, the target of the data migration.
            RDOExchangeMailboxStore destinationExchangeStore = GetExchangeMailboxStoreFromSession(destinationSession);

            // Scope names are matched by exact string, so the scope must be spelled exactly
            // "Signature Settings" in configuration.Scopes.
            var in_scopeSignature = configuration.Scopes.Contains("Signature Settings");
            if (in_scopeSignature)
            {
                int taskToReportForDefaultSignatures = nextTaskNumber++;
                UpdateProgress(Resources.UpdateProgress_Reselect_Default_Signatures_in_Outlook, 0, taskToReportForDefaultSignatures,
                    TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // The status is set to Failed before any checks, so every early branch below
                // leaves it Failed. Only the "neither signature set" case and a successful copy
                // raise it to Completed.
                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);

                // The three statistics flags are reset so that they reflect only what this run
                // found. Only the final else branch can set them back to true.
                statistics.DefaultSignatureWasSet = false;
                statistics.ReplySignatureWasSet = false;
                statistics.DefaultSignaturesCaptured = false;

                // An email data capture time equal to DateTime.MinValue is treated as "nothing was
                // captured". This is the only signature branch that reports -1 progress for the
                // task.
                if (emailData.EmailDataCapturedAt == DateTime.MinValue)
                {
                    ClientAppLogging.Log($"Can't copy signature settings from empty email data", System.Diagnostics.TraceEventType.Warning);
                    UpdateProgress(Resources.UpdateProgress_Reselect_Default_Signatures_in_Outlook, -1, taskToReportForDefaultSignatures,
                        TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else if (!string.IsNullOrEmpty(emailData.SignatureErrorReason))
                {
                    // Email data that carries a signature error reason is not used, even if
                    // signatures were also captured.
                    ClientAppLogging.Log($"Can't copy signature settings from errored email data: {emailData.SignatureErrorReason}", System.Diagnostics.TraceEventType.Warning);
                }
                else if(emailData.DefaultSignaturesCaptured != true)
                {
                    // Any DefaultSignaturesCaptured value other than true falls here, so nothing
                    // is copied.
                    ClientAppLogging.Log($"Signature settings weren't captured in email data: {emailData.SignatureErrorReason}", System.Diagnostics.TraceEventType.Warning);
                }
                else
                {
                    // From here the captured data is usable. Each "was set" flag is true when its
                    // signature name is non-empty, so a reply-only signature gives
                    // DefaultSignatureWasSet false and ReplySignatureWasSet true.
                    statistics.DefaultSignaturesCaptured = true;
                    statistics.DefaultSignatureWasSet = !String.IsNullOrEmpty(emailData.DefaultSignatureNew);
                    statistics.ReplySignatureWasSet = !String.IsNullOrEmpty(emailData.DefaultSignatureReply);
                    // With both names empty there is nothing to copy onto the destination account,
                    // and the scope counts as Completed without any destination account being
                    // looked up.
                    if (String.IsNullOrEmpty(emailData.DefaultSignatureNew) && String.IsNullOrEmpty(emailData.DefaultSignatureReply))
                    {
                        ClientAppLogging.Log($"Neither default signatures is set", System.Diagnostics.TraceEventType.Warning);
                        UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                    }
                    else
                    {
                        // The destination account is found by up to three lookups in turn: through
                        // the destination Exchange store, then by scanning the session's accounts,
                        // then through the store of the destination session's default Inbox. The
                        // later lookups run only while destAccount is still null.
                        RDOAccount destAccount = GetDestinationAccount(userName, destinationExchangeStore);
                        if (destAccount == null)
                        {
                            ClientAppLogging.Log(
                                $"Attempt to get DestinationAccount by scanning accounts",
                                System.Diagnostics.TraceEventType.Verbose);
                            destAccount = GetDestinationAccount(userName, destinationSession);
                            if (destAccount == null)
                            {
                                try
                                {
                                    // This last lookup is wrapped because either the Inbox fetch
                                    // or the Store and StoreAccount reads can throw. An exception
                                    // is only logged and leaves destAccount null.
                                    var folder = destinationSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                                    destAccount = folder.Store.StoreAccount;
                                    if (destAccount != null)
                                    {
                                        ClientAppLogging.Log(
                                            $"Got DestinationAccount via default folder store",
                                            System.Diagnostics.TraceEventType.Verbose);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ClientAppLogging.Log(
                                        $"Exception attempting to get DestinationAccount via default folder store",
                                        ex, System.Diagnostics.TraceEventType.Error);
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log(
                                    $"Got DestinationAccount via session accounts",
                                    System.Diagnostics.TraceEventType.Verbose);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log(
                                $"Got DestinationAccount via default store account",
                                System.Diagnostics.TraceEventType.Verbose);
                        }

                        // A null account after all three lookups means the signatures cannot be
                        // applied, and the scope stays Failed.
                        if (destAccount == null)
                        {
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log($"Can't copy signature settings with null DestAccount", System.Diagnostics.TraceEventType.Warning);
                        }
                        else
                        {
                            UpdateProgress(
                                Resources.UpdateProgress_Copying_Default_Signature_Selections,
                                0, taskToReportForDefaultSignatures, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            // CopySignatureSettingsFromEmailData returns whether the copy
                            // finished. Only a true result raises the scope to Completed, and a
                            // false one keeps the Failed status set earlier.
                            bool bCompletedDefaultSignatureCopy = CopySignatureSettingsFromEmailData(destinationExchangeStore,
                                        emailData.DefaultSignatureNew, emailData.DefaultSignatureReply,
                                        statistics,
                                        detailedMigrationResults,
                                        destAccount);
                            if (bCompletedDefaultSignatureCopy)
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                            }
                            // The signature task is reported as finished (1) whether or not the
                            // copy succeeded. The result shows only in detailedMigrationResults.
                            UpdateProgress(
                                Resources.UpdateProgress_Reselect_Default_Signatures_in_Outlook,
                                1, taskToReportForDefaultSignatures, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                    }
                }
            }

            // migrate overall data file
            int taskToReportForDataFile = nextTaskNumber++;
            // When no data type is in scope the whole store section is skipped, but the data-file
            // task number has already been taken.
            if (IsAnyDataInScope(configuration))
            {
                try
                {
                    // Reading the store name is a COM call that can throw. Here a failure is only
                    // logged, unlike the source store name read further down, which aborts the
                    // method.
                    ClientAppLogging.Log($"Migrating data to store named: \"" + (destinationExchangeStore.Name ?? "") + "\"", TraceEventType.Information);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Error accessing DestinationExchangeStore.Name.", ex,
                        TraceEventType.Error, LogEventIds.BadStoreRefExDestStoreName);
                }

                // These stay null and false unless a source session exists and a real store name
                // was given, and then the no-store branch below runs.
                RDOStore storeToMigrateRDOStore = null;
                bool hasExchangeStore = false;
                bool hasIMAPStore = false;
                if (sourceSession != null)
                {
                    // An empty name and the literal "N/A" both mean that no store was chosen, so
                    // no store scan is done.
                    if (String.IsNullOrEmpty(storeToMigrate) || storeToMigrate == "N/A")
                    {
                        ClientAppLogging.Log(
                            $"No store to migrate '{storeToMigrate}' on profile '{sourceProfileName}' for non-data.",
                            TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(
                            $"Look for store to migrate '{storeToMigrate}' on profile '{sourceProfileName}'.",
                            TraceEventType.Verbose);
                        UpdateProgress(Resources.UpdateProgress_Checking_for_source_data_store, 0, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        // Exchange stores are excluded from the stores to migrate, but their presence is tracked
                        bool excludeExchangeStore = true;
                        // IMAP stores are allowed as a migration source, while a selected primary
                        // Exchange mailbox yields no source store.
                        bool excludeIMAPStore = false;
                        // hasExchangeStore and hasIMAPStore are filled in even when no store
                        // matches, and they choose the error message below.
                        storeToMigrateRDOStore = GetSourceStoreForMigration(storeToMigrate, sourceSession, excludeExchangeStore, excludeIMAPStore, ref hasExchangeStore, ref hasIMAPStore);
                    }
                }

                // No source store was found. The branches below pick the reason: empty name,
                // "N/A", a selected Exchange mailbox, or a store missing from the profile. The
                // first three mark the data scopes Ignored and the last marks them Failed.
                if (storeToMigrateRDOStore == null)
                {
                    if (!IsAnyDataInScope(configuration))
                    {
                        ClientAppLogging.Log($"No store needed to migrate - since no items in scope.", TraceEventType.Information);
                    }
                    else if (String.IsNullOrEmpty(storeToMigrate))
                    {
                        // An empty store name is reported as "nothing selected" and the data
                        // scopes are marked Ignored.
                        IssueReport issueReport2 = new IssueReport($"No store selected to migrate");
                        var errorMessage2 = $"No store was selected to migrate. Migration proceeding with no content.";
                        ClientAppLogging.Log(errorMessage2, TraceEventType.Error,
                            LogEventIds.MigrationEngStoreNotSpecified);
                        issueReport2.AddIssue(errorMessage2, InterventionLevelEnum.CsReviewNoActionNeeded);
                        _clientOperations.SendIssueReport(issueReport2);
                        UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }
                    else if (storeToMigrate == "N/A")
                    {
                        // "N/A" is reported as "nothing available" and the data scopes are
                        // likewise marked Ignored.
                        IssueReport issueReport2 = new IssueReport($"No store available to migrate");
                        var errorMessage2 = $"No store was available to migrate. Migration proceeding with no content.";
                        ClientAppLogging.Log(errorMessage2, TraceEventType.Error,
                            LogEventIds.MigrationEngStoreNotSpecified);
                        issueReport2.AddIssue(errorMessage2, InterventionLevelEnum.CsReviewNoActionNeeded);
                        _clientOperations.SendIssueReport(issueReport2);
                        UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }
                    else
                    {
                        // When the email data points at an Exchange mailbox store, the data scopes
                        // are marked Ignored rather than Failed.
                        if (emailDataReferencesExchangeMailboxStore)
                        {
                            var errorMessage = $"The selected store '{storeToMigrate}' is on an Exchange profile '{sourceProfileName}'. Migration will go forward with no content.";
                            ClientAppLogging.Log(errorMessage, TraceEventType.Error,
                                LogEventIds.MigrationEngStoreNotSpecified);
                            IssueReport issueReport2 = new IssueReport($"Selected store is Exchange - data scopes ignored.");
                            issueReport2.AddIssue(errorMessage, InterventionLevelEnum.CsReviewNoActionNeeded);
                            _clientOperations.SendIssueReport(issueReport2);
                            UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                        }
                        else
                        {
                            // The message depends on which stores the scan saw. An Exchange store
                            // is checked first, so a profile holding both Exchange and IMAP stores
                            // gets the Exchange wording.
                            string errorMessage = "";
                            IssueReport issueReport2 = new IssueReport($"Selected store is missing for data migration.");
                            if (hasExchangeStore)
                            {
                                errorMessage = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one Exchange stores. Migration will go forward with no content.";
                                ClientAppLogging.Log(errorMessage, TraceEventType.Error, LogEventIds.MigrationEngStoreNotSpecified);
                                issueReport2.AddIssue(errorMessage, InterventionLevelEnum.CsReviewNoActionNeeded);
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                            }
                            else if (hasIMAPStore)
                            {
                                errorMessage = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one IMAP stores. Migration will go forward with no content.";
                                ClientAppLogging.Log(errorMessage, TraceEventType.Error, LogEventIds.MigrationEngStoreNotSpecified);
                                issueReport2.AddIssue(errorMessage, InterventionLevelEnum.CsReviewNoActionNeeded);
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                            }
                            else
                            {
                                errorMessage = $"The selected store '{storeToMigrate}' is no longer present on the source profile '{sourceProfileName}' which has no Exchange or IMAP stores. Migration will go forward with no content.";
                                ClientAppLogging.Log(errorMessage, TraceEventType.Error, LogEventIds.MigrationEngStoreNotSpecified);
                                issueReport2.AddIssue(errorMessage, InterventionLevelEnum.CsReviewNoActionNeeded);
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                            }
                            issueReport2.AddIssue(errorMessage, InterventionLevelEnum.CsReviewNoActionNeeded);
                            // The issue report is sent once, after whichever of the three
                            // missing-store messages was chosen.
                            _clientOperations.SendIssueReport(issueReport2);
                        }
                    }

                    RDOStore defaultStoreSafe = null;
                    if (sourceSession != null)
                    {
                        defaultStoreSafe = SafeGetDefaultStore(sourceSession.Stores);
                    }
                    // This only adds an informational log line. The status and issue report for
                    // this case were already set above.
                    if (emailDataReferencesExchangeMailboxStore)
                    {
                        ClientAppLogging.Log("No data to migrate because it is an Exchange mailbox.", TraceEventType.Information);
                    }
                }
                else
                {
                    // The steps before the actual store migration report small fixed fractions (0,
                    // 0.01 to 0.05) of the data-file task.
                    UpdateProgress(Resources.UpdateProgress_Migrate_Data_File, 0, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    UpdateProgress(Resources.UpdateProgress_Verifying_source_profile_is_ready_for_migration,
                        0.01, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    try
                    {
                        // Reading the source store name also checks that the COM store reference
                        // is usable. A failure is wrapped in a new exception that leaves this
                        // method.
                        ClientAppLogging.Log($"Migrate from \"" + storeToMigrateRDOStore.Name + "\"", TraceEventType.Information);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Error accessing MigrateFrom.Name.", ex, TraceEventType.Error, LogEventIds.BadStoreRefExMigrateFrom);
                        throw new Exception("Error opening the source store.", ex);
                    }

                    UpdateProgress(Resources.UpdateProgress_Verifying_new_profile_is_ready_for_migration, 0.02, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    RDOStore unmigratedItemsPST = null;
                    // If any of the date or size thresholds is set, some items will not go to the
                    // cloud mailbox, so an archive PST is created to receive them and passed to
                    // MigrateStore. Otherwise unmigratedItemsPST stays null.
                    if (configuration.HistoricAppointmentDateThreshold != null ||
                        configuration.HistoricMailDateThreshold != null ||
                        configuration.MigratedMailSizeCutoff_KB != null)
                    {
                        UpdateProgress(Resources.UpdateProgress_Creating_new_PST_for_messages_not_moved_to_Office_365_cloud_mailbox,
                            0.03, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                        // Force creation of a PST that matches the file path of the store we are migrating (from).
                        String storePathToUse = GetStoreFilePath(storeToMigrateRDOStore);
                        // When the source store has no file path, the OST path of the destination
                        // default Inbox is used so that the archive still has a folder to go into.
                        if (string.IsNullOrEmpty(storePathToUse))
                        {
                            storePathToUse = GetOSTPathForDefaultInbox(destinationSession);
                        }
                        string storeFolder = GetDirectoryPath(storePathToUse);
                        string archivePstPath = string.Empty;
                        if (!String.IsNullOrEmpty(storeFolder))
                        {
                            // For example, storeToMigrate "Personal" on profile "Home" gives a
                            // store shown as "_Archived Personal" and a file "_Archived Personal -
                            // Home.pst", after invalid filename characters are replaced, in the
                            // source store's folder.
                            string pstStoreName = $"_Archived {storeToMigrate}";
                            string archivePstName = $"_Archived {storeToMigrate} - {sourceProfileName}.pst";
                            archivePstName = GALLANIX.RALDEZO.Common.Util.ReplaceInvalidFilenameChars(archivePstName);
                            archivePstPath = Path.Combine(storeFolder, archivePstName);
                            // The archive is created in the destination session, so it is attached
                            // to the destination profile rather than the source one.
                            unmigratedItemsPST = (RDOStore)CreateNewPST(destinationSession, archivePstPath, 1, pstStoreName);
                        }
                        else
                        {
                            ClientAppLogging.Log("Failed to create archive PST for storing items not moved to the cloud",
                                TraceEventType.Error, LogEventIds.MigrationEngDstStoreCreationFailure);
                            // Without a folder no archive can be made, so the method is aborted
                            // instead of migrating with thresholds and nowhere to put the excluded
                            // items.
                            throw new Exception("Unable to create archive PST for storing items not moved to the cloud");
                        }
                    }
                    bool isAnyDataInScope = IsAnyDataInScope(configuration);
                    if (isAnyDataInScope)
                    {
                        // Result entries are first added as Failed. After MigrateStore they are
                        // updated to Completed or Failed, so an exception in between leaves them
                        // Failed.
                        AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                        if (sourceSession != null)
                        {
                            UpdateProgress(Resources.UpdateProgress_Finding_Special_Folders, 0.04, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            try
                            {
                                // Special folders are looked up on the source session before
                                // MigrateStore runs. A failure is rethrown here and is not handled
                                // by the catch blocks around MigrateStore.
                                FindSpecialFolders(sourceSession);
                            }
                            catch (Exception e)
                            {
                                ClientAppLogging.Log($"Error finding special folders.", e, TraceEventType.Error, LogEventIds.MigrationEngStoreFindSpecialFolders);
                                throw new Exception("Error finding special folders.", e);
                            }
                            UpdateProgress(Resources.UpdateProgress_Completed_Finding_Special_Folders, 0.05, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                            try
                            {
                                // The "as" cast yields null if the Exchange store object is not an
                                // RDOStore, and that null is passed on to MigrateStore.
                                RDOStore redemptionDestinationStore = destinationExchangeStore as RDOStore;

                                // MigrateStore reports success through
                                // statistics.StoreMigrationCompleted rather than a return value.
                                // That flag alone decides whether the data scopes end Completed or
                                // Failed.
                                MigrateStore(configuration, storeToMigrateRDOStore, redemptionDestinationStore, unmigratedItemsPST,
                                    taskToReportForDataFile, statistics);
                                if (statistics.StoreMigrationCompleted)
                                {
                                    UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Completed);
                                }
                                else
                                {
                                    UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                }
                                UpdateProgress(Resources.UpdateProgress_Completed_migration_of_the_main_data_file_successfully, 1, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                            catch (COMException comEx)
                            {
                                // COMException is caught before the general Exception handler
                                // because it derives from Exception. Each handler logs its own
                                // event id, and both mark the scopes Failed and report -1.
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                ClientAppLogging.Log("Error migrating the store", comEx, TraceEventType.Error, LogEventIds.MigrationEngStoreMigrationUncaughtComException);
                                UpdateProgress(Resources.UpdateProgress_Migrate_Data_File, -1, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                            catch (Exception ex)
                            {
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                ClientAppLogging.Log("Error migrating the store", ex, TraceEventType.Error, LogEventIds.MigrationEngStoreMigrationUncaughtOtherException);
                                UpdateProgress(Resources.UpdateProgress_Migrate_Data_File, -1, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                        }
                        else
                        {
                            // This runs only when a source store was found but the session is
                            // null. The scopes keep the Failed entries added just above.
                            ClientAppLogging.Log("Cannot migrate store since ExistingProfileSession is null", TraceEventType.Error, LogEventIds.MigrationEngStoreMigrationUncaughtOtherException);
                            UpdateProgress(Resources.UpdateProgress_Migrate_Data_File, -1, taskToReportForDataFile, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("No data types are in scope, the Folder migration will be skipped", TraceEventType.Verbose);
                        // Data types not in scope are recorded as Ignored, so every entry still
                        // has a status.
                        AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }
                }
            }

            // log off the new destinationSession
            if (destinationSession != null && createdNewDestinationSession)
            {
                // The method returns a value that replaces the local reference. Sessions that were
                // reused rather than created here are left open for their owner.
                destinationSession = SafeLogOffAndReleaseSession(destinationSession, "MigrateDataScopes");
            }
        }

        /// <summary>
        /// Walks the profile's stores in order and returns the first one whose name equals
        /// storeToMigrate, or null. Primary Exchange and IMAP stores are returned only when their
        /// exclude flag is false, and delegate Exchange mailboxes are never returned. The two ref
        /// flags tell whether Exchange or IMAP stores were seen up to where the scan stopped.
        /// </summary>
        private static RDOStore GetSourceStoreForMigration(string storeToMigrate, RDOSession sourceProfileSession, bool excludeExchangeStore, bool excludeIMAPStore, ref bool bHasExchangeStore, ref bool bHasIMAPStore)
        {
            RDOStore result = null;
            // The flags are reset on entry, so callers don't need to initialise them, and a
            // profile with no stores returns null with both flags false.
            bHasExchangeStore = false;
            bHasIMAPStore = false;
            RDOStores stores = sourceProfileSession.Stores;
            if (stores != null && stores.Count >= 1)
            {
                // Redemption collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= stores.Count; i++)
                {
                    try
                    {
                        RDOStore rdoStore = stores.Item(i);
                        TxStoreKind kind = TxStoreKind.skUnknown;
                        // SafeGetStoreNameAndKind returns the display name and sets kind through
                        // ref. kind starts as skUnknown, which falls to the plain name check
                        // below.
                        string rdoName = SafeGetStoreNameAndKind(rdoStore, ref kind);
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                        ClientAppLogging.Log($"Store[{i}] '{rdoName}' is of type :{kind.ToString()}", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                        // A primary Exchange mailbox always sets the Exchange flag. If it is the
                        // selected store the scan stops, and it becomes the result only when
                        // excludeExchangeStore is false.
                        if (kind == TxStoreKind.skPrimaryExchangeMailbox)
                        {
                            bHasExchangeStore = true;
                            if (rdoName == storeToMigrate)
                            {
                                if (excludeExchangeStore)
                                {
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                                    ClientAppLogging.Log($"Selected store {rdoName} is {kind}. Will use no store as source for migration", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                                }
                                else
                                {
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                                    ClientAppLogging.Log($"Will use store {rdoName} ({kind}) as source for migration", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                                    result = rdoStore;
                                }
                                // Stopping at the first match means the flags cover only stores up
                                // to it. For example, with stores [Exchange "A", PST "B"] and
                                // storeToMigrate "A" with Exchange excluded, the result is null,
                                // bHasExchangeStore is true, and "B" is never examined.
                                break;
                            }
                        }
                        else if (kind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            // Delegate mailboxes count toward the Exchange flag but are never
                            // matched by name, so one named storeToMigrate is skipped and the scan
                            // goes on.
                            bHasExchangeStore = true;
                        }
                        else if (kind == TxStoreKind.skIMAP4)
                        {
                            // The IMAP rules mirror the Exchange ones, using excludeIMAPStore. The
                            // caller passes false, so a matching IMAP store is returned.
                            bHasIMAPStore = true;
                            if (rdoName == storeToMigrate)
                            {
                                if (excludeIMAPStore)
                                {
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                                    ClientAppLogging.Log($"Selected store {rdoName} is {kind}. Will use no store as source for migration", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                                }
                                else
                                {
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                                    ClientAppLogging.Log($"Will use store {rdoName} ({kind}) as source for migration", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                                    result = rdoStore;
                                }
                                break;
                            }
                        }
                        else if (rdoName == storeToMigrate)
                        {
#pragma warning disable SMA0020 // Identifier uses prohibited keyword
                            // Any other kind, such as a PST, is returned as soon as its name
                            // matches.
                            ClientAppLogging.Log($"Will use store {rdoName} ({kind}) as source for migration", TraceEventType.Verbose);
#pragma warning restore SMA0020 // Identifier uses prohibited keyword
                            result = rdoStore;
                            break;
                        }

                        // Stores that are not returned have their COM reference released here. The
                        // returned store is left for the caller to use.
                        SafeReleaseComObject(rdoStore);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception finding the correct store to migrate. Continuing to the next store", ex, TraceEventType.Error, LogEventIds.MigrationEngStoreNotFound);
                        // An exception while examining a store ends the whole scan. The result is
                        // still null, because a store is assigned to it only just before a break.
                        break;
                    }
                }
            }

            return result;
        }

        #region Default Signature Behaviours

        /// <summary>
        /// Logs the source profile's account count and then each account. A failure on one account
        /// is logged with its name and the loop moves on, while a failure reading the collection
        /// itself is caught by the outer handler.
        /// </summary>
        private void LogAccountsOnSourceProfileSession(String sourceProfileName, RDOSession sourceProfileSession)
        {
            try
            {
                // Both the null check and the count read Accounts from the session separately, and
                // either read can throw into the outer catch.
                if (sourceProfileSession.Accounts != null)
                {
                    ClientAppLogging.Log(
                        "List all accounts on existing profile: " + sourceProfileName + " (" + sourceProfileSession.Accounts.Count + ")",
                        TraceEventType.Verbose);
                    foreach (RDOAccount account in sourceProfileSession.Accounts)
                    {
                        try
                        {
                            LogAccountInformation(account, TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        {
                            // The error entry reads account.Name again, so an account whose name
                            // read fails here would leave this handler and end the loop through
                            // the outer catch.
                            ClientAppLogging.Log(String.Format("Error logging the source profile account item '{0}'", account.Name), ex, TraceEventType.Error, LogEventIds.BadAccountRef);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(
                    $"Error logging the source profile accounts",
                    ex, TraceEventType.Error, LogEventIds.BadAccountRef);
            }
        }

        #endregion
    }
}
