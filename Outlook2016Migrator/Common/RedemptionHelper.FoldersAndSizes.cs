/*
 * Measures, counts and looks up data in Outlook stores through Redemption objects for the
 * migration, and removes the Contab service from a profile. The folder-size methods recurse
 * through folder trees and sum the Size column of each folder's items, skipping search folders and
 * folders whose default message class is IPM.Imap. Item and folder counting also recurses, with
 * totals carried through ref parameters that the caller owns and may grow across several calls.
 * Most methods catch COM failures, log them, and return a fallback such as null, zero, false, an
 * empty string or the Inbox enum, so callers get a value instead of an exception.
 * CalculateFolderSize is the one exception: it can throw, and its callers here catch that per
 * folder.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using AsyncPipes;
using MigrationEngine;
using ProfMan;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Redemption;
namespace Common
{
    public partial class RedemptionHelper : IRedemptionHelper
    {
        #region Property Helpers
        /// <summary>
        /// Reads one property from the provider's profile section by its MAPI tag. Returns the
        /// string "null" when the property is null and "-" when reading throws, so the result is
        /// always a value that can be put straight into a log line.
        /// </summary>
        private object GetProviderValue(ProfMan.IProvider provider, MAPITags mapiTag)
        {
            try
            {
                ProfMan.ProfSect profSect = provider.ProfSect;
                var val = profSect[(int)mapiTag];
                if (val != null)
                {
                    return val;
                }
                return "null";
            }
            catch (Exception)
            {
                return "-";
            }
        }
        #endregion
        /// <summary>
        /// Walks the profile's services and deletes each one whose ServiceName equals "Contab",
        /// ignoring case, writing progress and errors to sb. Returns true if at least one deletion
        /// call was reached. Failures on a single service are logged and the loop goes on; failures
        /// outside the loop are logged once and the flag is returned as it stood.
        /// </summary>
        public bool CutContabServiceFromProfiles(Profile profile, StringBuilder sb)
        {
            bool foundContabService = false;
            try
            {
                string theirName = profile.Name;
                var services = profile.Services;
                if (services == null)
                {
                    sb.AppendLine("No services collection found on '" + theirName + "'");
                }
                else if (services.Count == 0)
                {
                    sb.AppendLine("No services found on '" + theirName + "'");
                }
                else
                {
                    // this COM collection is 1-based
                    for (int serviceNum = 1; serviceNum <= profile.Services.Count; serviceNum++)
                    {
                        try
                        {
                            var serviceItem = profile.Services[serviceNum];
                            if(serviceItem.ServiceName.Equals("Contab", StringComparison.InvariantCultureIgnoreCase))
                            {
                                sb.AppendLine("About to Delete Contab Service from Profile");
                                
                                // The service is deleted by its 1-based position while the loop is
                                // still running. The loop bound reads profile.Services.Count again
                                // on every pass, so it sees the smaller count after each deletion.
                                profile.Services.Delete(serviceNum);

                                sb.AppendLine("Deleted Contab Service from Profile");

                                foundContabService = true;
                            }
                        }
                        catch (Exception serviceEx)
                        {
                            sb.AppendLine(string.Format("Exception in CutContabServiceFromProfiles fetching service {0}: {1}", serviceNum, serviceEx.Message));
                        }
                    }
                    // This message is written only when services exist but none matched. Null or
                    // empty collections were already reported above.
                    if (!foundContabService)
                        sb.AppendLine("Contab Service not found on profile '" + profile.Name + "'");
                }
            }
            catch (Exception e1)
            {
                sb.AppendLine("Exception in CutContabServiceFromProfiles fetching service properties: " + e1.Message);
            }

            return foundContabService;
        }
        /// <summary>
        /// Returns the recursive size of the store's IPM root folder. If CalculateFolderSize
        /// throws, the exception is swallowed and the starting value of 200000 is returned instead.
        /// </summary>
        public double CalculateStoreSize(RDOStore store)
        {
            double size = 200000;
            try
            {
                size = CalculateFolderSize(store.IPMRootFolder);
            }
            catch(Exception)
            {
            }
            return size;
        }
        /// <summary>
        /// Sums the Size values of the folder's own items and then, unless excludeFolders is true,
        /// the sizes of all subfolders through recursion. Folders named "Search Root", search
        /// folders and IPM.Imap folders count as 0. Exceptions from the item query are not caught
        /// here, so they reach the caller. The recursive call relies on the caller's catch so that
        /// one unreadable subfolder adds nothing while the rest of the tree is still summed.
        /// </summary>
        public double CalculateFolderSize(RDOFolder folder, bool excludeFolders = false)
        {
            // special handling required since it Cannot Be Opened
            if(folder.Name == "Search Root")
            {
                ClientAppLogging.Log(string.Format("Skipping '{0}' folder of type {1} in size calculation", "Search Root", folder.FolderKind.ToString()), TraceEventType.Verbose, 0);
                return 0;
            }
            else if(folder.FolderKind == rdoFolderKind.fkSearch)
            {
                ClientAppLogging.Log(string.Format("Skipping folder '{0}' of type '{1}' in size calculation", folder.Name, folder.FolderKind.ToString()), TraceEventType.Verbose, 0);
                return 0;
            }
            // SafeGetDefaultMessageClass returns an empty string for classes outside its known
            // list. Only a folder whose class comes back exactly as "IPM.Imap" is skipped here.
            var messageClass = SafeGetDefaultMessageClass(folder);
            if (messageClass == "IPM.Imap")
            {
                ClientAppLogging.Log(string.Format("Skipping folder '{0}' with default message class '{1}' in size calculation", folder.Name, messageClass), TraceEventType.Verbose, 0);
                return 0;
            }
            var defaultItemKind = SafeGetDefaultItemKind(folder);
            ClientAppLogging.Log(string.Format("Calculating size of folder '{0}' message class '{1}' item type: '{2}' folder type: '{3}'", folder.Name, messageClass, defaultItemKind, folder.FolderKind), TraceEventType.Verbose, 0);

            double size = 0;
            // The MAPI table query returns one row per item. The loop below adds up every field in
            // each row, and here each row has a single Size field.
            ADODB.Recordset items = (ADODB.Recordset)folder.Items.MAPITable.ExecSQL("Select Size From Folder");                     
            while (!items.EOF)
            {                
                dynamic fields = items.Fields;
                for (int i = 0; i < fields.Count; i++)
                {
                    // Each value is cast to int before it is widened to double. Negative sizes are
                    // logged and left out of the total. For example, rows of 1000, -5 and 2000
                    // give 3000.
                    double tmpD = (int)fields[i].Value;
                    if (tmpD >= 0)
                    {
                        size += tmpD;
                    }
                    else
                    {
                        LoggingHelper.Log(string.Format("Got negative size of folder '{0}', store '{1}' = '{2:0}'", folder.Name, folder.Store.Name, tmpD), TraceEventType.Verbose, 0);
                    }
                }
                items.MoveNext();
            }
            // close the recordset explicitly, leaving it open causes heavy load on the mail service later
            try
            {
                items.Close();
                items = null;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception closing Recordset in calculate FolderSize " + folder.Name, ex, TraceEventType.Error, 7575757 );
            }            

            try
            {
                // excludeFolders limits the sum to this folder's own items. Subfolders are always
                // sized with the default of false, so their whole subtrees are included.
                if (!excludeFolders && folder.Folders != null)
                {                    
                    for (int i = 1; i <= folder.Folders.Count; i++)
                    {                        
                        try
                        {
                            var subFolder = folder.Folders[i];

                            // A negative subfolder result is logged and skipped, just like a
                            // negative item size.
                            double fTmpSize = CalculateFolderSize(subFolder);
                            if (fTmpSize >= 0)
                            {
                                size += fTmpSize;
                            }
                            else
                            {
                                LoggingHelper.Log(string.Format("Got negative size of subfolder #{0} of folder '{1}', store '{2}' = '{3:0}'", i, folder.Name, folder.Store.Name, fTmpSize), TraceEventType.Verbose, 0);
                            }
                        }
                        catch (Exception fex)
                        {
                            ClientAppLogging.Log(string.Format("Ignore failure to calculate folder size for subfolder #{0} of folder '{1}', store '{2}' \r{3}.",i, folder.Name, folder.Store.Name, fex.ToString()), TraceEventType.Verbose, 0);
                        }
                    }
                }
            }
            catch (Exception fex)
            {                
                ClientAppLogging.Log(string.Format("Ignore failure to calculate folder size for subfolders of folder '{0}', store '{1}' \r{2}.", folder.Name, folder.Store.Name, fex.ToString()), TraceEventType.Verbose, 0);
            }
            ClientAppLogging.Log(string.Format("Size of folder '{0}', store '{1}' = '{2:0}'", folder.Name, folder.Store.Name, size), TraceEventType.Information, 0);

            return size;
        }
        /// <summary>
        /// Adds this folder's item count and direct subfolder count to the caller's ref totals,
        /// then recurses into every subfolder. Returns false only when this level fails. A failing
        /// subfolder logs inside its own call, and its partial additions to the totals are kept.
        /// </summary>
        public bool GetFolderCounts(RDOFolder rdoFolder, ref Int32 folderCount, ref Int32 itemCount)
        {
            try
            {
                itemCount += rdoFolder.Items.Count;
                folderCount += rdoFolder.Folders.Count;

                // The result of the recursive call is ignored, so one bad subtree does not stop
                // its sibling folders from being counted.
                foreach (RDOFolder tmpFolder in rdoFolder.Folders)
                {
                    // recursive call
                    GetFolderCounts(tmpFolder, ref folderCount, ref itemCount);
                }                               
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log(string.Format("Error counting items in sourceFolder {0}. Continuing.", rdoFolder.Name), ex, TraceEventType.Error, 2000471);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Counts the items and folders under a folder, adds one for the folder itself, and credits
        /// the item total to the statistics bucket that matches sFolderType. folderCount keeps
        /// growing across calls. For example, a root holding 5 items with two leaf subfolders of 3
        /// and 4 items returns 12 and adds 2 + 1 = 3 to folderCount. If counting fails at the top
        /// level, the partial itemCount is still returned, but folderCount is not increased by one
        /// and the statistics are left unchanged.
        /// </summary>
        public Int32 CountFolderItems(ClientMigrationStatistics statistics, RDOFolder folder, string sFolderType, ref Int32 folderCount)
        {
            Int32 itemCount = 0;
            if (GetFolderCounts(folder, ref folderCount, ref itemCount))
            {
                // count the RDOFolder "container" itself
                folderCount++;

                // The match on sFolderType is exact and case-sensitive. Any other value, including
                // "calendar" in lower case, is counted as messages.
                switch (sFolderType)
                {
                    case "Calendar":
                        statistics.NumberOfAppointmentsCreated += (itemCount);
                        break;
                    case "Contacts":
                        statistics.NumberOfContactsCreated += (itemCount);
                        break;
                    case "Tasks":
                        statistics.NumberOfTasksCreated += (itemCount);
                        break;
                    case "Notes":
                        statistics.NumberOfNotesCreated += (itemCount);
                        break;
                    default:
                        statistics.NumberOfMessagesCreated += (itemCount);
                        break;
                }
            }
            return itemCount;
        }

        /// <summary>
        /// Returns the first folder in the collection whose name equals folderName, ignoring case,
        /// or null if none matches or the enumeration throws. When the requested name is "Calendar"
        /// in any casing, a folder whose name starts with "CALENDAR" also matches. Whichever folder
        /// the enumeration reaches first wins.
        /// </summary>
        public RDOFolder FindFolder(RDOFolders setOfFolders, string folderName)
        {
            RDOFolder targetFolder = null;
            try
            {
                foreach (RDOFolder folder in setOfFolders)
                {
                    if (folder.Name.Equals(folderName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        targetFolder = folder;
                        break;
                    }
                    // Outlook likes to attach Date Stamps to standard folders
                    if (folderName.Equals("CALENDAR", StringComparison.InvariantCultureIgnoreCase) && folder.Name.ToUpperInvariant().StartsWith("CALENDAR"))
                    {
                        targetFolder = folder;
                        break;
                    }
                }
            }
            catch (Exception e1)
            {                
                ClientAppLogging.Log(string.Format("Exception in FindFolder '{0}'.", folderName), e1, TraceEventType.Error, 7575757);
            }

            return targetFolder;
        }

        /// <summary>
        /// Sums the full recursive sizes of the direct subfolders and leaves out the folder's own
        /// items. For a folder with 500 bytes of items and subfolders of 200 and 300, this returns
        /// 500, while CalculateFolderSize would return 1000. A subfolder that throws or gives a
        /// negative size is logged and adds nothing.
        /// </summary>
        public double CalculateSubFoldersSize(RDOFolder folder)
        {
            ClientAppLogging.Log(string.Format("Calculating the size of subfolders of '{0}'", folder.Name), TraceEventType.Verbose, 0);

            double size = 0;
            try
            {
                if (folder.Folders != null)
                {
                    for (int i = 1; i <= folder.Folders.Count; i++)
                    {
                        try
                        {
                            var subFolder = folder.Folders[i];

                            double fTmpSize = CalculateFolderSize(subFolder);
                            if (fTmpSize >= 0)
                            {
                                size += fTmpSize;
                            }
                            else
                            {
                                LoggingHelper.Log(string.Format("Got negative size of subfolder subfolder #{0} of folder '{1}', store '{2}' = '{3:0}'", i, folder.Name, folder.Store.Name, fTmpSize), TraceEventType.Verbose, 0);
                            }
                        }
                        catch (Exception fex)
                        {
                            ClientAppLogging.Log(string.Format("Ignore failure to calculate folder size for subfolder #{0} of folder '{1}', store '{2}' \r{3}.", i, folder.Name, folder.Store.Name, fex.ToString()), TraceEventType.Verbose, 0);
                        }
                    }
                }
            }
            catch (Exception fex)
            {
                ClientAppLogging.Log(string.Format("Ignore failure to calculate folder size for subfolders of folder '{0}', store '{1}' \r{2}.", folder.Name, folder.Store.Name, fex.ToString()), TraceEventType.Verbose, 0);
            }
            ClientAppLogging.Log(string.Format("Size of subfolders of '{0}', in store '{1}' = '{2:0}'", folder.Name, folder.Store.Name, size), TraceEventType.Information, 0);

            return size;
        }
        /// <summary>
        /// Returns the store's default Inbox, or null after logging if the lookup throws.
        /// </summary>
        public RDOFolder GetDefaultInboxFolder(RDOStore store)
        {
            RDOFolder defaultInbox = null;
            try
            {
                defaultInbox = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default inbox folder.", ex, TraceEventType.Error, 2000433);
            }

            return defaultInbox;
        }
        /// <summary>
        /// Asks the session, not a given store, for the default Deleted Items folder. Returns null
        /// after logging on failure.
        /// </summary>
        public RDOFolder GetDeletedItemsFolder(RDOSession session)
        {
            RDOFolder deletedItemsFolder = null;
            try
            {
                deletedItemsFolder = session.GetDefaultFolder(rdoDefaultFolders.olFolderDeletedItems);
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default deletedItems folder.", ex, TraceEventType.Error, 2000433);
            }

            return deletedItemsFolder;
        }
        /// <summary>
        /// Returns the folder's DefaultMessageClass in its original casing when it is one of the
        /// known IPM classes listed below. Any other class becomes an empty string, and so does a
        /// null folder. If the property itself throws, the value held so far is returned. If the
        /// property reads as null, the call to ToUpperInvariant throws, and the null already
        /// assigned is what gets returned.
        /// </summary>
        private string SafeGetDefaultMessageClass(RDOFolder folder)
        {
            string messageClass = "";
            if (folder != null)
            {
                try
                {
                    messageClass = folder.DefaultMessageClass;
                    switch(messageClass.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                        case "IPM.JOURNAL":
                        case "IPM.TASK":                            
                        case "IPM.APPOINTMENT":
                        case "IPM.CONTACT":
                        case "IPM.STICKYNOTE":
                        case "IPM.ACTIVITY":
                        case "IPM.IMAP":
                            break;
                        default:
                            // IPM.DOCUMENT too!
                            ClientAppLogging.Log(string.Format("Ignoring DefaultMessageClass: Mailbox folder {0} type is '{1}'", folder.Name, messageClass),TraceEventType.Error, 0);
                            // Clearing an unknown class means CalculateFolderSize logs it as an
                            // empty class and sizes the folder normally.
                            messageClass = "";
                            break;
                    }
                }
                catch (Exception)
                {
                    // The catch logs the value held so far and does not read DefaultMessageClass again.
                    ClientAppLogging.Log(string.Format("DefaultMessageClass: Mailbox folder {0} type is '{1}'", folder.Name, messageClass), TraceEventType.Error, 0);                
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("DefaultMessageClass called with null folder"), TraceEventType.Error, 0);                    
            }

            return messageClass;
        }
      
        /// <summary>
        /// Maps the folder's default message class, ignoring case, to the default-folder enum used
        /// to choose a target. Unknown classes, unreadable classes and null folders all fall back
        /// to the Inbox.
        /// </summary>
        public rdoDefaultFolders SafeGetDefaultFolderEnum(RDOFolder folder)
        {
            // Inbox is the fallback for every path that does not set a value, including the
            // exception and null-folder branches.
            var targetFolder = rdoDefaultFolders.olFolderInbox;
            if (folder != null)
            {
                try
                {
                    string sFolderType = folder.DefaultMessageClass;
                    switch (sFolderType.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                            targetFolder = rdoDefaultFolders.olFolderInbox;
                            break;
                        case "IPM.JOURNAL":
                            targetFolder = rdoDefaultFolders.olFolderJournal;
                            break;
                        case "IPM.TASK":
                            targetFolder = rdoDefaultFolders.olFolderTasks;
                            break;
                        case "IPM.APPOINTMENT":
                            targetFolder = rdoDefaultFolders.olFolderCalendar;
                            break;
                        case "IPM.CONTACT":
                            targetFolder = rdoDefaultFolders.olFolderContacts;
                            break;
                        case "IPM.ACTIVITY":
                            targetFolder = rdoDefaultFolders.olFolderJournal; // didn't match a default folder 
                            break;
                        case "IPM.STICKYNOTE":
                            targetFolder = rdoDefaultFolders.olFolderNotes; // didn't match a default folder
                            break;
                        case "IPM.DOCUMENT":
                        case "IPM.IMAP":
                        case "IPM.DISTLIST":
                        default:
                            ClientAppLogging.Log(string.Format("Mailbox folder {0} defaultMessageClass is '{1}' and will be treated at Mail", folder.Name, sFolderType), TraceEventType.Error, 0);
                            break;

                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(string.Format("DefaultMessageClass: Mailbox folder {0} type could not be read", folder.Name), ex, TraceEventType.Error, 0);
                }
            }
            else
            {
                ClientAppLogging.Log(string.Format("DefaultMessageClass called with null folder"), TraceEventType.Error, 0);
            }
            return targetFolder;
        }

        /// <summary>
        /// Returns true when reading the entry's Members property throws, and false when it can be
        /// read. The value read is never used; only whether the read succeeds matters.
        /// </summary>
        public bool EntryNotVerifiable(RDOAddressEntry addressEntry)
        {
            bool bRetVal = false;
            try
            {
                var members = addressEntry.Members;
                bRetVal = true;
            }
            catch(System.Exception)
            {
                // ignore.
                ClientAppLogging.Log(string.Format("Unable to verify members element on address entry: {0}.", addressEntry.Name), TraceEventType.Error, 2000449);
            }
            return !bRetVal; // exception means Not Verifieable.
        } 

        /// <summary>
        /// Compares names ignoring case under invariant culture. Two nulls match, a null first name
        /// never matches, and a non-null first name against a null second name gives false through
        /// string.Equals.
        /// </summary>
        public bool SafeNamesMatch(string Name1, string Name2)
        {
            bool bRetVal = false;
            if (Name1 == null && Name2 == null)
                return true;
            if (Name1 == null)
                return false;
            bRetVal = Name1.Equals(Name2, StringComparison.InvariantCultureIgnoreCase);
            return bRetVal;
        }

        /// <summary>
        /// Resolves the entry by its SMTP address, not by its display name. Returns null after a
        /// verbose log if resolution throws.
        /// </summary>
        public RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, RDOAddressEntry addressEntry)
        {
            RDOAddressEntries entries = null;

            try
            {
                entries = addressBook.ResolveNameEx(addressEntry.SMTPAddress);
            }
            catch (System.Exception)
            {
                ClientAppLogging.Log(string.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", addressEntry.SMTPAddress, addressEntry.Name), TraceEventType.Verbose, 0);
                entries = null;
            }
            return entries;
        }

        /// <summary>
        /// Same as the entry overload, but takes the name and SMTP address as strings. The name is
        /// used only in the log message.
        /// </summary>
        public RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, string name, string SMTPAddress)
        {
            RDOAddressEntries entries = null;            

            try
            {
                entries = addressBook.ResolveNameEx(SMTPAddress);                
            }
            catch (System.Exception)
            {
                ClientAppLogging.Log(string.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", SMTPAddress, name), TraceEventType.Verbose, 0);
                entries = null;
            }
            return entries;
        }

        /// <summary>
        /// Resolves against the given address list by the entry's display name. Returns null when
        /// resolution throws.
        /// </summary>
        public RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, RDOAddressEntry addressEntry)
        {
            RDOAddressEntries entries = null;
            
            try
            {
                entries = gal.ResolveNameEx(addressEntry.Name);                
            }
            catch (System.Exception)
            {
                ClientAppLogging.Log(string.Format("AddressEntry Name '{0}' not found in GAL", addressEntry.Name), TraceEventType.Verbose, 0);
                entries = null;
            }
            return entries;
        }


        /// <summary>
        /// Adds the counts of server-side rule items (IPM.Rule.Message) and client-side rule items
        /// (IPM.RuleOrganizer) in the store, and logs both counts separately.
        /// </summary>
        public int CountRulesInStore(RDOStore store)
        {
            int serverRules = CountItemsOfMessageClass(store, "IPM.Rule.Message");
            int clientSideRules = CountItemsOfMessageClass(store, "IPM.RuleOrganizer");
            ClientAppLogging.Log(string.Format("Rules found: Server-side = {0} / Client-side = {1}", serverRules.ToString(), clientSideRules.ToString()), TraceEventType.Verbose, 0);

            return serverRules + clientSideRules;
        }

    }

}
