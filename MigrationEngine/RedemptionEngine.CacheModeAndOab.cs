/*
 * Two private steps of the migration engine that act on a destination Outlook profile through
 * Redemption sessions. The cache-mode step reports progress and gets a session and Exchange store
 * from a helper. It then applies the requested mode and logs off only when that helper created the
 * session. The address-book step logs on to the named profile with credentials built from the
 * autodiscover endpoint, checks the address book for legacy Exchange entries and clears the
 * offline address book when any are found. Both steps log exceptions without rethrowing them, so a
 * failure here does not stop the caller.
 */
using System;
using System.Diagnostics;
using System.Security;

using Redemption;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;

using Domain.Model;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Common.Properties;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Sets the cahce mode to value.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="cacheModeOn">if set to <c>true</c> [cache mode on].</param>
        /// <param name="taskNumber">The task number.</param>
        /// <param name="currentPercent">The current percent.</param>
        private void SetCacheModeToValue(Configuration configuration, string userName, string destpw, bool cacheModeOn,
            int taskNumber, double currentPercent)
        {
            // Logged before any work, so a later error entry can be matched to the mode that was
            // requested.
            ClientAppLogging.Log(string.Format("Set cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, (cacheModeOn) ? "On" : "Off"), TraceEventType.Verbose);
            try
            {
                // Progress uses the caller's percent and task number against
                // TOTAL_NUMBER_OF_MIGRATION_TASKS while the profile is opened.
                UpdateProgress(Resources.UpdateProgress_Opening_Destination_Profile, currentPercent, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false );
                bool wasNewSessionCreated = false;
                // The helper may reuse an existing session or create one, and the out flag records
                // which. A null session skips all work, so no completion is logged.
                RDOSession session = GetOffice365ProfileSessionAndExchangeStore(configuration, false, userName, destpw, out wasNewSessionCreated);
                if (session != null)
                {
                    RDOExchangeMailboxStore exchangeStore = GetExchangeMailboxStoreFromSession(session);
                    SetCacheModeOnProfile(exchangeStore, cacheModeOn,
                        session, configuration.DestinationProfile);

                    ClientAppLogging.Log(string.Format("Completed setting cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, (cacheModeOn) ? "On" : "Off"), TraceEventType.Verbose);
                    // Only a session created by this call is logged off, because a reused session
                    // may still be needed by whoever holds it. The returned value replaces the
                    // local reference.
                    if (wasNewSessionCreated)
                    {
                        session = SafeLogOffAndReleaseSession(session, "SetCacheModeToFinalValue");
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so migration goes on even if the mode was
                // not changed.
                ClientAppLogging.Log(string.Format("Exception while setting cache mode on profile '{0}' to '{1}'.", configuration.DestinationProfile, (cacheModeOn) ? "On" : "Off"), e, TraceEventType.Error, 7575757);
            }
        }

        /// <summary>
        /// Clears the OAB if it contains legacy addresses.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="destpw">The destpw.</param>
        /// <param name="autodiscoverEndpoint">The autodiscover endpoint.</param>
        /// <param name="destinationProfileName">Name of the destination profile.</param>
        private void ClearOABIfItContainsLegacyAddresses(string userName, string destpw, string autodiscoverEndpoint, string destinationProfileName)
        {
            RDOSession session = null;
            try
            {
                // This method creates its own session and owns it, which is why the finally block
                // releases it.
                session = RedemptionLoader.new_RDOSession();
                string o365Home = ClientCredManager.Office365Home(autodiscoverEndpoint);
                // Credentials for two hosts derived from the same autodiscover endpoint are added
                // before Logon, both with the same user name and password.
                session.Credentials.Add(o365Home, userName, destpw, Type.Missing, Type.Missing);
                string onMicrosoftDomain = ClientCredManager.OnmicrosoftAddress(autodiscoverEndpoint);
                session.Credentials.Add(onMicrosoftDomain, userName, destpw, Type.Missing, Type.Missing);
                string log = string.Format("Signing in to new profile named '{0}' for OAB check.", destinationProfileName);
                ClientAppLogging.Log(log, System.Diagnostics.TraceEventType.Verbose);
                session.MAPITimeoutShort = false;
                session.Logon(destinationProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (session != null)
                {
                    // Only a positive check leads to clearing, so a profile without legacy entries
                    // keeps its offline address book.
                    bool oabHasLegacyEntries = AreThereLegacyExchangeEntriesInAddressBook(session);
                    if (oabHasLegacyEntries)
                    {
                        string info = "Clear the Default Address Book prior to Copying Autocomplete because it contains Legacy Exchange Entries.";
                        ClientAppLogging.Log(info, System.Diagnostics.TraceEventType.Verbose);
                        ClearOfflineAddressBook();
                    }
                }
                else
                {
                    ClientAppLogging.Log("Unable to logon to destination profile to check the OAB", TraceEventType.Error, 7575757);
                }
            }
            catch (Exception e)
            {
                // Failures in logon, in the check or in the clearing all end here and are not
                // rethrown.
                ClientAppLogging.Log("Exception while checking the OAB or deleting it", e, System.Diagnostics.TraceEventType.Error, 7575757);
            }
            finally
            {
                if (session != null)
                {
                    // Runs whether the steps above succeeded or threw, so the session opened by
                    // this method is not left logged on.
                    session = SafeLogOffAndReleaseSession(session, "ClearOABIfItContainsLegacyAddresses");
                }
            }
        }
    }
}
