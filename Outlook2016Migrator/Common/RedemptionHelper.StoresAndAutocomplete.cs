/*
 * Classifies Outlook message stores and accounts through Redemption (RDO) objects, and inspects or
 * cleans a profile's autocomplete nickname cache. Store checks combine the store's own kind, its
 * backing file path and the accounts in the session, and CreateStoreName turns that into a display
 * label. The autocomplete helpers share one path: GetNickNamesForProfile loads the nickname list,
 * an address entry is resolved per nickname, and Exchange-type entries whose distinguished name
 * lacks "o=exchangelabs" count as legacy. Most public methods catch their own exceptions and
 * return a default (false, null or the input), logging the cause. Findings and clear-outs are also
 * sent as IssueReport objects through _communications.
 */
using GALLANIX.RALDEZO.Common;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Common
{
    public partial class RedemptionHelper : IRedemptionHelper
    {
        /// <summary>
        /// Reads the current cache flag first and writes only when it differs from the requested
        /// value. It returns true when no exception occurs, including when nothing had to change,
        /// and false when reading or writing the flag throws.
        /// </summary>
        public bool SafeSetIsCached(RDOExchangeMailboxStore ExchangeStore, bool value)
        {
            try
            {
                bool isCached = ExchangeStore.IsCached;
                if (!value)
                {
                    if (isCached)
                    {
                        ClientAppLogging.Log($"Set Exchange Store to cache mode off", TraceEventType.Verbose, 0);
                        ExchangeStore.IsCached = false;
                        ClientAppLogging.Log($"Completed setting Exchange Store to cache mode off", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        ClientAppLogging.Log($"Exchange Store already set to cache mode off", TraceEventType.Verbose, 0);
                    }
                }
                else
                {
                    if (!isCached)
                    {
                        ClientAppLogging.Log($"Set Exchange Store to cache mode on", TraceEventType.Verbose, 0);
                        ExchangeStore.IsCached = true;
                        ClientAppLogging.Log($"Completed setting Exchange Store to cache mode on", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        ClientAppLogging.Log($"Exchange Store already set to cache mode on", TraceEventType.Verbose, 0);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure, whether in the read or the write, ends up here, and the caller gets
                // false.
                ClientAppLogging.Log($"Exchange Store cache mode could not be set", e, TraceEventType.Error, 7575757);
            }
            return false;
        }

        // we have caught all exceptions and returned null if failed.
        public bool? SafeGetIsCached(RDOExchangeMailboxStore ExchangeStore)
        {
            // The name is fetched before the try block so that every catch branch below can put it
            // in its log message.
            string storeName = SafeGetStoreName(ExchangeStore as RDOStore);
            try
            { 
                return ExchangeStore.IsCached;
            }
            catch (Exception e)
            {
                // The message text only decides which log line is written. Every branch returns
                // null, so callers get three states: true, false, or null when the mode is
                // unknown.
                if (e.Message.Contains("MAPI_E_FAILONEPROVIDER"))
                {
                    ClientAppLogging.Log($"Exchange Store cache mode could not be determined for {storeName} because of MAPI_E_FAILONEPROVIDER error.", e, TraceEventType.Error, 7575757);
                }
                else if (e.Message.Contains("(.ost)"))
                {
                    ClientAppLogging.Log($"Exchange Store cache mode could not be determined for {storeName} because of Exchange OST error.", e, TraceEventType.Error, 7575757);
                }
                else
                {
                    ClientAppLogging.Log($"Exchange Store cache mode could not be determined for {storeName}", e, TraceEventType.Error, 7575757);
                }

                return null;
            }
        }

        /// <summary>
        /// Looks up the store's name and kind, then hands off to the four-argument overload. That
        /// overload builds the label, for example "Archive [PST Store]".
        /// </summary>
        public string CreateStoreName(RDOSession session, RDOStore store)
        {
            TxStoreKind storeKind=TxStoreKind.skUnknown;
            string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
            return CreateStoreName(session,store,storeKind,storeName);
        }

        public string CreateStoreName(RDOSession session, RDOStore store, TxStoreKind storeKind, string storeName)
        {
            // Kinds without a case below keep the enum's own name as their label, so a new
            // TxStoreKind value still produces readable text.
            string storeTypeDisplayName = storeKind.ToString();
            bool hasIMAPorPOP = false;
            switch (storeKind)
            {
                case TxStoreKind.skBCM:
                    storeTypeDisplayName = "BCM Store";
                    // Only BCM and PST stores are flagged for the account lookup below, because
                    // they are the kinds that a POP or HTTP account can deliver into.
                    hasIMAPorPOP = true;
                    break;
                case TxStoreKind.skPstAnsi:
                case TxStoreKind.skPstUnicode:
                    storeTypeDisplayName = "PST Store";
                    hasIMAPorPOP = true;
                    break;
                case TxStoreKind.skPublicFolders:
                    storeTypeDisplayName = "Public Folders";
                    break;
                case TxStoreKind.skPrimaryExchangeMailbox:
                    storeTypeDisplayName = "Exchange";
                    break;
                case TxStoreKind.skEAS:
                    storeTypeDisplayName = "Exchange ActiveSync";
                    break;
                case TxStoreKind.skDelegateExchangeMailbox:
                    storeTypeDisplayName = "Shared Mailbox";
                    break;
                case TxStoreKind.skIMAP4:
                    storeTypeDisplayName = "IMAP4";
                    break;
                case TxStoreKind.skHotmail:
                    storeTypeDisplayName = "Hotmail";
                    break;
                case TxStoreKind.skUnknown:
                    storeTypeDisplayName = "Unknown Type";
                    break;
            }

            // When session is null, the account lookup is skipped and the plain kind label is
            // used.
            if ((session != null) && (hasIMAPorPOP))
            {
                // The label is passed by ref, so a matching delivery account replaces it. For
                // example, a PST that a POP account delivers to becomes "Archive [POP]" instead of
                // "Archive [PST Store]".
                HasMatchingConnections(session, store, ref storeTypeDisplayName);
            }

            return $"{storeName} [{storeTypeDisplayName}]";
        }

        /// <summary>
        /// Scans every account in the session for one whose delivery store has the same EntryID as
        /// the given store. It returns true when at least one POP or HTTP account matches, and it
        /// may rewrite connectionType along the way.
        /// </summary>
        public bool HasMatchingConnections(RDOSession session, RDOStore store, ref string connectionType)
        {
            int foundCount = 0;

            try
            {
                foreach (RDOAccount account in session.Accounts)
                {
                    try
                    {
                        switch (account.AccountType)
                        {
                            case rdoAccountType.atExchange:
                                break;
                            case rdoAccountType.atPOP3:
                                var acct = account as RDOPOP3Account;
                                // EntryIDs are compared with ordinary string equality. POP and
                                // HTTP matches overwrite the label every time, so with several
                                // matches the last account in the list decides the label.
                                if ((acct != null) && (acct.DeliverToStore != null) && (acct.DeliverToStore.EntryID == store.EntryID))
                                {
                                    connectionType = "POP";
                                    foundCount++;
                                }
                                break;
                            case rdoAccountType.atHTTP:
                                var hacct = account as RDOHTTPAccount;
                                if ((hacct != null) && (hacct.Store != null) && (hacct.Store.EntryID == store.EntryID))
                                {
                                    connectionType = "HTTP";
                                    foundCount++;
                                }
                                break;
                            case rdoAccountType.atIMAP:
                                // The remaining account types never count as a match. They only
                                // replace the label while it is still exactly "Unknown", so the
                                // first such account seen sets it and later ones leave it alone.
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "IMAP Acct";
                                }
                                break;
                            case rdoAccountType.atMAPI:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "MAPI Acct";
                                }
                                break;
                            case rdoAccountType.atLDAP:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "LDAP acct";
                                }
                                break;
                            case rdoAccountType.atOther:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "Other Acct";
                                }
                                break;
                            case rdoAccountType.atPST:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "PST Acct";
                                }
                                break;
                        }

                        // Runs after the switch but inside the per-account try, so an account
                        // whose switch throws skips this call and goes to the catch below.
                        SafeReleaseComObject(account);

                    }
                    catch (Exception ex)
                    {
                        // An error on one account is logged and the scan moves on to the next
                        // account. The outer catch handles failures in enumerating
                        // session.Accounts itself.
                        ClientAppLogging.Log($"Exception encountered in HasMatchingConnections with account '{account.Name}'", ex, TraceEventType.Error, 2000202);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception encountered in HasMatchingConnections", ex, TraceEventType.Error, 2000202);
            }

            return (foundCount > 0);
        }

        /// <summary>
        /// Returns true only when the store has an account and that account's type is MAPI. A null
        /// store, a store with no account, or an exception all give false.
        /// </summary>
        public bool IsMAPIStore(RDOStore store)
        {
            bool isMAPI = false;
            try
            {
                if ((store != null) && (store.StoreAccount != null))
                {
                    isMAPI = (store.StoreAccount.AccountType == rdoAccountType.atMAPI);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Ignore exception while checking for MAPI Store", TraceEventType.Warning, 0);
            }
            return isMAPI;
        }

        /// <summary>
        /// Used for IMAP data files: PST files are ruled out first, and then only the direct
        /// subfolders of the IPM root are checked.
        /// </summary>
        public bool DoesIMAPOSTContainCalendarOrContactItems(RDOStore store)
        {
            if (IsStorePst(store))
            {
                return false;
            }
            try
            { 
                RDOFolder calendar = store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                IRDOFolder apt = store.IPMRootFolder;

                // RDO folder collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= apt.Folders.Count; i++)
                {
                    var folder = apt.Folders[i];

                    // A folder matches on either signal: its default item kind, or its exact
                    // default message class. Either one ends the search with true at the first
                    // matching folder.
                    var kind = SafeGetDefaultItemKind(folder);
                    if (kind == rdoItemType.olAppointmentItem) return true;
                    if (kind == rdoItemType.olContactItem) return true;

                    var defaultMessageClass = SafeGetDefaultMessageClass(folder);
                    // The comparison is exact and case-sensitive, so "IPM.Appointment" would not
                    // match here. A folder in that case can still be found through the item-kind
                    // check above.
                    if (defaultMessageClass == "IPM.APPOINTMENT") return true;
                    if (defaultMessageClass == "IPM.CONTACT") return true;
                }
            }
            catch(Exception ex)
            {
                ClientAppLogging.Log($"Exception in DoesIMAPOSTContainCalendarOrContactItems", ex, TraceEventType.Error, 7575757);
            }

            // Reached when no folder matched and also when an exception was logged, so a failure
            // reads as "no calendar or contact content".
            return false;
        }

        /// <summary>
        /// A null store is rejected before the name-and-kind lookup. After that the three-argument
        /// overload decides.
        /// </summary>
        public bool IsIMAPStore(RDOStore store)
        {
            if (store == null) return false;
            TxStoreKind storeKind = TxStoreKind.skUnknown;
            string storeName = SafeGetStoreNameAndKind(store, ref storeKind);

            return IsIMAPStore(store, storeKind, storeName);
        }

        /// <summary>
        /// Decides in three steps: a caller-supplied kind of IMAP4 means yes; an Exchange,
        /// delegate, Hotmail, public-folder or EAS kind on the store itself means no; otherwise the
        /// store's account type decides.
        /// </summary>
        public bool IsIMAPStore(RDOStore store, TxStoreKind storeKind, string storeName)
        {
            bool isIMAP = false;
            try
            {
                if (store != null)
                {
                    try
                    {
                        // This test uses the storeKind argument, while the checks below read
                        // store.StoreKind from the store object.
                        if (storeKind == TxStoreKind.skIMAP4)
                        {
                            ClientAppLogging.Log($"Store '{storeName}' is IMAP4", TraceEventType.Verbose, 0);
                            return true;
                        }
                        else if ((store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox) 
                            || (store.StoreKind == TxStoreKind.skDelegateExchangeMailbox)
                            || (store.StoreKind == TxStoreKind.skHotmail)
                            || (store.StoreKind == TxStoreKind.skPublicFolders)
                            || (store.StoreKind == TxStoreKind.skEAS))
                        {
                            ClientAppLogging.Log($"Store '{storeName}' is {storeKind.ToString()} not IMAP", TraceEventType.Verbose, 0);
                            return false;
                        }

                        // Reached only for kinds such as PST or unknown. Here the owning account
                        // is the last remaining evidence, and IMAP is reported only if that
                        // account's type is atIMAP.
                        var storeAccount = SafeGetStoreAccount(store, storeName);
                        if (storeAccount != null)
                        {
                            try
                            {
                                isIMAP = (storeAccount.AccountType == rdoAccountType.atIMAP);
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log($"Ignore exception while checking for IMAP Store Type", ex, TraceEventType.Warning, 0);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Ignore exception while checking for IMAP Store Account", ex, TraceEventType.Warning, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Ignore exception while checking for IMAP Store", ex, TraceEventType.Warning, 0);
            }
            return isIMAP;
        }

        /// <summary>
        /// Reports whether any account in the profile is Exchange or EAS. A null or empty account
        /// list gives false with a warning logged.
        /// </summary>
        public bool HasExchangeAccount(RDOSession profileSession)
        {
            bool hasEx = false;
            try
            {
                if (profileSession.Accounts == null)
                {
                    ClientAppLogging.Log($"HasExchangeAccount reports null Accounts", TraceEventType.Warning, 0);
                }
                else if (profileSession.Accounts.Count == 0)
                {
                    ClientAppLogging.Log($"HasExchangeAccount reports no Accounts", TraceEventType.Warning, 0);
                }
                else
                {
                    for (int itemLoop = 1; itemLoop <= profileSession.Accounts.Count; itemLoop++)
                    {
                        RDOAccount account = profileSession.Accounts[itemLoop];
                        // Once hasEx is true, the || short-circuits, so IsExchangeAccount is not
                        // called for the remaining accounts. The loop still runs to the end.
                        hasEx = hasEx || IsExchangeAccount(account);
                        SafeReleaseComObject(account);
                    }

                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Ignore exception while checking for Exchange Accounts", TraceEventType.Warning, 0);
            }
            return hasEx;
        }

        /// <summary>
        /// Exchange ActiveSync counts as Exchange here. Its detection is logged separately so the
        /// two can be told apart in logs.
        /// </summary>
        public bool IsExchangeAccount(RDOAccount account)
        {
            bool isEx = false;
            try
            {
                var accountType = account.AccountType;
                isEx = accountType == rdoAccountType.atExchange || accountType == rdoAccountType.atEAS;
                if (accountType == rdoAccountType.atEAS)
                {
                    ClientAppLogging.Log($"Account {account.Name} is EAS", TraceEventType.Verbose, 0);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Ignore exception while checking for Exchange Account", TraceEventType.Warning, 0);
            }
            return isEx;
        }

        public bool IsExchangeAccount(RDOStore store)
        {
            bool isEx = false;
            try
            {
                // Delegates to the account overload. A null store or a store without an account is
                // logged and treated as non-Exchange.
                if ((store != null) && (store.StoreAccount!=null))
                {
                    isEx = IsExchangeAccount(store.StoreAccount);
                }
                else
                {
                    ClientAppLogging.Log($"IsExchangeAccount(store) reports no Account on store", TraceEventType.Warning, 0);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Ignore exception while checking for Exchange Account via store", TraceEventType.Warning, 0);
            }
            return isEx;
        }

        /// <summary>
        /// Counts primary mailboxes and EAS stores as Exchange. Delegate (shared) mailboxes are
        /// handled by IsDelegateStore. Neither method catches exceptions, and a null store throws.
        /// </summary>
        public bool IsExchangeStore(RDOStore store)
        {
            return ((store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox) || (store.StoreKind == TxStoreKind.skEAS));
        }

        public bool IsDelegateStore(RDOStore store)
        { 
            return (store.StoreKind == TxStoreKind.skDelegateExchangeMailbox);
        }

        /// <summary>
        /// Two tests decide: a PST-capable store whose file path ends in ".pst" in any case (for
        /// example "Archive.PST"), or failing that a store kind of PST ANSI or Unicode.
        /// </summary>
        public bool IsStorePst(RDOStore store)
        {
            IRDOPstStore TxStore = store as IRDOPstStore;
            string pstPath = "not found";
            if (TxStore != null)
            {
                pstPath = TxStore.PstPath;
                // A PST-capable store whose path has another extension, such as ".ost", falls
                // through to the store-kind check below.
                if (pstPath.ToLower().EndsWith(".pst")) return true;
            }
            bool postStoreKind = ((store.StoreKind == TxStoreKind.skPstAnsi) || (store.StoreKind == TxStoreKind.skPstUnicode));
            if (postStoreKind)
            {
                // pstPath keeps "not found" when the store is not a PST store object, so this log
                // line shows which of the two tests applied.
                ClientAppLogging.Log($"Store path is '{pstPath}'", TraceEventType.Verbose, 0);

            }
            return postStoreKind;
        }

        /// <summary>
        /// Builds a text listing of the folder's name and the names of its direct subfolders, one
        /// per line. A subfolder that throws when read is left out silently.
        /// </summary>
        private StringBuilder TopLevelFolders(RDOFolder folder)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Subfolders of {folder.Name}");
            int i = 1;
            // Count is read again on every pass, and the index is 1-based to match the RDO
            // collection.
            while (i <= folder.Folders.Count)
            {
                try
                {
                    var subfolder = folder.Folders[i];
                    sb.AppendLine(subfolder.Name);
                }
                catch (Exception)
                {
                    // skip item
                }
                i++;
            }

            return sb;
        }

        public void SafeReleaseComObject(object item)
        {
            if (item == null) { return; }
            if (item != null) { return; }

            try
            {
                lock (_LockCount)
                {
                    Marshal.ReleaseComObject(item);

                    _CountObjectsReleased++;

                    // Should not be exceeding 200 to avoid performance loss
                    if (_CountObjectsReleased >= 200)
                    {
                        GC.Collect();
                        _CountObjectsReleased = 0;
                    }
                }
            }
            catch
            {
                // exception suppressed
            }
        }

        /// <summary>
        /// Logs off the session and returns null once Logoff succeeds. If Logoff itself throws, the
        /// original session is returned so the caller still holds the reference.
        /// </summary>
        public RDOSession SafeLogOffAndReleaseSession(RDOSession profileSession, string moduleName)
        {
            try
            {
                ClientAppLogging.Log($"Logoff session in {moduleName}", TraceEventType.Verbose, 0);

                profileSession.Logoff();

                profileSession = null;

                ClientAppLogging.Log($"{moduleName} logged off session", TraceEventType.Verbose, 0);
                if (releaseResources)
                {
                    SafeReleaseComObject(profileSession);
                }
                
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception when attempting to logoff session in {moduleName}.", ex, TraceEventType.Error, 2000480);
            }

            return profileSession;
        }

        /// <summary>
        /// Opens the session's address book and delegates the search. An error opening it is logged
        /// and reported as "not found".
        /// </summary>
        public bool AreThereLegacyExchangeEntriesInAddressBook(RDOSession session)
        {
            bool found = false;

            try
            {
                ClientAppLogging.Log($"Begin check for AreThereLegacyExchangeEntriesInAddressBook", TraceEventType.Verbose, 0);

                var AB = session.AddressBook;

                found = AreThereLegacyExchangeEntriesInAddressBook(AB);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in AreThereLegacyExchangeEntriesInAddressBook", ex, TraceEventType.Error, 7575757);
            }
            return found;
        }

        /// <summary>
        /// Walks the default address list and stops at the first entry of type "EX" whose address
        /// contains neither "o=exchangelabs" nor "cn=mail public folder".
        /// </summary>
        public bool AreThereLegacyExchangeEntriesInAddressBook(RDOAddressBook addressBook)
        {
            bool found = false;

            try
            {
                foreach (RDOAddressEntry addressEntry in addressBook.DefaultAddressList.AddressEntries)
                {
                    if (addressEntry != null)
                    {
                        if (addressEntry.Type == "EX")
                        {
                            // Both tests lowercase the address first, so they ignore case. For
                            // example, "/o=ExchangeLabs/ou=..." is skipped, while "/o=First
                            // Organization/ou=..." counts as legacy.
                            if (!addressEntry.Address.ToLower().Contains("o=exchangelabs")
                                && !addressEntry.Address.ToLower().Contains("cn=mail public folder"))
                            {
                                ClientAppLogging.Log($"AreThereLegacyExchangeEntriesInAddressBook found an Exchange Address entry for Name: '{addressEntry.Name}' Entry Address: '{addressEntry.Address}' Alias: '{addressEntry.Alias}' SMTPAddress: '{addressEntry.SMTPAddress}' Type: {addressEntry.Type}", TraceEventType.Verbose, 0);
                                found = true;
                                break;
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in AreThereLegacyExchangeEntriesInAddressBook", ex, TraceEventType.Error, 7575757);
            }
            // Also logged when the scan ended early through an exception, because found stays
            // false in that case.
            if (!found)
            {
                ClientAppLogging.Log($"AreThereLegacyExchangeEntriesInAddressBook did not find any Exchange Address entries.", TraceEventType.Verbose, 0);
            }
            return found;
        }

        /// <summary>
        /// Loads the profile's nickname list and clears it. Failing to load the list returns false,
        /// as failing to clear it does.
        /// </summary>
        private bool ClearAutocompleteItems(RDOSession session)
        {
            try
            {
                RDONicknames targetNickNames = GetNickNamesForProfile(session);

                return ClearAutocompleteItems(targetNickNames, session.ProfileName);
                
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception clearing all autocompletes in destination profile", ex, TraceEventType.Error, 7575757);
            }

            return false;
        }

        public bool ClearAutocompleteItems(RDONicknames targetNickNames, string profileName)
        {
            try
            {
                // The count is captured before Clear so that the log lines and the report state
                // how many entries were erased, not zero.
                int nickNamesCount = targetNickNames.Count;
                ClientAppLogging.Log($"Clearing all {nickNamesCount} autocompletes in profile '{profileName}'", TraceEventType.Verbose, 0);

                //2) Wipe out Nickname cache
                
                targetNickNames.Clear();
                // Clear only changes the in-memory list. Save writes the emptied list back to the
                // profile.
                targetNickNames.Save();

                string message = $"Cleared all {nickNamesCount} autocompletes in profile '{profileName}'";
                ClientAppLogging.Log($"{message}", TraceEventType.Verbose, 0);

                //We need internal logging
                var report = new IssueReport($"{message}", false);
                report.AddIssue($"Erased {nickNamesCount} items", InterventionLevelEnum.none);
                report.interventionLevel = InterventionLevelEnum.none;
                // The report is sent only after a successful Save. A failure anywhere above skips
                // it and returns false.
                _communications.SendIssueReport(report);

                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception clearing all autocompletes in destination profile", ex, TraceEventType.Error, 7575757);
            }

            return false;
        }

        /// <summary>
        /// Tries the default nickname list first and uses the named profile's list only when the
        /// default is null or empty. The first call is outside the try, so its exceptions reach the
        /// caller.
        /// </summary>
        public RDONicknames GetNickNamesForProfile(RDOSession session)
        {
            RDONicknames targetNickNames = session.GetNicknames(Type.Missing);
            try
            {
                if ((targetNickNames == null) || (targetNickNames.Count == 0))
                {
                    targetNickNames = session.GetNicknames(session.ProfileName);
                }
            }
            catch (Exception)
            {
                // ignore
            }
            return targetNickNames;
        }

        /// <summary>
        /// Removes the entry at position Count, the last item in the 1-based list. An empty list is
        /// only logged. Nothing is saved here, so the caller must call Save to persist the removal.
        /// </summary>
        public void RemoveLastNickname(RDONicknames targetNickNames)
        {
            int nickNamesCount = targetNickNames.Count;

            if (nickNamesCount >= 1)
            {
                targetNickNames.Remove(nickNamesCount);
            }
            else
            {
                ClientAppLogging.Log($"Target Nick names index count was {nickNamesCount}", TraceEventType.Verbose, 0);
            }
        }

        /// <summary>
        /// Loads the profile's nickname list and checks it for legacy Exchange entries. Any error
        /// gives false.
        /// </summary>
        public bool AreThereLegacyDNEntriesInAutocomplete(RDOSession session)
        {
            bool found = false;

            try
            {
                RDONicknames targetNickNames = GetNickNamesForProfile(session);

                found = AreThereLegacyDNEntriesInAutocomplete(targetNickNames,session);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in AreThereLegacyDNEntriesInAutocomplete", ex, TraceEventType.Error, 7575757);
            }

            return found;
        }

        /// <summary>
        /// Uses the same legacy rule as the address book check: an "EX" entry not under
        /// "o=exchangelabs" and not a mail public folder. It logs each match and collects it in one
        /// report, which is sent only when at least one match was found.
        /// </summary>
        public bool AreThereLegacyDNEntriesInAutocomplete(RDONicknames nickNames, RDOSession session)
        {
            bool found = false;

            var report = new IssueReport($"LegacyDNEntries found InAutocomplete",false);
            try
            {
                //For Each Nickname in nick names
                foreach (var nickname in nickNames)
                {
                    //Check the nickname type, if it is an exchange nickname we can get the user info through AddressEntry
                    var addressEntry = SafeGetAddressEntry(nickname as RDONickName); 
                    if (addressEntry != null)
                    {
                        if (addressEntry.Type=="EX")
                        {
                            if (!addressEntry.Address.ToLower().Contains("o=exchangelabs")
                                && !addressEntry.Address.ToLower().Contains("cn=mail public folder"))
                            {
                                found = true;

                                string message = $"LegacyDN entry was found for Name: '{addressEntry.Name}' Entry Address: '{addressEntry.Address}' Alias: '{addressEntry.Alias}' SMTPAddress: '{addressEntry.SMTPAddress}' Type: {addressEntry.Type}";
                                ClientAppLogging.Log(message, TraceEventType.Verbose, 0);

                                report.AddIssue(message, InterventionLevelEnum.none);

                                // Resolves the entry again by EntryID with MAPI_NO_CACHE,
                                // bypassing the cached copy. This is only used to log whether the
                                // live address differs or the entry is gone. It does not change
                                // found.
                                var trueAddressEntry = session.GetAddressEntryFromID(addressEntry.EntryID,
                                        (Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Constants.ADDRESS_ENTRY.MAPI_NO_CACHE));


                                if (trueAddressEntry != null)
                                {
                                    if (!string.Equals(trueAddressEntry.Address, addressEntry.Address, StringComparison.InvariantCultureIgnoreCase))
                                    {

                                        ClientAppLogging.Log($"A different address was found via MAPI_NO_CACHE for Name: '{trueAddressEntry.Name}' Entry Address: '{trueAddressEntry.Address}' Alias: '{trueAddressEntry.Alias}' SMTPAddress: '{trueAddressEntry.SMTPAddress}' Type: {trueAddressEntry.Type}", TraceEventType.Verbose, 0);
                                    }
                                }
                                else
                                {
                                    //Its missing in the address book
                                    ClientAppLogging.Log($"Address entry was not found via MAPI_NO_CACHE.", TraceEventType.Verbose, 0);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in AreThereExchangeEntriesInAutocomplete", ex, TraceEventType.Error, 7575757);
            }
            // Because this check comes after the catch, matches recorded before an exception are
            // still reported.
            if (found)
            {
                _communications.SendIssueReport(report);
            }
            return found;
        }

        /// <summary>
        /// Loads the profile's nickname list and removes legacy Exchange entries from it. Returns
        /// whether anything was removed.
        /// </summary>
        private bool CleanLegacyDNEntriesFromAutocomplete(RDOSession session)
        {
            bool removed = false;

            try
            {
                RDONicknames targetNickNames = GetNickNamesForProfile(session);

                removed = CleanLegacyDNEntriesFromAutocomplete(targetNickNames, session);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in CleanLegacyDNEntriesFromAutocomplete", ex, TraceEventType.Error, 7575757);
            }

            return removed;
        }

        /// <summary>
        /// Removes every nickname whose address entry is "EX" and not under "o=exchangelabs".
        /// Unlike the detection methods, this filter does not exempt mail public folder addresses.
        /// </summary>
        private bool CleanLegacyDNEntriesFromAutocomplete(RDONicknames nickNames, RDOSession session)
        {
            bool removed = false; 
            try
            {
                //For Each Nickname in nick names
                for (int itemLoop = nickNames.Count; itemLoop>0; itemLoop--)
                {
                    // The loop runs from Count down to 1, so removing item i never shifts the
                    // positions of items not yet visited. With three items, removing 3 still
                    // leaves 2 and 1 in place.
                    var nickname = nickNames.Item(itemLoop);

                    //Grab the Address Entry if possible
                    var addressEntry = SafeGetAddressEntry(nickname as RDONickName);
                    if (addressEntry != null)
                    {
                        //Type will be "EX" if the Address Entry is indeed an exchange type
                        if (addressEntry.Type == "EX" && !addressEntry.Address.ToLower().Contains("o=exchangelabs"))
                        {
                            ClientAppLogging.Log($"CleanLegacyDNEntriesFromAutocomplete found a non-Office 365 Exchange Address entry for Name: '{addressEntry.Name}' Entry Address: '{addressEntry.Address}' Alias: '{addressEntry.Alias}' SMTPAddress: '{addressEntry.SMTPAddress}' Type: {addressEntry.Type} ({nickname.AddressType})", TraceEventType.Verbose, 0);

                            // The uncached lookup here only feeds the log. The nickname is removed
                            // whatever this lookup returns.
                            var trueAddressEntry = session.GetAddressEntryFromID(addressEntry.EntryID, (Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Constants.ADDRESS_ENTRY.MAPI_NO_CACHE));

                            if (trueAddressEntry != null)
                            {
                                if (!string.Equals(trueAddressEntry.Address, addressEntry.Address, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    ClientAppLogging.Log($"A different address was found via MAPI_NO_CACHE for Name: '{trueAddressEntry.Name}' Entry Address: '{trueAddressEntry.Address}' Alias: '{trueAddressEntry.Alias}' SMTPAddress: '{trueAddressEntry.SMTPAddress}' Type: {trueAddressEntry.Type}", TraceEventType.Verbose, 0);
                                }
                            }
                            else
                            {
                                //Its missing in the address book
                                ClientAppLogging.Log($"Address entry was not found via MAPI_NO_CACHE.", TraceEventType.Verbose, 0);
                            }

                            nickNames.Remove(itemLoop);
                            removed = true;
                        }
                    }
                }
                // Changes are written back with one Save after the loop, and only when at least
                // one entry was removed.
                if (removed)
                {
                    nickNames.Save();
                }
                
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in CleanExchangeEntriesFromAutocomplete", ex, TraceEventType.Error, 7575757);
            }

            return removed;
        }

        /// <summary>
        /// Loads the profile's nickname list and writes each entry to the verbose log, catching any
        /// error.
        /// </summary>
        private void LogCurrentAutocompleteItems(RDOSession session)
        {
            try
            {
                RDONicknames targetNickNames = GetNickNamesForProfile(session);

                LogCurrentAutocompleteItems(targetNickNames, session.ProfileName);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in LogCurrentAutocompleteItems", ex, TraceEventType.Error, 7575757);
            }

        }

        /// <summary>
        /// Writes one log line per nickname, but collapses a run of identical consecutive lines.
        /// For example, A, A, A, B logs A, then "Skipped 2 repeats of last entry", then B.
        /// </summary>
        private void LogCurrentAutocompleteItems(RDONicknames targetNickNames, string profileName)
        {
            string priorEntry = "";
            int duplicatedEntries = 0;
            ClientAppLogging.Log($"Beginning of List of current autocompletes in profile '{profileName}'", TraceEventType.Verbose, 0);
            foreach (RDONickName nickname in targetNickNames)
            {
                // Stays "N/A" when no address entry can be resolved for the nickname, so every
                // line still has the same shape.
                string address = "N/A";
                var addressEntry = SafeGetAddressEntry(nickname as RDONickName);
                if (addressEntry != null)
                {
                    address = $"'{addressEntry.Name}' ({addressEntry.Type}):'{addressEntry.Address}'";
                }

                string entry = $"'{nickname.DisplayAs}' Type: {nickname.AddressType} Address: '{nickname.Address}' SMTP: '{nickname.SMTPAddress}' AddressEntry: '{address}'";
                // Only adjacent duplicates are collapsed. The same text later in the list, after a
                // different entry, is logged again.
                if (priorEntry ==entry)
                {
                    duplicatedEntries++;
                }
                else
                {
                    // The skipped count is logged only when a different entry follows, so a repeat
                    // run at the very end of the list gets no count line.
                    if (duplicatedEntries >0)
                    {
                        ClientAppLogging.Log($"Skipped {duplicatedEntries} repeats of last entry", TraceEventType.Verbose, 0);
                    }
                    duplicatedEntries = 0;
                    ClientAppLogging.Log($"{entry}", TraceEventType.Verbose, 0);
                    priorEntry = entry;
                }
            }
            ClientAppLogging.Log($"End of List of current autocompletes in profile '{profileName}'", TraceEventType.Verbose, 0);
        }
    }
}
