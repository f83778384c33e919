/*
 * Runs one complete Outlook migration pass on the calling thread and returns the results object it
 * was given, after filling it in. It sets the UI culture and loads the client migration data. It
 * builds a Configuration from the first store setting, may capture or refresh persisted signature
 * and autocomplete data from the source profile, and runs the non-data scopes. When "Switch
 * Profile" is in scope, it closes Outlook, applies the cache mode, reopens Outlook in the
 * destination profile and waits for a new OST file. It then runs the data scopes, sends a final
 * MigrationUpdate and raises TriggerMigrationComplete. The flags set along the way decide which of
 * four failure reports the catch block sends, and finally stops the automation loop.
 */
using GALLANIX.Common.Types;
using Domain.Model;
using ProfMan;
using Redemption;
using System;
using System.ServiceModel;
using System.Resources;
using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Forms;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System.Threading;
using Dw = System.Drawing;
using System.Globalization;
using Common;
using BravoTro.MigrationAssistant.ClientFramework;
using System.Management;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.Xml.XPath;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns the same DetailedResults instance it receives; the scope methods and the failure
        /// helpers add to it. Exceptions raised in the main body are caught and turned into
        /// results, updates and an issue report, so the caller normally gets the object back rather
        /// than an exception.
        /// </summary>
        public DetailedResults PerformMigrationScopes(DetailedResults detailedMigrationResults)
        {
            // Establish the UI culture explicitly - do not rely on defaults which may vary based on system settings that could change or be inconsistent from one client to the next
            try
            {
                // When migrationCulture is null, the thread keeps its current UI culture,
                // Resources.Culture is left as it was, and only that culture name is logged.
                if (migrationCulture != null)
                {
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;
                    // Setting Resources.Culture as well makes the strongly typed resource lookups
                    // used for the progress and milestone texts below resolve in the migration
                    // culture.
                    Resources.Culture = migrationCulture;
                    ClientAppLogging.Log(String.Format("MigrationEngine Culture set to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
            }
            catch (CultureNotFoundException x)
            {
                // Only CultureNotFoundException is handled here. The migration carries on in
                // whatever UI culture the thread already had, and the second log line records
                // which one that is.
                ClientAppLogging.Log(String.Format("MigrationEngine Unable to instantiate culture {0}", x.InvalidCultureName), x, TraceEventType.Error, 7575757);
                ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
            }

            // Declared outside the try so the catch block can tell whether configuration was built
            // before the failure; null there selects the "missing configuration" handling.
            Configuration migrationConfig = null;

            UpdateMilestones(Resources.UpdateProgress_Progress_);
            // cms is read in both catch and finally, so it lives outside the try. MigrationScope
            // starts as an empty string so it has a value even if the failure comes before the
            // scopes are known.
            ClientMigrationStatistics cms = new ClientMigrationStatistics();
            cms.MigrationStartTime = DateTime.UtcNow;
            cms.MigrationScope = "";
            // These three flags are read only by the catch block to decide how a failure is
            // reported, so each must be set at the point the matching step has actually been
            // reached.
            bool closedOutlook = false;
            bool reconfigureOutlook = false;
            bool noopMigration = false;

            // Set to true before StartWindowsAutomationLoop is called, so finally calls
            // StopWindowsAutomationLoop even if the start itself throws.
            bool startedWindowsAutomationLoop = false;

            // Stays false and is passed unchanged to both scope methods.
            bool openOutlookHidden = false;
            // Each later "progressCount++" hands out the next stage number for UpdateProgress.
            // countSettings takes 1 and leaves progressCount at 2, so the capture stage below gets
            // 2.
            int progressCount = 1; // A way to categorize which stages of work and the amount that data we're reporting progress on - this number stays the same and represents the same kind of thing
            int countSettings = progressCount++;

            try
            {
                // Collects non-fatal notes during a successful run; it is sent once at the end,
                // and only if something was added.
                IssueReport issues = new IssueReport("Review Migration Issue(s)");

                // Progress fraction 0 marks the start of this stage; the call after the profile
                // listing reports 1 for the same stage number.
                if (showMoreDetailedProgress == true)
                    UpdateProgress(Resources.UpdateProgress_Retrieving_Profile_and_Configuration_Settings, 0, countSettings, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                // The rest of the method works from this one snapshot of the client migration
                // data.
                ClientMigrationData cmd = _clientOperations.RefreshClientMigrationDataInMemory;
                // Only the first store setting is used, so a null or empty list stops here. The
                // exception reaches the catch block with migrationConfig still null, which marks
                // every scope failed and reports a configuration failure without touching Outlook.
                if (cmd.MigrationSettings.ConfigurationSettings.StoreSettings == null || cmd.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1)
                {
                    throw new Exception("Migration can not be completed due to a missing configuration setting.");
                }

                ConfigurationSettings cfs = cmd.MigrationSettings.ConfigurationSettings;
                MigrationStore storeConfigurationSettings = cfs.StoreSettings[0];
                String UserName365 = cfs.UserName365;
                // The destination password comes from the client operations object rather than
                // from the configuration settings, and is reused for cache mode, the address book
                // check and both scope methods.
                String Password365 = _clientOperations.PasswordForDestinationProfile();
                string autoDiscoverUrl365 = cfs.AutodiscoverEndpoint365;
                string sourceProfileName = cfs.SourceProfileName;
                string sourceStoreName = cfs.SourceStoreName;

                // An empty name and the literal "N/A" both mean there is no source profile. This
                // single flag later skips the capture, the non-data scopes and the data scopes.
                bool isNoSourceProfile = string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A";

                cms.SourceProfileName = sourceProfileName;
                cms.SourceStoreName = sourceStoreName;

                // Provided as a new config setting (going forward from here)
                migrationConfig = new Configuration()
                {
                    DestinationProfile = cmd.MigrationSettings.ConfigurationSettings.ProfileName,
                    MaxStoreSize = cmd.MigrationSettings.PreReqs.MaxMailBoxSize,
                    Scopes = new List<string>(storeConfigurationSettings.Scopes),
                    HistoricAppointmentDateThreshold = storeConfigurationSettings.HistoricAppointmentDateThreshold,
                    HistoricMailDateThreshold = storeConfigurationSettings.HistoricMailDateThreshold,
                    MigratedMailSizeCutoff_KB = storeConfigurationSettings.MigratedMailSizeCutoff_KB,
                    SourceStoreId = storeConfigurationSettings.StoreID
                };

                if (migrationConfig == null)
                {
                    ClientAppLogging.Log("Configuration could not be constructed as defined during migration.", TraceEventType.Error, 2000301);
                    throw new Exception("Migration can not be completed due to an invalid configuration parameter.");
                }

                // Record scopes to help interpret details later
                cms.HistoricAppointmentDateThreshold = migrationConfig.HistoricAppointmentDateThreshold;
                cms.HistoricMailDateThreshold = migrationConfig.HistoricMailDateThreshold;
                cms.MigratedMailSizeCutoff_KB = migrationConfig.MigratedMailSizeCutoff_KB;
                // The joined list is what the statistics report; for example, scopes "Switch
                // Profile" and "Mail" become "Switch Profile,Mail".
                cms.MigrationScope = string.Join(",", migrationConfig.Scopes);

                // Both flags come from the same "Switch Profile" test. noopMigration combined with
                // a scope count of 1 skips both scope phases. reconfigureOutlook gates the close
                // and reopen sequence and, together with closedOutlook, picks the catch branch.
                noopMigration = migrationConfig.Scopes.Contains("Switch Profile");

                reconfigureOutlook = migrationConfig.Scopes.Contains("Switch Profile");

                // cacheModeConfig is the final cache mode applied before Outlook is reopened. When
                // it is true, it also allows the temporary-mailbox workaround further down.
                bool cacheModeConfig = !cmd.MigrationSettings.ConfigurationSettings.CacheModeOff; // If this is false, the customer e-mail address is configured to turn off Cached Mode during migration.

                // The initial update is sent before any Outlook process or profile changes,
                // carrying the migration record held in cms.MR.
                MigrationUpdate initialUpdate = new MigrationUpdate("Initial Migration Update", migrationUpdateMarkEnum.initial, cms.MR);
                _clientOperations.SendMigrationUpdate(initialUpdate);

                startedWindowsAutomationLoop = true;
                // Runs from here until finally; everything that can close, open or prompt Outlook
                // happens inside this window.
                StartWindowsAutomationLoop(false);

                // sb is logged once below and then passed to both scope methods, so anything they
                // append does not appear in this log entry.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Starting Migration");
                // The thresholds and size cutoff are only logged when they are set; a null value
                // leaves its line out.
                if (migrationConfig.HistoricAppointmentDateThreshold != null)
                {
                    sb.AppendLine(String.Format("HistoricAppointmentDateThreshold = {0}", migrationConfig.HistoricAppointmentDateThreshold));
                }
                if (migrationConfig.HistoricMailDateThreshold != null)
                {
                    sb.AppendLine(String.Format("HistoricMailDateThreshold = {0}", migrationConfig.HistoricMailDateThreshold));
                }
                if (migrationConfig.MigratedMailSizeCutoff_KB != null)
                {
                    sb.AppendLine(String.Format("MigratedMailSizeCutoff_KB = {0}", migrationConfig.MigratedMailSizeCutoff_KB));
                }
                sb.AppendLine(String.Format("Scope = {0}", string.Join(",", migrationConfig.Scopes)));
                ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose, 0);

                // Run through the analysis of what will be possible for migration
                ProfMan.Profiles profileManagerProfiles = GetProfManProfiles();
                StringBuilder sbLog = new StringBuilder();
                // AppendListOfProfiles writes the known profiles into sbLog and returns whether
                // sourceProfileName is among them. A missing source is reported as an issue
                // together with the full list, but the migration continues.
                bool FoundSource = AppendListOfProfiles(profileManagerProfiles, sbLog, true, sourceProfileName);
                if (!FoundSource)
                {
                    String s = String.Format("Warning: The source profile '{0}' is missing.", sourceProfileName);
                    ClientAppLogging.Log(s, TraceEventType.Warning);
                    issues.AddIssue(s, InterventionLevelEnum.none);
                    issues.AddIssue(sbLog.ToString(), InterventionLevelEnum.none);
                }
                ClientAppLogging.Log(sbLog.ToString(), TraceEventType.Verbose);

                if (showMoreDetailedProgress == true)
                    UpdateProgress(Resources.UpdateProgress_Retrieving_Profile_and_Configuration_Settings, 1, countSettings, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                int countBefore = progressCount++;
                // The persisted email data is loaded whether or not capture is in scope, because
                // this object is handed to both scope methods to carry signature and autocomplete
                // data across the profile switch.
                EmailData emailDataBeforeMigration = PersistedClientData.GetEmailData();
                // Capture the user's autocomplete and signature files for further use during migration
                if (migrationConfig.Scopes.Contains("AutoComplete Data") || migrationConfig.Scopes.Contains("Signature Settings"))
                {
                    // An earlier capture is reused only if it is under an hour old, has no
                    // autocomplete or signature error and holds at least one autocomplete item.
                    // For example, a capture 40 minutes old with 12 items and no errors is reused;
                    // one from two hours ago, or one with zero items, falls through to the later
                    // branches.
                    if (emailDataBeforeMigration.EmailDataCapturedAt > DateTime.UtcNow.AddHours(-1) && String.IsNullOrEmpty(emailDataBeforeMigration.AutocompleteErrorReason) && String.IsNullOrEmpty(emailDataBeforeMigration.SignatureErrorReason) && emailDataBeforeMigration.AutocompleteItems.Count > 0)
                    {
                        String msg = String.Format("Signature and autocomplete were captured within past 1 hour at {0:yyyyMMddHHmm} UTC.", emailDataBeforeMigration.EmailDataCapturedAt);
                        ClientAppLogging.Log(msg, TraceEventType.Information);

                        issues.AddIssue(msg, InterventionLevelEnum.none);

                        // need to update the progress to prevent it from looking like a "stuck" migration
                        UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, 1, countBefore, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    }
                    else if (isNoSourceProfile)
                    {
                        string msg = string.Format("No need to capture signature or autocomplete without source profile.");
                        ClientAppLogging.Log(msg, TraceEventType.Information);

                        issues.AddIssue(msg, InterventionLevelEnum.none);
                    }
                    else if (!FoundSource)
                    {
                        string msg = string.Format("Cannot capture signature or autocomplete without source profile.");
                        ClientAppLogging.Log(msg, TraceEventType.Warning);

                        issues.AddIssue(msg, InterventionLevelEnum.none);

                        // need to update the progress to prevent it from looking like a "stuck" migration
                        UpdateProgress(Resources.UpdateProgress_Count_Autocomplete_Items_in_Source, -1, countBefore, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    }
                    else
                    {
                        string msg = string.Format("Signature and autocomplete will be captured now (first time).");
                        ClientAppLogging.Log(msg, TraceEventType.Warning);

                        // Any failure during capture is logged and swallowed; the persisted data
                        // then stays as loaded and the migration continues.
                        try
                        {
                            EmailData emailData = new EmailData();

                            // updateExisting is set whenever a field of the persisted data
                            // changes, so the file is rewritten only in those cases.
                            bool updateExisting = false;
                            bool shouldGetSignature = migrationConfig.Scopes.Contains("Signature Settings");
                            bool shouldGetAutocomplete = migrationConfig.Scopes.Contains("AutoComplete Data");

                            string autocompleteFileReadachFailureReason = "";

                            // CaptureEmailData fills emailData. Its return value reports
                            // autocomplete success only, and the autocomplete failure text comes
                            // back through the ref argument.
                            bool didGetAutocompleteData = CaptureEmailData(sourceProfileName, emailData, countBefore, ref autocompleteFileReadachFailureReason, shouldGetAutocomplete, shouldGetSignature);

                            if (shouldGetSignature)
                            {
                                // On a signature error, the error is stored only when the
                                // persisted data has no default signatures and no earlier error.
                                // On success, the error is cleared, the captured flag is set, and
                                // each non-empty signature overwrites the stored one; empty ones
                                // keep their earlier value.
                                if (!String.IsNullOrEmpty(emailData.SignatureErrorReason))
                                {
                                    // did the earlier attempt succeed (no need to re-attempt later)
                                    if (emailData.DefaultSignaturesCaptured != true)
                                    {
                                        // if the existing one doesn't have reply-new or an error, save this one to be attempted later
                                        if (String.IsNullOrEmpty(emailDataBeforeMigration.DefaultSignatureNew) && String.IsNullOrEmpty(emailDataBeforeMigration.DefaultSignatureReply) && String.IsNullOrEmpty(emailDataBeforeMigration.SignatureErrorReason))
                                        {
                                            emailDataBeforeMigration.SignatureErrorReason = emailData.SignatureErrorReason;
                                            emailDataBeforeMigration.DefaultSignaturesCaptured = false;
                                            updateExisting = true;
                                        }
                                    }
                                }
                                else
                                {
                                    emailDataBeforeMigration.SignatureErrorReason = String.Empty;
                                    emailDataBeforeMigration.DefaultSignaturesCaptured = true;
                                    updateExisting = true;

                                    if (!String.IsNullOrEmpty(emailData.DefaultSignatureNew))
                                    {
                                        emailDataBeforeMigration.DefaultSignatureNew = emailData.DefaultSignatureNew;
                                        ClientAppLogging.Log(string.Format("Capture of DefaultSignatureNew prior to outlook switch succeeded"), TraceEventType.Verbose, 0);
                                    }
                                    if (!String.IsNullOrEmpty(emailData.DefaultSignatureReply))
                                    {
                                        emailDataBeforeMigration.DefaultSignatureReply = emailData.DefaultSignatureReply;
                                        ClientAppLogging.Log(string.Format("Capture of DefaultSignatureReply prior to outlook switch succeeded"), TraceEventType.Verbose, 0);
                                    }
                                }
                            }
                            if (shouldGetAutocomplete)
                            {
                                if (didGetAutocompleteData)
                                {
                                    // get all the autocomplete items found session - which will attempt from any available cache mode source
                                    if (emailDataBeforeMigration.AutocompleteItems.Count <= emailData.AutocompleteItems.Count)
                                    {
                                        int previousAutocompleteCount = emailDataBeforeMigration.AutocompleteItems.Count;
                                        emailDataBeforeMigration.AutocompleteItems = emailData.AutocompleteItems;
                                        emailDataBeforeMigration.AutocompleteErrorReason = emailData.AutocompleteErrorReason;
                                        updateExisting = true;
                                        ClientAppLogging.Log(string.Format("Capture of autocomplete data succeeded and has {0} items (previously: {1}).", emailData.AutocompleteItems.Count, previousAutocompleteCount), TraceEventType.Verbose, 0);
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log(string.Format("Capture of autocomplete data succeeded and but doesn't have any more items: {0} than were previously captured: {1}).", emailData.AutocompleteItems.Count, emailDataBeforeMigration.AutocompleteItems.Count), TraceEventType.Verbose, 0);
                                    }
                                }
                                else
                                {
                                    ClientAppLogging.Log(string.Format("Capture of autocomplete data prior to outlook switch failed: {0}", autocompleteFileReadachFailureReason), TraceEventType.Verbose, 0);

                                    // Don't keep repeating the error if it's because we never had autocomplete data
                                    if ((emailDataBeforeMigration.AutocompleteItems.Count == 0) && String.IsNullOrEmpty(emailDataBeforeMigration.AutocompleteErrorReason) && (!String.IsNullOrEmpty(emailData.AutocompleteErrorReason)))
                                    {
                                        emailDataBeforeMigration.AutocompleteErrorReason = emailData.AutocompleteErrorReason;
                                        updateExisting = true;
                                    }
                                }
                            }
                            if (updateExisting)
                            {
                                // Save new settings
                                emailDataBeforeMigration.EmailDataCapturedAt = DateTime.UtcNow;
                                emailDataBeforeMigration.SaveDataToFile();
                                ClientAppLogging.Log(string.Format("Completed saving email data prior to outlook switch."), TraceEventType.Verbose, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log(string.Format("Capture of email data prior to outlook switch failed with exception."), ex, TraceEventType.Error, 7575757);
                        }
                    }
                }

                // Contains plus a count of 1 means the scope list is exactly "Switch Profile", so
                // there is nothing to migrate before the switch.
                if (noopMigration && (migrationConfig.Scopes.Count == 1))
                {
                    ClientAppLogging.Log("SwitchProfile only - no non-data scopes", TraceEventType.Verbose);
                }
                else if (isNoSourceProfile)
                {
                    ClientAppLogging.Log("No source profile; skip non-data scopes.", TraceEventType.Verbose);
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Begin non-data scopes."), TraceEventType.Verbose);
                    // Runs while the source profile is still the one in use. progressCount goes by
                    // ref, so the stage numbers used below continue after any this method
                    // consumed.
                    MigrateNonDataScopesPriorToReopeningOutlook(cmd.MigrationSettings.ConfigurationSettings, migrationConfig, true, false, sourceProfileName, sourceStoreName, UserName365, Password365, detailedMigrationResults, openOutlookHidden, cms, issues, sb, emailDataBeforeMigration, ref progressCount);
                    ClientAppLogging.Log(string.Format("Completed non-data scopes."), TraceEventType.Verbose);
                }

                if (noopMigration)
                {
                    // Delete any autodiscover cache information because otherwise the ost file may to point to the wrong exchange server.
                    OutlookFileManagement.DeleteAutodiscoverFiles(false, cfs.EmailAddress365);
                }

                string targetProfileName = migrationConfig.DestinationProfile;

                // Open Address Book while offline to flush out any errors if the user's address book is all jumbled up with legacy email addresses which cause errors.  
                if (cfs.CheckAddressBookForLegacyAddressesDuringOutlookClosed && !OutlookProcess.isOutlookOpen())
                {
                    int countThis = progressCount++;

                    if (showMoreDetailedProgress == true)
                        UpdateProgress(Resources.UpdateProgress_Checking_Offline_Address_Book_for_Legacy_Addresses, 0, countThis, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                    ClearOABIfItContainsLegacyAddresses(UserName365, Password365, autoDiscoverUrl365, targetProfileName);
                    if (showMoreDetailedProgress == true)
                        UpdateProgress(Resources.UpdateProgress_Checking_Offline_Address_Book_for_Legacy_Addresses, 1, countThis, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                }

                // Connection mode will auto-switch to disconnected when the mailbox is closed - first set the cache mode to temp to accelerate the migration (to a synch that can generally occur in the foreground)
                rdoExchangeConnectionMode ExchangeConnectionMode = rdoExchangeConnectionMode.olDisconnected;

                // The stage number is taken even when reconfigureOutlook is false, so the
                // numbering does not depend on the switch scope.
                int countClose = progressCount++;

                // Close outlook and reopen in target profile
                if (reconfigureOutlook)
                {
                    // Note: This represents the realistic use case where Outlook is open and the user is closing it
                    // If we discover Autodiscover takes too long to get the mailbox size, fewer issues with shutting down and reopening Outlook
                    UpdateProgress(Resources.UpdateProgress_Closing_Outlook_now, 0, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);

                    // Workaround sequence: cache mode is first set off, Outlook is closed and
                    // reopened in the destination profile, and only then is the configured cache
                    // mode applied. It runs only when the setting asks for it and the final cache
                    // mode is on.
                    if (cfs.AvoidTemporaryMailboxDialog && cacheModeConfig == true)
                    {
                        SetCacheModeToValue(migrationConfig, UserName365, Password365, false, countClose, .1);

                        ClientAppLogging.Log("Close and reopen Outlook (prior to setting final Cache Mode) to avoid temporary mailbox dialog", TraceEventType.Verbose);
                        if (OutlookProcess.isOutlookOpen())
                        {
                            // After a successful close, the code waits 3 seconds and checks again.
                            // If Outlook is still running, it asks the user to close it, waits a
                            // fixed minute and then moves on whether or not Outlook closed.
                            if (OutlookProcess.CloseOutlook(true, 60, 3))
                            {
                                System.Threading.Thread.Sleep(3000);

                                if (OutlookProcess.isOutlookOpen())
                                {
                                    UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, .01, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                    System.Threading.Thread.Sleep(60000); // 1 minute
                                    UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(20000); // as part of this we know Outlook is being asked to connect - so give it a little time: presumably exceptions with cloud are slower
                                }
                            }
                        }
                        // If Outlook is still running here, no reopen is attempted and the
                        // workaround continues straight to the version check.
                        if (!OutlookProcess.isOutlookOpen())
                        {
                            UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, .03, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            if (!OutlookProcess.openOutlook(true, cfs.ProfileName))
                            {
                                UpdateProgress(Resources.UpdateProgress_Continuing_without_Outlook, .04, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                            else
                            {
                                UpdateProgress(Resources.UpdateProgress_Pausing_for_Outlook_to_connect_with_Office_365, .05, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                System.Threading.Thread.Sleep(20000); // as part of this we know Outlook is being asked to connect - so give it a little time: presumably exceptions with cloud are slower
                                UpdateProgress(Resources.UpdateProgress_Outlook_reopened, .06, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                        }

                        // When the version string read through Redemption starts with "16", the
                        // profile check is skipped. A false result from IsProfileOpenInOutlook
                        // continues silently as well.
                        if (GetOutlookVersionThroughRedemption().StartsWith("16"))
                        {
                            // Outlook 2016 has less capability for verifying Outlook against the targeted profile
                        }
                        else if (IsProfileOpenInOutlook(cfs.ProfileName, ref ExchangeConnectionMode))
                        {
                            UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_new_profile, .07, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            ClientAppLogging.Log(string.Format("Verified that Outlook is open in new profile '{0}'. Mode is {1}", cfs.ProfileName, ExchangeConnectionMode.ToString()), TraceEventType.Verbose);
                        }
                    }



                    // Applies the configured cache mode on both paths before the final close.
                    SetCacheModeToValue(migrationConfig, UserName365, Password365, cacheModeConfig, countClose, .08);

                    if (OutlookProcess.isOutlookOpen())
                    {
                        UpdateProgress(Resources.UpdateProgress_Closing_Outlook_now, .09, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        // Same close, wait and prompt pattern as above, except the first argument
                        // comes from KillOutlookIfItDoesNotClose instead of being fixed to true.
                        if (OutlookProcess.CloseOutlook(cfs.KillOutlookIfItDoesNotClose, 60, 3))
                        {
                            System.Threading.Thread.Sleep(3000);

                            if (OutlookProcess.isOutlookOpen())
                            {
                                UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, .1, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                System.Threading.Thread.Sleep(60000); // 1 minute
                                UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(20000); // as part of this we know Outlook is being asked to connect - so give it a little time: presumably exceptions with cloud are slower
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("Outlook is not running when preparing to switch", TraceEventType.Verbose);
                    }

                    // Set even when Outlook was not running or did not close. From here on, a
                    // failure is reported through the "profile switched" branch of the catch
                    // block.
                    closedOutlook = true;

                    double progressValue = 0.1; // 10%

                    // If Outlook is still open, the OST rename, the reopen and the OST wait are
                    // all skipped and only a log line is written.
                    if (!OutlookProcess.isOutlookOpen())
                    {
                        // Complete the workaround for the OST rename by renaming OST before the profile switches, if required
                        if (cfs.OSTFileRename)
                        {
                            OutlookFileManagement.RenameOstFiles(cfs.SourceEmailAddress);
                        }

                        // The ceiling of 0.95 keeps this sequence below 1. This step moves the bar
                        // from 0.1 to 0.15.
                        progressValue = Math.Min(0.95, progressValue + 0.05);
                        UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        ClientAppLogging.Log("Opening Outlook - normal", TraceEventType.Verbose);
                        // Captured before Outlook is started so IsNewOstFilePresent can judge OST
                        // files against the moment of the switch.
                        DateTime timeBeforeSwitchUtc = DateTime.UtcNow;
                        if (!OutlookProcess.openOutlook(false, cfs.ProfileName))
                        {
                            progressValue = Math.Min(0.95, progressValue + 0.05);
                            UpdateProgress(Resources.UpdateProgress_Continuing_without_Outlook, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        }
                        else
                        {
                            bool isNewOstPresent = false;
                            /// This could take a while because Exchange is being connected to according to the settings at the destination - so delay and check back
                            int maxWaitForNewOstFileMilliseconds = 600000; // ten minutes
                            int sleepTime = 20000;  // Sleeping at least as long before checks the file date. 
                            progressValue = Math.Min(0.95, progressValue + 0.05);
                            // The loop ends when a new OST appears, when the ten minutes run out,
                            // or when Outlook is no longer running.
                            while (!isNewOstPresent && maxWaitForNewOstFileMilliseconds > 0)
                            {
                                System.Threading.Thread.Sleep(sleepTime);
                                maxWaitForNewOstFileMilliseconds -= sleepTime;

                                if (OutlookFileManagement.IsNewOstFilePresent(cfs.EmailAddress365, cfs.ProfileName, timeBeforeSwitchUtc))
                                {
                                    isNewOstPresent = true;
                                    progressValue = Math.Min(0.95, progressValue + 0.05);
                                    UpdateProgress(Resources.UpdateProgress_Outlook_reopened, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                    break;
                                }

                                progressValue = Math.Min(0.95, progressValue + 0.05);
                                UpdateProgress(Resources.UpdateProgress_Pausing_for_Outlook_to_connect_with_Office_365, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);

                                // detect whether the user cancelled outlook to stop forcing outlook to open in the meantime
                                if (!OutlookProcess.isOutlookOpen()) break;
                            }
                            // There are three outcomes: Outlook closed, reported as continuing
                            // without Outlook; still open but no new OST seen, reported as
                            // reopened with a trailing "*"; OST found, reported as reopened.
                            if (!isNewOstPresent)
                            {
                                if (!OutlookProcess.isOutlookOpen())
                                {
                                    progressValue = Math.Min(0.95, progressValue + 0.05);
                                    UpdateProgress(Resources.UpdateProgress_Continuing_without_Outlook, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                }
                                else
                                {
                                    progressValue = Math.Min(0.95, progressValue + 0.05);
                                    UpdateProgress(Resources.UpdateProgress_Outlook_reopened + "*", progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true); // We're continuing, even though we didn't see the file update within the wait period
                                }
                            }
                            else
                            {
                                progressValue = Math.Min(0.95, progressValue + 0.05);
                                UpdateProgress(Resources.UpdateProgress_Outlook_reopened, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("Outlook was unexpectedly open when we were ready to open it - OST Files did not get renamed", TraceEventType.Verbose);
                    }

                    // Verify in a new Outlook session using the Redemption library the profile is open
                    string activeProfileName = String.Empty;
                    // A false return means the active profile could not be determined. It is only
                    // logged, and progress stays at its last value.
                    bool areProfilesActive = GetActiveProfileFromOutlookSession(out activeProfileName);
                    if (areProfilesActive)
                    {
                        // The names are compared with ordinal, case-sensitive string equality. A
                        // mismatch closes Outlook and reports -1 whichever way the close goes, and
                        // the migration still proceeds to the data scopes.
                        if (activeProfileName == cfs.ProfileName)
                        {
                            UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_new_profile, 1, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            ClientAppLogging.Log(string.Format("Verified that Outlook is open in new profile '{0}'.", cfs.ProfileName), TraceEventType.Verbose);
                        }
                        else
                        {
                            progressValue = Math.Min(0.95, progressValue + 0.05);
                            UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_wrong_profile, progressValue, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            ClientAppLogging.Log(string.Format("Determined that Outlook is open in wrong profile '{0}'", activeProfileName), TraceEventType.Verbose);
                            if (OutlookProcess.CloseOutlook(cfs.KillOutlookIfItDoesNotClose, 60, 3))
                            {
                                UpdateProgress(Resources.UpdateProgress_Continuing_migration_without_Outlook_open, -1, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                            else
                            {
                                UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_wrong_profile, -1, countClose, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Unable to determine whether Outlook opened in the target profile '{0}'", cfs.ProfileName), TraceEventType.Verbose);
                    }
                }

                // Becomes false only when data scopes were in scope and the store migration did
                // not complete, so a run with only the signature scope counts as completed.
                bool migrationCompleted = true;

                if (noopMigration && (migrationConfig.Scopes.Count == 1))
                {
                    ClientAppLogging.Log("SwitchProfile only - skip data scopes", TraceEventType.Verbose);
                }
                else if (isNoSourceProfile)
                {
                    // Records "N/A" so the statistics show that no source mailbox was read.
                    cms.SourceMailboxType = "N/A";

                    ClientAppLogging.Log("No source profile; skip data scopes and signature.", TraceEventType.Verbose);
                }
                else if (IsAnyDataInScope(migrationConfig) || migrationConfig.Scopes.Contains("Signature Settings"))
                {
                    ClientAppLogging.Log(string.Format("Begin data scopes."), TraceEventType.Verbose);
                    // Also runs when only the signature scope is selected. It receives the same
                    // persisted email data and progressCount, and it sets
                    // cms.StoreMigrationCompleted, which is checked next.
                    MigratePostOutlookReopened(cmd.MigrationSettings.ConfigurationSettings, migrationConfig, false, cmd.MigrationSettings.ConfigurationSettings.UseExistingSessionOnDestination, sourceProfileName, sourceStoreName, UserName365, Password365, detailedMigrationResults, openOutlookHidden, cms, issues, sb, emailDataBeforeMigration, ref progressCount);

                    if (IsAnyDataInScope(migrationConfig) && !cms.StoreMigrationCompleted)
                    {
                        migrationCompleted = false;
                    }
                    ClientAppLogging.Log(string.Format("Completed post outlook reopened."), TraceEventType.Verbose);
                }
                else
                {
                    ClientAppLogging.Log("No data scopes or signature settings.", TraceEventType.Verbose);
                }

                // The statistics are put at the front of the trace before it is cut to
                // AppSettings.MaxSOAPStringBytes characters, so if anything is lost it is the end
                // of the trace. For example, with a limit of 8000, a 10000-character result keeps
                // characters 0 to 7999.
                StringBuilder sbTrace = new StringBuilder(cms.MR.TRACE_Migration);
                cms.MigrationEndTime = DateTime.UtcNow;
                sbTrace.Insert(0, cms.PrintStatistics());
                // Truncate the trace data to the upper limit represented as a soap message
                cms.MR.TRACE_Migration = sbTrace.ToString(0, Math.Min(sbTrace.Length, AppSettings.MaxSOAPStringBytes));

                // The final update carries both the migration record and the detailed results.
                MigrationUpdate statistics = new MigrationUpdate("Final Migration Update", migrationUpdateMarkEnum.final, cms.MR, detailedMigrationResults);
                _clientOperations.SendMigrationUpdate(statistics);

                // Both branches report success to TriggerMigrationComplete and use the same
                // milestone; they differ only in the progress text shown.
                if (migrationCompleted)
                {
                    UpdateProgress(Resources.UpdateProgress_Migration_Completed, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, noopMigration);
                    TriggerMigrationComplete(true, detailedMigrationResults, noopMigration, cms);
                }
                else
                {
                    UpdateProgress(Resources.UpdateProgress_Migration_Completed_With_Errors, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, noopMigration); // Completes at 100% even though only a subset of the scopes may have migrated
                    TriggerMigrationComplete(true, detailedMigrationResults, noopMigration, cms);
                }

                // The issue report is sent after completion has been triggered, and only if a note
                // was added during the run.
                if (issues.HasIssues())
                {
                    _clientOperations.SendIssueReport(issues);
                }
            }
            catch (Exception x)
            {
                String msg = "Exception while attempting to migrate to new profile. " + x.ToString();
                ClientAppLogging.Log(msg, x, TraceEventType.Error, 2000399);

                try
                {
                    // If configuration was never built, every scope is marked failed; otherwise
                    // only the scopes not completed get a failure entry. Errors here are logged so
                    // they do not hide the original exception.
                    if (migrationConfig == null || migrationConfig.Scopes == null)
                    {
                        AddFailedResultForAllScopes(detailedMigrationResults);
                    }
                    else
                    {
                        AddFailedResultForItemsInScopeNotCompleted(migrationConfig, detailedMigrationResults);
                    }
                }
                catch (Exception x2)
                {
                    ClientAppLogging.Log("Exception while adding exception to detailed migration results", x2, TraceEventType.Error, 2000399);
                }

                // Branch order matters. A switched profile is reported as complete with a Major
                // issue. Missing configuration is a failure. A run without the switch scope is
                // reported as complete. A switch that never reached closing Outlook is a failure.
                // The non-short-circuit & gives the same result as && for these two plain flags.
                if (reconfigureOutlook & closedOutlook)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, noopMigration);

                    // migrationConfig is non-null here, because reconfigureOutlook is only set
                    // after configuration is built.
                    msg = string.Format("Exception while attempting to migrate to new profile. Profile switched to {0} and customer told that the migration was complete, but some scopes may not have been attempted due to an exception. {1}", migrationConfig.DestinationProfile, x.ToString());
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);
                    MigrationUpdate statistics = new MigrationUpdate("Final Migration Update - Exception after switch", migrationUpdateMarkEnum.final, cms.MR, detailedMigrationResults);
                    _clientOperations.SendMigrationUpdate(statistics);

                    TriggerMigrationComplete(true, detailedMigrationResults, noopMigration, cms);

                    IssueReport issues = new IssueReport("Migration Issue Report: Profile Switched, but did not complete.");
                    issues.AddIssue(msg, InterventionLevelEnum.Major);
                    _clientOperations.SendIssueReport(issues);
                }
                else if (migrationConfig == null || migrationConfig.Scopes == null)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Your_migration_encountered_errors_in_loading_the_migration_configuration_data_, false, noopMigration);

                    UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);
                    MigrationUpdate statistics = new MigrationUpdate("Final Migration Update - No Configuration", migrationUpdateMarkEnum.final, cms.MR, detailedMigrationResults);
                    _clientOperations.SendMigrationUpdate(statistics);

                    // Reports failure and passes null instead of the statistics object.
                    TriggerMigrationComplete(false, detailedMigrationResults, noopMigration, null);

                    IssueReport issues = new IssueReport("Migration Issue Report - missing configuration");
                    issues.AddIssue(msg, InterventionLevelEnum.Major);
                    _clientOperations.SendIssueReport(issues);
                }
                else if (!noopMigration)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, noopMigration);

                    msg = string.Format("Exception while attempting to migrate to new profile. This inhibited the completion of the selected scopes for migration to {0}. {1}", migrationConfig.DestinationProfile, x.ToString());
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);
                    MigrationUpdate statistics = new MigrationUpdate("Final Migration Update - Exception without switch scope", migrationUpdateMarkEnum.final, cms.MR, detailedMigrationResults);
                    _clientOperations.SendMigrationUpdate(statistics);

                    TriggerMigrationComplete(true, detailedMigrationResults, noopMigration, cms);

                    IssueReport issues = new IssueReport("Migration Issue Report for non-switch scopes not completed");
                    issues.AddIssue(msg, InterventionLevelEnum.Major);
                    _clientOperations.SendIssueReport(issues);

                }
                else
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Your_migration_encountered_errors_, false, noopMigration);

                    msg = string.Format("Exception while attempting to migrate to new profile. This inhibited the completion of the migration to {0}. {1}", migrationConfig.DestinationProfile, x.ToString());
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);
                    MigrationUpdate statistics = new MigrationUpdate("Final Migration Update - Exception prior to switch", migrationUpdateMarkEnum.final, cms.MR, detailedMigrationResults);
                    _clientOperations.SendMigrationUpdate(statistics);

                    // Failure before the switch: completion is reported as false, no statistics
                    // are passed, and the issue is added without an explicit intervention level.
                    TriggerMigrationComplete(false, detailedMigrationResults, noopMigration, null);

                    IssueReport issues = new IssueReport("Migration Issue Report for migration/switch not completed");
                    issues.AddIssue(msg);
                    _clientOperations.SendIssueReport(issues);

                }
            }
            finally
            {
                // Runs after both the success and the failure paths; the flag is reset after
                // stopping so the stop call is made once.
                if (startedWindowsAutomationLoop)
                {
                    StopWindowsAutomationLoop(true);
                    startedWindowsAutomationLoop = false;
                }
                // cms is logged on every exit, including failures before configuration was built,
                // when it holds only the start time and an empty scope.
                ClientAppLogging.Log(cms.ToString());
            }
            // The same instance passed in is returned, now carrying the scope results and any
            // failure entries.
            return detailedMigrationResults;
        }
    }
}
