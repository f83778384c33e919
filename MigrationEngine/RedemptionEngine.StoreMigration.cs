/*
 * Runs one store migration for RedemptionEngine and closes a migration out when it fails or when
 * nothing is copied. MigrateStore scans the source, scans the destination as a baseline and sends
 * an intermediate update. It then clears the per-run counters, copies folders with MigrateFolders
 * and scans the destination again. All of these steps write into the same
 * ClientMigrationStatistics. MigrationException and NullMigration both rebuild a Configuration
 * from the first store setting, mark every in-scope data and setting item with one status, and
 * then call TriggerMigrationComplete. CaptureSignatureSettings and IsStorePst are standalone
 * helpers for the account and for the store.
 */
namespace MigrationEngine
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using CVCommonTypes = global::GALLANIX.Common.Types;
    using global::Domain.Model;
    using Redemption;
    using BravoTro.MigrationAssistant.ClientFramework;
    using BravoTro.MigrationAssistant.Common;
    using BravoTro.MigrationAssistant.Common.Constants;
    using BravoTro.MigrationAssistant.Common.Properties;
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using BravoTro.MigrationAssistant.WebServiceObjects;
    using AppSettings = BravoTro.MigrationAssistant.Common.Constants.AppSettings;
    using WebServiceConstants = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;

    /// <summary>
    /// The RedemptionEngine class.
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns true when at least one of the two signatures was written to emailData, including
        /// an empty value written because nothing was captured before. A null account returns false
        /// and leaves SignatureErrorReason as "Unknown" and DefaultSignaturesCaptured unchanged.
        /// </summary>
        private bool CaptureSignatureSettings(RDOAccount sourceAcct, EmailData emailData)
        {
            bool result = false;
            // "Unknown" stays only if the method returns early. Success clears it, and an
            // exception replaces it with the exception message.
            emailData.SignatureErrorReason = "Unknown";

            if (sourceAcct == null)
            {
                ClientAppLogging.Log($"Can't capture signature settings from empty source profile account", TraceEventType.Warning);
                return false;
            }

            try
            {
                ClientAppLogging.Log($"Begin capture of signature settings from account '{SafeGetAccountName(sourceAcct)}'", TraceEventType.Verbose);
                // These two integers are the keys passed to the account's Fields indexer. Each
                // value is read as dynamic, so its type is only checked when it is tested below.
                int PR_SERVICE_EXTRA_UIDS = 0x0016001F;
                int PR_HTML_PREVIEW_W_FILENAME_ADDED_EDITOR = 0x0017001F;
                dynamic signatureNew = sourceAcct.Fields[PR_SERVICE_EXTRA_UIDS];
                dynamic signatureReply = sourceAcct.Fields[PR_HTML_PREVIEW_W_FILENAME_ADDED_EDITOR];
                // "as string" turns a non-string value into null, so it counts as an empty
                // signature.
                if (!string.IsNullOrEmpty(signatureNew as string))
                {
                    emailData.DefaultSignatureNew = signatureNew;
                    result = true;
                }
                else if (string.IsNullOrEmpty(emailData.DefaultSignatureNew))
                {
                    // Allow stamping the empty default signature...but not overriding existing
                    emailData.DefaultSignatureNew = string.Empty;
                    result = true;
                }
                else
                {
                    // Example: "Regards" was captured from an earlier account and this account has
                    // no signature. "Regards" is kept, this message is logged, and this branch
                    // leaves result unchanged.
                    ClientAppLogging.Log($"Don't overwrite previously captured default '{emailData.DefaultSignatureNew}' with empty signature", TraceEventType.Verbose);
                }

                // The reply value is tested as a dynamic without an "as string" conversion, so its
                // check is bound at run time.
                if (!string.IsNullOrEmpty(signatureReply))
                {
                    emailData.DefaultSignatureReply = signatureReply;
                    result = true;
                }
                else if (string.IsNullOrEmpty(emailData.DefaultSignatureReply))
                {
                    // Allow stamping the empty reply signature...but not overriding existing
                    emailData.DefaultSignatureReply = string.Empty;
                    result = true;
                }
                else
                {
                    ClientAppLogging.Log($"Don't overwrite previously captured reply '{emailData.DefaultSignatureReply}' with empty signature", TraceEventType.Verbose);
                }

                ClientAppLogging.Log($"End capture of signature settings", TraceEventType.Verbose);
                // This runs even when both existing signatures were kept and result is still
                // false, so the captured flag only means the read finished without an exception.
                emailData.SignatureErrorReason = "";
                emailData.DefaultSignaturesCaptured = true;
            }
            catch (Exception e)
            {
                // Assignments made before the exception are kept, so the method can still return
                // true after logging this error.
                ClientAppLogging.Log($"Error capturing the signature settings from the existing profile account '{sourceAcct.Name}'", e, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.MigrateStoreGetFailed);
                emailData.SignatureErrorReason = $"Could not capture signature settings due to {e.Message}";
            }

            return result;
        }

        /// <summary>
        /// Handles the condition of an exception when attempting the migration.
        /// </summary>
        /// <param name="detailedMigrationResults">The DetailedResults of the migration.</param>
        /// <param name="ex">The exception that occured.</param>
        /// <returns>The DetailedResults of the migration.</returns>
        public CVCommonTypes.DetailedResults MigrationException(CVCommonTypes.DetailedResults detailedMigrationResults, Exception ex)
        {
            // The message includes the full exception text, stack trace included. The same string
            // is logged and also stored under "Exception" in the results.
            string exceptionMessage = $"Exception while attempting to migrate to new profile. This inhibited the completion of the migration. {ex}";
            ClientAppLogging.Log(exceptionMessage, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.MigrationKnownFailWithMessage);
            Configuration configuration = null;
            ClientMigrationData clientData = _clientOperations.RefreshClientMigrationDataInMemory;
            // Only the first store setting is used. When the list is null or empty, no per-item
            // Failed results are added, but progress, milestones and completion still run.
            if (clientData.MigrationSettings.ConfigurationSettings.StoreSettings != null && clientData.MigrationSettings.ConfigurationSettings.StoreSettings.Count >= 1)
            {
                var configurationSettings = clientData.MigrationSettings.ConfigurationSettings;
                var migrationStore = configurationSettings.StoreSettings[0];
                configuration = new Configuration
                {
                    DestinationProfile = clientData.MigrationSettings.ConfigurationSettings.ProfileName,
                    MaxStoreSize = clientData.MigrationSettings.PreReqs.MaxMailBoxSize,
                    Scopes = new List<string>(migrationStore.Scopes),
                    HistoricAppointmentDateThreshold = migrationStore.HistoricAppointmentDateThreshold,
                    HistoricMailDateThreshold = migrationStore.HistoricMailDateThreshold,
                    MigratedMailSizeCutoff_KB = migrationStore.MigratedMailSizeCutoff_KB,
                    SourceStoreId = migrationStore.StoreID,
                };
                // Every data item and setting item in scope is recorded as Failed, whichever step
                // actually threw.
                AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                AddResultForSettingItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
            }
            // Reports the last task at fraction 1, so progress shows complete even though the
            // migration failed.
            UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            UpdateMilestones(Resources.UpdateProgress_Your_migration_encountered_errors_, false, true);
            // AddOrUpdate replaces any earlier "Exception" entry instead of adding a second one.
            detailedMigrationResults.AddOrUpdate("Exception", exceptionMessage);
            // Completion is reported as unsuccessful with a new, empty statistics object, so no
            // counters from the interrupted run are passed on.
            TriggerMigrationComplete(false, detailedMigrationResults, true, new ClientMigrationStatistics());

            return detailedMigrationResults;
        }

        /// <summary>
        /// This method is triggered when the do not trigger outlook preference is set.
        /// </summary>
        /// <param name="detailedMigrationResults">The DetailedResults of the migration.</param>
        /// <returns>The DetailedResults of the migration.</returns>
        public CVCommonTypes.DetailedResults NullMigration(CVCommonTypes.DetailedResults detailedMigrationResults)
        {
            // Marks all in-scope items as Ignored and reports the migration complete and
            // successful, without touching any store.
            Configuration configuration;
            ClientMigrationData clientData = _clientOperations.RefreshClientMigrationDataInMemory;
            // Unlike MigrationException, missing store settings here are an error and are thrown
            // to the caller.
            if (clientData.MigrationSettings.ConfigurationSettings.StoreSettings == null
                || clientData.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1)
            {
                throw new Exception("Migration can not be completed due to a missing configuration setting.");
            }

            var configurationSettings = clientData.MigrationSettings.ConfigurationSettings;
            var migrationStore = configurationSettings.StoreSettings[0];
            configuration = new Configuration
            {
                DestinationProfile = clientData.MigrationSettings.ConfigurationSettings.ProfileName,
                MaxStoreSize = clientData.MigrationSettings.PreReqs.MaxMailBoxSize,
                Scopes = new List<string>(migrationStore.Scopes),
                HistoricAppointmentDateThreshold = migrationStore.HistoricAppointmentDateThreshold,
                HistoricMailDateThreshold = migrationStore.HistoricMailDateThreshold,
                MigratedMailSizeCutoff_KB = migrationStore.MigratedMailSizeCutoff_KB,
                SourceStoreId = migrationStore.StoreID,
            };
            UpdateProgress(Resources.UpdateProgress_Migration_Without_Outlook_Completed, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            UpdateMilestones(Resources.UpdateProgress_Migration_with_no_Outlook_and_no_existing_profile_is_complete, true, false);
            // "Switch Profile" is added only if the key is absent, so a status recorded earlier is
            // kept.
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", WebServiceConstants.Actions.ActionStatus.Ignored);

            AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
            AddResultForSettingItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
            // The flags passed here are the reverse of the ones MigrationException passes, with
            // success set to true.
            TriggerMigrationComplete(true, detailedMigrationResults, false, new ClientMigrationStatistics());
            ClientAppLogging.Log("Null Migration complete :D", TraceEventType.Information);
            return detailedMigrationResults;
        }

        /// <summary>
        /// Returns true straight away, without logging, when the store exposes a PST path that ends
        /// in ".pst" in any letter case. Example: "Archive.PST" lowercases to "archive.pst" and
        /// matches. Otherwise it falls back to the store kind and accepts ANSI or Unicode PST.
        /// </summary>
        private static bool IsStorePst(RDOStore store)
        {
            IRDOPstStore pstStore = store as IRDOPstStore;
            // Stays "not found" in the log when the store is not an IRDOPstStore. If it is one but
            // its path lacks the extension, the real path is logged.
            string path = "not found";
            if (pstStore != null)
            {
                path = pstStore.PstPath;
                if (path.ToLower().EndsWith(".pst"))
                    return true;
            }
            var result = (store.StoreKind == TxStoreKind.skPstAnsi || store.StoreKind == TxStoreKind.skPstUnicode);
            if (result)
            {
                ClientAppLogging.Log($"Store path is '{path}'", TraceEventType.Verbose);
            }

            return result;
        }

        /// <summary>
        /// Each phase has its own try block, so a failed scan is logged and the copy still runs. A
        /// failed source scan leaves migrateFromSize at 0, which turns off the cutoff relaxation
        /// below.
        /// </summary>
        private void MigrateStore(Configuration configuration, RDOStore migrateFrom, RDOStore migrateTo, RDOStore archiveStore, int taskNumber, ClientMigrationStatistics statistics)
        {
            // Scan the source folders and determine the size of the source mailbox...
            double migrateFromSize = 0;

            try
            {
                // Progress fractions within this task are 0 for the source scan, 0.05 for the
                // destination scan and 0.1 before the copy. MigrateFolders then reports from 0.1
                // to 1.
                UpdateProgress(Resources.UpdateProgress_Scanning_Source_Folders, 0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                migrateFromSize = ScanSourceMailbox(configuration, migrateFrom.IPMRootFolder, statistics);
                ClientAppLogging.Log($"Scan of source mailbox returned size {migrateFromSize}", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning source mailbox", ex, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.SourceScanFailed);
            }

            try
            {
                UpdateProgress(Resources.UpdateProgress_Scanning_Destination_Folders, 0.05, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // Scan the destination mailbox for a baseline - folder headers only
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, false);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning destination mailbox (pre)", ex, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.DestinationPreScanFailed);
            }

            // Migration update so we can send a partial packet
            MigrationUpdate migrationUpdate = new MigrationUpdate("Intermediate Migration Update - post store scans", migrationUpdateMarkEnum.intermediate, statistics.MR);
            // Sends the counters gathered by both scans before any item is copied.
            _clientOperations.SendMigrationUpdate(migrationUpdate);

            // Scan the source folders and migrate
            StringBuilder migrationTrace = new StringBuilder();
            migrationTrace.AppendLine("Migration Trace");

            UpdateProgress(Resources.UpdateProgress_Preparing_to_copy_folders, 0.1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            // Clear mr update values
            statistics.MR.NEW_NumSourceItems = 0;
            // The per-run counters and the TODATE counters are set to zero before the copy. The
            // scan results are already in the intermediate update sent above.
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

            // A null archive store passes a null archive folder on to MigrateFolders.
            RDOFolder archiveStoreFolder = archiveStore != null ? archiveStore.IPMRootFolder : null;

            // MigratedMailSizeCutoff_KB is in KB, convert it to bytes, this can also be set in the AB
            double migratedMailSizeCutoff = (configuration.MigratedMailSizeCutoff_KB.HasValue) ? (configuration.MigratedMailSizeCutoff_KB.Value * 1024) : (this.noLimitToMailBytes);
            // When the source size is known and below the cutoff, the cutoff is lifted. Example:
            // MigratedMailSizeCutoff_KB of 2048 gives 2,097,152. A scanned size of 1,500,000 is
            // non-zero and lower, so noLimitToMailBytes is used instead. The scan size is compared
            // directly with this byte value.
            if (migrateFromSize != 0 && migrateFromSize < migratedMailSizeCutoff)
            {
                migratedMailSizeCutoff = this.noLimitToMailBytes;
            }

            try
            {
                // migrationTrace and migratedMailSizeCutoff are passed by ref, so MigrateFolders
                // can append to the trace and change the cutoff during the copy.
                MigrateFolders(configuration, migrateFrom.IPMRootFolder, migrateTo.IPMRootFolder, archiveStoreFolder, 0.1, 1, taskNumber, Resources.UpdateProgress_Verb_Copying, "Copying", statistics, ref migrationTrace, configuration.HistoricMailDateThreshold, configuration.HistoricAppointmentDateThreshold, ref migratedMailSizeCutoff, 0);
                UpdateProgress(Resources.UpdateProgress_Completed_copying_folders, 1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // The store counts as completed only when both the item-failure and folder-failure
                // counters are zero after the copy. Skipped items do not affect this.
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
                ClientAppLogging.Log($"Exception in MigrateStore.", ex, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.MigrateStoreMigrateFolderFailed);
                // An exception from the copy or from the progress call marks the store as not
                // completed. Whatever counters were gathered up to that point are kept.
                statistics.StoreMigrationCompleted = false;
            }

            // The trace is stored even after an exception, so it holds the folders processed
            // before the failure.
            statistics.MR.TRACE_Migration = migrationTrace.ToString();

            // Execute a scan of the destination
            try
            {
                // Passing true here, where the earlier scan passed false, makes this the
                // post-migration scan of the destination.
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, true);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception scanning destination mailbox (post)", ex, TraceEventType.Error, (int)WebServiceConstants.Client2App.Errors.DestinationPostScanFailed);
            }
        }

        /// <summary>
        /// Returns the size computed by ScanSourceFolder for the whole tree under topFolder. The
        /// text that ScanSourceFolder writes into the builder becomes the source snapshot.
        /// </summary>
        private double ScanSourceMailbox(Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics)
        {
            StringBuilder sb = new StringBuilder();
            double size = ScanSourceFolder(configuration, topFolder, statistics, sb);

            // Math.Min keeps the snapshot at most MaxSOAPStringBytes characters. It also stops
            // ToString from throwing when the builder is shorter than that limit.
            statistics.MR.SNAPSHOT_SourceMailbox = sb.ToString(0, Math.Min(sb.Length, AppSettings.MaxSOAPStringBytes));

            return size;
        }
    }
}
