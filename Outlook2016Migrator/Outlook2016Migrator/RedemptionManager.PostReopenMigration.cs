/*
 * Runs the stage of an Outlook to Office 365 migration that follows Outlook being reopened. It
 * opens a destination session and its Exchange mailbox store, reopens the source profile, migrates
 * the non-data scopes, copies the default signature choices from previously captured email data,
 * and then copies the selected PST or IMAP data store into the destination. Progress is reported
 * per task through UpdateProgress, using task numbers taken in turn from the shared nextTaskNumber
 * counter. Outcomes go to the detailed results, the statistics object and issue reports sent
 * through _communications. MigrateStore does the store copy itself, and ScanSourceMailbox gives it
 * the source size and a trimmed text snapshot of the source folders.
 */
namespace Outlook2016Migrator
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using GALLANIX.Common.Types;
    using GALLANIX.RALDEZO.Common;
    using GALLANIX.RALDEZO.EventManagement;
    using global::Redemption;
    using global::BravoTro.MigrationAssistant.Common.Constants;
    using global::BravoTro.MigrationAssistant.Helpers.Logging;
    using global::BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
    using global::BravoTro.MigrationAssistant.WebServiceObjects;
    using MigrationResources = global::BravoTro.MigrationAssistant.Common.Properties.Resources;

    public partial class RedemptionManager
    {
        /// <summary>
        /// Order matters here: the destination session and store are opened first, because
        /// MigrateNonDataScopes, the signature copy and the data copy all write into them. A
        /// failure in one stage is logged and recorded in detailedMigrationResults so the later
        /// stages still run; only a few failures in the data stage throw out of the method. The
        /// counter is advanced once per stage here, and MigrateNonDataScopes may advance it further
        /// through its ref parameter.
        /// </summary>
        private void MigratePostOutlookReopened(ConfigurationSettings configurationSettings, Common.Configuration configuration, Boolean sourceIsExchange,
            Boolean tryToUseExistingOutlookSessionForDestinationSession, String sourceProfileName, String storeToMigrate, String userName, String password,
            DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores, MigrationEngine.ClientMigrationStatistics statistics, IssueReport issueReport3, StringBuilder sb, EmailData emailData, ref int nextTaskNumber)
        {
            // Post-increment reserves the current task number for opening the destination; e.g. if
            // nextTaskNumber is 3, this stage reports as task 3 and the counter moves on to 4.
            int profileWorkload = nextTaskNumber++;
            UpdateProgress(MigrationResources.UpdateProgress_Opening_Destination_Profile, 0.0, profileWorkload, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            bool destinationStoreOpenedRemotely;
            // destinationStoreOpenedRemotely is set by the helper and decides, at the end of the
            // method, whether this session is logged off; when an existing Outlook session is
            // reused, it is left open.
            Redemption.RDOSession destinationSession = _redemptionHelper.GetOffice365ProfileSessionAndExchangeStore(configuration, tryToUseExistingOutlookSessionForDestinationSession, userName, password, out destinationStoreOpenedRemotely);
            Redemption.RDOExchangeMailboxStore destinationExchangeStore = null;

            // The connection mode is read only for the log, so a failure reading it from the COM
            // session is logged and then ignored.
            try
            {
                ClientAppLogging.Log(
                    string.Format("Destination session connection state {0}", destinationSession.ExchangeConnectionMode), TraceEventType.Verbose, 0);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(
                    "Error accessing DestinationExchangeStore.ExchangeConnectionMode.", ex, TraceEventType.Error, 2000386);
            }


            // If the store can't be obtained, destinationExchangeStore stays null, progress for
            // this task is reported as -1, and the method carries on into the later stages with
            // the null store.
            try
            {
                destinationExchangeStore =
                    _redemptionHelper.GetExchangeMailboxStoreFromSession(destinationSession);
                ClientAppLogging.Log("Migrating to store named: \"" + destinationExchangeStore.Name + "\"",
                    TraceEventType.Information);

                // Progress reaches 1.0 for the destination task only after both the store and its
                // name were read.
                UpdateProgress(MigrationResources.UpdateProgress_Opening_Destination_Profile, 1.0, profileWorkload, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(
                    "Error accessing DestinationExchangeStore.Name.", ex, TraceEventType.Error, 2000386);

                UpdateProgress(MigrationResources.UpdateProgress_Opening_Destination_Profile, -1, profileWorkload, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            ClientAppLogging.Log("Open new source session to migrate from store named: \"" + storeToMigrate + "\"", TraceEventType.Information);

            // The source profile is reopened here. sourceIsExchange is passed by ref, so the
            // helper can change it, and the value it leaves decides below whether the data scopes
            // are skipped. The session may come back null, which the data stage checks for.
            Redemption.RDOSession existingProfileRedemptionSession = _redemptionHelper.GetSourceProfileSession(sourceProfileName,
             statistics,
             ref sourceIsExchange,
             sb);

            // Non-data scopes are migrated before signatures and data, using the same sessions and
            // the same task counter.
            MigrateNonDataScopes(configurationSettings, configuration, destinationSession, destinationStoreOpenedRemotely, existingProfileRedemptionSession, sourceProfileName, storeToMigrate, destinationExchangeStore, userName, password, detailedMigrationResults, doNotAttachAdditionalStores, statistics, issueReport3, sb, emailData, ref nextTaskNumber);

            // The signature task number is reserved even when signatures aren't in scope, so the
            // numbering of later tasks doesn't depend on the scope list.
            int signatureWorkload = nextTaskNumber++;
            if (configuration.Scopes.Contains("Signature Settings"))
            {
                // The scope starts as Failed and the three statistics flags start as false; only
                // the successful paths below change them, so any early exit leaves a failure
                // recorded.
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);

                statistics.DefaultSignatureWasSet = false;
                statistics.ReplySignatureWasSet = false;
                statistics.DefaultSignaturesCaptured = false;

                // A capture time of DateTime.MinValue is taken to mean that the email data was
                // never filled in.
                if (emailData.EmailDataCapturedAt == DateTime.MinValue)
                {
                    ClientAppLogging.Log(
                        $"Can't copy signature settings from empty email data",
                        TraceEventType.Warning, 0);
                }
                else if (!string.IsNullOrEmpty(emailData.SignatureErrorReason))
                {
                    ClientAppLogging.Log(
                        $"Can't copy signature settings from errored email data: {emailData.SignatureErrorReason}",
                        TraceEventType.Warning, 0);
                }
                else if (emailData.DefaultSignaturesCaptured != true)
                {
                    ClientAppLogging.Log(
                        $"Signature settings weren't captured in email data: {emailData.SignatureErrorReason}",
                        TraceEventType.Warning, 0);
                }
                else
                {
                    // From here on the captured data is usable, and each signature counts as set
                    // when its text is non-empty; e.g. a new-mail signature with text and an empty
                    // reply signature give DefaultSignatureWasSet true and ReplySignatureWasSet
                    // false.
                    statistics.DefaultSignaturesCaptured = true;
                    statistics.DefaultSignatureWasSet = !string.IsNullOrEmpty(emailData.DefaultSignatureNew);
                    statistics.ReplySignatureWasSet = !string.IsNullOrEmpty(emailData.DefaultSignatureReply);

                    // With neither signature present there is nothing to copy, so the scope is
                    // marked Completed rather than Failed.
                    if (string.IsNullOrEmpty(emailData.DefaultSignatureNew) && string.IsNullOrEmpty(emailData.DefaultSignatureReply))
                    {
                        ClientAppLogging.Log(
                            $"Neither default signatures is set",
                            TraceEventType.Warning, 0);
                        DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                    }
                    else
                    {
                        // The destination account is looked up in up to three ways, each tried
                        // only when the one before returned null: from the destination Exchange
                        // store, then by scanning the session's accounts, and finally from the
                        // store that holds the default Inbox.
                        Redemption.RDOAccount destAccount = _redemptionHelper.GetDestinationAccount(userName, destinationExchangeStore);
                        if (destAccount == null)
                        {
                            ClientAppLogging.Log("Attempt to get DestinationAccount by scanning accounts",
                                TraceEventType.Verbose, 0);
                            destAccount = _redemptionHelper.GetDestinationAccount(userName, destinationSession);
                            if (destAccount == null)
                            {
                                // Exceptions from the Inbox lookup are logged and leave
                                // destAccount null, which the check below turns into a Failed
                                // status.
                                try
                                {
                                    Redemption.RDOFolder inbox = destinationSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                                    destAccount = inbox.Store.StoreAccount;
                                    if (destAccount != null)
                                    {
                                        ClientAppLogging.Log("Got DestinationAccount via default folder store",
                                            TraceEventType.Verbose, 0);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    ClientAppLogging.Log("Exception attempting to get DestinationAccount via default folder store",
                                        exc, TraceEventType.Error, 0);
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log("Got DestinationAccount via session accounts",
                                    TraceEventType.Verbose, 0);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log("Got DestinationAccount via default store account",
                                TraceEventType.Verbose, 0);
                        }

                        if (destAccount == null)
                        {
                            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log(
                                $"Can't copy signature settings with null DestAccount",
                                TraceEventType.Warning, 0);
                        }
                        else
                        {

                            // Progress for the signature task is reported only once an account
                            // exists. If CopySignatureSettingsFromEmailData returns false, the
                            // status stays Failed and the task never reaches 1.0.
                            UpdateProgress(MigrationResources.UpdateProgress_Copying_Default_Signature_Selections, 0.0, signatureWorkload, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                            var signatureSteeringResult = CopySignatureSettingsFromEmailData(
                                    destinationExchangeStore, emailData.DefaultSignatureNew, emailData.DefaultSignatureReply, statistics, detailedMigrationResults, destAccount);

                            if (signatureSteeringResult)
                            {
                                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                                UpdateProgress(MigrationResources.UpdateProgress_Copying_Default_Signature_Selections, 1.0, signatureWorkload, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                        }
                    }
                }
            }

            // The data task number is reserved before the scope check, for the same reason as the
            // signature task number.
            int profileWork = nextTaskNumber++;
            if (IsAnyDataInScope(configuration))
            {
                // storeAvailableButDoesntMatch and pstMissing are filled in by
                // GetSourceStoreForMigration, and they only matter when it returns no store.
                RDOStore sourceRedemptionStore = null;
                Boolean storeAvailableButDoesntMatch = false;
                Boolean pstMissing = false;

                // An empty store name and the literal "N/A" both mean there is nothing to migrate;
                // each sends an issue report and marks the in-scope data items Ignored, not
                // Failed.
                if (string.IsNullOrEmpty(storeToMigrate))
                {
                    IssueReport ir = new IssueReport("No store selected to migrate", false);

                    String info =
                        $"No store was selected to migrate. Migration proceeding with no content.";

                    ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                    ir.AddIssue(info);
                    _communications.SendIssueReport(ir);

                    DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                }
                else if (storeToMigrate == "N/A")
                {
                    IssueReport ir = new IssueReport("No store available to migrate", false);

                    String info =
                        $"No store was available to migrate. Migration proceeding with no content.";

                    ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                    ir.AddIssue(info);
                    _communications.SendIssueReport(ir);

                    DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                }
                else
                {
                    ClientAppLogging.Log(
                    $"Look for store to migrate '{storeToMigrate}' on profile '{sourceProfileName}'.",
                    TraceEventType.Verbose, 0);
                    Boolean pstAccountFound = false;

                    // A null source session is treated as a failure: unlike the two cases above,
                    // the data items are marked Failed.
                    if (existingProfileRedemptionSession == null)
                    {
                        ClientAppLogging.Log("Unable to open source store: \"" + storeToMigrate + "\"",
                            TraceEventType.Information, 0);

                        IssueReport ir = new IssueReport("No store available to migrate", false);

                        String info =
                            "The store " + storeToMigrate + " could not be opened.";
                        ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                        ir.AddIssue(info);
                        _communications.SendIssueReport(ir);

                        DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                    }
                    else   // We have a session and should have a store for migration
                    {
                        // Only non-Exchange stores are copied as data; when the source profile is
                        // Exchange, the data scopes are reported and marked Ignored.
                        if (sourceIsExchange)
                        {
                            String info = $"The selected store '{storeToMigrate}' is on an Exchange profile '{sourceProfileName}'. Migration has no content to migrate.";
                            ClientAppLogging.Log(
                               info, TraceEventType.Error, 2000352);
                            IssueReport ir = new IssueReport("Selected store is Exchange - data scopes ignored.", false);

                            ir.AddIssue(info);
                            _communications.SendIssueReport(ir);

                            DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                        }
                        else
                        {
                            UpdateProgress(MigrationResources.UpdateProgress_Migrate_Data_File, 0, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                            // The helper returns the store to copy, or null. On null, the two ref
                            // flags tell which kind of profile was left, and they choose the
                            // message below. pstAccountFound is passed in as it was set above.
                            sourceRedemptionStore = _redemptionHelper.GetSourceStoreForMigration(
                                                            storeToMigrate,
                                                            existingProfileRedemptionSession,
                                                            true,
                                                            pstAccountFound,
                                                            ref storeAvailableButDoesntMatch,
                                                            ref pstMissing);

                            // Each branch below marks the data items Failed, and one issue report
                            // is sent at the end. The branches differ only in their message,
                            // picked in this order: Exchange stores present, then IMAP stores
                            // present, then neither.
                            if (sourceRedemptionStore == null)
                            {
                                String info = "";

                                IssueReport ir = new IssueReport("Selected store is missing for data migration.", false);

                                if (storeAvailableButDoesntMatch)
                                {
                                    info = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one Exchange stores. Migration will go forward with no content.";
                                    ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                                    ir.AddIssue(info);
                                    DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                }
                                else if (pstMissing)
                                {
                                    info = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one IMAP stores. Migration will go forward with no content.";
                                    ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                                    ir.AddIssue(info);
                                    DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                }
                                else
                                {
                                    info = $"The selected store '{storeToMigrate}' is no longer present on the source profile '{sourceProfileName}' which has no Exchange or IMAP stores. Migration will go forward with no content.";
                                    ClientAppLogging.Log(info, TraceEventType.Error, 2000352);
                                    ir.AddIssue(info);
                                    DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                }

                                ir.AddIssue(info);
                                _communications.SendIssueReport(ir);

                                UpdateProgress(MigrationResources.UpdateProgress_Migrate_Data_File, -1, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                            else // We have a store for migration
                            {
                                // Reading the store name is the first COM call on the source
                                // store; if it fails, the error is wrapped and thrown out of this
                                // method rather than continuing with an unusable store.
                                try
                                {
                                    ClientAppLogging.Log("Migrate from \"" + sourceRedemptionStore.Name + "\"", TraceEventType.Information, 0);
                                }
                                catch (Exception ex)
                                {
                                    ClientAppLogging.Log("Error accessing MigrateFrom.Name.", ex, TraceEventType.Error, 2000385);
                                    throw new Exception("Error opening the source store.", ex);
                                }

                                // Stays null unless a date or size threshold is set; MigrateStore
                                // then passes a null archive folder to the folder engine.
                                RDOStore archiveStoreNotMigrated = null;

                                // If we have the historical thresholds set
                                if (configuration.HistoricAppointmentDateThreshold != null ||
                                    configuration.HistoricMailDateThreshold != null ||
                                    configuration.MigratedMailSizeCutoff_KB != null)
                                {
                                    // When any of the thresholds is set, a new PST is created next
                                    // to the source data file to hold the items not moved to the
                                    // cloud, and it is opened in the destination session.
                                    UpdateProgress(MigrationResources.UpdateProgress_Creating_new_PST_for_messages_not_moved_to_Office_365_cloud_mailbox, 0.03, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                                    // The folder comes from the source store's file path; when
                                    // that path is empty, the OST path of the destination
                                    // session's default Inbox is used instead.
                                    string sourceStoreFilePath = _redemptionHelper.GetStoreFilePath(sourceRedemptionStore);
                                    if (string.IsNullOrEmpty(sourceStoreFilePath))
                                    {
                                        sourceStoreFilePath = _redemptionHelper.GetOSTPathForDefaultInbox(destinationSession);
                                    }
                                    string sourceFolderPath = _redemptionHelper.GetDirectoryPath(sourceStoreFilePath);
                                    string newPSTFilePath = string.Empty;
                                    if (!string.IsNullOrEmpty(sourceFolderPath))
                                    {
                                        // For store "Personal" on profile "Outlook", the store is
                                        // named "_Archived Personal" and the file "_Archived
                                        // Personal - Outlook.pst", after invalid filename
                                        // characters are replaced.
                                        string pstStoreName = String.Format("_Archived {0}", storeToMigrate);
                                        string pstFileName = String.Format("_Archived {0} - {1}.pst", storeToMigrate, sourceProfileName);

                                        pstFileName = GALLANIX.RALDEZO.Common.Util.ReplaceInvalidFilenameChars(pstFileName);

                                        newPSTFilePath = Path.Combine(sourceFolderPath, pstFileName);
                                        archiveStoreNotMigrated = (RDOStore)_redemptionHelper.CreateNewPST(destinationSession, newPSTFilePath, 1, pstStoreName);
                                    }
                                    else
                                    {
                                        // Without a folder the archive can't be created, so the
                                        // method throws instead of migrating with no place for the
                                        // items that are left behind.
                                        ClientAppLogging.Log(
                                           "Failed to create archive PST for storing items not moved to the cloud", TraceEventType.Error, 2000375);
                                        throw new Exception("Unable to create archive PST for storing items not moved to the cloud");
                                    }
                                }

                                Boolean isAnyDateInScope = IsAnyDataInScope(configuration);
                                if (isAnyDateInScope)
                                {

                                    // Results are added as Failed before the copy starts, and they
                                    // are updated to Completed only when MigrateStore reports
                                    // success.
                                    DetailedResultsHelper.AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);

                                    if (existingProfileRedemptionSession != null)
                                    {
                                        // Identify special folders in the source PST store
                                        try
                                        {
                                            // Special folders of the source session are located
                                            // both here and in the folder engine before the copy
                                            // starts; if either lookup fails, migration of this
                                            // store is abandoned with an exception.
                                            FindSpecialFolders(existingProfileRedemptionSession);
                                            _folderMigrationEngine.FindSpecialFolders(existingProfileRedemptionSession);
                                        }
                                        catch (Exception ex)
                                        {
                                            ClientAppLogging.Log("Error finding special folders.", ex, TraceEventType.Error, 2000389);
                                            throw new Exception("Error finding special folders.", ex);
                                        }

                                        try
                                        {
                                            // The Exchange mailbox store is passed on as an
                                            // RDOStore, the type MigrateStore takes.
                                            RDOStore destinationRedemptionStore = destinationExchangeStore as RDOStore;

                                            MigrateStore(configuration,
                                                        sourceRedemptionStore,
                                                        destinationRedemptionStore,
                                                        archiveStoreNotMigrated,
                                                        profileWork,
                                                        statistics);

                                            // MigrateStore catches its own errors and reports
                                            // success only through StoreMigrationCompleted, which
                                            // is checked here.
                                            if (statistics.StoreMigrationCompleted)
                                            {
                                                DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Completed);
                                                UpdateProgress(MigrationResources.UpdateProgress_Completed_migration_of_the_main_data_file_successfully, 1.0, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                            }
                                            else
                                            {
                                                DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                                UpdateProgress(MigrationResources.UpdateProgress_Migrate_Data_File, -1, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                            }
                                        }
                                        catch (COMException cex)
                                        {
                                            // COM errors and other exceptions both mark the data
                                            // items Failed and are logged with different codes;
                                            // only the COM path also sets this task's progress to
                                            // -1.
                                            DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                            ClientAppLogging.Log("Error migrating the store", cex, TraceEventType.Error, 2000390);
                                            UpdateProgress(MigrationResources.UpdateProgress_Migrate_Data_File, -1, profileWork, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                        }
                                        catch (Exception ex)
                                        {
                                            DetailedResultsHelper.UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                            ClientAppLogging.Log("Error migrating the store", ex, TraceEventType.Error, 2000391);
                                        }
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log("Cannot migrate store since ExistingProfileSession is null", TraceEventType.Error, 2000391);
                                    }
                                }
                                else
                                {
                                    ClientAppLogging.Log("No data types are in scope, the Folder migration will be skipped",
                                        TraceEventType.Verbose, 0);

                                    DetailedResultsHelper.AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                                }
                            }
                        }

                        ClientAppLogging.Log("Logoff source session", TraceEventType.Information);
                        // The source session is logged off whether the source was Exchange or a
                        // data store, and the variable takes whatever the helper returns.
                        existingProfileRedemptionSession = _redemptionHelper.SafeLogOffAndReleaseSession(existingProfileRedemptionSession, "MigrateDataScopes");
                    }
                }
            }
            // The destination session is logged off only when the helper opened it remotely; a
            // reused existing Outlook session stays open.
            if (destinationSession != null & destinationStoreOpenedRemotely)
            {
                ClientAppLogging.Log("Logoff destination session", TraceEventType.Information);
                destinationSession = _redemptionHelper.SafeLogOffAndReleaseSession(destinationSession, "MigrateDataScopes");
            }
        }

        /// <summary>
        /// Copies the folder tree of one store into another and diverts items that fall outside the
        /// configured date or size limits to archiveStore when one is given. Both scans are
        /// wrapped, so a scan failure is logged and the copy still runs. The result is reported
        /// through statistics.StoreMigrationCompleted and statistics.MR, not through a return value
        /// or an exception.
        /// </summary>
        public void MigrateStore(Common.Configuration configuration, Redemption.RDOStore migrateFrom, RDOStore migrateTo, Redemption.RDOStore archiveStore, int taskNumber, MigrationEngine.ClientMigrationStatistics statistics)
        {
            // Zero means no usable source size, either because the scan returned zero or because
            // it threw; the size-limit check below leaves the cutoff alone in that case.
            double sourceFolderSize = 0;

            try
            {
                UpdateProgress(MigrationResources.UpdateProgress_Scanning_Source_Folders, 0.01, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
           
                // The source is scanned from its IPM root folder, and the size it returns feeds
                // the cutoff check below.
                sourceFolderSize = ScanSourceMailbox(configuration, migrateFrom.IPMRootFolder, statistics);

                ClientAppLogging.Log(string.Format("Scan of source mailbox returned size {0}", sourceFolderSize), TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning source mailbox", ex, TraceEventType.Error, 2000402);
            }

            try
            {
                UpdateProgress(MigrationResources.UpdateProgress_Scanning_Destination_Folders, 0.02, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // false marks this as the scan before copying; the call after copying passes true.
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, false);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning destination mailbox (pre)", ex, TraceEventType.Error, 2000403);
            }

            //Send intermediate migration update since folder scans have completed
            MigrationUpdate migUpdate = new MigrationUpdate(@"Intermediate Migration Update - post store scans",
                migrationUpdateMarkEnum.intermediate, statistics.MR);
            // The intermediate update is sent after both scans and before the counters are reset
            // below.
            _communications.SendMigrationUpdate(migUpdate);

            // The trace builder is passed by ref to MigrateFolders, which can append to it, and
            // its text ends up in TRACE_Migration.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Migration Trace");

            UpdateProgress(MigrationResources.UpdateProgress_Preparing_to_copy_folders, 0.03, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            // The NEW_ and TODATE_ counters are zeroed so the folder migration counts from zero;
            // the completion check below reads NEW_NumItemsFail and NEW_NumFoldersFail after the
            // copy.
            statistics.MR.NEW_NumSourceItems = 0;
            statistics.MR.NEW_NumSourceFolders = 0;
            statistics.MR.NEW_NumDestinationItemsPre = 0;
            statistics.MR.NEW_NumDestinationItemsPost = 0;
            statistics.MR.NEW_NumItemsSuccess = 0;
            statistics.MR.NEW_NumItemsMigrated = 0;
            statistics.MR.NEW_NumItemsReplaced = 0;
            statistics.MR.NEW_NumItemsDeleted = 0;
            statistics.MR.NEW_NumMailboxesFail = 0;
            statistics.MR.NEW_NumItemsDeleted = 0;
            statistics.MR.NEW_NumItemsSkipped = 0;
            statistics.MR.NEW_NumItemsFail = 0;
            statistics.MR.NEW_NumItemsFailUnexpected = 0;
            statistics.MR.NEW_NumItemsFailExpected = 0;
            statistics.MR.NEW_NumFoldersSuccess = 0;
            statistics.MR.NEW_NumBatchesFail = 0;
            statistics.MR.NEW_NumFolderContentFail = 0;
            statistics.MR.NEW_NumFoldersFail = 0;
            statistics.MR.NEW_NumMailboxesFail = 0;
            statistics.MR.TODATE_NumItemsMigrated = 0;
            statistics.MR.TODATE_PreviousNumItemsMigrated = 0;

            // No archive store means no archive folder, so the folder engine gets null.
            RDOFolder archiveFolder = archiveStore == null ? null : archiveStore.IPMRootFolder;

            // The cutoff is configured in kilobytes and converted to bytes, e.g. 2048 KB gives
            // 2,097,152; with no cutoff, the limit is noLimitToMailBytes.
            double dataSizeLimit = configuration.MigratedMailSizeCutoff_KB.HasValue ?
                                        configuration.MigratedMailSizeCutoff_KB.Value * 1024 :
                                        noLimitToMailBytes;

            // When the source size is known and smaller than the cutoff, the limit is lifted; e.g.
            // a source size of 1,000,000 against a 2,097,152 limit resets it to
            // noLimitToMailBytes, while a size of 0 leaves the cutoff as it is.
            if (sourceFolderSize != 0 && sourceFolderSize < dataSizeLimit)
            {
                dataSizeLimit = noLimitToMailBytes;
            }

            try
            {
                // The settings are copied field by field into the folder engine's own
                // configuration type. Progress for this call is spread over 0.10 to 0.99 of the
                // task, which keeps the earlier scan steps below 0.10. dataSizeLimit is passed by
                // ref, so the engine may change it while copying.
                _folderMigrationEngine.MigrateFolders(new global::Domain.Model.Configuration
                               {
                                   DestinationProfile = configuration.DestinationProfile, Scopes = configuration.Scopes, MaxStoreSize = configuration.MaxStoreSize,
                                   SourceStoreId = configuration.SourceStoreId, MigratedMailSizeCutoff_KB = configuration.MigratedMailSizeCutoff_KB,
                                   HistoricMailDateThreshold = configuration.HistoricMailDateThreshold, HistoricAppointmentDateThreshold = configuration.HistoricAppointmentDateThreshold
                               },
                               migrateFrom.IPMRootFolder,
                               migrateTo.IPMRootFolder,
                               archiveFolder,
                               0.10,    // Range of data rather than the range of the task
                               0.99,    // Range of data rather than the range of the task
                               taskNumber,
                               MigrationResources.UpdateProgress_Verb_Copying,
                               "Copying",
                               statistics,
                               ref sb,
                               configuration.HistoricMailDateThreshold,
                               configuration.HistoricAppointmentDateThreshold,
                               ref dataSizeLimit,
                               0);

                UpdateProgress(MigrationResources.UpdateProgress_Completed_copying_folders, 1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // The copy counts as complete only when no item and no folder failed; e.g. one
                // failed item with zero failed folders gives false. An exception from
                // MigrateFolders also gives false.
                if (statistics.MR.NEW_NumItemsFail == 0 && statistics.MR.NEW_NumFoldersFail == 0)
                {
                    statistics.StoreMigrationCompleted = true;
                }
                else
                {
                    statistics.StoreMigrationCompleted = false;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in MigrateStore.", ex, TraceEventType.Error, 2000431);
                statistics.StoreMigrationCompleted = false;
            }
            // The trace is saved whether or not the copy threw.
            statistics.MR.TRACE_Migration = sb.ToString();

            try
            {
                // The destination is scanned again after copying, with true marking the scan after
                // the copy.
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, true);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning destination mailbox (post)", ex, TraceEventType.Error, 2000404);
            }
        }

        /// <summary>
        /// Scans the folder tree under topFolder, returns the size that ScanSourceFolder totals,
        /// and stores a text listing of the folders in statistics.MR.SNAPSHOT_SourceMailbox.
        /// </summary>
        public double ScanSourceMailbox(Common.Configuration configuration, RDOFolder topFolder, MigrationEngine.ClientMigrationStatistics statistics)
        {
            StringBuilder resultantSourceFolderContents = new StringBuilder();

            double folderSize = ScanSourceFolder(configuration, topFolder, statistics, resultantSourceFolderContents);

            // The snapshot is cut to at most AppSettings.MaxSOAPStringBytes characters; e.g. a
            // 10,000-character listing with a limit of 4,000 keeps the first 4,000, and a shorter
            // listing is kept whole.
            statistics.MR.SNAPSHOT_SourceMailbox = resultantSourceFolderContents.ToString(0, Math.Min(resultantSourceFolderContents.Length, AppSettings.MaxSOAPStringBytes));

            return folderSize;
        }
    }
}
