/*
 * Handles Outlook's state while moving a user to a destination Office 365 profile. It can start
 * Outlook on that profile and poll until a new OST file appears, and it can check whether a
 * running Outlook session is on the expected profile. It can also switch cache mode on the
 * destination profile and clear the offline address book when it holds legacy Exchange entries.
 * Progress goes through UpdateProgress, and ClientAppLogging records each step. Every method
 * except OpenOutlookWithProgressUpdates catches and logs its exceptions instead of rethrowing
 * them.
 */
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;
using System.Linq;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        /// Returns true only when the session reports an active profile whose name differs from
        /// destinationProfileName. A matching name, a failed lookup and any exception all return
        /// false, so callers cannot tell those three cases apart from the result alone.
        /// </summary>
        bool IsOutlookOpenInWrongProfile(Redemption.RDOSession session, string destinationProfileName, int taskNumber, double currentPercent, out string profileNameInOutlook)
        {
            profileNameInOutlook = string.Empty;
            try
            {

                Redemption.rdoExchangeConnectionMode connectionMode;
                // The connection mode is read here only so that the log lines below can record it;
                // it does not change the result.
                bool retval = GetActiveProfileFromOutlookSession(session, out profileNameInOutlook, out connectionMode);
                if (retval)
                {
                    if (profileNameInOutlook == destinationProfileName)
                    {
                        // A match reports progress as 1, meaning the task is complete, whatever
                        // currentPercent held.
                        UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_new_profile, 1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                        ClientAppLogging.Log(string.Format("Verified that Outlook is open in target profile '{0}' and connection mode is '{1}'.", destinationProfileName, connectionMode), TraceEventType.Verbose);
                        return false;
                    }

                    // currentPercent is passed by value, so this .05 step changes only the
                    // reported progress and not the caller's variable.
                    currentPercent += .05;
                    UpdateProgress(Resources.UpdateProgress_Outlook_reopened_in_wrong_profile, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                    ClientAppLogging.Log(string.Format("Determined that Outlook is open in a different profile '{0}' than the target profile '{1}' with connection mode '{2}'", profileNameInOutlook, destinationProfileName, connectionMode), TraceEventType.Verbose);
                    return true;
                }
                ClientAppLogging.Log(string.Format("Unable to determine whether Outlook opened in the target profile '{0}' so assume it is wrong profile and reopen", destinationProfileName), TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in IsOutlookOpenInWrongProfile", ex, TraceEventType.Error, 7575757);
            }
            return false;
        }

        /// <summary>
        /// Returns true only if a new OST file for the Office 365 address and profile shows up
        /// after Outlook is launched. currentPercent is passed by reference, and each progress step
        /// adds .05 capped at .95; for example, .82 becomes .87, then .92, then stays at .95.
        /// </summary>
        bool OpenOutlookWithProgressUpdates(ConfigurationSettings settings, int taskNumber, ref double currentPercent)
        {
            UpdateProgress(Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
            ClientAppLogging.Log("Opening Outlook - normal with profile '" + settings.ProfileName + "'", TraceEventType.Verbose);
            // Taken before launching Outlook and passed to IsNewOstFilePresent as the reference
            // time for a new OST file.
            DateTime utcNow = DateTime.UtcNow;
            if (OutlookProcess.openOutlook(false, settings.ProfileName) == false)
            {
                // If Outlook cannot be started, the method gives up at once and reports that
                // migration continues without Outlook.
                currentPercent = Math.Min(.95, currentPercent + .05);
                UpdateProgress(Resources.UpdateProgress_Continuing_without_Outlook, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                return false;
            }
            // wait 10 minutes
            bool newOstIsPresent = false;
            // Trace of the timing: with 600000 ms and 20000 ms steps the loop checks at most 30
            // times. There is one sleep before the loop and one after each failed check, so the
            // longest wait is 31 sleeps, or 620 seconds.
            int timeToWait = 600000;
            int sleepTime = 20000;
            currentPercent = Math.Min(.95, currentPercent + .05);
            UpdateProgress(Resources.UpdateProgress_Pausing_for_Outlook_to_connect_with_Office_365, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
            // The first check runs only after this initial pause, giving Outlook time to start
            // creating its files.
            System.Threading.Thread.Sleep(sleepTime);
            while (!newOstIsPresent && timeToWait > 0)
            {
                // The budget is reduced before the check, so the 30th iteration leaves timeToWait
                // at 0 and ends the loop after its sleep.
                timeToWait -= sleepTime;
                if (OutlookFileManagement.IsNewOstFilePresent(settings.EmailAddress365, settings.ProfileName, utcNow))
                {
                    newOstIsPresent = true;
                    break;
                }
                else
                {
                    currentPercent = Math.Min(.95, currentPercent + .05);
                    UpdateProgress(Resources.UpdateProgress_Pausing_for_Outlook_to_connect_with_Office_365, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false);
                    System.Threading.Thread.Sleep(sleepTime);
                    // Stops polling early if Outlook has exited, since no new OST file can be
                    // expected then.
                    if (!OutlookProcess.isOutlookOpen())
                    {
                        break;
                    }
                }
            }
            // Both branches return false. The only difference is whether Outlook is still running,
            // which is reported with the reopened message marked with an asterisk.
            if (!newOstIsPresent)
            {
                if (OutlookProcess.isOutlookOpen() == false)
                {
                    currentPercent = Math.Min(.95, currentPercent + .05);
                    UpdateProgress(Resources.UpdateProgress_Continuing_without_Outlook, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                    return false;
                }
                else
                {

                    currentPercent = Math.Min(.95, currentPercent + .05);
                    UpdateProgress(Resources.UpdateProgress_Outlook_reopened + "*", currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
                    return false;
                }
            }
            currentPercent = Math.Min(.95, currentPercent + .05);
            UpdateProgress(Resources.UpdateProgress_Outlook_reopened, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, true);
            return true;
        }

        /// <summary>
        /// Opens the destination profile through the helper, applies the cache mode to its Exchange
        /// mailbox store, and logs off only when the helper reports that the session needs it. A
        /// null session means nothing is changed and nothing is logged beyond the first line.
        /// currentPercent is used only for the progress report.
        /// </summary>
        private void SetCacheModeToValue(Common.Configuration configuration, string userName, string password, bool cacheModeOn, int taskNumber, double currentPercent)
        {
            ClientAppLogging.Log(string.Format("Set cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, cacheModeOn ? "On" : "Off"), TraceEventType.Verbose);
            try
            {
                UpdateProgress(Resources.UpdateProgress_Opening_Destination_Profile, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false);
                bool logoffNeeded;
                RDOSession session = _redemptionHelper.GetOffice365ProfileSessionAndExchangeStore(configuration, false, userName, password, out logoffNeeded);
                if (session != null)
                {
                    RDOExchangeMailboxStore exchangeMailboxStore = _redemptionHelper.GetExchangeMailboxStoreFromSession(session);

                    _redemptionHelper.SetCacheModeOnProfile(exchangeMailboxStore, cacheModeOn, session, configuration.DestinationProfile, false);
                    ClientAppLogging.Log(string.Format("Completed setting cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, cacheModeOn ? "On" : "Off"), TraceEventType.Verbose);
                    // The helper can return a session that the caller must leave open, so the
                    // logoffNeeded flag decides whether to release it.
                    if (logoffNeeded)
                    {
                        session = _redemptionHelper.SafeLogOffAndReleaseSession(session, "SetCacheModeToFinalValue");
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception while setting cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, cacheModeOn ? "On" : "Off"), ex, TraceEventType.Error, 7575757);
            }
        }
        /// <summary>
        /// Builds its own Redemption session on the destination profile, checks the address book
        /// for legacy Exchange entries, and clears the offline address book only when any are
        /// found. Errors are logged and the session is released in every path.
        /// </summary>
        private void ClearOABIfItContainsLegacyAddresses(string userName, string destpw, string autodiscoverEndpoint, string destinationProfileName)
        {
            RDOSession migrationSession = null;
            try
            {
                migrationSession = RedemptionLoader.new_RDOSession();
                string office365HomeKeyName = ClientCredManager.Office365Home(autodiscoverEndpoint);
                // The same user name and password are stored under two key names derived from the
                // autodiscover endpoint, so the logon finds credentials under either name.
                migrationSession.Credentials.Add(office365HomeKeyName, userName, destpw);
                string onmicrosoftHomeKeyName = ClientCredManager.OnmicrosoftAddress(autodiscoverEndpoint);
                migrationSession.Credentials.Add(onmicrosoftHomeKeyName, userName, destpw);
                ClientAppLogging.Log(string.Format("Signing in to new profile named '{0}' for OAB check.", destinationProfileName), TraceEventType.Verbose);
                migrationSession.MAPITimeoutShort = false;
                migrationSession.Logon(destinationProfileName);
                if (migrationSession != null)
                {
                    bool hasLegacyExchangeEntries = _redemptionHelper.AreThereLegacyExchangeEntriesInAddressBook(migrationSession);
                    if (hasLegacyExchangeEntries)
                    {
                        string message = "Clear the Default Address Book prior to Copying Autocomplete because it contains Legacy Exchange Entries.";
                        ClientAppLogging.Log(message, TraceEventType.Verbose);
                        _redemptionHelper.ClearOfflineAddressBook();
                    }
                }
                else
                {
                    ClientAppLogging.Log("Unable to logon to destination profile to check the OAB", TraceEventType.Error, 7575757);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception while checking the OAB or deleting it", ex, TraceEventType.Error, 7575757);
            }
            finally
            {
                // Runs after success and after exceptions alike, so a session created before a
                // failed Logon is still logged off and released.
                if (migrationSession != null)
                {
                    migrationSession = _redemptionHelper.SafeLogOffAndReleaseSession(migrationSession, "ClearOABIfItContainsLegacyAddresses");
                }
            }
        }
    }
}
