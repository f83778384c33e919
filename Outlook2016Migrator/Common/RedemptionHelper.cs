/*
 * Wraps Redemption (RDO) calls used during an Outlook profile migration so that COM and MAPI
 * failures are logged and turned into fallback values instead of being thrown. Profile methods
 * list and filter profile names and check which profile a running Outlook is using. Store methods
 * read names, kinds, accounts and file or OST paths, and pick the source store whose name matches
 * a requested one. Most readers catch every exception and return a fallback: ExceptionInStore for
 * store names, ExceptionInProfileName for profile and account names, or an empty or "Unknown"
 * string for paths. Four methods create their own session; the rest work on sessions and stores
 * the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.IO;
using BravoTro.MigrationAssistant.Helpers;


namespace Common
{
    /// <summary>
    ///     Provides helper methods that rely on the Redemption library.
    /// </summary>
    public partial class RedemptionHelper : IRedemptionHelper
    {
        // Centralized communications handling
        private ICommunications _communications;
        /// <summary>
        /// Returned by the store-name readers when the store cannot be read.
        /// SafeGetStoreNameAndKind may append " - Exchange" or " - PST" to it, so a caller
        /// comparing a name against this value must allow for those longer forms too.
        /// </summary>
        public string ExceptionInStore { get; } = "Exception!";
        /// <summary>
        /// Fallback returned by SafeGetSessionProfileName and SafeGetAccountName when the COM read
        /// throws. Unlike ExceptionInStore this is a public field, so assigning it changes what
        /// those methods return from then on.
        /// </summary>
        public string ExceptionInProfileName = "Exception!";

        private bool releaseResources = false;

        private volatile int _CountObjectsReleased = 0;
        private Object _LockCount = new Object();

        // This constructor is called by Ninject with injected dependencies.
        public RedemptionHelper(ICommunications communications)
        {
            // Store the injected dependencies for later reference
            _communications = communications;
        }

        /// <summary>
        /// Case-insensitive naming test: a name ending in "_sk" or starting with "O365_" counts as
        /// generated, e.g. "Work_SK" and "o365_Test" give true and "Work" gives false. A null name
        /// throws NullReferenceException; the callers shown here only call it inside their own try
        /// blocks.
        /// </summary>
        public bool IsProfileNameBravoTroGenerated(string profileName)
        {
            return (profileName.ToLower().EndsWith("_sk") || profileName.ToUpper().StartsWith("O365_"));
        }

        /// <summary>
        ///     Get a list of all Outlook profiles using Redemption.
        /// </summary>
        /// <returns>List of profile names</returns>
        public List<string> GetListOfProfilesUsingRedemption( out string defaultProfile, bool skipBravoTroProfiles = true)
        {
            // defaultProfile is filled only when a default exists, can be read, and is not a
            // generated name; in every other case the caller gets an empty string.
            defaultProfile = string.Empty;
            List<string> profilesList = new List<string>();
            // The session is never logged on here; only its Profiles collection is read.
            RDOSession rdoSession = new RDOSession();
            RDOProfiles rdoProfiles = rdoSession.Profiles;

            try
            {
                // When OfficeHelper.IsPickLogonProfile reports true, the default-profile step is
                // skipped, defaultProfile stays empty, and the list is built from the loop alone.
                if (!OfficeHelper.IsPickLogonProfile())
                {
                    string defaultProfileName = string.Empty;
                    if(rdoProfiles.Count > 0)
                    {
                        // Reading DefaultProfileName can throw. The exception is swallowed and
                        // handled the same way as an empty default name.
                        try
                        { defaultProfileName = rdoSession.Profiles.DefaultProfileName; } catch (Exception) { }
                        if (!string.IsNullOrEmpty(defaultProfileName))
                        {
                            ClientAppLogging.Log($"Default profile found: {defaultProfileName}", TraceEventType.Verbose);
                            if (!IsProfileNameBravoTroGenerated(defaultProfileName))
                            {
                                defaultProfile = defaultProfileName; // user created profile renamed, return that name
                                // An accepted default is added before the loop, so when present it
                                // is always the first entry in the result.
                                profilesList.Add(defaultProfileName);
                            }
                            else
                                ClientAppLogging.Log($"Will not treat profile created by BravoTro as default: {defaultProfileName}", TraceEventType.Verbose);
                        }
                        else
                            ClientAppLogging.Log($"PickLogonProfile is not set, but default profile is empty.", TraceEventType.Verbose);
                    }
                    else
                        ClientAppLogging.Log($"PickLogonProfile is not set and there are no profiles.", TraceEventType.Verbose);
                }
                else
                    ClientAppLogging.Log($"PickLogonProfile is set. No default profile can be selected.", TraceEventType.Verbose);

                // RDOProfiles is 1-based, so the loop runs from 1 to Count inclusive; with three
                // profiles it reads Item(1), Item(2) and Item(3).
                for (int i = 1; i <= rdoProfiles.Count; i++)
                {
                    string profileName = rdoProfiles.Item(i);
                    // When no default was accepted, defaultProfile is empty and every profile goes
                    // on to the BravoTro filter. Equals is case-sensitive, so a name that differs
                    // only in case from the default is listed again.
                    if (string.IsNullOrEmpty(defaultProfile) || !profileName.Equals(defaultProfile))
                    {
                        // With skipBravoTroProfiles false, generated profiles are listed, but a
                        // generated default profile is still never returned as defaultProfile.
                        if (skipBravoTroProfiles && this.IsProfileNameBravoTroGenerated(profileName))
                            ClientAppLogging.Log($"Skipping profile {profileName}.", TraceEventType.Verbose);
                        else
                            profilesList.Add(profileName);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure, including one partway through the loop, is logged, and the partial
                // list collected so far is returned rather than thrown.
                ClientAppLogging.Log("Exception in GetListOfProfiles", ex, TraceEventType.Error, 7575757);
            }            
            return profilesList;
        }

        /// <summary>
        /// Creates a session through RedemptionLoader, with one retry. On a COMException, if
        /// Outlook is installed but not running, it starts Outlook minimized and waits 10 seconds
        /// whether or not the start succeeded, then tries once more. If Outlook is absent or
        /// already running, the retry happens at once. An exception from the retry is raised inside
        /// the catch block, so the sibling catch below does not see it, and it reaches the caller
        /// without being logged here.
        /// </summary>
        public RDOSession SafeGetRDOSession()
        {
            try
            {
                return RedemptionLoader.new_RDOSession();
            }
            catch (COMException ex)
            {
                ClientAppLogging.Log($"COMException in SafeGetRDOSession. Re-register DLLs and make sure Outlook is open", ex, TraceEventType.Error, Events.FirstChanceException);

                // is Outlook.exe installed? If not, we can't create an RDO profile session; we need the Redemption and Outlook DLLs registered.
                if(OfficeHelper.IsOutlookPathPresent())
                {
                    // is outlook.exe open?
                    if( !OutlookProcess.isOutlookOpen())
                    {
                        // Attempt to bring Outlook up minimized
                        ClientAppLogging.Log($"Opening Outlook - minimized", TraceEventType.Verbose);
                        if ( !OutlookProcess.openOutlook(true))
                        {
                            ClientAppLogging.Log($"SafeGetRDOSession failed and Could not open Outlook", TraceEventType.Verbose);
                        }
                        else
                            ClientAppLogging.Log($"Opening Outlook minimized to create RDOSession", TraceEventType.Verbose);
                        // A fixed 10,000 ms pause gives a freshly started Outlook time to come up
                        // before the second attempt. It blocks the calling thread for the full
                        // time.
                        Thread.Sleep(10000);
                    }
                }
                return RedemptionLoader.new_RDOSession();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetRDOSession.", ex, TraceEventType.Error, Events.FirstChanceException);
                // Non-COM failures are logged and rethrown, so this method either returns a
                // session or throws; it does not return null.
                throw ex;                
            }
        }

        /// <summary>
        ///     Log on to the profile's default exchange mailbox and get the OST path.
        /// </summary>
        public string GetDefaultOSTPathOnProfile(string username, string password)
        {
            // "Unknown" is the result both when any step throws and when the inbox belongs to a
            // store that is not an Exchange mailbox store.
            var path = "Unknown";
            try
            {
                ClientAppLogging.Log($"GetDefaultOSTPathOnProfile: create session", TraceEventType.Verbose);
                // This is a separate session from any the caller holds. It logs on straight to a
                // mailbox with the given credentials rather than to a named profile.
                var session = RedemptionLoader.new_RDOSession();
                session.MAPITimeoutShort = false;

                ClientAppLogging.Log($"GetDefaultOSTPathOnProfile: Try to get logged on", TraceEventType.Verbose);
                session.LogonExchangeMailbox(username, password);
                ClientAppLogging.Log($"GetDefaultOSTPathOnProfile: Logged on", TraceEventType.Verbose);

                
                var inboxFolder = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                // The as-cast yields null for a store that is not an RDOExchangeMailboxStore,
                // which leaves path at "Unknown".
                var exchangeStore = inboxFolder.Store as RDOExchangeMailboxStore;
                if (exchangeStore != null)
                {
                    path = exchangeStore.OstPath;
                }
                ClientAppLogging.Log($"GetDefaultOSTPathOnProfile: path: {path}", TraceEventType.Verbose);

                // Log-off and release are handed to SafeLogOffAndReleaseSession, and its return
                // value replaces the local session reference.
                session = SafeLogOffAndReleaseSession(session, "GetDefaultOSTPathOnProfile");
                ClientAppLogging.Log($"GetDefaultOSTPathOnProfile: Logged off", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to determine OST path", ex, TraceEventType.Warning);
                // continue
            }
            return path;
        }

        /// <summary>
        ///     Get the OST path of the store that holds the default inbox.
        /// </summary>
        public string GetOSTPathForDefaultInbox(RDOSession session)
        {
            // Unlike GetDefaultOSTPathOnProfile, this reports a failure or a non-Exchange inbox
            // store as an empty string. It uses the caller's session, which is already logged on,
            // and does not log it off.
            string ostPath = string.Empty;
            try
            {
                var inboxFolder = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                var exchangeStore = inboxFolder.Store as RDOExchangeMailboxStore;
                if (exchangeStore != null)
                {
                    ostPath = exchangeStore.OstPath;
                }
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: path: " + ostPath, TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to determine OST path", ex, TraceEventType.Warning);
                // continue
            }

            return ostPath;
        }

        public string GetStoreFilePath(RDOStore store)
        {
            // Maps a store to a location string by its kind. PST, Hotmail and IMAP kinds give
            // PstPath. Primary Exchange, delegate and EAS kinds give ServerDN, and so does the
            // public folders store. Any other kind, including skUnknown when the kind could not be
            // read, leaves the result empty.
            string path = string.Empty;
            TxStoreKind storeKind = TxStoreKind.skUnknown;
            // Only the kind from this call is used; the returned name is discarded. The call reads
            // the kind with its own error handling, so a failing StoreKind gives skUnknown instead
            // of an exception.
            string name = SafeGetStoreNameAndKind(store, ref storeKind);

            try
            {
                if(storeKind == TxStoreKind.skPstAnsi || storeKind == TxStoreKind.skPstUnicode)
                {
                    // A direct cast of a COM object throws InvalidCastException when the object
                    // lacks the target interface. The catch below turns that into an empty result.
                    RDOPstStore pst = (RDOPstStore)store;
                    path = pst.PstPath;
                }
                else if( storeKind == TxStoreKind.skHotmail || storeKind == TxStoreKind.skIMAP4)
                {
                    RDOPstStore pst = (RDOPstStore)store;
                    path = pst.PstPath;
                }
                else if (storeKind == TxStoreKind.skPrimaryExchangeMailbox ||
                        storeKind == TxStoreKind.skEAS ||
                        storeKind == TxStoreKind.skDelegateExchangeMailbox)
                {
                    RDOExchangeStore exchangeStore = (RDOExchangeStore)store;
                    // For Exchange kinds the result is a server distinguished name, not a file
                    // path. Callers cannot treat every non-empty result as a file.
                    path = exchangeStore.ServerDN;
                }
                else if (storeKind == TxStoreKind.skPublicFolders)
                {
                    RDOExchangePublicFoldersStore pubStore = (RDOExchangePublicFoldersStore)store;
                    path = pubStore.ServerDN;
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception getting PST path from store ", ex, TraceEventType.Error, 2000481);
                // We can't recover the path value here, that is on the caller to do that.
            }
            return path;
        }

        public string GetDirectoryPath(string filepath)
        {
            // Returns everything up to and including the last backslash. For example,
            // "C:\Mail\old.pst" gives "C:\Mail\". A string with no backslash gives an empty
            // string, and a null string throws. Forward slashes are not treated as separators.
            int index = filepath.LastIndexOf("\\");
            if(index >= 0)
            {
                return filepath.Substring(0, index + 1);
            }

            return String.Empty;
        }

        public string SafeGetSessionProfileName(RDOSession session)
        {
            string profileName = this.ExceptionInProfileName;
            try
            {
                profileName = session.ProfileName;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetSessionProfileName()", ex, TraceEventType.Verbose);
                var message = ex.Message;
                // The result of the check is discarded. It only adds a log line saying whether the
                // file named in the message exists, and the method still returns the fallback.
                this.IsFileNotFoundErrorValid(message);
            }
            return profileName;
        }

        /// <summary>
        ///     Try to safely get the RDOAccount, but return null if there's problems.
        /// </summary>
        /// <param name="store"></param>
        public RDOAccount SafeGetStoreAccount(RDOStore store, string storename)
        {
            // The result is null for a null store, for a null StoreAccount, and whenever the read
            // throws.
            RDOAccount account = null;

            if (store != null)
            {
                try
                {
                    // StoreAccount is read more than once below, and each read is a separate COM
                    // property access. rdoStoreObject is kept only to name its type in the log
                    // line.
                    var rdoStoreObject = store.StoreAccount;
                    if (store.StoreAccount != null)
                    {
                        ClientAppLogging.Log($"StoreAccount is not null in SafeGetStoreAccount() on {storename}", TraceEventType.Verbose);
                        // The direct cast throws InvalidCastException when StoreAccount is not an
                        // RDOAccount, and that case is handled by the catch below.
                        account = (RDOAccount)store.StoreAccount;
                        if (account == null)
                        {
                            ClientAppLogging.Log(
                                $"StoreAccount is not an account object in SafeGetStoreAccount() on {storename}. It's a {rdoStoreObject.GetType().Name}",
                                TraceEventType.Verbose);
                        }
                    }
                    else
                        ClientAppLogging.Log($"StoreAccount is null in SafeGetStoreAccount() on {storename}", TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    // If the store is a PST, there is no account.
                    // We wrap this in exception catching, because Redemption can break in some bizarre ways.
                    TxStoreKind kind = TxStoreKind.skUnknown;
                    // StoreKind is read in its own try so that a second COM failure cannot escape
                    // the catch block. If it fails, kind stays skUnknown and the error is logged
                    // as a non-PST case.
                    try
                    { kind = store.StoreKind; } catch { }
                    
                    if (kind == TxStoreKind.skPstUnicode || kind == TxStoreKind.skPstAnsi)
                    {
                        // Log this as fine
                        ClientAppLogging.Log($"Can't get account on PST store '{storename}'. {ex.Message}", TraceEventType.Verbose);
                    }
                    else
                    {
                        // Log this as info
                        ClientAppLogging.Log($"Exception in SafeGetStoreAccount() on non-PST store '{storename}'", ex, TraceEventType.Verbose);
                    }
                }
            }

            return account;
        }

        public string SafeGetAccountName(RDOAccount account)
        {
            // Reuses the profile-name fallback for account names, so the value alone does not show
            // which kind of read failed. A null account also ends in the catch and returns this
            // fallback.
            string name = this.ExceptionInProfileName;

            try
            {
                name = account.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetAccountName()", ex, TraceEventType.Verbose);
            }
            return name;
        }

        private rdoItemType SafeGetDefaultItemKind(RDOFolder folder)
        {
            try
            {
                // Casts the folder's DefaultItemType to rdoItemType. When the read throws, the
                // method falls back to olMailItem, so every folder gets a usable item kind.
                return (rdoItemType)folder.DefaultItemType;
            }
            catch(Exception)
            {
                ClientAppLogging.Log($"Exception on folder.DefaultItemType on '{folder.Name}' of type: '{folder.FolderKind.ToString()}'",
                    TraceEventType.Information);
            }
            return rdoItemType.olMailItem;
        }

        /// <summary>
        ///     This is a RISKY method. This may time-out because contacting the Exchange store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public string SafeGetStoreNameImmediate(RDOStore store)
        {
            // A null store gives the literal "Null", which is distinct from ExceptionInStore.
            // Callers can therefore tell a missing store from an unreadable one.
            if (store == null) return "Null";

            try
            {
                ClientAppLogging.Log($"Getting store name directly", TraceEventType.Verbose);
                // Unlike SafeGetStoreNameBase, an empty name is returned as it is. Any exception,
                // including a timeout, gives ExceptionInStore.
                return store.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Timeout exception in SafeGetStoreName()", ex, TraceEventType.Verbose);
            }
            return this.ExceptionInStore;
        }

        public string SafeGetStoreName(RDOStore store)
        {
            if (store == null) return "Null";

            // Store.Name contacts the store. It times out in 2 minutes.
            try
            {
                ClientAppLogging.Log($"Call SafeGetStoreName to get storename", TraceEventType.Verbose);
                // SafeGetStoreNameBase handles most failures itself, so this call can return ""
                // for an empty name or ExceptionInStore. This outer catch is only a second line of
                // defence.
                return SafeGetStoreNameBase(store);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Timeout exception in SafeGetStoreName()", ex, TraceEventType.Verbose);
            }
            return this.ExceptionInStore;
        }

        public string SafeGetStoreNameBase(RDOStore store)
        {
            // Starting from the fallback means a throwing Name read keeps it, while a null or
            // empty name becomes "".
            string storeName = this.ExceptionInStore;
            try
            {
                storeName = store.Name;
                if (string.IsNullOrEmpty(storeName))
                {
                    storeName = "";
                    ClientAppLogging.Log($"SafeGetStoreNameBase() found a null store.Name and will replace it with blank", TraceEventType.Verbose);
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetStoreNameBase()", ex, TraceEventType.Verbose);
                var message = ex.Message;
                this.IsFileNotFoundErrorValid(message);
            }
            // StoreKind is read only for the log line. A failure here does not change the returned
            // name.
            string storeKind = TxStoreKind.skUnknown.ToString();
            try
            {
                storeKind = store.StoreKind.ToString();
                ClientAppLogging.Log($"SafeGetStoreNameBase() - Returning StoreName: '{storeName}' (store Kind: '{storeKind}')", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"SafeGetStoreNameBase() - Returning StoreName: '{storeName}' (store Kind: '{ex.Message}')", TraceEventType.Verbose);
            }
            return storeName;
        }

        public string SafeGetStoreNameAndKind(RDOStore store, ref TxStoreKind storeKind)
        {
            // Returns the name and fills storeKind by ref. Whatever value the caller passes in
            // storeKind is ignored, because it is reset to skUnknown before the read.
            string name = this.ExceptionInStore;
            try
            {                
                name = store.Name;
            }
            catch(Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetStoreNameAndKind()", ex, TraceEventType.Verbose);
                var message = ex.Message;
                this.IsFileNotFoundErrorValid(message);
            }

            storeKind = TxStoreKind.skUnknown;
            try
            {
                storeKind = store.StoreKind;
                // The kind is added to the name only when the name read failed.
                // skPrimaryExchangeMailbox gives ExceptionInStore + " - Exchange", and
                // skPstUnicode gives ExceptionInStore + " - PST". Every other kind, including
                // skPstAnsi, keeps the bare fallback.
                if( name == this.ExceptionInStore)
                {
                    if(storeKind == TxStoreKind.skPrimaryExchangeMailbox)
                    {
                        name = this.ExceptionInStore + " - Exchange";
                    }
                    else if(storeKind == TxStoreKind.skPstUnicode)
                    {
                        name = this.ExceptionInStore + " - PST";
                    }
                }
            }
            catch(Exception ex)
            {
                ClientAppLogging.Log($"Exception in SafeGetStoreName() getting storeKind", ex, TraceEventType.Verbose);
            }
            
            ClientAppLogging.Log($"SafeGetStoreNameAndKind() - Returning StoreName: '{name}' and Kind: '{storeKind.ToString()}'", TraceEventType.Verbose);
            return name;
        }

        public bool IsFileNotFoundErrorValid(string str)
        {
            try
            {
                // Looks for the markers "The file " and " cannot be found" in an exception
                // message. A null string throws inside the try and ends as false.
                string m = "The file ";
                string n = " cannot be found";
                int endIndex = str.IndexOf(n);
                int beginIndex = str.IndexOf(m);
                // Both markers must sit far enough in. The first must start after index 19, which
                // is 9 characters plus 10, and the second must start more than 10 characters after
                // the first. For example, with the first at 25 and the second at 60, the method
                // takes 35 characters starting at index 25. A missing marker gives -1 and fails
                // this test.
                if (beginIndex > m.Length + 10 && endIndex > beginIndex + 10)
                {
                    string filename = str.Substring(beginIndex, endIndex - beginIndex);
                    // Returns true only when File.Exists reports no file for the extracted text.
                    // An existing file, markers that fail the test above, or an exception all give
                    // false.
                    if (File.Exists(filename))
                    {
                        ClientAppLogging.Log($"Bogus exception. File '{filename}' exists", TraceEventType.Warning);
                        return false;
                    }

                    ClientAppLogging.Log($"Valid exception. File '{filename}' does not exist", TraceEventType.Warning);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception attempting to determine if file exists", ex, TraceEventType.Warning);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when an Outlook process is running and a session attached to that
        /// Outlook's MAPI session reports this exact profile name; the == comparison is
        /// case-sensitive. Any exception, or a null MAPIOBJECT, gives false.
        /// </summary>
        public bool IsOutlookConnectedToProfile(string profileName)
        {
            // Use Redemption to check which profile the running Outlook is logged on to
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    RDOSession logoffProfile = new RDOSession();
                    ClientAppLogging.Log($"Attempt to access existing session in IsProfileOpenInOutlook", TraceEventType.Verbose);
                    Microsoft.Office.Interop.Outlook.Application oApp = new Microsoft.Office.Interop.Outlook.Application();

                    // Assigning Outlook's MAPIOBJECT lets the fresh RDO session share Outlook's
                    // existing logon instead of logging on itself, so ProfileName reports the
                    // profile Outlook is using.
                    logoffProfile.MAPIOBJECT = oApp.Session.MAPIOBJECT;
                    if (logoffProfile.MAPIOBJECT != null)
                    {
                        return logoffProfile.ProfileName == profileName;
                    }
                }
                catch (Exception) { }
            }

            return false;
        }

        /// <summary>
        /// Returns true when there is no destination store, when the store is already uncached, or
        /// when caching was switched off and the session was logged off and back on. Any exception
        /// gives false.
        /// </summary>
        public bool TurnOffCachingIfOnAndReopenSession(Configuration configuration, bool releaseDestinationProfileSession, RDOSession destinationProfileSession, RDOExchangeMailboxStore DestinationExchangeStore)
        {
            bool succeeded = false;
            try
            {
                if (DestinationExchangeStore == null)
                {
                    ClientAppLogging.Log("Cache mode cannot be checked when there is no destination store.",
                        TraceEventType.Verbose);

                    succeeded = true;
                }
                else if (DestinationExchangeStore.IsCached)
                {
                    // We know we will have to log the session back in,
                    // so no need to log it off twice, or close the server.
                    DestinationExchangeStore.IsCached = false;

                    // When the caller keeps its session, caching is only flagged off and succeeded
                    // stays false, even though IsCached has already been changed.
                    if (releaseDestinationProfileSession)
                    {
                        try
                        {
                            ClientAppLogging.Log("Logoff destination session to switch cache mode", TraceEventType.Verbose);
                            // The session is logged off and then logged on again to
                            // configuration.DestinationProfile. The cast to IRDOSession exposes
                            // the six-argument Logon, and Type.Missing leaves the other arguments
                            // unset.
                            destinationProfileSession.Logoff();
                            ((IRDOSession)destinationProfileSession).Logon(configuration.DestinationProfile,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                            ClientAppLogging.Log(
                                "Destination store switched to uncached mode during Exchange to Exchange migration.",
                                TraceEventType.Verbose);
                            succeeded = true;
                        }
                        catch (Exception ex)
                        {
                            // If this step fails, IsCached is already false and succeeded stays
                            // false. If Logoff worked but Logon failed, the session is left logged
                            // off.
                            ClientAppLogging.Log("Exception while logging off and back on", ex, TraceEventType.Error,
                                2000371);
                        }
                    }
                    else
                    {
                        //Do not log off and back on session - the store is logged-on, and the next GetRDOStore will get the uncached store for us.
                    }
                }
                else
                {
                    succeeded = true;
                    ClientAppLogging.Log("Cache mode already appears to be off for destination store.", TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                // catch and log additional errors and continue
                ClientAppLogging.Log("Exception while turning off caching mode", ex, TraceEventType.Error,
                    2000371);
            }
            return succeeded;
        }

        /// <summary>
        /// Walks the session's stores in 1-based order and returns the first store whose name, as
        /// read by SafeGetStoreNameAndKind, equals storeToMigrate; the == comparison is
        /// case-sensitive. A matching primary Exchange or IMAP store ends the search even when
        /// excluded, and then the result is null. Delegate mailboxes are never returned, and any
        /// other kind, PST or skUnknown included, is returned on a match.
        /// </summary>
        public RDOStore GetSourceStoreForMigration(string storeToMigrate, RDOSession sourceProfileSession, bool excludeExchangeStore,
            bool excludeIMAPStore, ref bool bHasExchangeStore, ref bool bHasIMAPStore)
        {
            RDOStore sourceStoreForMigration = null;
            // Both flags are reset on every call. They are only set for Exchange and IMAP stores
            // seen before the loop stops.
            bHasExchangeStore = false;
            bHasIMAPStore = false;

            RDOStores stores = sourceProfileSession.Stores;
            // A null or empty store collection skips the loop, and the method returns null.
            if (stores != null && stores.Count >= 1)
            {
                for (int i = 1; i <= stores.Count; i++)
                {
                    RDOStore rdoStore = null;
                    try
                    {
                        rdoStore = stores.Item(i);
                        TxStoreKind rdoStoreKind = TxStoreKind.skUnknown;
                        var rdoStoreName = SafeGetStoreNameAndKind(rdoStore, ref rdoStoreKind);
                        ClientAppLogging.Log($"Store[{i}] '{rdoStoreName}' is of type :{rdoStoreKind.ToString()}", TraceEventType.Verbose);

                        if (rdoStoreKind == TxStoreKind.skPrimaryExchangeMailbox)
                        {
                            // Not implemented - connecting to the exchange store, and a secondary store simultaneously?
                            bHasExchangeStore = true;
                            if (rdoStoreName == storeToMigrate)
                            {
                                if (excludeExchangeStore)
                                {
                                    ClientAppLogging.Log($"Selected store {rdoStoreName} is {rdoStoreKind}. Will use no store as source for migration", TraceEventType.Verbose);
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Will use store {rdoStoreName} ({rdoStoreKind}) as source for migration", TraceEventType.Verbose);
                                    sourceStoreForMigration = rdoStore;
                                }
                                // else use no store, since the user wants to exclude the O365 store.
                                break;
                            }

                        }
                        else if (rdoStoreKind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            bHasExchangeStore = true;
                            // Not implemented - connecting to the exchange store, and a secondary store simultaneously?
                        }
                        else if (rdoStoreKind == TxStoreKind.skIMAP4)
                        {
                            bHasIMAPStore = true;
                            if (rdoStoreName == storeToMigrate)
                            {
                                if (excludeIMAPStore)
                                {

                                    ClientAppLogging.Log($"Selected store {rdoStoreName} is {rdoStoreKind}. Will use no store as source for migration", TraceEventType.Verbose);
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Will use store {rdoStoreName} ({rdoStoreKind}) as source for migration", TraceEventType.Verbose);
                                    sourceStoreForMigration = rdoStore;
                                }
                                break;
                            }
                        }
                        else
                        {
                            // If it's not Exchange, we will want to connect to it
                            // On PSTs, the store shows up as skUnknown
                            if (rdoStoreName == storeToMigrate)
                            {
                                ClientAppLogging.Log($"Will use store {rdoStoreName} ({rdoStoreKind}) as source for migration", TraceEventType.Verbose);
                                sourceStoreForMigration = rdoStore;
                                break;
                            }
                        }
                        // Reached only by stores that did not end the loop. A matched store,
                        // whether returned or excluded, leaves the loop with break before this
                        // release.
                        SafeReleaseComObject(rdoStore);
                    }
                    catch (Exception ex)
                    {
                        // An exception skips the release for that store and moves on to the next
                        // index, so one unreadable store does not stop the search.
                        ClientAppLogging.Log("Exception finding the correct store to migrate. Continuing to the next store", ex, TraceEventType.Error, 2000351);
                        // continue the "for" loop, we may still find a valid store to migrate.
                        continue;
                    }
                }
            }

            return sourceStoreForMigration;
        }

        public void LogAccountsOnSourceProfileSession(string sourceProfileName, RDOSession sourceProfileSession)
        {
            // Purely diagnostic: logs the account count and each account's details. Each account
            // is logged inside its own try, so one failure does not stop the rest. The outer catch
            // keeps any other failure, such as a null session, from reaching the caller.
            try
            {
                // List accounts for debugging
                if (sourceProfileSession.Accounts != null)
                {
                    ClientAppLogging.Log("List all accounts on existing profile: " + sourceProfileName + " (" +
                        sourceProfileSession.Accounts.Count + ")",
                        TraceEventType.Verbose);

                    foreach (RDOAccount account in sourceProfileSession.Accounts)
                    {
                        try
                        {
                            LogAccountInformation(account, TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log($"Error logging the source profile account item '{account.Name}'", ex, TraceEventType.Error,
                                2000361);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Error logging the source profile accounts", ex, TraceEventType.Error,
                    2000361);
            }
        }
    }

}
