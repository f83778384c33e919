/*
 * Opens Redemption MAPI sessions on the source and destination Outlook profiles for a migration,
 * then finds the destination's default Exchange mailbox store and account and brings its cached
 * mode to the wanted state. The source logon retries once after a five-second wait on
 * MAPI_E_TIMEOUT or MAPI_E_CALL_FAILED. If the source logon fails it sends an issue report and
 * returns null instead of throwing. The destination logon can borrow a running Outlook's MAPI
 * session, falls back to its own logon, and throws on failure. Its out flag tells the caller
 * whether the session was logged on here. The session it returns is what
 * GetExchangeMailboxStoreFromSession reads, and that store is the input to SetCacheModeOnProfile
 * and to the store overload of GetDestinationAccount.
 */
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns a logged-on source session, or null when logon fails after the retry rules
        /// below. Every message is appended to sb, so sb, together with whatever the caller already
        /// put in it, becomes the text of the issue report sent on failure. sourceIsExchange and
        /// statistics.SourceMailboxType are written only when the default store can be read after a
        /// successful logon.
        /// </summary>
        private RDOSession GetSourceProfileSession(string sourceProfileName, ClientMigrationStatistics statistics, ref bool sourceIsExchange, StringBuilder sb)
        {
            StringBuilder sbError = new StringBuilder();

            // The session is created outside the try so that each retry branch calls Logon again
            // on this same instance.
            RDOSession sourcePS = RedemptionLoader.new_RDOSession();

            try
            {
                string msg = String.Format("Logon to source profile '{0}'.", sourceProfileName);
                sb.AppendLine(msg);
                ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Verbose);

                // This is set before Logon so that the logon call itself does not run under
                // Redemption's short MAPI timeout.
                sourcePS.MAPITimeoutShort = false;

                sourcePS.Logon(sourceProfileName);
            }
            catch (Exception ex)
            {
                // The error kind is found by searching the whole exception text, which holds the
                // message, inner exceptions and stack. The code string matches wherever it appears
                // in that text.
                if (ex.ToString().Contains("MAPI_E_TIMEOUT"))
                {
                    // there seems to be a logoff problem or an existing session problem that can get
                    // us into a timeout exception the first time we access profiles or certain properties
                    // without an opportunity to do a login.  this should recover
                    string msg = "Timeout exception while signing in to old Outlook profile.";
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Error, 2000341);

                    // give outlook some time to recover from the timeouts
                    System.Threading.Thread.Sleep(5000);

                    // This is the second and last attempt. If it succeeds, sourcePS stays non-null
                    // and the default store inspection below runs.
                    try
                    {
                        ClientAppLogging.Log(string.Format("Logon to source profile after initial timeout."), System.Diagnostics.TraceEventType.Error, 2000342);
                        sourcePS.Logon(sourceProfileName);
                        ClientAppLogging.Log("Successfully signed in to old profile after initial timeout.");
                    }
                    catch (Exception eex)
                    {
                        if (eex.ToString().Contains("MAPI_E_TIMEOUT"))
                        {
                            // there seems to be a profile refresh problem that happens occassionally
                            // and we cannot recover from it without user intervention and profile repair.
                            msg = "Timeout exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg);
                            ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Error, 2000343);
                            // Setting the session to null is the only failure signal. The block
                            // after the catch turns it into an issue report, and the caller
                            // receives null.
                            sourcePS = null;
                        }
                        else
                        {
                            msg = "Exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg);
                            sb.AppendLine(eex.Message);
                            ClientAppLogging.Log(msg, eex, System.Diagnostics.TraceEventType.Error, 2000343);
                            sourcePS = null;
                        }
                    }
                }
                else if (ex.ToString().Contains("MAPI_E_CALL_FAILED"))
                {
                    // for MAPI_E_CALL_FAILED we have to retry after a wait just like for MAPI_E_TIMEOUT

                    string msg = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile.";
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Error, 2000341);

                    // give outlook some time to recover from the timeouts
                    System.Threading.Thread.Sleep(5000);

                    try
                    {
                        ClientAppLogging.Log("Signing in to old profile after initial error.", System.Diagnostics.TraceEventType.Error, 2000342);
                        sourcePS.Logon(sourceProfileName);
                        ClientAppLogging.Log("Successfully signed in to old profile after initial error.");
                    }
                    catch (Exception eex)
                    {
                        if (eex.ToString().Contains("MAPI_E_CALL_FAILED"))
                        {
                            msg = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg);
                            ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Error, 2000343);
                        }
                        else
                        {
                            msg = "Exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg);
                            sb.AppendLine(eex.Message);
                            ClientAppLogging.Log(msg, eex, System.Diagnostics.TraceEventType.Error, 2000343);
                        }
                        sourcePS = null;
                    }
                }
                else
                {
                    // Any other logon error gets no retry and fails the source session at once.
                    string msg = "Error while signing in to old Outlook profile.";
                    sb.AppendLine(msg);
                    sb.AppendLine(ex.Message);
                    ClientAppLogging.Log(msg, ex, System.Diagnostics.TraceEventType.Error, 2000344);

                    sourcePS = null;
                }
            }

            // The default store is read only after a successful logon.
            if (sourcePS != null)
            {
                try
                {
                    // A failure anywhere in this block is only logged and the session is still
                    // returned. If IsExchangeStore throws, sourceIsExchange keeps the caller's
                    // value. If StoreKind throws, sourceIsExchange has already been updated but
                    // the statistics have not.
                    RDOStore sourceStore = sourcePS.Stores.DefaultStore;

                    sourceIsExchange = IsExchangeStore(sourceStore);
                    // Stores the enum member name of the store kind as text in the migration
                    // statistics.
                    statistics.SourceMailboxType = sourceStore.StoreKind.ToString();

                    string sourceStoreName = SafeGetStoreName(sourceStore);

                    ClientAppLogging.Log("Source Default store " + sourceStoreName + " is " + (sourceIsExchange ? "Exchange" : "Not Exchange"), System.Diagnostics.TraceEventType.Warning);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception caught getting Source Default Store Type", ex, System.Diagnostics.TraceEventType.Error, 2000381);
                }
            }
            else
            {
                // The report carries everything accumulated in sb, including the logon messages
                // and exception texts appended above.
                BravoTro.MigrationAssistant.WebServiceObjects.IssueReport trappedIssue = new BravoTro.MigrationAssistant.WebServiceObjects.IssueReport("Source Profile could not be opened for migration.");
                trappedIssue.AddIssue(sb.ToString());
                _clientOperations.SendIssueReport(trappedIssue);
            }

            // A null result means the source profile could not be opened, and the issue report has
            // already been sent.
            return sourcePS;
        }

        /// <summary>
        /// Returns a destination session on configuration.DestinationProfile or throws. It first
        /// tries to reuse a running Outlook's session when allowed, otherwise it logs on itself. It
        /// then checks that the session really is on the configured profile and logs on again if
        /// not. releaseDestinationProfileSession is true only when this method performed the logon,
        /// so the caller can tell a session it owns from one borrowed from Outlook.
        /// </summary>
        private RDOSession GetOffice365ProfileSessionAndExchangeStore(global::Domain.Model.Configuration configuration, bool tryToUseExistingOutlookSessionForDestinationSession, string userName, string destpw, out bool releaseDestinationProfileSession)
        {
            // 
            // Get the destination profile session and the ExchangeStore.
            //                 
            RDOSession destinationProfileSession = RedemptionLoader.new_RDOSession();
            // The default of false covers the borrowed-session case, where the caller should not
            // log off Outlook's session.
            releaseDestinationProfileSession = false;
          

            // The && operators short-circuit, so the Outlook process check and the version read on
            // the fresh session run only when reuse is requested.
            if (tryToUseExistingOutlookSessionForDestinationSession && OutlookProcess.isOutlookOpen() && !GetOutlookVersionFromSession(destinationProfileSession).StartsWith("!6"))
            {
                // an existing outlook session seems to result in a better and faster evaluation
                // of the marker profile used for the destination.
                try
                {
                    ClientAppLogging.Log(string.Format("Attempt to use existing Outlook session for new profile in StartMigration"), System.Diagnostics.TraceEventType.Verbose);

                    // The Outlook interop Application gives access to Outlook's logged-on MAPI
                    // session. Assigning its MAPIOBJECT makes this RDO session share that logon
                    // instead of opening a new one.
                    Microsoft.Office.Interop.Outlook.Application oApp = new Microsoft.Office.Interop.Outlook.Application();
                    destinationProfileSession.MAPIOBJECT = oApp.Session.MAPIOBJECT;

                    // If Outlook is on some other profile, the borrowed session is dropped by
                    // replacing it with a fresh one. Its null MAPIOBJECT then sends control into
                    // the logon block below.
                    if (destinationProfileSession.ProfileName != configuration.DestinationProfile)
                    {
                        // outlook is not open to the destination profile
                        ClientAppLogging.Log(string.Format("Existing session for StartMigration is with profile '{0}' - which is not the destination profile '{1}'", destinationProfileSession.ProfileName, configuration.DestinationProfile), System.Diagnostics.TraceEventType.Verbose);
                        destinationProfileSession = RedemptionLoader.new_RDOSession();
                    }
                    else
                    {
                        // outlook is on the destination profile and we will use it.
                        ClientAppLogging.Log(string.Format("Existing session for StartMigration is with profile '{0}' - which is the destination profile '{1}'", destinationProfileSession.ProfileName, configuration.DestinationProfile), System.Diagnostics.TraceEventType.Verbose);
                    }

                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(string.Format("Attempt to use Outlook session for StartMigration failed for profile '{0}'", configuration.DestinationProfile), ex, System.Diagnostics.TraceEventType.Error, 7575757);

                    // don't save this session instance
                    destinationProfileSession = RedemptionLoader.new_RDOSession();
                }
                // MAPIOBJECT is non-null here only when the borrowed Outlook session was kept.
                if (destinationProfileSession.MAPIOBJECT != null)
                    {
                        ClientAppLogging.Log(string.Format("Using Outlook session for StartMigration for profile '{0}'", destinationProfileSession.ProfileName), System.Diagnostics.TraceEventType.Verbose);
                    }
            }


            // The own-logon path runs when reuse was not requested, or when reuse was requested
            // but no borrowed session survived. That includes Outlook not running, a profile
            // mismatch and an interop failure.
            if ((!tryToUseExistingOutlookSessionForDestinationSession)
                || (destinationProfileSession.MAPIOBJECT == null))
                {
                try
                {
                    // The flag is set before Logon, so it is already true if Logon throws,
                    // although every failure path below then throws out of the method.
                    releaseDestinationProfileSession = true;

                    ClientAppLogging.Log(string.Format("Logon to destination profile named '{0}'.", configuration.DestinationProfile), System.Diagnostics.TraceEventType.Verbose);

                    destinationProfileSession.MAPITimeoutShort = false;


                    destinationProfileSession.Logon(configuration.DestinationProfile);
                }
                catch (Exception ex)
                {
                    // A timeout gets one retry after a five-second wait. Any failure of the retry
                    // throws and ends the method.
                    if (ex.ToString().Contains("MAPI_E_TIMEOUT"))
                    {
                        ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile.", System.Diagnostics.TraceEventType.Error, 2000345);

                        System.Threading.Thread.Sleep(5000);

                        try
                        {
                            ClientAppLogging.Log("Logon to destination profile after initial timeout .", System.Diagnostics.TraceEventType.Error, 2000346);
                            destinationProfileSession.Logon(configuration.DestinationProfile);

                            ClientAppLogging.Log("Successful logon to destination profile after initial timeout.");
                        }
                        catch (Exception eex)
                        {
                            if (eex.ToString().Contains("MAPI_E_TIMEOUT"))
                            {
                                ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile second time for StartMigration.", System.Diagnostics.TraceEventType.Error, 2000347);
                                throw new Exception("Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception for StartMigration.");
                            }
                            else
                            {
                                ClientAppLogging.Log("Exception while signing in to new Outlook profile for StartMigration.", eex, System.Diagnostics.TraceEventType.Error, 2000347);
                                throw new Exception("Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception for StartMigration.");
                            }
                        }
                    }
                    else
                    {
                        // Unlike the source logon, MAPI_E_CALL_FAILED on the destination is not
                        // retried and throws at once.
                        if (ex.ToString().Contains("MAPI_E_CALL_FAILED"))
                        {
                            ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile for StartMigration.", System.Diagnostics.TraceEventType.Error, 2000345);
                            throw new Exception("Error logging in to the newly provisioned profile due to MAPI_E_CALL_FAILED exception for StartMigration.");
                        }

                        ClientAppLogging.Log("Error while signing in to new Outlook profile for StartMigration.", ex, System.Diagnostics.TraceEventType.Error, 2000348);
                        // Only this path keeps the original exception as the inner exception. The
                        // other throws here carry only a message.
                        throw new Exception("Error logging in to the newly provisioned profile for StartMigration.", ex);
                    }
                }
            }

            string logOnToProfileName = SafeGetSessionProfileName(destinationProfileSession);

            try
            {
                // String.Equals(string) is an ordinal, case-sensitive comparison, so a profile
                // name that differs only in letter case counts as the wrong profile. Both a
                // borrowed session and one logged on here are checked.
                if (logOnToProfileName.Equals(configuration.DestinationProfile))
                {
                    ClientAppLogging.Log("Verified opening of target profile named: \"" + logOnToProfileName + "\"", System.Diagnostics.TraceEventType.Information);
                }
                else
                {
                    string msg = string.Format("The profile open in Outlook is not the target profile for migration. Target: '{0}' Current: '{1}'.", configuration.DestinationProfile, logOnToProfileName);
                    ClientAppLogging.Log(msg, System.Diagnostics.TraceEventType.Warning);

                    // we have to reset the session
                    ClientAppLogging.Log(string.Format("Signing out of profile named '{0}'.", logOnToProfileName), System.Diagnostics.TraceEventType.Verbose);
                    // Only a session this method logged on is logged off. A borrowed Outlook
                    // session is left running.
                    if (releaseDestinationProfileSession)
                    {
                        ClientAppLogging.Log("Logoff destination session", System.Diagnostics.TraceEventType.Verbose);
                        destinationProfileSession.Logoff();
                    }

                    // can't be recycled after a logoff
                    destinationProfileSession = new RDOSession();

                    // The fresh session gets the same long-timeout setting as the first logon
                    // before signing in.
                    destinationProfileSession.MAPITimeoutShort = false;

                    ClientAppLogging.Log(string.Format("Signing in again to new profile named '{0}'.", configuration.DestinationProfile), System.Diagnostics.TraceEventType.Verbose);

                    destinationProfileSession.Logon(configuration.DestinationProfile);
                    // From here the caller owns the session, even if it was borrowed from Outlook
                    // before.
                    releaseDestinationProfileSession = true;
                    logOnToProfileName = SafeGetSessionProfileName(destinationProfileSession);

                    // A second mismatch throws, and the catch below wraps it.
                    if (!logOnToProfileName.Equals(configuration.DestinationProfile))
                    {
                        msg = string.Format("The profile currently open in Outlook is not the target profile for migration. Target: '{0}' Current: '{1}'.", configuration.DestinationProfile, logOnToProfileName);
                        throw new Exception(msg);
                    }
                }

            }
            catch (Exception ex)
            {
                // Every error in the verification block, including a failed relogon or a mismatch,
                // is replaced by a new exception naming the configured profile and the last
                // profile name read. The original exception is only logged.
                string msg = string.Format("Error accessing destProfileName: {0} where intended profile was: {1}.", configuration.DestinationProfile, logOnToProfileName);
                ClientAppLogging.Log(msg, ex, System.Diagnostics.TraceEventType.Error, 2000386);
                throw new Exception(msg);
            }

            return destinationProfileSession;
        }

        /// <summary>
        /// Returns the session's default store as an Exchange mailbox store. It throws when the
        /// store collection is null, when the default store is null or unreadable, or when the
        /// default store is not an Exchange mailbox store. The store name is used only for logging.
        /// When that name is empty, every store in the profile is listed in the log to help
        /// diagnose the profile.
        /// </summary>
        private static RDOExchangeMailboxStore GetExchangeMailboxStoreFromSession(RDOSession destinationProfileSession)
        {
            RDOExchangeMailboxStore DestinationExchangeStore;

            string logOnToProfileName = SafeGetSessionProfileName(destinationProfileSession);

            ClientAppLogging.Log(string.Format("Get Destination Exchange Stores for {0}", logOnToProfileName), System.Diagnostics.TraceEventType.Verbose);

            RDOStores destinationStores = destinationProfileSession.Stores;

            if (destinationStores == null)
            {
                ClientAppLogging.Log("Null Stores on destinationProfileSession", System.Diagnostics.TraceEventType.Error);
                throw new Exception(string.Format("Null Stores on profile {0}.", logOnToProfileName));
            }

            ClientAppLogging.Log(string.Format("Get Destination Exchange Store Default from {0} stores", destinationStores.Count), System.Diagnostics.TraceEventType.Verbose);

            RDOStore RDODefaultStore = SafeGetDefaultStore(destinationStores);

            if (RDODefaultStore == null)
            {
                ClientAppLogging.Log("Null DefaultStore on destinationProfileSession.Stores", System.Diagnostics.TraceEventType.Error);
                throw new Exception(string.Format("Null DefaultStore on profile {0}.", logOnToProfileName));
            }

            string DestExchangeStoreName = SafeGetStoreName(RDODefaultStore);

            ClientAppLogging.Log(string.Format("Destination Exchange Store Default: {0}", DestExchangeStoreName), System.Diagnostics.TraceEventType.Verbose);
            if (string.IsNullOrEmpty(DestExchangeStoreName))
            {
                // The loop runs from 1 to Count inclusive because Item is indexed from 1. With
                // three stores it logs items 1, 2 and 3.
                for (int n = 1; n <= destinationStores.Count; n++)
                {
                    string lCloseStoreName = SafeGetStoreName(destinationStores.Item(n));

                    ClientAppLogging.Log(string.Format("Destination Exchange Store #{0}, {1}", n, lCloseStoreName), System.Diagnostics.TraceEventType.Verbose);
                }
            }

            ClientAppLogging.Log("Cast Destination Exchange Store as RDOExchangeMailboxStore", System.Diagnostics.TraceEventType.Verbose);
            // Using 'as' yields null for a store of another kind instead of throwing, and the
            // check below turns that null into a descriptive exception.
            DestinationExchangeStore = RDODefaultStore as RDOExchangeMailboxStore;

            if (DestinationExchangeStore == null)
            {
                ClientAppLogging.Log("Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed", System.Diagnostics.TraceEventType.Error);
                throw new Exception(string.Format("Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed on profile {0}.", logOnToProfileName));
            }

            ClientAppLogging.Log(string.Format("Obtained Destination Exchange Store using Default"), System.Diagnostics.TraceEventType.Verbose);

            return DestinationExchangeStore;
        }

        /// <summary>
        /// Changes cached mode only when it differs from isCacheModeSupposedToBeOn or cannot be
        /// read. For example, when the store reports Off and On is wanted, or the state is unknown,
        /// SafeSetIsCachedSession is called. When it reports On and On is wanted, the method only
        /// logs. returnNewSession is passed through so that, when it is true and the change
        /// succeeds, the given session is logged off and on again.
        /// </summary>
        private static void SetCacheModeOnProfile(RDOExchangeMailboxStore DestinationExchangeStore, bool isCacheModeSupposedToBeOn, RDOSession destinationProfileSession, string destProfileName, bool returnNewSession = false)
        {
            // 
            // Handle CacheMode
            //
            bool? isCachedModeOnOff = SafeGetIsCached(DestinationExchangeStore);

            // An unreadable state, returned as null by SafeGetIsCached, is treated like a
            // mismatch, so the wanted value is always written in that case.
            if (!isCachedModeOnOff.HasValue)
            {
                ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1}, but will be reconfigured to be: {2}", destProfileName, "undefined", (isCacheModeSupposedToBeOn ? "On" : "Off")), System.Diagnostics.TraceEventType.Verbose);
                SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
            }
            else if (isCachedModeOnOff.Value != isCacheModeSupposedToBeOn)
            {
                ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1}, but will be reconfigured to be: {2}", destProfileName, (isCachedModeOnOff.Value ? "On" : "Off"), (isCacheModeSupposedToBeOn ? "On" : "Off")), System.Diagnostics.TraceEventType.Verbose);
                SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
            }
            else
            {
                ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1} and configured to be: {2}", destProfileName, (isCachedModeOnOff.Value ? "On" : "Off"), (isCacheModeSupposedToBeOn ? "On" : "Off")), System.Diagnostics.TraceEventType.Verbose);
            }
        }
        /// <summary>
        /// Returns the account tied to the given Exchange store, or null when the store is null or
        /// reading StoreAccount throws. Both cases are only logged.
        /// </summary>
        private static RDOAccount GetDestinationAccount(string userName, RDOExchangeMailboxStore DestinationExchangeStore)
        {
            RDOAccount DestinationAccount = null;
            try
            {
                // to get target account we need the specific account for the store
                if (DestinationExchangeStore != null)
                {
                    DestinationAccount = DestinationExchangeStore.StoreAccount;
                }
                else
                {
                    ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount with null store", System.Diagnostics.TraceEventType.Error, 7575757);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }
            return DestinationAccount;
        }

        /// <summary>
        /// Searches all of the session's accounts and matches a name equal to userName or to the
        /// literal "Microsoft Exchange". The loop does not break, so the last matching account
        /// wins. For example, with accounts [userName, "Microsoft Exchange", "Other"], account 2 is
        /// returned. With no match, or an exception before any match, the result is null.
        /// </summary>
        private static RDOAccount GetDestinationAccount(string userName, RDOSession destinationProfileSession)
        {
            RDOAccount DestinationAccount = null;

            try
            {
                if (destinationProfileSession.Accounts == null)
                {
                    ClientAppLogging.Log(string.Format("destinationProfileSession.Accounts is null"), System.Diagnostics.TraceEventType.Verbose);
                }
                else
                {
                    RDOAccounts accounts = destinationProfileSession.Accounts;

                    int accountCount = accounts.Count;

                    ClientAppLogging.Log(string.Format("destinationProfileSession has {0} Accounts", accountCount), System.Diagnostics.TraceEventType.Verbose);

                    // Item is indexed from 1, so the loop runs from 1 to accountCount inclusive.
                    for (int n = 1; n <= accountCount; n++)
                    {
                        RDOAccount account = accounts.Item(n);

                        string accountName = SafeGetAccountName(account);

                        if (accountName == userName)
                        {
                            DestinationAccount = account;
                            ClientAppLogging.Log(string.Format("Use destinationProfileSession account# {0} name: {1} as DestinationAccount", n, accountName), System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (accountName == "Microsoft Exchange")
                        {
                            DestinationAccount = account;
                            ClientAppLogging.Log(string.Format("Use destinationProfileSession account# {0} name: {1} as DestinationAccount", n, accountName), System.Diagnostics.TraceEventType.Verbose);
                        }
                        else
                        {
                            ClientAppLogging.Log(string.Format("Skip destinationProfileSession account# {0} name: {1} as DestinationAccount", n, accountName), System.Diagnostics.TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to find DestinationAccount through accounts", ex, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            return DestinationAccount;
        }

        /// <summary>
        /// Returns the default profile's name, or an empty string when profiles or its default is
        /// null or reading it throws.
        /// </summary>
        private static string SafeGetDefaultProfileName(ProfMan.Profiles profiles) { try { if (profiles != null && (profiles.DefaultProfile != null)) return profiles.DefaultProfile.Name; } catch (Exception ex) { ClientAppLogging.Log("Exception getting default profile name", ex, System.Diagnostics.TraceEventType.Error, 7575757); } return string.Empty; }
        /// <summary>
        /// Converts any exception from reading DefaultStore into a null return, which the caller
        /// checks.
        /// </summary>
        private static RDOStore SafeGetDefaultStore(RDOStores destinationStores) { try { return destinationStores.DefaultStore; } catch (Exception ex) { ClientAppLogging.Log("Exception in SafeGetDefaultStore", ex, System.Diagnostics.TraceEventType.Error, 7575757); } return null; }
        /// <summary>
        /// Writes the cached-mode flag and returns whether that write succeeded. Only after a
        /// successful write, and only when returnNewSession is true, the caller's session object is
        /// logged off and logged on again to profileName. A failure of that relogon is only logged
        /// and does not change the returned value.
        /// </summary>
        private static bool SafeSetIsCachedSession(RDOExchangeMailboxStore ExchangeStore, bool value, RDOSession session, string profileName, bool returnNewSession = false)
        {
            bool success = SafeSetIsCached(ExchangeStore, value);

            if (success)
            {
                try
                {
                    if (returnNewSession)
                    {
                        // The same RDOSession instance the caller holds is logged off and logged
                        // on again, so the caller sees the relogged session through its existing
                        // reference.
                        session.Logoff();
                        session.MAPITimeoutShort = false;
                        session.Logon(profileName);

                        ClientAppLogging.Log(string.Format("Profile {0} store switched to cachemode: {1} and new profile session created.", profileName, (value ? "On" : "Off")), System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Profile {0} store switched to cachemode: {1}.", profileName, (value ? "On" : "Off")), System.Diagnostics.TraceEventType.Verbose);
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception when attempting to logoff/logon session in SafeSetIsCached.", ex, System.Diagnostics.TraceEventType.Error, 2000480);
                }

            }

            return success;
        }
    }



}
