using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Redemption;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using OutlookItem = Microsoft.Office.Interop.Outlook.OlItemType;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Is this profile open in Outlook now?
        /// </summary>
        /// <param name="profileName">Name of profile to test</param>
        /// <param name="connectionMode">Exchange Connection Mode associated with this profile</param>
        /// <returns>Is this profile open in Outlook?</returns>
        private bool IsProfileOpenInOutlook(string profileName, ref rdoExchangeConnectionMode connectionMode)
        {
            if (OutlookProcess.isOutlookOpen())
            {
                // Can we attach to the Outlook that's open right now, and does its profile match our profile name?
                try
                {
                    var profileSession = new RDOSession();
                    ClientAppLogging.Log($"Attempt to access existing session in {nameof(IsProfileOpenInOutlook)}", System.Diagnostics.TraceEventType.Verbose);
                    var olApp = new Microsoft.Office.Interop.Outlook.Application();
                    // Attaching reuses Outlook's own MAPI session, so no second logon to the same
                    // profile is needed.
                    profileSession.MAPIOBJECT = olApp.Session.MAPIOBJECT;

                    // Profiles are matched by name with an exact, case-sensitive comparison.
                    if (profileSession.ProfileName == profileName)
                    {
                        connectionMode = profileSession.ExchangeConnectionMode;
                        ClientAppLogging.Log($"The profile '{profileName}' is currently open in Outlook {connectionMode.ToString()}", System.Diagnostics.TraceEventType.Verbose);
                        return true;
                    }

                    ClientAppLogging.Log($"The profile '{profileSession.ProfileName}' currently open in Outlook does not match '{profileName}'", System.Diagnostics.TraceEventType.Verbose);
                    return false;
                }
                catch (Exception ex)
                {
                    // An error while attaching falls through and returns false, the same result as
                    // an open profile that does not match.
                    ClientAppLogging.Log($"Exception while attempting to access current profile in {nameof(IsProfileOpenInOutlook)}.", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineCheckingOpenStatusOfProfileFailed);
                }
            }
            else { ClientAppLogging.Log($"Cannot access existing session in {nameof(IsProfileOpenInOutlook)}", System.Diagnostics.TraceEventType.Verbose); }
            return false;
        }

        /// <summary>
        /// Get the accounts on a specific profile.  MAPI accounts are not retrieved.
        /// </summary>
        /// <param name="sourceProfileName">The name of the profile to inspect</param>
        /// <returns>List of Account names in form, Name | Type</returns>
        public List<string> GetAllAccountsInSourceProfile(string sourceProfileName)
        {
            var profile = new List<string>();
            RDOSession profileSession = RedemptionLoader.new_RDOSession();
            var sessionNeedsToBeClosed = false;

            // Provided Outlook is open and the source profile is the current profile in Outlook, use the existing Outlook session.
            if (OutlookProcess.isOutlookOpen())
            {
                // Can we attach to the Outlook that's open right now, and does its profile match our profile name?
                try
                {
                    ClientAppLogging.Log($"Attempt to use existing session in {nameof(GetAllAccountsInSourceProfile)} for profile {sourceProfileName}", System.Diagnostics.TraceEventType.Verbose);
                    var olApp = new Microsoft.Office.Interop.Outlook.Application();
                    profileSession.MAPIOBJECT = olApp.Session.MAPIOBJECT;
                    if (profileSession.ProfileName != sourceProfileName)
                    {
                        ClientAppLogging.Log($"Existing session in {nameof(GetAllAccountsInSourceProfile)} is with profile {profileSession.ProfileName} which is not the source profile {sourceProfileName}", System.Diagnostics.TraceEventType.Information, LogEvents.MigrationEngineAttemptToUseExistingSessionFailed);
                        // Replacing the attached session leaves MAPIOBJECT null, and that null is
                        // what triggers the logon below.
                        profileSession = RedemptionLoader.new_RDOSession();
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Attempt to use existing session for GetAllAccountsInSourceProfile failed", ex);
                }
            }

            // A null MAPIOBJECT means no attach happened, either because Outlook is not running or
            // because the profile did not match and the session was replaced. In that case this
            // method must log on and later log off.
            if (profileSession.MAPIOBJECT != null)
            {
                ClientAppLogging.Log($"Using existing session for {nameof(GetAllAccountsInSourceProfile)} for profile '{profileSession.ProfileName}'", System.Diagnostics.TraceEventType.Verbose);
            }
            else
            {
                ClientAppLogging.Log("Logon to new source session as existing session could not be used", System.Diagnostics.TraceEventType.Verbose);
                sessionNeedsToBeClosed = true;
                // In the Outlook 2013 enterprise learning environment, the session may be in timeout at this point. It can be brought out of timeout by waiting
                // ~200 milliseconds. If we wait and try again, it tends to work.
                try
                {
                    profileSession.MAPITimeoutShort = false;
                    profileSession.Logon(sourceProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Wait briefly before the second attempt, because a session caught in a
                        // MAPI timeout often recovers within about 200 ms. If the retry also
                        // fails, the first exception is logged and the second is rethrown.
                        Thread.Sleep(200);
                        sessionNeedsToBeClosed = true;
                        profileSession.MAPITimeoutShort = false;
                        profileSession.Logon(sourceProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch (Exception)
                    {
                        ClientAppLogging.Log("Failed to logon to source profile", ex);
                        throw;
                    }
                }
            }

            RDOAccounts sourceAccounts = null;
            try
            {
                sourceAccounts = profileSession.Accounts;

                // Identify the PST accounts
                for (var k = 1; k <= sourceAccounts.Count; k++)
                {
                    RDOAccount sourceAccount = sourceAccounts[k];
                    // MAPI accounts are left out of the list, so a profile with only MAPI accounts
                    // yields an empty list.
                    if (sourceAccount.AccountType != rdoAccountType.atMAPI)
                    {
                        profile.Add($"{sourceAccount.Name} | {sourceAccount.AccountType}");
                        ClientAppLogging.Log($"  {k:0}\t{sourceAccount.Name}\t{sourceAccount.AccountType.ToString()}", System.Diagnostics.TraceEventType.Verbose);
                    }
                }

                // Sometimes a PST file is listed as both POP3 and PST; this confuses the UX.  So remove the PST entry when a POP3 account
                // of the same name exists.
                var acctPstStrings = profile.Where(a => a.EndsWith(rdoAccountType.atPST.ToString())).ToList();
                // This walks a snapshot taken with ToList, so removing entries from profile inside
                // the loop does not disturb the enumeration.
                foreach (var pstString in acctPstStrings)
                {
                    // split on the separator in the list of strings
                    var pstAccountName = pstString.Split('|').First().Trim();
                    // If there's also a POP3 named like the PST, remove it from the list
                    if (profile.Contains($"{pstAccountName} | {rdoAccountType.atPOP3}"))
                    {
                        ClientAppLogging.Log($"{nameof(GetAllAccountsInSourceProfile)} | Removing account [{pstString}] from response, as a corresponding POP3 account exists.", System.Diagnostics.TraceEventType.Verbose);
                        profile.Remove(pstString);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading accounts is logged and swallowed. The caller then gets
                // whatever entries were gathered before the failure.
                ClientAppLogging.Log($"{nameof(GetAllAccountsInSourceProfile)} could not read Account information", ex);
                //Supressing this exception because some sources (Gmail POP3 for example) may have weird setups
                //and if migration works we don't want this here breaking things
            }
            finally
            {
                //To avoid memory leaks, free anything that was used to iterate
                if (sourceAccounts != null) { SafeReleaseComObject(sourceAccounts); }
                // Only a session this method logged on to itself is logged off. An attached
                // Outlook session must stay open, because Outlook still owns it.
                if (profileSession != null && sessionNeedsToBeClosed) { SafeLogOffAndReleaseSession(profileSession, "GetAllAccountSourceProfile"); }
            }

            // Strip the enum prefix only after the PST/POP3 pass, because that pass compares the
            // untrimmed "atPST" and "atPOP3" text. For example, "Home | atPOP3" becomes "Home |
            // POP3".
            var trimmedResults = profile.Select(account => account.Replace("| at", "| ")).ToList();
            return trimmedResults;
        }

        /// <summary>
        /// Return names of stores
        /// </summary>
        /// <param name="sourceProfileName">Profile Name</param>
        /// <param name="strDefaultStoreName">Name of the store in the profile that is the default store in Outlook</param>
        /// <param name="isCurrentProfileInOutlook">Flag signifying that the current Outlook profile is the source profile asked about</param>
        public List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string sourceProfileName, out string strDefaultStoreName, out bool isCurrentProfileInOutlook)
        {
            isCurrentProfileInOutlook = false;
            strDefaultStoreName = string.Empty;
            RDOSession profileSession = RedemptionLoader.new_RDOSession();
            var sessionNeedsToBeClosed = false;

            // Provided Outlook is open and the source profile is the current profile in Outlook, use the existing Outlook session.
            if (OutlookProcess.isOutlookOpen())
            {
                // Can we attach to the Outlook that's open right now, and does its profile match our profile name?
                try
                {
                    ClientAppLogging.Log($"Attempt to use existing session in {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} for profile {sourceProfileName}", System.Diagnostics.TraceEventType.Verbose);
                    var olApp = new Microsoft.Office.Interop.Outlook.Application();
                    profileSession.MAPIOBJECT = olApp.Session.MAPIOBJECT;
                    if (profileSession.ProfileName == sourceProfileName)
                    {
                        // This flag is set only when an Outlook session that is already running is
                        // reused for the profile.
                        isCurrentProfileInOutlook = true;
                    }
                    else
                    {
                        ClientAppLogging.Log($"Existing session in {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} is with profile '{profileSession.ProfileName}' - which is not the expected profile '{sourceProfileName}'", System.Diagnostics.TraceEventType.Verbose);
                        profileSession = RedemptionLoader.new_RDOSession();
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Attempt to use existing session for {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} failed for profile '{sourceProfileName}'", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineAttemptToUseExistingSessionFailed);
                    // Ensure previous session is not used
                    profileSession = RedemptionLoader.new_RDOSession();
                }
            }

            // Same rule as in the account listing: a null MAPIOBJECT means this call owns a fresh
            // session and must close it afterwards.
            if (profileSession.MAPIOBJECT != null)
            {
                ClientAppLogging.Log($"Using existing session for {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} for profile '{profileSession.ProfileName}'", System.Diagnostics.TraceEventType.Verbose);
            }
            else
            {
                ClientAppLogging.Log("Logon to source session", System.Diagnostics.TraceEventType.Verbose);
                sessionNeedsToBeClosed = true;
                // In the Outlook 2013 enterprise learning environment, the session may be in timeout at this point. It can be brought out of timeout by waiting
                // ~200 milliseconds. If we wait and try again, it tends to work.
                try
                {
                    profileSession.MAPITimeoutShort = false;
                    profileSession.Logon(sourceProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Exception: Attempt to login to profile session for {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} failed", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineLogonToSourceProfileFailed);
                    // Often a session is in a bad state due to MAPITimeoutShort.  Adding wait and trying again after a short delay as recommended at http://www.dimastr.com/redemption/rdo_docs_v6/dn_lifetimemapi.htm#_onelogon
                    try
                    {
                        Thread.Sleep(200);
                        ClientAppLogging.Log("Try again to logon to source session", System.Diagnostics.TraceEventType.Verbose);
                        // Make sure previous sessions usage is terminated
                        profileSession = RedemptionLoader.new_RDOSession();
                        sessionNeedsToBeClosed = true;
                        profileSession.MAPITimeoutShort = false;
                        profileSession.Logon(sourceProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch (Exception ex1)
                    {
                        ClientAppLogging.Log($"Exception - Second attempt to login to profile session for {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} failed", ex1, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineLogonToSourceProfileFailed);
                        throw ex1;
                    }
                }
            }

            var storeNameList = new List<string>();
            try
            {
                // A missing or unreadable default store is not fatal. In that case
                // strDefaultStoreName stays empty and the store listing still runs.
                RDOStore defaultStore = SafeGetDefaultStore(profileSession.Stores);
                if (defaultStore != null)
                {
                    strDefaultStoreName = SafeGetStoreName(defaultStore);
                    ClientAppLogging.Log($"FYI, Default store on profile: '{sourceProfileName}' = '{strDefaultStoreName}'", System.Diagnostics.TraceEventType.Verbose);
                }
                else
                {
                    ClientAppLogging.Log($"FYI, No default store on profile: '{sourceProfileName}'", System.Diagnostics.TraceEventType.Verbose);
                }
            }
            catch (Exception) { }

            RDOStores sourceStores = profileSession.Stores;
            ClientAppLogging.Log($"List the stores on profile: '{sourceProfileName}' ({sourceStores.Count} stores)", System.Diagnostics.TraceEventType.Verbose);
            for (var i = 1; i <= sourceStores.Count; i++)
            {
                try
                {
                    TxStoreKind sourceStoreKind = TxStoreKind.skUnknown;
                    RDOStore sourceStore = sourceStores.Item(i);
                    var sourceStoreName = SafeGetStoreNameAndKind(sourceStore, ref sourceStoreKind);

                    ClientAppLogging.Log($"Store[{i:0}] {sourceStoreName:1} is of type :{sourceStoreKind.ToString():2}", System.Diagnostics.TraceEventType.Verbose);
                    // SafeGetStoreNameAndKind returns the ExceptionInStore sentinel when the store
                    // cannot be read, and such stores are never offered.
                    if (sourceStoreName != ExceptionInStore)
                    {
                        ClientAppLogging.Log($"Consider the store '{sourceStoreName:0}'", System.Diagnostics.TraceEventType.Verbose);
                        // The checks run in order: BCM, public folders, mail-only IMAP, delegate.
                        // The IMAP test opens folders, so the cheaper kind checks come before it.
                        // Every kind that none of them excludes falls through and is offered.
                        if (sourceStoreKind == TxStoreKind.skBCM)
                        {
                            ClientAppLogging.Log($"The store '{sourceStoreName}' is a Business Connection Manager, so it will not be offered as a migration store choice", System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (sourceStoreKind == TxStoreKind.skPublicFolders)
                        {
                            ClientAppLogging.Log($"The store '{sourceStoreName}' is a PublicFolder, so it will not be offered as a migration store choice", System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (IsIMAPStore(sourceStore) && !DoesIMAPOSTContainCalendarOrContactItems(sourceStore))
                        {
                            ClientAppLogging.Log($"The store '{sourceStoreName}' is IMAP mail only, so it will not be offered as a migration store choice", System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (sourceStoreKind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            ClientAppLogging.Log($"The store '{sourceStoreName}' is a SharedMailbox, so it will not be offered as a migration store choice", System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (sourceStoreKind == TxStoreKind.skUnknown)
                        {
                            var storeName = CreateStoreName(profileSession, sourceStore);
                            storeNameList.Add(storeName);
                            ClientAppLogging.Log($"The store '{storeName}' is an skUnknown, so it will be offered as a migration store choice", System.Diagnostics.TraceEventType.Verbose);
                        }
                        else
                        {
                            var storeName = CreateStoreName(profileSession, sourceStore);
                            storeNameList.Add(storeName);
                            ClientAppLogging.Log($"The store '{storeName}' '{sourceStoreKind.ToString()}' will be offered as a migration store choice", System.Diagnostics.TraceEventType.Information);
                        }
                    }
                    SafeReleaseComObject(sourceStore);
                }
                catch (Exception ex)
                {
                    // One failing store is logged and skipped, so the remaining stores are still
                    // listed.
                    ClientAppLogging.Log($"Exception in {nameof(GetNamesOfStoresAvailableToMigrateOnProfile)} for store '{i:0}' on profile '{sourceProfileName}'", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineExceptionEnumeratingStoreOnDesiredProfile);
                }
            }

            // Logoff and destroy session as it is not in use
            if (profileSession != null && sessionNeedsToBeClosed) { profileSession = SafeLogOffAndReleaseSession(profileSession, nameof(GetNamesOfStoresAvailableToMigrateOnProfile)); }
            return storeNameList;
        }


        /// <summary>
        /// Build the display name of a store, including its connection type.
        /// </summary>
        /// <param name="session">Redemption session</param>
        /// <param name="store">the store in question</param>
        private string CreateStoreName(RDOSession session, RDOStore store)
        {
            // If the kind cannot be read, skUnknown stands and the store is labelled "Unknown
            // Type".
            TxStoreKind storeKind = TxStoreKind.skUnknown;  // Initialize to something we will ignore in case everything fails
            var storeName = SafeGetStoreNameAndKind(store, ref storeKind);
            return CreateStoreName(session, store, storeKind, storeName);
        }

        // Adds a connection type to the end of the store name for user clarity
        private string CreateStoreName(RDOSession session, RDOStore store, TxStoreKind storeKind, string storeName)
        {
            var connectionType = storeKind.ToString();

            // PST & BCM store names are not unique and don't have any store type data. The only way to figure out their
            // connection type (Exchange, POP, HTTP, etc) is to find out which account is delivering to them.
            var checkConnections = false;

            // Any kind not listed keeps its enum name as the label.
            switch (storeKind)
            {
                // Only the BCM and PST kinds ask the accounts which of them delivers to the store,
                // because their names carry no connection type.
                case TxStoreKind.skBCM:
                    connectionType = "BCM Store";
                    checkConnections = true;
                    break;
                case TxStoreKind.skPstAnsi:
                case TxStoreKind.skPstUnicode:
                    connectionType = "PST Store";
                    checkConnections = true;
                    break;
                case TxStoreKind.skPublicFolders:
                    connectionType = "Public Folders";
                    break;
                case TxStoreKind.skPrimaryExchangeMailbox:
                    connectionType = "Exchange";
                    break;
                case TxStoreKind.skEAS:
                    connectionType = "Exchange ActiveSync";
                    break;
                case TxStoreKind.skDelegateExchangeMailbox:
                    connectionType = "Shared Mailbox";
                    break;
                case TxStoreKind.skIMAP4:
                    connectionType = "IMAP4";
                    break;
                case TxStoreKind.skHotmail:
                    connectionType = "Hotmail";
                    break;
                case TxStoreKind.skUnknown:
                    connectionType = "Unknown Type";
                    break;
            }

            // A null session skips the account lookup, and the label then stays "BCM Store" or
            // "PST Store".
            if (session != null && checkConnections)
            {
                HasMatchingConnections(session, store, ref connectionType);
            }

            // For example, a PST named "Personal" is labelled "Personal [PST Store]". If a POP3
            // account delivers to it, the label becomes "Personal [POP]".
            return $"{storeName} [{connectionType}]";
        }

        /// <summary>
        /// Finds the connection delivering to the store and alters connectionType accordingly
        /// </summary>
        /// <param name="session">Redemption session</param>
        /// <param name="store">the store in question</param>
        /// <param name="connectionType">If a matching connection is found, connectionType will be altered to reflect the users actual connection type (Exchange, POP etc)</param>
        private bool HasMatchingConnections(RDOSession session, RDOStore store, ref string connectionType)
        {
            var numberOfMatchingConnections = 0;
            try
            {
                // Every account is visited, so when several accounts point at the same store, the
                // last match decides the label.
                foreach (RDOAccount conn in session.Accounts)
                {
                    try
                    {
                        switch (conn.AccountType)
                        {
                            // An Exchange account never relabels a store here.
                            case rdoAccountType.atExchange:
                                break;

                            case rdoAccountType.atPOP3:
                                // A POP3 or HTTP account matches when its delivery store's EntryID
                                // equals this store's EntryID. A null delivery store never
                                // matches.
                                if (conn is RDOPOP3Account POP && POP.DeliverToStore != null && POP.DeliverToStore.EntryID == store.EntryID)
                                {
                                    connectionType = "POP";
                                    numberOfMatchingConnections++;
                                }
                                break;

                            case rdoAccountType.atHTTP:
                                if (conn is RDOHTTPAccount HTTP && HTTP.Store != null && HTTP.Store.EntryID == store.EntryID)
                                {
                                    connectionType = "HTTP";
                                    numberOfMatchingConnections++;
                                }
                                break;

                            case rdoAccountType.atIMAP:
                                if (connectionType == "Unknown") { connectionType = "IMAP Acct"; }
                                break;

                            case rdoAccountType.atMAPI:
                                if (connectionType == "Unknown") { connectionType = "MAPI Acct"; }
                                break;

                            case rdoAccountType.atLDAP:
                                if (connectionType == "Unknown") { connectionType = "LDAP acct"; }
                                break;

                            case rdoAccountType.atOther:
                                if (connectionType == "Unknown") { connectionType = "Other Acct"; }
                                break;

                            case rdoAccountType.atPST:
                                if (connectionType == "Unknown") { connectionType = "PST Acct"; }
                                break;
                        }
                        SafeReleaseComObject(conn);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable account is logged and the scan continues with the next
                        // account.
                        ClientAppLogging.Log($"Exception encountered in {nameof(HasMatchingConnections)} with account '{conn.Name}'", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineExceptionInMatchingConnections);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception encountered in {nameof(HasMatchingConnections)}", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineExceptionInMatchingConnections);
            }

            // This returns true when at least one POP3 or HTTP account delivers to the store. The
            // other account types change the label at most and never count as a match.
            return (numberOfMatchingConnections > 0);
        }

        private static bool IsMAPIStore(RDOStore store)
        {
            var isMAPI = false;
            try
            {
                // A store without an account, or a null store, counts as not MAPI.
                if (store != null && store.StoreAccount != null)
                {
                    isMAPI = (store.StoreAccount.AccountType == rdoAccountType.atMAPI);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log("Ignore exception while checking for MAPI Store", System.Diagnostics.TraceEventType.Warning);
            }
            return isMAPI;
        }

        /// <summary>
        /// IsIMAP is not a definitive kind of test.  Sometimes, .ost data is covered by an IMAP4 account.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        private static bool DoesIMAPOSTContainCalendarOrContactItems(RDOStore store)
        {
            // PST files never count as holding calendar or contact data for this test, so a PST
            // always returns false here.
            if (IsStorePst(store))
            {
                return false;
            }

            try
            {
                RDOFolder defaultCalendarFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                IRDOFolder topLevelFolder = store.IPMRootFolder;
                // Only first-level folders under the IPM root are checked, and nested calendar or
                // contact folders are not seen. The first match returns at once.
                for (var index = 1; index <= topLevelFolder.Folders.Count; index++)
                {
                    RDOFolder rdoFolder = topLevelFolder.Folders[index];
                    rdoItemType defaultItemType = SafeGetDefaultItemKind(rdoFolder);
                    if (defaultItemType == rdoItemType.olAppointmentItem) return true;
                    if (defaultItemType == rdoItemType.olContactItem) return true;

                    // The message class is checked as a second signal, for folders whose default
                    // item kind does not report appointment or contact.
                    string defaultMessageClass = SafeGetDefaultMessageClass(rdoFolder);
                    if (defaultMessageClass == "IPM.APPOINTMENT") return true;
                    if (defaultMessageClass == "IPM.CONTACT") return true;
                }
            }
            catch (Exception ex)
            {
                // On any failure the store is treated as having no calendar or contact data.
                ClientAppLogging.Log($"Exception in {nameof(DoesIMAPOSTContainCalendarOrContactItems)}", ex, System.Diagnostics.TraceEventType.Error, LogEvents.MigrationEngineExceptionInCheckingForIMAPOSTType);
            }

            return false;
        }

        private static bool IsIMAPStore(RDOStore store)
        {
            if (store == null)
                return false;

            TxStoreKind storeKind = TxStoreKind.skUnknown;
            var storeName = SafeGetStoreNameAndKind(store, ref storeKind);

            return IsIMAPStore(store, storeKind, storeName);
        }

        private static bool IsIMAPStore(RDOStore store, TxStoreKind storeKind, string storeName)
        {
            var isIMAP = false;
            try
            {
                if (store != null)
                {
                    try
                    {
                        //It is IMAP if the storekind reports imap4
                        if (storeKind == TxStoreKind.skIMAP4)
                        {
                            ClientAppLogging.Log($"Store '{storeName}' is IMAP4", System.Diagnostics.TraceEventType.Verbose);
                            return true;
                        }
                        // "store" is an object that represents a mailbox in the RDO model, it can be a PST file, an Exchange mailbox, a delegate inbox, an Exchange public folder tree, an IMAP account or a POP3 account.
                        // https://dimastr.com/redemption/home/new_rdostore_description.htm
                        if (!(store.StoreKind != TxStoreKind.skPrimaryExchangeMailbox &&
                            store.StoreKind != TxStoreKind.skDelegateExchangeMailbox &&
                            store.StoreKind != TxStoreKind.skHotmail &&
                            store.StoreKind != TxStoreKind.skPublicFolders) ||
                            store.StoreKind == TxStoreKind.skEAS)
                        {
                            ClientAppLogging.Log($"Store '{storeName}' is {storeKind.ToString()} not IMAP", System.Diagnostics.TraceEventType.Verbose);
                            return false;
                        }

                        // For any other kind, such as a PST or an unknown kind, the owning account
                        // decides. A store with no account is not IMAP.
                        RDOAccount storeAccount = SafeGetStoreAccount(store, storeName);

                        if (storeAccount != null)
                        {
                            try
                            {
                                //If store kind is none of the above kinds and has an IMAP account -> it is an IMAP store
                                isIMAP = (storeAccount.AccountType == rdoAccountType.atIMAP);
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log("Ignore exception while checking for IMAP Store Type", ex, System.Diagnostics.TraceEventType.Warning);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure is logged and reported as not IMAP.
                        ClientAppLogging.Log("Ignore exception while checking for IMAP Store Account", e, System.Diagnostics.TraceEventType.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Ignore exception while checking for IMAP Store", ex, System.Diagnostics.TraceEventType.Warning);
            }
            return isIMAP;
        }

        private static bool HasExchangeAccount(RDOSession profileSession)
        {
            var hasExchangeAccount = false;
            try
            {
                if (profileSession.Accounts == null)
                {
                    ClientAppLogging.Log("HasExchangeAccount reports null Accounts", System.Diagnostics.TraceEventType.Warning);
                }
                else if (profileSession.Accounts.Count == 0)
                {
                    ClientAppLogging.Log("HasExchangeAccount reports no Accounts", System.Diagnostics.TraceEventType.Warning);
                }
                else
                {
                    // The |= keeps walking every account rather than stopping at the first
                    // Exchange account, so that each account object is released.
                    for (var i = 1; i <= profileSession.Accounts.Count; i++)
                    {
                        RDOAccount account = profileSession.Accounts[i];
                        hasExchangeAccount |= IsExchangeAccount(account);
                        SafeReleaseComObject(account);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors make this return false rather than throw, and any Exchange account found
                // before the error still counts.
                ClientAppLogging.Log("Ignore exception while checking for Exchange Accounts", e, System.Diagnostics.TraceEventType.Warning);
            }
            return hasExchangeAccount;
        }
    }
}
