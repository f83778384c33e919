/*
 * Lists the stores of a MAPI profile with a size for each, and searches a profile's stores for an
 * invitation message, all through Redemption RDO objects. GetProfileStoreCollection keeps only the
 * stores tied to a given account ID. It gives some store kinds a fixed placeholder size and sizes
 * the rest through CalculateStoreSize, which recurses via CalculateFolderSize and sums the item
 * sizes returned by a SQL query on each folder. Folder sizing skips search and IMAP folders and
 * swallows failures on single subfolders, so one bad folder only drops its own share. The profile
 * methods either attach to a running Outlook session's MAPI object or log on themselves, and they
 * log off only a session they opened.
 */
using Domain;
using Microsoft.CSharp;
using MigrationEngine.Domain;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Util methods

        /// <summary>
        /// Returns null after a successful logoff, but returns the session unchanged if Logoff or
        /// the release throws, so callers assign the result back and can tell whether the session
        /// is gone.
        /// </summary>
        private static RDOSession SafeLogOffAndReleaseSession(RDOSession profileSession, string moduleName)
        {
            try
            {
                ClientAppLogging.Log($"Logoff session in {moduleName}", System.Diagnostics.TraceEventType.Verbose);
                profileSession.Logoff();
                ClientAppLogging.Log($"{moduleName} logged off session", System.Diagnostics.TraceEventType.Verbose);
                // Releases the COM object only when releaseResources is set; otherwise the
                // reference is just dropped.
                if (releaseResources)
                {
                    SafeReleaseComObject(profileSession);
                }
                // Clearing the local is what makes the success path return null.
                profileSession = null;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Exception when attempting to logoff session in {moduleName}.", e, System.Diagnostics.TraceEventType.Error, 2000480);
            }

            return profileSession;
        }

        /// <summary>
        /// Builds one ProfileStore entry per store whose StoreAccount ID equals accountID; stores
        /// with no account or another account are logged and left out.
        /// </summary>
        private static ProfileStoreCollection GetProfileStoreCollection(RDOSession session, int accountID)
        {
            ProfileStoreCollection stores = new ProfileStoreCollection();

            RDOStores storeCollection = session.Stores;
            // Redemption collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= storeCollection.Count; i++)
            {
                ClientAppLogging.Log($"GetProfileStoreCollection evaluating store {i}", System.Diagnostics.TraceEventType.Verbose);
                RDOStore rdoStore = session.Stores[i];
                TxStoreKind storeType = TxStoreKind.skUnknown;
                // storeType is passed by ref and starts at skUnknown, so it keeps that value if
                // the helper cannot find the kind.
                string storeName = SafeGetStoreNameAndKind(rdoStore, ref storeType);

                if (rdoStore.StoreAccount != null && rdoStore.StoreAccount.ID == accountID)
                {
                    ClientAppLogging.Log($"GetProfileStoreCollection calculating size of '{storeType.ToString()}'", System.Diagnostics.TraceEventType.Verbose);
                    double size = 0;
                    // Kinds not named in any case label keep the size of 0 set above.
                    switch (storeType)
                    {
                        // The following types are not locked in Outlook - set size as dummy
                        //
                        case TxStoreKind.skUnknown:
                        case TxStoreKind.skPrimaryExchangeMailbox:
                        case TxStoreKind.skDelegateExchangeMailbox:
                        case TxStoreKind.skPublicFolders:
                        case TxStoreKind.skBCM:
                        case TxStoreKind.skIMAP4:
                            // These stores are not sized, and 0.1 is recorded as a non-zero
                            // placeholder.
                            size = 0.1;
                            break;

                        // PST Files are all locked - attempt to calculate size of PST file
                        //
                        case TxStoreKind.skPstAnsi:
                        case TxStoreKind.skPstUnicode:
                        case TxStoreKind.skHotmail:
                            // May return CalculateStoreSize's large fallback value if sizing the
                            // store throws.
                            size = CalculateStoreSize(rdoStore);
                            break;
                    }

                    ClientAppLogging.Log($"GetProfileStoreCollection adding '{storeType.ToString()}' '{storeName}' with size '{size}'", System.Diagnostics.TraceEventType.Verbose);
                    // StoreType drops every "sk" from the enum name, e.g. skPstUnicode becomes
                    // "PstUnicode". Replace removes all occurrences, not just the prefix.
                    stores.Add(new ProfileStore()
                    {
                        StoreType = storeType.ToString().Replace("sk", ""),
                        StoreName = storeName,
                        StoreID = rdoStore.EntryID,
                        StoreSize = size
                    });
                    ClientAppLogging.Log($"GetProfileStoreCollection added '{storeName}' with size '{size}'", System.Diagnostics.TraceEventType.Verbose);
                }
                else
                {
                    ClientAppLogging.Log($"GetProfileStoreCollection skipping '{storeName}' with no account", System.Diagnostics.TraceEventType.Verbose);
                }
            }

            return stores;
        }

        /// <summary>
        /// Returns a heading line followed by the name of each direct subfolder, one per line; a
        /// subfolder whose lookup or name throws is silently left out.
        /// </summary>
        private static System.Text.StringBuilder TopLevelFolders(RDOFolder folder)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Subfolders of {folder.Name}");
            // 1-based, like all RDO folder collections here.
            for (int i = 1; i <= folder.Folders.Count; i++)
            {
                try
                {
                    var subfolder = folder.Folders[i];
                    sb.AppendLine(subfolder.Name);
                }
                catch (Exception) { }
            }

            return sb;
        }
        /// <summary>
        /// Sizes the whole tree under the IPM root. If that throws, the initial 200000 is returned,
        /// so a failed store reads as large rather than empty.
        /// </summary>
        private static double CalculateStoreSize(RDOStore store)
        {
            double storeSize = 200000; // a messed up folder generates a huge estimated size
            try
            {
                // Passing false makes CalculateFolderSize recurse into every subfolder.
                storeSize = CalculateFolderSize(store.IPMRootFolder, false);
            }
            catch (Exception) { }

            return storeSize;
        }

        /// <summary>
        /// Calculates the size of a folder. 
        /// </summary>
        /// <param name="folder">The folder to evaluate</param>
        /// <param name="excludeFolders">Set to true is sub-folders should not be evaulated</param>
        private static double CalculateFolderSize(RDOFolder folder, bool excludeFolders = false)
        {
            // some store folders should be ignored
            //
            if (folder.Name == "Search Root")
            {
                // Returning 0 removes this folder and everything under it from the parent's sum.
                ClientAppLogging.Log($"Skipping 'Search Root' folder of type {folder.FolderKind.ToString()} in size calculation", System.Diagnostics.TraceEventType.Verbose);
                return 0;
            }
            else if (folder.FolderKind == rdoFolderKind.fkSearch)
            {
                ClientAppLogging.Log($"Skipping folder '{folder.Name}' of type '{folder.FolderKind.ToString()}' in size calculation", System.Diagnostics.TraceEventType.Verbose);
                return 0;
            }

            // Skip IMAP folders
            //
            var defaultMessageClass = SafeGetDefaultMessageClass(folder);
            // Exact, case-sensitive comparison. Folders whose message class cannot be read do not
            // match and are sized normally.
            if (defaultMessageClass == "IPM.Imap")            // Skip IMAP folders
            {
                ClientAppLogging.Log($"Skipping folder '{folder.Name}' with default message class '{defaultMessageClass}' in size calculation", System.Diagnostics.TraceEventType.Verbose);
                return 0;
            }

            // Only used in the log line below and does not affect the size.
            var defaultItemType = SafeGetDefaultItemKind(folder);
            ClientAppLogging.Log($"Calculating size of folder '{folder.Name}' message class '{defaultMessageClass}' item type: '{defaultItemType}' folder type: '{folder.FolderKind}'", System.Diagnostics.TraceEventType.Verbose);

            double folderSize = 0;

            // Runs a query against the folder's item table. Each recordset row is one item and its
            // fields hold that item's Size, so summing all fields of all rows gives the folder's
            // own content size, without subfolders.
            ADODB.Recordset rs = (ADODB.Recordset)folder.Items.MAPITable.ExecSQL($"Select Size From Folder");
            while (!rs.EOF)
            {
                // Fields is reached late-bound through dynamic, so a wrong member name fails only
                // at run time.
                dynamic fields = ((dynamic)rs).Fields;
                for (int i = 0; i < fields.Count; i++)
                {
                    // Each value is cast to int before widening. Negative sizes are logged and
                    // skipped, e.g. rows 1200, -1 and 800 add up to 2000.
                    double size = (int)fields[i].Value;
                    if (size >= 0)
                    {
                        folderSize += size;
                    }
                    else
                    {
                        LoggingHelper.Log($"Got negative size of folder '{folder.Name}', store '{folder.Store.Name}' = '{size:0}'", System.Diagnostics.TraceEventType.Verbose);
                    }
                }

                // MoveNext must run on every pass, or the EOF loop never ends.
                rs.MoveNext();
            }
            // A failure to close the recordset is logged and sizing still goes on to the
            // subfolders.
            try
            {
                rs.Close();
                rs = null;
            }
            catch (Exception e)
            {
                LoggingHelper.Log($"Exception closing Recordset in calculate FolderSize {folder.Name}", e, System.Diagnostics.TraceEventType.Error, 7575757);
            }

            try
            {
                // excludeFolders true limits the result to this folder's own items. The recursive
                // call below uses the default false, so once recursion starts the whole subtree is
                // included.
                if (!excludeFolders && folder.Folders != null)
                {
                    for (int i = 1; i <= folder.Folders.Count; i++)
                    {
                        // Each subfolder has its own try, so one that throws adds nothing but does
                        // not stop its siblings from being counted.
                        try
                        {
                            RDOFolder subFolder = folder.Folders[i];
                            double size = CalculateFolderSize(subFolder);
                            // Adds a subfolder's size only when it is non-negative; otherwise the
                            // value is logged and left out.
                            if (size >= 0)
                            {
                                folderSize += size;
                            }
                            else
                            {
                                LoggingHelper.Log($"Got negative size of subfolder #{i} of folder '{folder.Name}', store '{folder.Store.Name}' = '{size:0}'", System.Diagnostics.TraceEventType.Verbose);
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log($"Ignore failure to calculate folder size for subfolder #{i} of folder '{folder.Name}', store '{folder.Store.Name}' \r{ex.ToString()}.", System.Diagnostics.TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if reading Folders or Count itself throws. The folder's own item total
                // computed above is still returned.
                ClientAppLogging.Log($"Ignore failure to calculate folder size for subfolders of folder '{folder.Name}', store '{folder.Store.Name}' \r{ex.ToString()}.", System.Diagnostics.TraceEventType.Verbose);
            }

            ClientAppLogging.Log($"Size of folder '{folder.Name}', store '{folder.Store.Name}' = '{folderSize:0}'", System.Diagnostics.TraceEventType.Information);
            return folderSize;
        }

        /// <summary>
        /// Falls back to olMailItem when reading DefaultItemType throws, so logging never fails on
        /// odd folders.
        /// </summary>
        private static rdoItemType SafeGetDefaultItemKind(RDOFolder folder)
        {
            try
            {
                return (rdoItemType)folder.DefaultItemType;
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Exception on folder.DefaultItemType on '{folder.Name}' of type: '{folder.FolderKind.ToString()}'", System.Diagnostics.TraceEventType.Information);
                return rdoItemType.olMailItem;
            }
        }

        /// <summary>
        /// Sums the full recursive sizes of a folder's direct subfolders but not the folder's own
        /// items. It uses the same per-subfolder error handling and negative-value guard as
        /// CalculateFolderSize.
        /// </summary>
        private static double CalculateSubFoldersSize(RDOFolder folder)
        {
            ClientAppLogging.Log($"Calculating the size of subfolders of '{folder.Name}'", System.Diagnostics.TraceEventType.Verbose);

            double subfolderSize = 0;

            try
            {
                if (folder.Folders != null)
                {
                    for (int i = 1; i <= folder.Folders.Count; i++)
                    {
                        try
                        {
                            RDOFolder subFolder = folder.Folders[i];
                            double size = CalculateFolderSize(subFolder);
                            if (size >= 0)
                            {
                                subfolderSize += size;
                            }
                            else
                            {
                                LoggingHelper.Log($"Got negative size of subfolder subfolder #{i} of folder '{folder.Name}', store '{folder.Store.Name}' = '{size:0}'", System.Diagnostics.TraceEventType.Verbose);
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log($"Ignore failure to calculate folder size for subfolder #{i} of folder '{folder.Name}', store '{folder.Store.Name}' \r{ex.ToString()}.", System.Diagnostics.TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Ignore failure to calculate folder size for subfolders of folder '{folder.Name}', store '{folder.Store.Name}' \r{ex.ToString()}.", System.Diagnostics.TraceEventType.Verbose);
            }

            ClientAppLogging.Log($"Size of subfolders of '{folder.Name}', in store '{folder.Store.Name}' = '{subfolderSize:0}'", System.Diagnostics.TraceEventType.Information);
            return subfolderSize;
        }

        #endregion
        #region IMigrationEngine implementation

        /// <summary>
        /// Retrieve the current active Outlook profile name.
        /// </summary>
        /// <param name="profileName">out param; The profile name</param>
        /// <returns>Returns whether the outlook session (and profile name) exists (true) or not (false).</returns>
        public bool GetActiveProfileFromOutlookSession(out string profileName)
        {
            // Stays empty unless an open Outlook session is found.
            profileName = string.Empty;

            bool openSessionFound = false;
            // A fresh RDO session is created on every call, but it is used only if Outlook is
            // running.
            RDOSession profileSession = RedemptionLoader.new_RDOSession();

            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    ClientAppLogging.Log($"Attempt to use existing session in GetActiveProfileFromOutlookSession", System.Diagnostics.TraceEventType.Verbose);
                    Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();

                    // Borrowing Outlook's MAPIOBJECT shares its logged-on session, so no Logon is
                    // done here and there is nothing to log off afterwards.
                    profileSession.MAPIOBJECT = outlook.Session.MAPIOBJECT;
                    if (profileSession.MAPIOBJECT != null)
                    {
                        profileName = profileSession.ProfileName;
                        openSessionFound = true;
                        ClientAppLogging.Log($"Existing Outlook session is open in profile '{profileName}' for GetActiveProfileFromOutlookSession", System.Diagnostics.TraceEventType.Verbose);
                    }
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log($"Attempt to use existing session failed in GetActiveProfileFromOutlookSession", e, System.Diagnostics.TraceEventType.Error, 7575757);
                    // Any failure reaching Outlook returns false with profileName left empty.
                    return false;
                }
            }

            // False when Outlook is not running or its session exposes no MAPI object.
            return openSessionFound;
        }

        /// <summary>
        /// Check whether an invitation-from-BravoTro is in the profile. This checks all stores and checks 
        /// the Inbox for an email from BravoTro. If more than one store contains such Inbox message - 
        /// the first found is returned to caller 
        /// </summary>
        /// <param name="sourceProfileName"></param>
        /// <param name="asFarBackAsDate">The earliest to way back in time</param>
        /// <param name="nameOfStoreInvitationWasFoundIn">out param; if an invitation is found the name of the respective store is returned.</param>
        /// <returns>True if the invitation was found. Otherwise false.</returns>
        public bool IsBravoTroInvitationInProfile(string sourceProfileName, DateTime asFarBackAsDate, out string nameOfStoreInvitationWasFoundIn)
        {
            nameOfStoreInvitationWasFoundIn = string.Empty;

            // A null or empty profile name returns false before any session is touched.
            if (string.IsNullOrEmpty(sourceProfileName))
            {
                return false;
            }

            bool hasInvitation = false;

            RDOSession profileSession = RedemptionLoader.new_RDOSession();

            bool ownThisSession = false;
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    ClientAppLogging.Log($"Attempt to use existing session for isBravoTroInvitationInProfile", System.Diagnostics.TraceEventType.Verbose);
                    Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
                    // Attaches to the running Outlook session so that its already-open profile can
                    // be reused.
                    profileSession.MAPIOBJECT = outlook.Session.MAPIOBJECT;

                    // When Outlook has a different profile open, the attached session is replaced
                    // by a fresh one with no MAPIOBJECT, which forces the Logon branch below.
                    if (profileSession.ProfileName != sourceProfileName)
                    {
                        ClientAppLogging.Log($"Existing session for isBravoTroInvitationInProfile is with profile '{profileSession.ProfileName}' - which is not the expected profile '{sourceProfileName}'", System.Diagnostics.TraceEventType.Verbose);
                        profileSession = RedemptionLoader.new_RDOSession();
                    }
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log($"Attempt to use existing session for isBravoTroInvitationInProfile failed for profile '{sourceProfileName}'", e, System.Diagnostics.TraceEventType.Error, 7575757);
                    profileSession = RedemptionLoader.new_RDOSession();
                }
            }

            // MAPIOBJECT is non-null only when the attach worked and the profile names matched.
            if (profileSession.MAPIOBJECT != null)
            {
                ClientAppLogging.Log($"Using existing session for isBravoTroInvitationInProfile for profile '{profileSession.ProfileName}'", System.Diagnostics.TraceEventType.Verbose);
            }
            else
            {
                try
                {
                    // Marking ownership before Logon does not matter on failure, since a failed
                    // Logon returns false at once without logging off.
                    ownThisSession = true;
                    profileSession.MAPITimeoutShort = false;
                    // Logs on to the named profile directly, and this session is logged off at the
                    // end of the method.
                    profileSession.Logon(sourceProfileName);
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log($"Attempt to login to profile session for isBravoTroInvitationInProfile failed", e, System.Diagnostics.TraceEventType.Error, 7575757);
                    return false;
                }
            }

            // Stores are checked in collection order and the loop stops at the first hit, so a
            // later store holding an invitation is never reported.
            foreach (RDOStore store in profileSession.Stores)
            {
                hasInvitation = this.isBravoTroInvitationInStore(store, asFarBackAsDate);
                if (hasInvitation)
                {
                    // The reported name comes from CreateStoreName, using both the session and the
                    // matching store.
                    nameOfStoreInvitationWasFoundIn = CreateStoreName(profileSession, store);
                    break;
                }
            }

            // Clean up Outlook session object only if we opened a new one, i.e. no Outlook session was open
            //
            if (ownThisSession)
            {
                if (profileSession != null)
                {
                    // The result is assigned back, so the variable is null after a successful
                    // logoff and still holds the session if logoff failed.
                    profileSession = SafeLogOffAndReleaseSession(profileSession, "IsBravoTroInvitationInProfile");
                }
            }

            return hasInvitation;
        }

        /// <summary>
        /// Check is a specific store has the invitation 
        /// </summary>
        /// <param name="store">The store to evaluate</param>
        /// <param name="asFarBackAsDate">The earlierst time to go back to</param>
        /// <returns>True if invitiaton was found. False otherwise.</returns>
        public bool isBravoTroInvitationInStore(RDOStore store, DateTime asFarBackAsDate)
        {
            // A null store counts as having no invitation.
            if (store == null)
            {
                return false;
            }

            // The Inbox lookup and the search itself are handed to GetDefaultInboxFolder and
            // IsBravoTroInvitationInInbox, together with the date limit.
            RDOFolder inboxFolder = GetDefaultInboxFolder(store);

            // Matches a subject that starts with the first phrase or ends with the second, since %
            // is the wildcard on the open side of each LIKE pattern.
            string filter = "( [Subject] LIKE 'Thank You for Your Password%' OR [Subject] LIKE '% Still Needs Some of Your User Information')";
            return IsBravoTroInvitationInInbox(inboxFolder, asFarBackAsDate, filter);
        }
        #endregion
    }
}
