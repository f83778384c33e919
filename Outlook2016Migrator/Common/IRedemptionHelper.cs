/*
 * Declares the set of operations the migrator performs on Outlook profiles through the Redemption
 * library's RDO objects. These cover sessions, stores, folders, accounts, the address book,
 * autocomplete nicknames and profile listings. Most members take an RDOSession, RDOStore or
 * RDOFolder obtained from another member of the same interface, so callers typically open a
 * session first and then pass the stores and folders it yields. Several methods report extra
 * results through ref or out parameters or by appending to a caller-supplied StringBuilder.
 */
using System.Collections.Generic;
using System.Text;
using Redemption;

namespace Common
{
    public interface IRedemptionHelper
    {
        /// <summary>
        /// excludeFolders is optional and defaults to false, so a call with just a folder uses the
        /// non-excluding form; the size comes back as a double rather than an integer.
        /// </summary>
        double CalculateFolderSize(RDOFolder folder, bool excludeFolders = false);
        double CalculateStoreSize(RDOStore store);
        double CalculateSubFoldersSize(RDOFolder folder);
        bool ClearAutocompleteItems(RDONicknames targetNickNames, string profileName);
        bool ClearOfflineAddressBook();
        bool CopyPST(string sourcePSTPath, string destPSTPath);
        /// <summary>
        /// folderCount is passed by reference, so the call can change the caller's own variable and
        /// one counter can be carried across repeated calls; the int return is a separate result
        /// from that counter.
        /// </summary>
        int CountFolderItems(MigrationEngine.ClientMigrationStatistics statistics, RDOFolder folder, string sFolderType, ref int folderCount);
        int CountItemsOfMessageClass(RDOStore store, string messageClassName);
        int CountRulesInStore(RDOStore store);
        RDOPstStore CreateNewPST(RDOSession session, string PSTPath, int type, string name);
        string CreateStoreName(RDOSession session, RDOStore store);
        /// <summary>
        /// This overload also takes a TxStoreKind and a store name, so a caller that already holds
        /// them can supply them; the two-argument overload takes only the session and store.
        /// </summary>
        string CreateStoreName(RDOSession session, RDOStore store, Redemption.TxStoreKind storeKind, string storeName);
        bool CutContabServiceFromProfiles(ProfMan.Profile profile, StringBuilder sb);
        bool DoesIMAPOSTContainCalendarOrContactItems(RDOStore store);
        string EliminateGTBracketPortionFromName(string name);
        bool EntryNotVerifiable(RDOAddressEntry addressEntry);
        /// <summary>
        /// Only a getter is declared, so callers can read this string but cannot assign it through
        /// the interface.
        /// </summary>
        string ExceptionInStore { get; }
        string ExtractEmailAddressFromString(string name);
        RDOFolder FindFolder(RDOFolders setOfFolders, string folderName);
        RDOFolder GetDefaultInboxFolder(RDOStore store);
        string GetDefaultOSTPathOnProfile(string username, string password);
        RDOFolder GetDeletedItemsFolder(RDOSession session);
        RDOAccount GetDestinationAccount(string userName, RDOExchangeMailboxStore DestinationExchangeStore);
        RDOAccount GetDestinationAccount(string userName, RDOSession destinationProfileSession);
        string GetDirectoryPath(string filepath);
        RDOExchangeMailboxStore GetExchangeMailboxStoreFromSession(RDOSession destinationProfileSession);
        /// <summary>
        /// Both counters are by reference and can be changed in the caller's variables; the bool
        /// return is reported separately from them.
        /// </summary>
        bool GetFolderCounts(RDOFolder rdoFolder, ref int folderCount, ref int itemCount);
        /// <summary>
        /// The default profile comes back through the out parameter, and skipBravoTroProfiles is on
        /// by default.
        /// </summary>
        List<string> GetListOfProfilesUsingRedemption(out string defaultProfile, bool skipBravoTroProfiles = true);
        RDONicknames GetNickNamesForProfile(RDOSession session);
        /// <summary>
        /// C# requires every implementation to assign releaseDestinationProfileSession before
        /// returning normally; TurnOffCachingIfOnAndReopenSession takes a bool of the same name, so
        /// the value can be handed on to it.
        /// </summary>
        RDOSession GetOffice365ProfileSessionAndExchangeStore(Configuration configuration, bool tryToUseExistingOutlookSessionForDestinationSession, string userName, string password, out bool releaseDestinationProfileSession);
        string GetOSTPathForDefaultInbox(RDOSession session);
        string GetRuleMessageName(RDOMail item);
        int GetRuleMessageState(RDOMail item);
        /// <summary>
        /// sourceIsExchange is by reference and sb is caller-owned, so the call can update the flag
        /// and add text to the builder the caller passed in.
        /// </summary>
        RDOSession GetSourceProfileSession(string sourceProfileName, MigrationEngine.ClientMigrationStatistics statistics, ref bool sourceIsExchange, StringBuilder sb);
        /// <summary>
        /// The two exclude flags are inputs, while bHasExchangeStore and bHasIMAPStore are by
        /// reference and can be set in the caller's variables.
        /// </summary>
        RDOStore GetSourceStoreForMigration(string storeToMigrate, RDOSession sourceProfileSession, bool excludeExchangeStore, bool excludeIMAPStore, ref bool bHasExchangeStore, ref bool bHasIMAPStore);
        string GetStoreFilePath(RDOStore store);
        bool HasExchangeAccount(RDOSession profileSession);
        /// <summary>
        /// connectionType is a by-reference string, so the call can replace the caller's value
        /// alongside the bool result.
        /// </summary>
        bool HasMatchingConnections(RDOSession session, RDOStore store, ref string connectionType);
        bool isAddressPresentInCollection(BravoTro.MigrationAssistant.WebServiceObjects.AutocompleteItemCollection newAACCollection, string name, string smtpAddress);
        bool IsDelegateStore(RDOStore store);
        bool IsExchangeAccount(RDOAccount account);
        bool IsExchangeAccount(RDOStore store);
        bool IsExchangeStore(RDOStore store);
        bool IsFileNotFoundErrorValid(string str);
        bool IsIMAPStore(RDOStore store);
        bool IsIMAPStore(RDOStore store, TxStoreKind storeKind, string storeName);
        bool IsMAPIStore(RDOStore store);
        bool IsOutlookConnectedToProfile(string profileName);
        bool IsProfileNameBravoTroGenerated(string profileName);
        bool IsStoreAssociatedWithPOPAccount(RDOSession session, string storeId);
        bool IsStorePst(RDOStore store);
        /// <summary>
        /// With only an account given, the call uses TraceEventType.Verbose and event id 0.
        /// </summary>
        void LogAccountInformation(RDOAccount acct, System.Diagnostics.TraceEventType eventType = System.Diagnostics.TraceEventType.Verbose, int eventId = 0);
        void LogAccountsOnSourceProfileSession(string sourceProfileName, RDOSession sourceProfileSession);
        void LogStoreIssue(RDOStore store, string prefixMessage, System.Diagnostics.TraceEventType eventType = System.Diagnostics.TraceEventType.Verbose);
        void RemoveLastNickname(RDONicknames targetNickNames);
        string SafeGetAccountName(RDOAccount account);
        RDOAddressEntry SafeGetAddressEntry(RDONickName item);
        rdoDefaultFolders SafeGetDefaultFolderEnum(RDOFolder folder);
        string SafeGetDefaultProfileName(ProfMan.Profiles profiles);
        RDOStore SafeGetDefaultStore(RDOStores destinationStores);
        /// <summary>
        /// The nullable bool return gives three possible outcomes: true, false or null.
        /// </summary>
        bool? SafeGetIsCached(RDOExchangeMailboxStore ExchangeStore);
        RDOSession SafeGetRDOSession();
        string SafeGetSessionProfileName(RDOSession session);
        RDOAccount SafeGetStoreAccount(RDOStore store, string storename);
        string SafeGetStoreName(RDOStore store);
        /// <summary>
        /// storeKind is by reference, so the call can update the caller's variable along with the
        /// returned name.
        /// </summary>
        string SafeGetStoreNameAndKind(RDOStore store, ref TxStoreKind storeKind);
        string SafeGetStoreNameBase(RDOStore store);
        string SafeGetStoreNameImmediate(RDOStore store);
        /// <summary>
        /// The call returns an RDOSession, so callers can assign the result back to their own
        /// session variable.
        /// </summary>
        RDOSession SafeLogOffAndReleaseSession(RDOSession profileSession, string moduleName);
        bool SafeNamesMatch(string Name1, string Name2);
        void SafeReleaseComObject(object item);
        RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, RDOAddressEntry addressEntry);
        RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, string name, string SMTPAddress);
        RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, RDOAddressEntry addressEntry);
        RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, string name);
        bool SafeSetIsCached(RDOExchangeMailboxStore ExchangeStore, bool value);
        /// <summary>
        /// returnNewSession is optional and defaults to false; the session and profile name are
        /// passed with the store.
        /// </summary>
        bool SafeSetIsCachedSession(RDOExchangeMailboxStore ExchangeStore, bool value, RDOSession session, string profileName, bool returnNewSession = false);
        void SetCacheModeOnProfile(RDOExchangeMailboxStore DestinationExchangeStore, bool isCacheModeSupposedToBeOn, RDOSession destinationProfileSession, string destProfileName, bool returnNewSession = false);
        bool TurnOffCachingIfOnAndReopenSession(Configuration configuration, bool releaseDestinationProfileSession, RDOSession destinationProfileSession, RDOExchangeMailboxStore DestinationExchangeStore);
        /// <summary>
        /// Only profiles and sb are required; includeSettings defaults to false and both
        /// verification strings default to null.
        /// </summary>
        bool AppendListOfProfiles(ProfMan.Profiles profiles, StringBuilder sb, bool includeSettings = false, string profileNameToVerify = null, string serverValueToVerify = null);
        bool AreThereLegacyExchangeEntriesInAddressBook(RDOSession session);
        /// <summary>
        /// One overload takes an RDOSession and the other an RDOAddressBook, so a caller already
        /// holding the address book can pass it directly.
        /// </summary>
        bool AreThereLegacyExchangeEntriesInAddressBook(RDOAddressBook addressBook);
        /// <summary>
        /// This overload takes the nicknames together with their session, while the next overload
        /// takes only the session.
        /// </summary>
        bool AreThereLegacyDNEntriesInAutocomplete(RDONicknames nickNames, RDOSession session);
        bool AreThereLegacyDNEntriesInAutocomplete(RDOSession session);
    }
}
