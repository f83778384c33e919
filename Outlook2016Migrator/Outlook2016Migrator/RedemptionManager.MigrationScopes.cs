/*
 * Runs one complete migration pass against Outlook through Redemption and returns the caller's
 * DetailedResults after filling it in. It sets the UI culture, builds a Configuration from the
 * first store's settings and sends an initial update. It then starts the dialog automation loop,
 * checks the profiles and captures signature and autocomplete data once into a persisted store.
 * Next it closes Outlook and reopens it in the destination profile, runs the data scopes through
 * MigratePostOutlookReopened, and sends the final update and any issue report. Any exception is
 * routed to one of four failure paths chosen by whether the profile switch was in scope, and the
 * finally block stops the automation loop only if it was started.
 */
using Common;
using GALLANIX.Common.Types;
using MigrationEngine;
using Redemption;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        /// Returns the same DetailedResults instance it was given, filled in on success or marked
        /// failed in the catch block; exceptions from the main body are logged and reported instead
        /// of being thrown to the caller.
        /// </summary>
        public DetailedResults PerformMigrationScopes(ConfigurationSettings settings, DetailedResults detailedMigrationResults)
        {
            try
            {
                // When migrationCulture is set, it is applied to the thread and to Resources so
                // that every progress and milestone string looked up afterwards comes out in that
                // language; otherwise the thread's existing UI culture is kept and only logged.
                if (migrationCulture != null)
                {
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;
                    Resources.Culture = migrationCulture;
                    ClientAppLogging.Log(String.Format("MigrationEngine Culture set to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
            }
            catch (CultureNotFoundException cnfex)
            {
                // On CultureNotFoundException the error is logged and the run carries on in
                // whatever UI culture the thread already has.
                ClientAppLogging.Log(String.Format("MigrationEngine Unable to instantiate culture {0}", cnfex.InvalidCultureName), cnfex, TraceEventType.Error);
                ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
            }
            // Declared outside the try so the catch block can tell from a null config that the
            // failure happened before the configuration was built, and pick the matching failure
            // path.
            Configuration config = null;
            UpdateMilestones(Resources.UpdateProgress_Progress_, false, false);
            // The statistics object is created before the try so the catch and finally blocks can
            // always read it; the start time is taken in UTC here and the end time is set just
            // before the final update.
            var mStats = new ClientMigrationStatistics();
            mStats.MigrationStartTime = DateTime.UtcNow;
            mStats.MigrationScope = "";
            // Both flags feed the choice of failure path in the catch block, so they are declared
            // outside the try.
            bool sysTrayRegKeyDeleted = false;
            bool switchProfile = false;
            // Set to true just before the automation loop is started, so the finally block knows
            // whether StopWindowsAutomationLoop has to be called.
            bool loopStarted = false;

            bool suppressOutlookOpenAppointments = false;
            // Counts as locked when either the desktop is locked or the screen saver is running;
            // here the value is only logged.
            bool desktopLocked = _sharedOperations.DesktopIsLocked() || _sharedOperations.ScreenSaverIsActive();
            if (desktopLocked)
            {
                ClientAppLogging.Log("Migration starting with desktop locked", TraceEventType.Verbose, 0);
            }
            DateTime outlookStartTime = DateTime.Now;
            int outlookProcessId = -1;
            // Takes a snapshot of any running Outlook process and its id; after the reopen step
            // the id is compared with the process running then, to tell whether Outlook was really
            // restarted. An id of -1 means Outlook was not running at the start.
            Process outlookProcess = Process.GetProcessesByName("Outlook").FirstOrDefault();
            if (outlookProcess == null)
            {
                ClientAppLogging.Log("Outlook was not running on migration start", TraceEventType.Transfer, 0);
            }
            else
            {
                outlookProcessId = outlookProcess.Id;
                ClientAppLogging.Log($"Outlook is running on migration start since {outlookProcess.StartTime} process id: {outlookProcessId} ", TraceEventType.Transfer, 0);
            }
            // Progress bar numbers are handed out in order: idxMigTask1 gets 1,
            // capturedEmailDataBar gets 2 and nextMigrationBar is left at 3, ready for the next
            // step to take.
            int nextMigrationBar = 1;
            int idxMigTask1 = nextMigrationBar++;
            int capturedEmailDataBar = nextMigrationBar++;
            try
            {
                RDOSession session = RedemptionLoader.new_RDOSession();
                IssueReport report = new IssueReport("Review Migration Issue(s)", false);
                if (showMoreDetailedProgress) UpdateProgress(Resources.UpdateProgress_Retrieving_Profile_and_Configuration_Settings, 0, idxMigTask1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                // Only the first store entry is read, so StoreSettings must contain at least one
                // entry or this line throws and the catch block takes over with config still null.
                var migrationStore = settings.StoreSettings[0];
                var uid365 = settings.UserName365;
                var pass365 = settings.Password365;
                var endpoint365 = settings.AutodiscoverEndpoint365;
                string sourceProfileName = settings.SourceProfileName;
                string sourceStoreName = settings.SourceStoreName;
                // Treats an empty profile name, or the literal "N/A", as having no source profile;
                // this skips the email-data capture and, later on, all the data scopes.
                bool noSourceProfile = string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A";
                mStats.SourceProfileName = sourceProfileName;
                mStats.SourceStoreName = sourceStoreName;

                // DestinationProfile comes from settings.ProfileName, which is the same value the
                // reopen step later checks against. The scope list is copied, so changes to it
                // here do not touch the store settings.
                config = new Configuration
                {
                    DestinationProfile = settings.ProfileName,
                    MaxStoreSize = Int32.MaxValue,
                    Scopes = new List<string>(migrationStore.Scopes),
                    HistoricAppointmentDateThreshold = migrationStore.HistoricAppointmentDateThreshold,
                    HistoricMailDateThreshold = migrationStore.HistoricMailDateThreshold,
                    MigratedMailSizeCutoff_KB = migrationStore.MigratedMailSizeCutoff_KB,
                    SourceStoreId = migrationStore.StoreID
                };
                if (config == null)
                {
                    ClientAppLogging.Log("Configuration could not be constructed as defined during migration.", TraceEventType.Error, 2000301);
                    throw new System.Exception("Migration can not be completed due to an invalid configuration parameter.");
                }
                // Copies the thresholds and the comma-joined scope list into the statistics, so
                // they appear in the trace and in the final update.
                mStats.HistoricAppointmentDateThreshold = config.HistoricAppointmentDateThreshold;
                mStats.HistoricMailDateThreshold = config.HistoricMailDateThreshold;
                mStats.MigratedMailSizeCutoff_KB = config.MigratedMailSizeCutoff_KB;
                mStats.MigrationScope = String.Join(",", config.Scopes);

                // Scope names are matched exactly, with case, against the list from the store
                // settings.
                switchProfile = (config.Scopes.Contains("Switch Profile"));
                bool hasScopesPriorToProfileSwitch = true;
                bool showBlockedItems = !settings.CacheModeOff;

                // The initial update is sent before the dialog automation loop starts and before
                // any profile or Outlook changes are made.
                var mu1 = new MigrationUpdate("Initial Migration Update", migrationUpdateMarkEnum.initial, mStats.MR);
                _communications.SendMigrationUpdate(mu1);

                loopStarted = true;

                OutlookDialogHandling.StartWindowsAutomationLoop(settings, _eventDispatcher, _automationHelper, _communications, _dialogSearchHelper);

                // Only thresholds that have a value are logged. The same builder is later passed
                // on to MigratePostOutlookReopened, which can add to it.
                StringBuilder config_sb = new StringBuilder();
                config_sb.AppendLine("Starting Migration");
                if (config.HistoricAppointmentDateThreshold.HasValue)
                {
                    config_sb.AppendLine($"HistoricAppointmentDateThreshold = {config.HistoricAppointmentDateThreshold}");
                }
                if (config.HistoricMailDateThreshold.HasValue)
                {
                    config_sb.AppendLine($"HistoricMailDateThreshold = {config.HistoricMailDateThreshold}");
                }
                if (config.MigratedMailSizeCutoff_KB.HasValue)
                {
                    config_sb.AppendLine($"MigratedMailSizeCutoff_KB = {config.MigratedMailSizeCutoff_KB}");
                }
                config_sb.AppendLine($"Scope = {String.Join(",", config.Scopes)}");

                ClientAppLogging.Log(config_sb.ToString(), TraceEventType.Verbose, 0);

                // Creates the profile collection from ProfManClassType through Activator and casts
                // it to ProfMan.Profiles.
                ProfMan.Profiles redemptionProfiles = (ProfMan.Profiles)Activator.CreateInstance(ProfManClassType);
                StringBuilder profileLog = new StringBuilder();
                // Appends a listing of every profile to profileLog and returns whether the named
                // source profile was among them. When it is missing, both the warning and the full
                // listing go into the issue report.
                var foundDesiredSource = _redemptionHelper.AppendListOfProfiles(redemptionProfiles, profileLog, true, sourceProfileName, null);
                if (!foundDesiredSource)
                {
                    var msg = $"Warning: The source profile '{sourceProfileName}' is missing.";
                    ClientAppLogging.Log(msg, TraceEventType.Warning, 0);
                    report.AddIssue(msg);
                    report.AddIssue(profileLog.ToString());
                }
                // Only when the switch scope is present, the loop looks for the destination
                // profile by a case-insensitive name match and passes it to
                // CutContabServiceFromProfiles. Indices run from 1 through Count, the 1-based
                // indexing this collection is read with here.
                if (switchProfile & hasScopesPriorToProfileSwitch)
                {
                    for (int i = 1; i <= redemptionProfiles.Count; i++)
                    {
                        ProfMan.Profile currentProfile = redemptionProfiles[i];
                        string redemptionProfileName = currentProfile.Name;
                        if (redemptionProfileName.Equals(config.DestinationProfile, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _redemptionHelper.CutContabServiceFromProfiles(currentProfile, profileLog);
                        }
                    }
                }

                if (showMoreDetailedProgress) UpdateProgress(Resources.UpdateProgress_Retrieving_Profile_and_Configuration_Settings, 1, idxMigTask1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                ClientAppLogging.Log(profileLog.ToString(), TraceEventType.Verbose, 0);

                // The persisted email data is loaded for every run, whether or not it gets
                // recaptured, because it is passed on to MigratePostOutlookReopened later.
                EmailData emailDataPersisted = PersistedClientData.GetEmailData();
                if (config.Scopes.Contains("AutoComplete Data") || config.Scopes.Contains("Signature Settings"))
                {
                    // A capture counts as already done only when all four checks hold: it has a
                    // timestamp, it has no signature or autocomplete error, and it holds at least
                    // one autocomplete item. If any one fails, for example zero autocomplete
                    // items, the capture is tried again unless there is no source profile.
                    if (emailDataPersisted.EmailDataCapturedAt > DateTime.MinValue
                        && string.IsNullOrEmpty(emailDataPersisted.AutocompleteErrorReason)
                        && string.IsNullOrEmpty(emailDataPersisted.SignatureErrorReason)
                        && emailDataPersisted.AutocompleteItems.Count > 0)
                    {
                        string msg = $"Signature and autocomplete were captured previously at {emailDataPersisted.EmailDataCapturedAt:yyyyMMddHHmm} UTC and will not be recaptured.";
                        ClientAppLogging.Log(msg, TraceEventType.Information, 0);
                        report.AddIssue(msg);
                    }
                    else if (noSourceProfile)
                    {
                        string msg = $"No need to capture signature or autocomplete without source profile.";
                        ClientAppLogging.Log(msg, TraceEventType.Information, 0);
                        report.AddIssue(msg);
                    }
                    else
                    {
                        string msg = $"Signature and autocomplete will be captured now (first time).";
                        ClientAppLogging.Log(msg, TraceEventType.Warning, 0);

                        try
                        {
                            EmailData emailDataCaptured = new EmailData();
                            bool saveResults = false;
                            bool captureSignature = config.Scopes.Contains("Signature Settings");
                            bool captureAutosuggest = config.Scopes.Contains("AutoComplete Data");
                            string whyNot = "";
                            // CaptureEmailData fills emailDataCaptured, reports a failure reason
                            // through whyNot and returns whether the capture was error-free. That
                            // result is used only to decide what happens to the autocomplete data
                            // below.
                            bool piErrorFree = CaptureEmailData(sourceProfileName, emailDataCaptured, capturedEmailDataBar, ref whyNot, captureAutosuggest, captureSignature);
                            if (captureSignature)
                            {
                                // Signature merge: when the new capture has an error and did not
                                // get the default signatures, the error is stored only if the
                                // persisted data has no signatures and no earlier error. A good
                                // earlier capture, or the first recorded error, is therefore never
                                // overwritten by a later failure.
                                if (!string.IsNullOrEmpty(emailDataCaptured.SignatureErrorReason))
                                {
                                    if (emailDataCaptured.DefaultSignaturesCaptured != true)
                                    {
                                        if (string.IsNullOrEmpty(emailDataPersisted.DefaultSignatureNew) && string.IsNullOrEmpty(emailDataPersisted.DefaultSignatureReply) && string.IsNullOrEmpty(emailDataPersisted.SignatureErrorReason))
                                        {
                                            emailDataPersisted.SignatureErrorReason = emailDataCaptured.SignatureErrorReason;
                                            emailDataPersisted.DefaultSignaturesCaptured = false;
                                            saveResults = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // On a clean signature capture the error is cleared and the
                                    // data is marked captured. Each default signature is copied
                                    // only when the new capture holds text for it, so an empty
                                    // result keeps the earlier persisted signature.
                                    emailDataPersisted.SignatureErrorReason = string.Empty;
                                    emailDataPersisted.DefaultSignaturesCaptured = true;
                                    saveResults = true;
                                    if (!string.IsNullOrEmpty(emailDataCaptured.DefaultSignatureNew))
                                    {
                                        emailDataPersisted.DefaultSignatureNew = emailDataCaptured.DefaultSignatureNew;
                                        ClientAppLogging.Log($"Capture of DefaultSignatureNew prior to outlook switch succeeded", TraceEventType.Verbose, 0);
                                    }
                                    if (!string.IsNullOrEmpty(emailDataCaptured.DefaultSignatureReply))
                                    {
                                        emailDataPersisted.DefaultSignatureReply = emailDataCaptured.DefaultSignatureReply;
                                        ClientAppLogging.Log($"Capture of DefaultSignatureReply prior to outlook switch succeeded", TraceEventType.Verbose, 0);
                                    }
                                }
                            }
                            if (captureAutosuggest)
                            {
                                if (piErrorFree)
                                {
                                    // The persisted autocomplete list is replaced only when the
                                    // new capture has at least as many items. For example, 40
                                    // items stored and 35 captured keeps the 40, while 40 stored
                                    // and 40 captured takes the new list along with its error
                                    // reason.
                                    if (emailDataCaptured.AutocompleteItems.Count >= emailDataPersisted.AutocompleteItems.Count)
                                    {
                                        emailDataPersisted.AutocompleteItems = emailDataCaptured.AutocompleteItems;
                                        emailDataPersisted.AutocompleteErrorReason = emailDataCaptured.AutocompleteErrorReason;
                                        saveResults = true;
                                        ClientAppLogging.Log($"Capture of autocomplete data succeeded and has {emailDataCaptured.AutocompleteItems.Count} items (previously: {emailDataPersisted.AutocompleteItems.Count}).", TraceEventType.Verbose, 0);
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log($"Capture of autocomplete data succeeded and but doesn't have any more items: {emailDataCaptured.AutocompleteItems.Count} than were previously captured: {emailDataPersisted.AutocompleteItems.Count}).", TraceEventType.Verbose, 0);
                                    }
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Capture of autocomplete data prior to outlook switch failed: {whyNot}", TraceEventType.Verbose, 0);

                                    // After a failed capture, the new error reason is stored only
                                    // when nothing useful is persisted yet: no items and no
                                    // earlier reason.
                                    if (emailDataPersisted.AutocompleteItems.Count == 0 && string.IsNullOrEmpty(emailDataPersisted.AutocompleteErrorReason) && !string.IsNullOrEmpty(emailDataCaptured.AutocompleteErrorReason))
                                    {//see if we can save the reason for the autocomplete failure so that we don't try again.
                                        emailDataPersisted.AutocompleteErrorReason = emailDataCaptured.AutocompleteErrorReason;
                                        saveResults = true;
                                    }
                                }
                            }
                            // The data is saved only when one of the merge branches above changed
                            // it. The UTC timestamp written here is the one the already-captured
                            // check compares against DateTime.MinValue on the next run.
                            if (saveResults)
                            {
                                emailDataPersisted.EmailDataCapturedAt = DateTime.UtcNow;
                                emailDataPersisted.SaveDataToFile();
                                ClientAppLogging.Log($"Completed saving email data prior to outlook switch.", TraceEventType.Verbose, 0);
                            }
                        }
                        catch (System.Exception ex)
                        {// we don't want this to break future migrations
                            ClientAppLogging.Log($"Capture of email data prior to outlook switch failed with exception.", ex, TraceEventType.Error);
                        }
                    }
                }

                // Stays false in this method and is passed unchanged to
                // MigratePostOutlookReopened.
                var forceOutlookOpen = false;
                if (switchProfile)
                {
                    // Autodiscover files for the Office 365 address are deleted only when the
                    // switch scope is present, before Outlook is closed and reopened.
                    OutlookFileManagement.DeleteAutodiscoverFiles(false, settings.EmailAddress365);
                }
                var actualDestinationProfile = config.DestinationProfile;
                // The offline address book is checked for legacy addresses only when the setting
                // is on and Outlook is already closed. Its progress bar is capturedEmailDataBar +
                // 1, which is 3 here.
                if (settings.CheckAddressBookForLegacyAddressesDuringOutlookClosed && !OutlookProcess.isOutlookOpen())
                {
                    var offlineAddressBookMigrationBar = capturedEmailDataBar + 1;
                    if (showMoreDetailedProgress) UpdateProgress(Resources.UpdateProgress_Checking_Offline_Address_Book_for_Legacy_Addresses, 0, offlineAddressBookMigrationBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                    ClearOABIfItContainsLegacyAddresses(uid365, pass365, endpoint365, actualDestinationProfile);
                    if (showMoreDetailedProgress) UpdateProgress(Resources.UpdateProgress_Checking_Offline_Address_Book_for_Legacy_Addresses, 1, offlineAddressBookMigrationBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);

                }
                // Takes the next bar number (3 here) for the whole close-and-reopen step, and
                // moves nextMigrationBar on to 4.
                var progressWhileClosingOutlookBar = nextMigrationBar++;
                bool outlookOpenBlockedCover = false;
                if (OutlookProcess.isOutlookOpen())
                {
                    actualDestinationProfile = settings.ProfileName;
                    UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, 0, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);

                    string openOutlookProfileName;
                    // Closing is skipped ("blocked") only when Outlook is reported as not being in
                    // the wrong profile and the name it reports equals the destination profile. An
                    // empty or unknown profile name therefore still leads to Outlook being closed.
                    outlookOpenBlockedCover = !IsOutlookOpenInWrongProfile(session, actualDestinationProfile, progressWhileClosingOutlookBar, 0.01, out openOutlookProfileName) && openOutlookProfileName == actualDestinationProfile;
                    if (outlookOpenBlockedCover)
                    {
                        ClientAppLogging.Log($"Outlook is already open in the profile '{openOutlookProfileName}' Outlook running since: {outlookProcess?.StartTime} with process id {outlookProcess?.Id}", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        UpdateProgress(Resources.UpdateProgress_Closing_Outlook_now, 0.02, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        // Allows up to 60 minutes for Outlook to close and logs every 3 minutes
                        // while waiting; whether it is killed after that depends on
                        // KillOutlookIfItDoesNotClose.
                        int minutesToCloseOutlook = 60;
                        int outlookLoggingInterval = 3;

                        var mec = OutlookProcess.CloseOutlook(settings.KillOutlookIfItDoesNotClose, minutesToCloseOutlook, outlookLoggingInterval);
                        // After a reported close, waits 3 seconds and checks again. If Outlook is
                        // still running, the user is asked to close it and given 60 seconds before
                        // the run goes on; if it is gone, there is a further 20-second pause
                        // before reopening.
                        if (mec)
                        {
                            System.Threading.Thread.Sleep(3000);
                            if (OutlookProcess.isOutlookOpen())
                            {
                                ClientAppLogging.Log("Outlook closed or killed, but it still appears to be running", TraceEventType.Verbose, 0);
                                UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, 0.03, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                System.Threading.Thread.Sleep(60000);
                                UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(20000);
                            }
                        }
                        else
                        {
                            // When the close fails, the user is asked to close Outlook and given
                            // 60 seconds, and then the run goes on whether or not Outlook was
                            // closed.
                            ClientAppLogging.Log($"Outlook could not be closed or killed Outlook running since: {outlookProcess?.StartTime} ", TraceEventType.Verbose, 0);
                            UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, 0.03, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            System.Threading.Thread.Sleep(60000);
                            UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);

                        }
                    }
                }
                else
                {
                    ClientAppLogging.Log("Outlook is not running and did not have to be stopped.", TraceEventType.Verbose, 0);
                }
                // OST files are renamed only when switching profiles with the rename setting on,
                // and only when Outlook is really closed and closing was not skipped.
                if (switchProfile && settings.OSTFileRename && !OutlookProcess.isOutlookOpen() && !outlookOpenBlockedCover)
                {
                    OutlookFileManagement.RenameOstFiles(settings.SourceEmailAddress);
                }
                // When Outlook was already open in the destination profile, the close-and-reopen
                // bar is simply marked complete.
                if (outlookOpenBlockedCover)
                {
                    UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, 1, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                }
                else
                {
                    if (!OutlookProcess.isOutlookOpen())
                    {
                        ClientAppLogging.Log("Outlook is not open - so open it", TraceEventType.Verbose, 0);
                        // This fraction is passed by ref: OpenOutlookWithProgressUpdates may
                        // change it, and the changed value is then handed to the profile check as
                        // its starting progress.
                        double remainingMsForOpening = 0.05;
                        var canOpenOutlook = OpenOutlookWithProgressUpdates(settings, progressWhileClosingOutlookBar, ref remainingMsForOpening);
                        if (canOpenOutlook)
                        {
                            string openOutlookProfileName;
                            var openedInWrongProfile = IsOutlookOpenInWrongProfile(session, settings.ProfileName, progressWhileClosingOutlookBar, remainingMsForOpening, out openOutlookProfileName);
                            // A wrong profile and an undetermined profile name get the same
                            // handling: ask the user to close Outlook, wait 60 seconds and then
                            // carry on. Only an exact match with settings.ProfileName counts as
                            // success.
                            if (openedInWrongProfile)
                            {
                                ClientAppLogging.Log($"Outlook is open in the wrong profile '{openOutlookProfileName}'", TraceEventType.Verbose, 0);
                                UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, -2, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                System.Threading.Thread.Sleep(60000);
                                UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);

                            }
                            else if (openOutlookProfileName != settings.ProfileName)
                            {
                                ClientAppLogging.Log($"Outlook is open, but the profile name cannot be determined ('{openOutlookProfileName}')", TraceEventType.Verbose, 0);
                                UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, -2, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                                System.Threading.Thread.Sleep(60000);
                                UpdateMilestones(Resources.UpdateProgress_Proceding_, false, true);
                            }
                            else
                            {
                                UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, 0, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                            }
                        }
                        else
                        {
                            // If Outlook cannot be opened, the migration carries on without it,
                            // and the progress value -2 is passed as in the other cases where
                            // things did not go as planned.
                            UpdateProgress(Resources.UpdateProgress_Continuing_migration_without_Outlook_open, -2, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        }
                    }
                    else
                    {
                        // Reached when Outlook is still running after a close attempt that was not
                        // skipped; the user is asked to close it and the run waits 60 seconds.
                        UpdateProgress(Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, -2, progressWhileClosingOutlookBar, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        System.Threading.Thread.Sleep(60000);
                    }
                }

                // Applies only when Outlook was running at the start and its close was not
                // skipped. If the process now running has the same id as at the start, Outlook
                // never restarted, and this is logged and added to the issue report.
                if (outlookProcessId != -1)
                {
                    if (!outlookOpenBlockedCover)
                    {//close not blocked
                        outlookProcess = Process.GetProcessesByName("Outlook").FirstOrDefault();
                        if (outlookProcess?.Id == outlookProcessId)
                        {
                            string msg = $"Outlook is still running in source profile and has not been restarted Migration start: {outlookStartTime} Outlook running since: {outlookProcess.StartTime}";
                            ClientAppLogging.Log(msg, TraceEventType.Information, 0);
                            report.AddIssue(msg);
                        }
                    }
                }

                // Starts true and selects the Migration Completed path. It becomes false only when
                // some data scope is in scope and the store migration did not complete, which
                // selects the Completed With Errors path instead.
                bool wasSomethingIncomplete = true;
                // A run whose only scope is the profile switch skips the data scopes entirely, and
                // so does a run with no source profile; in both cases the flag above stays true.
                if (switchProfile && config.Scopes.Count == 1)
                {
                    ClientAppLogging.Log("SwitchProfile only - skip data scopes", TraceEventType.Verbose, 0);
                }
                else if (noSourceProfile)
                {
                    mStats.SourceMailboxType = "N/A";
                    ClientAppLogging.Log("No source profile; skip data scopes and signature.", TraceEventType.Verbose, 0);
                }
                else
                {
                    ClientAppLogging.Log($"Begin post outlook reopened", TraceEventType.Verbose, 0);
                    bool forceImportOLK = settings.UseExistingSessionOnDestination;

                    // Runs the data scopes after Outlook has been reopened. nextMigrationBar is
                    // passed by ref, starting at 4 here, so any bars the method adds keep
                    // numbering on from the close-and-reopen bar.
                    MigratePostOutlookReopened(settings, config, forceOutlookOpen, forceImportOLK, sourceProfileName, sourceStoreName, uid365, pass365, detailedMigrationResults, suppressOutlookOpenAppointments, mStats, report, config_sb, emailDataPersisted, ref nextMigrationBar);
                    if (IsAnyDataInScope(config))
                    {
                        if (!mStats.StoreMigrationCompleted)
                        {
                            wasSomethingIncomplete = false;
                        }
                    }
                    ClientAppLogging.Log($"Completed post outlook reopened.", TraceEventType.Verbose, 0);

                }

                // The printed statistics are put in front of the accumulated trace, and the result
                // is then cut to at most MaxSOAPStringBytes characters. Because the statistics
                // come first they survive the cut, and the end of the trace is what gets dropped:
                // a 150-character result with a cap of 100 keeps only its first 100 characters.
                var migrationTrace = new StringBuilder(mStats.MR.TRACE_Migration);

                mStats.MigrationEndTime = DateTime.UtcNow;
                migrationTrace.Insert(0, mStats.PrintStatistics());
                // Cap TRACE at a length that can be accepted into SOAP
                mStats.MR.TRACE_Migration = migrationTrace.ToString(0, Math.Min(migrationTrace.Length, AppSettings.MaxSOAPStringBytes));

                // The final update carries the trimmed trace together with the detailed results,
                // and it is sent before the completion event fires.
                var mu = new MigrationUpdate("Final Migration Update", migrationUpdateMarkEnum.final, mStats.MR, detailedMigrationResults);
                _communications.SendMigrationUpdate(mu);

                // Both branches call TriggerMigrationComplete with true and the same milestone;
                // they differ only in the progress message shown to the user.
                if (wasSomethingIncomplete)
                {
                    UpdateProgress(Resources.UpdateProgress_Migration_Completed, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, switchProfile);
                    TriggerMigrationComplete(true, detailedMigrationResults, switchProfile, mStats);
                }
                else
                {
                    UpdateProgress(Resources.UpdateProgress_Migration_Completed_With_Errors, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, switchProfile);
                    TriggerMigrationComplete(true, detailedMigrationResults, switchProfile, mStats); // return true as all of the switch operations have been completed.
                }
                // The issue report is sent only if some step above added an issue to it.
                if (report.HasIssues())
                {
                    _communications.SendIssueReport(report);
                }
            }
            catch (System.Exception ex)
            {
                // Logged with event id 2000399, and the same id is used if marking the failed
                // results fails as well.
                string msg = "Exception while attempting to migrate to new profile. " + ex.ToString();
                ClientAppLogging.Log(msg, ex, TraceEventType.Error, 2000399);

                // Marks every scope as failed when no configuration or scope list exists;
                // otherwise only the in-scope items that did not complete are marked. This has its
                // own try so that a failure here cannot stop the user-facing failure path below.
                try
                {
                    if (config == null || config.Scopes == null)
                    {
                        DetailedResultsHelper.AddFailedResultForAllScopes(detailedMigrationResults);
                    }
                    else
                    {
                        DetailedResultsHelper.AddFailedResultForItemsInScopeNotCompleted(config, detailedMigrationResults);
                    }
                }
                catch (System.Exception exInner)
                {
                    ClientAppLogging.Log("Exception while adding exception to detailed migration results", exInner, TraceEventType.Error, 2000399);
                }
                // update titlebar with  result
                if (switchProfile && sysTrayRegKeyDeleted)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, switchProfile);
                    msg = $"Exception while attempting to migrate to new profile. Profile switched to {config.DestinationProfile} and customer told that the migration was complete, but some scopes may not have been attempted due to an exception. {ex.ToString() }";
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);

                    var mu = new MigrationUpdate("Final Migration Update - Exception after switch", migrationUpdateMarkEnum.final, mStats.MR, detailedMigrationResults);
                    _communications.SendMigrationUpdate(mu);
                    TriggerMigrationComplete(true, detailedMigrationResults, switchProfile, mStats);

                    var report = new IssueReport("Migration Issue Report: Profile Switched, but did not complete.");
                    report.AddIssue(msg, InterventionLevelEnum.Stop);
                    _communications.SendIssueReport(report);
                }
                else if (config == null || config.Scopes == null)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Your_migration_encountered_errors_in_loading_the_migration_configuration_data_, false, switchProfile);
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);

                    var mu = new MigrationUpdate("Final Migration Update - No Configuration", migrationUpdateMarkEnum.final, mStats.MR, detailedMigrationResults);
                    _communications.SendMigrationUpdate(mu);
                    TriggerMigrationComplete(false, detailedMigrationResults, switchProfile);

                    var report = new IssueReport("Migration Issue Report - missing configuration");
                    report.AddIssue(msg, InterventionLevelEnum.Stop);
                    _communications.SendIssueReport(report);
                }
                else if (!switchProfile)
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, switchProfile);
                    msg = $"Exception while attempting to migrate to new profile. This inhibited the completion of the selected scopes for migration to {config.DestinationProfile}. {ex.ToString() }";
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);

                    var mu = new MigrationUpdate("Final Migration Update - Exception without switch scope", migrationUpdateMarkEnum.final, mStats.MR, detailedMigrationResults);
                    _communications.SendMigrationUpdate(mu);
                    TriggerMigrationComplete(true, detailedMigrationResults, switchProfile, mStats);

                    var report = new IssueReport("Migration Issue Report for non-switch scopes not completed");
                    report.AddIssue(msg, InterventionLevelEnum.Stop);
                    _communications.SendIssueReport(report);
                }
                else
                {
                    UpdateProgress(Resources.UpdateProgress_Complete, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    UpdateMilestones(Resources.UpdateProgress_Your_migration_encountered_errors_, false, switchProfile);
                    msg = $"Exception while attempting to migrate to new profile. This inhibited the completion of the migration to {config.DestinationProfile}. {ex.ToString() }";
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Exception", msg);

                    var mu = new MigrationUpdate("Final Migration Update - Exception", migrationUpdateMarkEnum.final, mStats.MR, detailedMigrationResults);
                    _communications.SendMigrationUpdate(mu);
                    TriggerMigrationComplete(false, detailedMigrationResults, switchProfile);

                    var report = new IssueReport("Migration Issue Report for migration not completed");
                    report.AddIssue(msg, InterventionLevelEnum.SomethingWrongInData);
                    _communications.SendIssueReport(report);
                }
            }
            finally
            {
                // The dialog automation loop is stopped only if it was started.
                if (loopStarted)
                {
                    OutlookDialogHandling.StopWindowsAutomationLoop(true);
                }
                // The statistics are logged whether the run succeeded or failed, since mStats was
                // created before the try.
                ClientAppLogging.Log(mStats.ToString(), TraceEventType.Information, 0);
            }
            // Returns the same instance the caller passed in, now holding the results or failure
            // marks written above.
            return detailedMigrationResults;
        } //end of performmigration scopes method
    }
}
